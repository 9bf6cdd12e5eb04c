/*
 * Tests setup from several sides. Installs use the package embedded in the SetupForm assembly. An
 * assisted run lets a report delegate edit the profile's Preferences as a person in Chrome would.
 * A recording IChromeInstaller shows which calls ReplacementWorkflow.Run makes or skips. Other
 * tests cover refused folders, modes and packages, ChromeData's merge of both preference files,
 * and the ReplacementRules matching. The tests share Product.SavedTarget and profiles under
 * ChromeData.UserData, so their state outlives each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalvoLor;
using Xunit;

public class SetupTests
{
    static InstallResult InstallEmbedded(string target, string mode)
    {
        // The package as SetupForm reads it from the exe.
        using (Stream package = typeof(SetupForm).Assembly.GetManifestResourceStream("extension.zip"))
        {
            // GetManifestResourceStream gives null when no resource is named extension.zip.
            return Core.Install(package, target, mode, Product.SavedTarget(), (p, m) => { }, CancellationToken.None);
        }
    }

    [Fact]
    public void PreparingFilesInstallsTheEmbeddedPackageAndRemembersTheFolder()
    {
        string target = Path.Combine(Helpers.Temp(), "extension");
        InstallResult first = InstallEmbedded(target, "Automatic");
        // A fresh target has nothing to back up, so Backup is expected to be empty.
        Assert.Equal(string.Empty, first.Backup);
        foreach (string file in new[] { "manifest.json", "premium.js", "dict/hot.js", "misanex-install.json" })
            Assert.True(File.Exists(Path.Combine(target, file)), file);
        // After Remember, SavedTarget is expected to give this folder, and InstallEmbedded passes
        // that value to each later install.
        Core.Remember(first, "Automatic");
        Assert.Equal(target, Product.SavedTarget());

        // A second install in Update mode over the same folder is expected to return a backup
        // holding the earlier manifest and to leave the target recognized.
        InstallResult second = InstallEmbedded(target, "Update");
        Assert.True(File.Exists(Path.Combine(second.Backup, "manifest.json")));
        Assert.True(Core.Recognized(target));
    }

    [Fact]
    public void AssistedSetupRemovesTheOlderCopyThenVerifiesTheLoadedOneAndOpensLogin()
    {
        // opened collects the command lines that the chrome script receives.
        string temp = Helpers.Temp(), opened = Path.Combine(temp, "opened.txt");
        string target = Path.Combine(temp, "extension");
        InstallEmbedded(target, "Automatic");
        string older = new string('b', 32), loaded = new string('c', 32);
        string preferences = Helpers.Profile("Profile 2", new Dictionary<string, object> {
            { older, Helpers.Record("Maha Marathi Typing", "1.4.0", 1) } });
        // The test plays the person in Chrome, doing a little later what each report asks.
        var removed = new Dictionary<string, object>();
        var added = new Dictionary<string, object> { { loaded, Helpers.Record("", "", 4, target) } };
        // The assistant reports 40 on opening the extensions page, 45 when asking for the removal,
        // 60 when asking for the load and 95 on opening login, so only 45 and 60 pass this filter.
        // After 1.5 s, 45 writes Preferences with no extensions, so the removal wait sees a
        // complete read without the older id; 60 writes the loaded record at target, which the
        // load wait takes as a candidate.
        Action<int, string> person = (percent, message) =>
        {
            if (percent > 40 && percent < 95)
                Task.Delay(1500).ContinueWith(t => File.WriteAllText(preferences, Helpers.Settings(percent < 58 ? removed : added)));
        };
        var session = new ReplacementSession();
        // With CancellationToken.None the assistant's waits cannot end by cancellation, so they
        // end only through the delayed writes.
        var assistant = new ChromeAssistant(Helpers.Chrome(temp, opened), "Profile 2", target, person,
                                            CancellationToken.None, line => { }, session);

        // Run gets the same session the assistant was built with; the recording test below shows
        // that false here, with a removal pending, is refused.
        ExtensionRecord result = ReplacementWorkflow.Run(assistant, session, true, CancellationToken.None);

        Assert.Equal(loaded, result.Id);
        Assert.True(result.CandidateAt(target));
        // Run is expected to store the verified id in the session.
        Assert.Equal(loaded, session.VerifiedId);
        // Open disposes the started process without waiting for it, so the log is polled until the
        // login URL shows up.
        Helpers.Eventually(() => File.Exists(opened) && File.ReadAllText(opened).Contains(Product.LoginUrl));
        string pages = File.ReadAllText(opened);
        // The quotes added by Quote are consumed when the argument string is split, so the log
        // shows bare values; the newline proves this page had no id query.
        Assert.Contains("--profile-directory=Profile 2 --new-tab chrome://extensions/\n", pages);
        Assert.Contains("chrome://extensions/?id=" + older, pages);
    }

    [Fact]
    public void FoldersAndModesThatAreRefused()
    {
        string temp = Helpers.Temp(), fresh = Path.Combine(temp, "fresh"), unknown = Path.Combine(temp, "unknown");
        // A relative path, and /a, a folder directly under the root, are expected to be refused
        // with these messages.
        Assert.Contains("full folder path", Assert.Throws<IOException>(() => Core.NormalizeTarget("extension")).Message);
        Assert.Contains("drive root", Assert.Throws<IOException>(() => Core.NormalizeTarget("/a")).Message);
        Directory.CreateDirectory(unknown);
        File.WriteAllText(Path.Combine(unknown, "notes.txt"), "mine");
        // Automatic mode refuses a non-empty folder without a recognized install; the third
        // argument is the saved target.
        Assert.Contains("not a recognized", Assert.Throws<IOException>(() => Core.ValidateMode(unknown, "Automatic", unknown)).Message);
        Assert.Contains("Update needs", Assert.Throws<IOException>(() => Core.ValidateMode(fresh, "Update", fresh)).Message);
        // Repair is refused when the folder differs from the saved target and accepted when they
        // match, though fresh does not exist yet.
        Assert.Contains("Repair needs", Assert.Throws<IOException>(() => Core.ValidateMode(fresh, "Repair", unknown)).Message);
        Core.ValidateMode(fresh, "Repair", fresh);
    }

    [Fact]
    public void PackagesThatAreRefusedLeaveNoStage()
    {
        var files = new Dictionary<string, string> {
            { "manifest.json", Helpers.Manifest("Maha Marathi Hybrid Typing", Product.Version) },
            { "premium.js", "" }, { "dict/hot.js", "" } };
        // These packages cover three refusals: content that no longer matches its listed hash, a
        // file missing from the list, and a listed entry whose name climbs out of the target with
        // ../.
        var tampered = new Dictionary<string, string>(files) { ["premium.js"] = "changed" };
        var unlisted = new Dictionary<string, string>(files) { ["extra.js"] = "" };
        var leaving = new Dictionary<string, string>(files) { ["../escape.js"] = "" };
        string parent = Helpers.Temp();
        foreach (var package in new[] {
            Helpers.Package(tampered, files), Helpers.Package(unlisted, files), Helpers.Package(leaving) })
        {
            Assert.Throws<IOException>(() => Core.Install(package, Path.Combine(parent, "extension"), "Automatic",
                                                          string.Empty, (p, m) => { }, CancellationToken.None));
            // After each refusal the parent must stay empty, with no target, stage or backup left
            // behind.
            Assert.Empty(Directory.EnumerateFileSystemEntries(parent));
        }
    }

    /// <summary>
    /// Logs calls in order and never verifies or loads a copy, so Calls shows the path Run took.
    /// </summary>
    sealed class RecordingChrome : IChromeInstaller
    {
        public readonly List<string> Calls = new List<string>();
        public List<ExtensionRecord> Installed = new List<ExtensionRecord>();
        public void OpenManager() { Calls.Add("manager"); }
        public void PrepareReplacement() { Calls.Add("prepare"); }
        public IList<ExtensionRecord> ReadInstalled() { return Installed; }
        public bool ResumeVerified(string id) { return false; }
        public void RemoveCopy(ExtensionRecord candidate) { Calls.Add("remove " + candidate.Id); }
        public ExtensionRecord Load(bool replace) { Calls.Add("load"); return null; }
        public void OpenLogin() { Calls.Add("login"); }
    }

    [Fact]
    public void ACopyThatCannotBeRemovedStopsTheRunAndAPendingRemovalNeedsReplace()
    {
        var chrome = new RecordingChrome();
        chrome.Installed.Add(new ExtensionRecord { Id = new string('a', 32), Name = "Maha Marathi Typing", Location = 1 });
        // This second family-named copy at location 5 is expected to make Run throw before any
        // removal, so one copy that cannot be removed stops the whole run.
        chrome.Installed.Add(new ExtensionRecord { Id = new string('p', 32), Name = "Maha Marathi Typing", Location = 5 });
        Assert.Throws<InvalidOperationException>(() => ReplacementWorkflow.Run(chrome, new ReplacementSession(), true, CancellationToken.None));
        Assert.DoesNotContain(chrome.Calls, c => c.StartsWith("remove"));

        // With a removal pending from an earlier run and replace false, Run is expected to open
        // only the manager and then throw.
        var session = new ReplacementSession { PendingRemoval = chrome.Installed[0] };
        chrome.Calls.Clear();
        Assert.Throws<InvalidOperationException>(() => ReplacementWorkflow.Run(chrome, session, false, CancellationToken.None));
        Assert.Equal(new[] { "manager" }, chrome.Calls);
    }

    [Fact]
    public void ChromeDataMergesBothPreferenceFilesAndGivesNothingOnAnIncompleteRead()
    {
        string id = new string('d', 32);
        // Secure Preferences has the same id with location 0, state 0 and no manifest. The merged
        // record is expected to keep the name and location 1 from Preferences but to read as not
        // enabled.
        string secure = Helpers.Settings(new Dictionary<string, object> { { id, new { location = 0, state = 0 } } });
        Helpers.Profile("Profile 3", new Dictionary<string, object> { { id, Helpers.Record("Maha Marathi Typing", "1.4.0", 1) } }, secure);
        ExtensionRecord merged = ChromeData.Records("Profile 3").Single();
        Assert.Equal("Maha Marathi Typing", merged.Name);
        Assert.Equal(1, merged.Location);
        Assert.False(merged.EnabledInPreferences);

        // With a broken Secure Preferences, ReadRecords still gives the one Preferences record but
        // reports complete as false, and Records then gives nothing. ChromeAssistant's waits check
        // ReadRecords for this reason.
        Helpers.Profile("Profile 3", new Dictionary<string, object> { { id, Helpers.Record("Maha Marathi Typing", "1.4.0", 1) } }, "{broken");
        bool complete;
        Assert.Single(ChromeData.ReadRecords("Profile 3", out complete));
        Assert.False(complete);
        Assert.Empty(ChromeData.Records("Profile 3"));
    }

    [Fact]
    public void FamilyNamesOwnedManifestsAndConfirmationSubjects()
    {
        // A version suffix, a hyphen, a double space and trailing punctuation are still expected
        // to match the family, while a numbered variant is not.
        Assert.True(ReplacementRules.FamilyName("Maha Marathi Typing (v1.5.82)"));
        Assert.True(ReplacementRules.FamilyName("Maha-Marathi  Typing!"));
        Assert.False(ReplacementRules.FamilyName("Marathi Typing 2"));

        Func<string, string, bool> owned = (home, title) => ReplacementRules.OwnedManifest(Json.Parse(
            "{\"name\":\"Marathi Keyboard\",\"homepage_url\":\"" + home + "\",\"action\":{\"default_title\":\"" + title + "\"}}"));
        // The homepage host and the exact action title both decide ownership: a subdomain host
        // passes, a host that only begins with the name under another domain fails, and a reworded
        // title fails.
        Assert.True(owned("https://app.portal.example/", "MISANEX Typing"));
        Assert.False(owned("https://portal.example.evil.test/", "MISANEX Typing"));
        Assert.False(owned("https://portal.example/", "Typing by MISANEX"));

        // The dialog text is split over lines with curly quotes, and a zero-width space in the
        // name still matches. The result turns false when the last flag is true or the second is
        // false. A plural name in a single line does not match either.
        string[] dialog = { "Remove \u201cMaha Marathi", "Typing\u201d?", "Remove", "Cancel" };
        Assert.True(ReplacementRules.ConfirmationSubject(dialog, "Maha\u200B Marathi Typing", true, true, false));
        Assert.False(ReplacementRules.ConfirmationSubject(dialog, "Maha Marathi Typing", true, true, true));
        Assert.False(ReplacementRules.ConfirmationSubject(dialog, "Maha Marathi Typing", true, false, false));
        Assert.False(ReplacementRules.ConfirmationSubject(new[] { "Remove Maha Marathi Typings?" }, "Maha Marathi Typing", true, true, false));
    }
}
