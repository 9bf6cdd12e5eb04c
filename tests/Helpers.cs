/*
 * Shared test fixtures: fresh temp folders, in-memory package zips with a checksum list, manifest
 * and preference JSON, profiles written under ChromeData.UserData, a chrome script that logs its
 * arguments, and a polling assert. Profile and Settings write the same extensions.settings shape,
 * so a test can later rewrite a Preferences file with Settings alone, as SetupTests does while a
 * run waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using RalvoLor;
using Xunit;

static class Helpers
{
    public static string Temp()
    {
        // The GUID in N form (32 hex digits, no dashes) gives each call its own folder; nothing
        // here deletes it afterwards.
        string folder = Path.Combine(Path.GetTempPath(), "ralvolor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    // A zip with SHA256SUMS.txt over listed (by default the files themselves).
    public static MemoryStream Package(Dictionary<string, string> files, Dictionary<string, string> listed = null)
    {
        // The third argument leaves the MemoryStream open, so it is still readable after disposing
        // the archive writes the zip's central directory.
        var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            var sums = new StringBuilder();
            // Sums come from listed when it is given, so a test can list honest files while
            // zipping tampered or extra ones; each line is the Core.Hash result, two spaces, then
            // the entry name.
            foreach (var file in listed ?? files)
            {
                sums.Append(Core.Hash(new MemoryStream(Encoding.UTF8.GetBytes(file.Value))) + "  " + file.Key + "\n");
            }
            // The sums file goes into a copy, so the caller's dictionary is not changed, and the
            // sums file lists no hash for itself; a caller key with this name would make the
            // initializer throw as a duplicate.
            files = new Dictionary<string, string>(files) { { "SHA256SUMS.txt", sums.ToString() } };
            foreach (var file in files)
            {
                using (var writer = new StreamWriter(zip.CreateEntry(file.Key).Open()))
                {
                    writer.Write(file.Value);
                }
            }
        }
        // The stream is rewound so the reader of the zip starts at its first byte.
        stream.Position = 0;
        return stream;
    }

    public static string Manifest(string name, string version)
    {
        return new JavaScriptSerializer().Serialize(new { manifest_version = 3, name, version });
    }

    public static object Record(string name, string version, int location, string path = "")
    {
        return new { location, path, state = 1, manifest = new { name, version } };
    }

    // Writes a new profile under the User Data folder of the runs (tests/mono.runsettings) and
    // gives the path of its Preferences.
    public static string Profile(string name, Dictionary<string, object> records, string secure = null)
    {
        string folder = Path.Combine(ChromeData.UserData, name);
        // Deleting first lets a test reuse a profile name, as SetupTests does with Profile 3,
        // without an old Secure Preferences left behind.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        string preferences = Path.Combine(folder, "Preferences");
        File.WriteAllText(preferences, Settings(records));
        // Secure Preferences is written as given, so a test can pass malformed text.
        if (secure != null) File.WriteAllText(Path.Combine(folder, "Secure Preferences"), secure);
        return preferences;
    }

    public static string Settings(Dictionary<string, object> records)
    {
        return new JavaScriptSerializer().Serialize(new { extensions = new { settings = records } });
    }

    // A chrome that only records the command lines it was started with.
    public static string Chrome(string folder, string record)
    {
        string chrome = Path.Combine(folder, "chrome.exe");
        // This is a shell script, so it runs only where /bin/sh and chmod exist; each start
        // appends one line with its arguments to record.
        File.WriteAllText(chrome, "#!/bin/sh\necho \"$@\" >> '" + record + "'\n");
        Process.Start("chmod", "+x " + chrome).WaitForExit();
        return chrome;
    }

    public static void Eventually(Func<bool> done)
    {
        // This polls up to 100 times, 100 ms apart, about ten seconds in all; the final check
        // makes a late success still pass.
        for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }
}
