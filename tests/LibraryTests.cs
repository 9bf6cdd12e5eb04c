/*
 * Tests the library reached through an extern alias. One test installs a generated package and
 * expects a newer installed manifest to block reinstalling an older version. The other writes a
 * profile with four records and checks how ChromeData judges each record's family, candidate
 * folder and age.
 */
extern alias MISANEX;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MISANEX::RalvoLor;
using Xunit;

public class LibraryTests
{
    static Dictionary<string, string> Package(string version)
    {
        // The package has a family manifest and two empty script files; Helpers.Package adds the
        // checksum list.
        return new Dictionary<string, string> {
            { "manifest.json", Helpers.Manifest(Product.Family, version) },
            { "auth-gate.js", "" }, { "smart-crop/app.js", "" } };
    }

    static string Folder(string name, string version)
    {
        string folder = Helpers.Temp();
        File.WriteAllText(Path.Combine(folder, "manifest.json"), Helpers.Manifest(name, version));
        return folder;
    }

    [Fact]
    public void InstallsAPackageAndRefusesToDowngradeANewerOne()
    {
        // The target does not exist yet; Install is expected to create it and return the same path
        // as Target.
        string target = Path.Combine(Helpers.Temp(), "extension");
        InstallResult result = Core.Install(Helpers.Package(Package("1.12.8")), target, "Automatic",
                                            Product.SavedTarget(), (p, m) => { }, CancellationToken.None);
        Assert.Equal(target, result.Target);
        Assert.True(Core.Recognized(target));

        // Rewriting the manifest as 1.13.0 makes the folder newer than the 1.12.8 package, so the
        // second Install must throw and leave the manifest untouched.
        File.WriteAllText(Path.Combine(target, "manifest.json"), Helpers.Manifest(Product.Family, "1.13.0"));
        Assert.Throws<InvalidOperationException>(() => Core.Install(Helpers.Package(Package("1.12.8")), target, "Automatic",
                                                                    Product.SavedTarget(), (p, m) => { }, CancellationToken.None));
        Assert.Contains("1.13.0", File.ReadAllText(Path.Combine(target, "manifest.json")));
    }

    [Fact]
    public void ReadsAProfileAndJudgesItsCopies()
    {
        string current = Folder(Product.Family, "1.12.8"), older = Folder(Product.Family, "1.11.0");
        // Ids of 32 repeated letters let each record be looked up by its first character; a to c
        // are location 4 with a path to a folder manifest, and d is location 1 with name and
        // version only in its record.
        Helpers.Profile("Profile 5", new Dictionary<string, object> {
            { new string('a', 32), Helpers.Record("", "", 4, current) },
            { new string('b', 32), Helpers.Record("", "", 4, older) },
            { new string('c', 32), Helpers.Record("", "", 4, Folder("Another Extension", "1.12.8")) },
            { new string('d', 32), Helpers.Record(Product.Family, "1.12.8", 1) } });
        Dictionary<char, ExtensionRecord> records = ChromeData.Records("Profile 5").ToDictionary(r => r.Id[0]);

        // Record a, at 1.12.8, is expected to be family, a candidate at its own folder and not
        // older; b, at 1.11.0, is expected to be older and not a candidate even at its own folder.
        Assert.True(records['a'].IsFamily && records['a'].CandidateAt(current));
        Assert.False(records['a'].OlderThanCurrent);
        Assert.True(records['b'].OlderThanCurrent);
        Assert.False(records['b'].CandidateAt(older));
        Assert.False(records['c'].IsFamily);
        // Although its record carries the family name, d is expected not to count as family.
        Assert.False(records['d'].IsFamily);
    }
}
