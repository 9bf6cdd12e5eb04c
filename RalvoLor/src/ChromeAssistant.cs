using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace RalvoLor
{
    /// <summary>
    /// Works through what Chrome itself offers: its command line opens the pages, and the profile
    /// files that ChromeData reads show what the person has done there. The person does the
    /// clicks; the assistant says what to do through report and waits until the profile shows it.
    /// </summary>
    public sealed class ChromeAssistant : IChromeInstaller
    {
        readonly string chrome, profile, target;
        readonly Action<int, string> report;
        readonly CancellationToken cancel;
        readonly Action<string> log;

        // The session is kept and updated by ReplacementWorkflow.Run, which this assistant serves.
        public ChromeAssistant(
            string chrome, string profile, string target, Action<int, string> report,
            CancellationToken cancel, Action<string> log, ReplacementSession session)
        {
            this.chrome = chrome;
            this.profile = profile;
            this.target = target;
            this.report = report;
            this.cancel = cancel;
            this.log = log;
        }

        public static string Quote(string value)
        {
            return "\"" + value + "\"";
        }

        public void OpenManager()
        {
            report(40, "Opening Chrome's extensions page");
            Open("chrome://extensions/");
        }

        public void PrepareReplacement()
        {
            // Candidates must never come from a partial list, so this waits for a complete read.
            WaitUntil(() =>
            {
                bool complete;
                ChromeData.ReadRecords(profile, out complete);
                return complete;
            });
        }

        public IList<ExtensionRecord> ReadInstalled()
        {
            return ChromeData.Records(profile);
        }

        public bool ResumeVerified(string id)
        {
            return ChromeData.Records(profile).Any(r => r.Id == id && r.CandidateAt(target));
        }

        public void RemoveCopy(ExtensionRecord candidate)
        {
            Open("chrome://extensions/?id=" + candidate.Id);
            report(45, "Remove " + candidate.Name + " in Chrome, then confirm");
            // Records gives an empty list on an incomplete read, which must not pass for a removal.
            WaitUntil(() =>
            {
                bool complete;
                var records = ChromeData.ReadRecords(profile, out complete);
                return complete && records.All(r => r.Id != candidate.Id);
            });
        }

        public ExtensionRecord Load(bool replace)
        {
            ExtensionRecord loaded = replace ? null : Loaded();
            if (loaded != null)
            {
                return loaded;
            }
            // The folder also stands in the setup window, so a clipboard that cannot be set only
            // costs the person some typing.
            try
            {
                Clipboard.SetText(target);
            }
            catch (Exception ex)
            {
                log("Could not copy the folder path: " + ex.Message);
            }
            report(60, "In Chrome: Developer mode → Load unpacked → paste the folder");
            WaitUntil(() => (loaded = Loaded()) != null);
            return loaded;
        }

        public void OpenLogin()
        {
            report(95, "Opening the MISANEX login");
            Open(Product.LoginUrl);
        }

        ExtensionRecord Loaded()
        {
            return ChromeData.Records(profile).FirstOrDefault(r => r.CandidateAt(target));
        }

        void Open(string url)
        {
            // Chrome is started directly, as SetupForm.LaunchChrome starts it.
            var info = new ProcessStartInfo(chrome,
                "--profile-directory=" + Quote(profile) + " --new-tab " + Quote(url));
            info.UseShellExecute = false;
            using (Process.Start(info))
            {
            }
            log("Opened in Chrome: " + url);
        }

        void WaitUntil(Func<bool> done)
        {
            // The profile is read about once a second until done, or until Stop or closing the
            // window cancels the token.
            while (!done())
            {
                cancel.WaitHandle.WaitOne(1000);
                cancel.ThrowIfCancellationRequested();
            }
        }
    }
}
