/*
 * Installs the package zip named by the first argument into the folder named by the second,
 * printing each progress report as a percent and a message. It then reads the last used Chrome
 * profile and prints each family record, with whether it sits at the installed folder and whether
 * it is older than current. The exit code is 2 for a wrong argument count, 1 when opening or
 * installing throws, and 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using RalvoLor;

namespace MISANEXLogic.Example {
 // Installs the package zip named first into the folder named second, then lists the family copies
 // in Chrome's last used profile.
 internal static class Program {
  private static int Main(string[] args) {
   if (args.Length != 2) { Console.Error.WriteLine("usage: MISANEXLogic.Example.exe PACKAGE.zip FOLDER"); return 2; }
   InstallResult result;
   // The using closes the zip stream before any result is printed.
   try { using (var package = File.OpenRead(args[0])) result = Core.Install(package, args[1], "Automatic", Product.SavedTarget(), (p, m) => Console.WriteLine(p + "% " + m), CancellationToken.None); }
   catch (Exception ex) { Console.Error.WriteLine("Not installed: " + ex.Message); return 1; }
   Console.WriteLine("Installed in " + result.Target);
   // SetupTests expects Backup to be empty on a first install, so this line prints only when a
   // backup path was returned.
   if (result.Backup != string.Empty) Console.WriteLine("Backup of the earlier folder: " + result.Backup);
   string profile = ChromeData.LastProfile();
   Console.WriteLine("Family copies in Chrome profile " + profile + ":");
   foreach (var r in ChromeData.Records(profile).Where(r => r.IsFamily))
    Console.WriteLine("  " + r.Id + " " + r.Version + " at " + r.Path + "; candidate at the folder: " + (r.CandidateAt(result.Target) ? "yes" : "no") + "; older than current: " + (r.OlderThanCurrent ? "yes" : "no"));
   return 0;
  }
 }
}
