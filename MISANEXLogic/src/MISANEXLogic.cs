/*
 * Installs a packaged browser extension into a chosen folder and reads the browser's profile data
 * to see which copies of it are registered. Install normalizes and checks the target, then
 * extracts the package into a sibling staging folder, verifying each listed file against the
 * package's own SHA-256 list. It then swaps the staging folder in, keeping any previous folder as
 * a backup that is restored if the swap fails. ChromeData turns a profile's Preferences files into
 * ExtensionRecord values, which compare themselves with the Product constants. Remember stores the
 * result under the current user's registry key, and SavedTarget reads it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace RalvoLor {
 /// <summary>
 /// Constants shared by the checks below; ExtensionRecord, Recognized and ExtractVerified compare
 /// manifests against Family and Version exactly.
 /// </summary>
 public static class Product {
  public const string SetupVersion = "1.12.8";
  public const string Version = "1.12.8"; public const string Family = "MISANEX PDF Signature Verifier"; public const string RegistryPath = @"Software\MISANEX\AI Crop Studio";
  public const string LoginUrl = "https://misanex.example/login?next=%2F";
  public const string LoadedStatus = "Studio 5.1 · Extension 1.12.8 · Crop, verify and print";
  public static string Home { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MISANEX", "AI-Crop-Studio"); } }
  public static string DefaultTarget { get { return Path.Combine(Home, "extension"); } }
  public static string LogFile { get { return Path.Combine(Home, "setup-" + Version + ".log"); } }
  public static string SavedTarget() {
   // Falls back to the default folder when the key or value is missing, blank or unreadable; any
   // registry exception is swallowed.
   try { using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath)) { string v = key == null ? null : key.GetValue("InstallDir") as string; if (!string.IsNullOrWhiteSpace(v)) return v; } } catch {}
   return DefaultTarget;
  }
 }
 public static class Json {
  /// <summary>
  /// A JSON root that is not an object, such as an array or a string, gives an empty dictionary
  /// rather than null, so callers can chain Map and Text without null checks.
  /// </summary>
  public static Dictionary<string, object> Parse(string text) { var s = new JavaScriptSerializer(); s.MaxJsonLength = 32 * 1024 * 1024; s.RecursionLimit = 120; return s.DeserializeObject(text) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
  /// <summary>
  /// Missing keys and non-object values both yield a fresh empty dictionary, so Map(Map(x,"a"),"b")
  /// never throws.
  /// </summary>
  public static Dictionary<string, object> Map(Dictionary<string, object> parent, string key) { object v; return parent.TryGetValue(key, out v) ? v as Dictionary<string, object> ?? new Dictionary<string, object>() : new Dictionary<string, object>(); }
  /// <summary>
  /// Missing or null values become an empty string; numbers go through Convert.ToString, so a JSON
  /// 4 reads as "4".
  /// </summary>
  public static string Text(Dictionary<string, object> parent, string key) { object v; return parent.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : string.Empty; }
  /// <summary>
  /// Files over 32 MiB are refused before opening. The share flags let the file be read while
  /// another process holds it open for writing or deletion, and the reader honors a byte order
  /// mark.
  /// </summary>
  public static string Read(string path) { if (new FileInfo(path).Length > 32 * 1024 * 1024) throw new IOException("File is too large to inspect."); using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite|FileShare.Delete)) using (var r = new StreamReader(f, Encoding.UTF8, true)) return r.ReadToEnd(); }
 }
 public sealed class ExtensionRecord { public string Id, Name, Version, Path; public int Location, State; public bool EnabledInPreferences;
  /// <summary>
  /// Requires the exact family name, an id of 32 letters from a to p, and location 4, the location
  /// for which ParseRecords reads the manifest from disk.
  /// </summary>
  public bool IsFamily { get { return Name == Product.Family && Regex.IsMatch(Id ?? string.Empty, "^[a-p]{32}$") && Location == 4; } }
  /// <summary>
  /// An entry counts as a live install at folder only if it is the family, has exactly the current
  /// version string, is enabled in the preferences, and its path matches folder by SamePath.
  /// </summary>
  public bool CandidateAt(string folder) { return IsFamily && Version == Product.Version && EnabledInPreferences && Core.SamePath(Path, folder); }
  /// <summary>
  /// Compares parsed versions, so "1.9.0" counts as older than "1.12.8" even though it sorts higher
  /// as text; an unparsable version is never older.
  /// </summary>
  public bool OlderThanCurrent { get { Version v, c; return IsFamily && System.Version.TryParse(Version, out v) && System.Version.TryParse(Product.Version, out c) && v < c; } }
 }
 public static class ChromeData {
  public static string UserData { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data"); } }
  /// <summary>
  /// Only "Default" or "Profile " plus digits are accepted, which also keeps separators and ".."
  /// out of the paths built from a profile name.
  /// </summary>
  public static bool ValidProfile(string p) { return p == "Default" || Regex.IsMatch(p ?? string.Empty, "^Profile [0-9]+$"); }
  public static string LastProfile() {
   // Reads profile.last_used from Local State; an unreadable file or an unexpected name falls back
   // to "Default".
   try { string p = Json.Text(Json.Map(Json.Parse(Json.Read(Path.Combine(UserData, "Local State"))), "profile"), "last_used"); if (ValidProfile(p)) return p; } catch {}
   return "Default";
  }
  public static bool EnabledPreference(Dictionary<string, object> value) {
   object state, reasons;
   // A present state must parse to 1; a missing state does not disable the entry.
   if (value.TryGetValue("state", out state)) { int n; if (!int.TryParse(Convert.ToString(state), out n) || n != 1) return false; }
   if (!value.TryGetValue("disable_reasons", out reasons)) return true;
   // The serializer returns JSON arrays as object[], and only an empty list counts as enabled. A
   // scalar must be the integer 0; any other type, such as a string, means disabled.
   object[] many = reasons as object[]; if (many != null) return many.Length == 0;
   return reasons is int && (int)reasons == 0;
  }
  public static List<ExtensionRecord> ParseRecords(string text, Func<string,string> readManifest = null) {
   var output = new List<ExtensionRecord>();
   var settings = Json.Map(Json.Map(Json.Parse(text), "extensions"), "settings");
   foreach (var item in settings) {
    var value = item.Value as Dictionary<string, object>; if (value == null) continue;
    // A missing or unparsable location or state stays 0.
    var manifest = Json.Map(value, "manifest"); int location; int.TryParse(Json.Text(value, "location"), out location);
    int state; int.TryParse(Json.Text(value, "state"), out state);
    string path = Json.Text(value, "path");
    // For location 4 with an absolute path, the manifest on disk replaces the embedded one. If it
    // cannot be read or parsed, the empty manifest leaves Name empty, so IsFamily is false.
    if (location == 4 && readManifest != null && Path.IsPathRooted(path)) { try { manifest = Json.Parse(readManifest(Path.Combine(path, "manifest.json"))); } catch { manifest = new Dictionary<string,object>(); } }
    output.Add(new ExtensionRecord { Id = item.Key, Name = Json.Text(manifest,"name"), Version = Json.Text(manifest,"version"), Path = path, Location = location, State = state, EnabledInPreferences = EnabledPreference(value) });
   }
   return output;
  }
  public static List<ExtensionRecord> Records(string profile) {
   bool complete;
   var values = ReadRecords(profile, out complete);
   // A partial read returns nothing, so callers never act on an incomplete picture.
   return complete ? values : new List<ExtensionRecord>();
  }
  public static List<ExtensionRecord> ReadRecords(string profile, out bool complete) {
   if (!ValidProfile(profile)) throw new InvalidOperationException("Invalid Chrome profile.");
   var items = new Dictionary<string, ExtensionRecord>();
   bool opened = false; complete = true;
   // Secure Preferences is read second, so for an id present in both files its record overwrites
   // the one from Preferences.
   foreach (string file in new[] {"Preferences", "Secure Preferences"}) { var path = Path.Combine(UserData, profile, file); if (!File.Exists(path)) continue;
    try { foreach (var record in ParseRecords(Json.Read(path), Json.Read)) items[record.Id] = record; opened = true; }
    catch (IOException) { complete = false; } catch (UnauthorizedAccessException) { complete = false; }
    catch (ArgumentException) { complete = false; } catch (InvalidOperationException) { complete = false; } }
   // complete stays true only if at least one file was read and none failed; with neither file
   // present, opened stays false.
   complete = complete && opened;
   return items.Values.ToList();
  }
  public static string FindChrome() {
   foreach (var hive in new[] {RegistryHive.CurrentUser, RegistryHive.LocalMachine}) foreach (var view in new[] {RegistryView.Registry64, RegistryView.Registry32}) {
    // Checks the App Paths registration in the user hive and then the machine hive, each in its
    // 64- and 32-bit views; a path is used only if the file exists.
    try { using (var h = RegistryKey.OpenBaseKey(hive, view)) using (var k = h.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe")) { string p = k == null ? null : k.GetValue(string.Empty) as string; if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p; } } catch {} }
   foreach (var root in new[] {Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86}) {
    string path = Path.Combine(Environment.GetFolderPath(root), "Google", "Chrome", "Application", "chrome.exe"); if (File.Exists(path)) return path;
   }
   // An empty string means no executable was found.
   return string.Empty;
  }
 }
 public sealed class InstallResult { public string Target, Backup; }
 public static class Core {
  /// <summary>
  /// Compares full paths case-insensitively with trailing separators removed, so "C:\Ext\" equals
  /// "c:\ext"; blank or invalid paths are never equal.
  /// </summary>
  public static bool SamePath(string a, string b) { if (string.IsNullOrWhiteSpace(a)||string.IsNullOrWhiteSpace(b)) return false; try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\','/'), Path.GetFullPath(b).TrimEnd('\\','/'), StringComparison.OrdinalIgnoreCase); } catch { return false; } }
  public static string NormalizeTarget(string path) {
   if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new IOException("Choose a full folder path.");
   string full = Path.GetFullPath(path).TrimEnd('\\','/'), root = Path.GetPathRoot(full).TrimEnd('\\','/');
   // After trimming, "C:\" becomes "C:", which equals its trimmed root; the length floor also
   // rejects very short paths.
   if (full == root || full.Length < 4) throw new IOException("Choose a dedicated extension folder, not a drive root.");
   if (full.Length > 170) throw new IOException("Choose a shorter folder path (maximum 170 characters).");
   if (File.Exists(full)) throw new IOException("Choose a folder, not a file.");
   // An existing target must not be a reparse point, since Install later moves it as a whole.
   if (Directory.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose a normal folder, not a junction or symbolic link.");
   return full;
  }
  public static bool Recognized(string path) {
   // If manifest.json parses, this returns its verdict and does not fall through; the marker files
   // below are consulted only when reading or parsing the manifest throws.
   try { var m = Json.Parse(Json.Read(Path.Combine(path, "manifest.json"))); return Json.Text(m,"name") == Product.Family && File.Exists(Path.Combine(path, "auth-gate.js")) && File.Exists(Path.Combine(path, "smart-crop", "app.js")); } catch {}
   try { return Json.Text(Json.Parse(Json.Read(Path.Combine(path, "misanex-install.json"))), "family") == Product.Family; } catch {}
   try { return File.ReadAllText(Path.Combine(path, "misanex-install.ini")).Contains("Family=MISANEX-AI-Crop-Studio"); } catch {}
   return false;
  }
  /// <summary>
  /// Lowercase hex with no separators, the same form HashList requires.
  /// </summary>
  public static string Hash(Stream s) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", string.Empty).ToLowerInvariant(); }
  public static Dictionary<string,string> HashList(string text) {
   var result = new Dictionary<string,string>(StringComparer.Ordinal);
   foreach (string original in text.Split('\n')) {
    string line = original.TrimEnd('\r'); if (line.Length == 0) continue;
    // Each line must be 64 hex digits, two spaces, then the entry name, so the name starts at
    // index 66; for "<64 hex>  js/app.js" the key is "js/app.js".
    int split = line.IndexOf("  ", StringComparison.Ordinal);
    if (split != 64 || !Regex.IsMatch(line.Substring(0,64), "^[0-9a-f]{64}$")) throw new IOException("Invalid package checksum list.");
    // A name listed twice makes Add throw ArgumentException.
    result.Add(line.Substring(66), line.Substring(0,64));
   }
   return result;
  }
  public static void ValidateMode(string target, string mode, string saved) {
   if (!new[] {"Automatic","Update","Repair","Clean reinstall","Portable"}.Contains(mode)) throw new IOException("Unknown setup mode.");
   bool recognized = Recognized(target);
   // A nonempty folder that isn't recognized is refused in every mode, so setup never replaces
   // unrelated content.
   if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any() && !recognized) throw new IOException("This nonempty folder is not a recognized MISANEX extension. Choose an empty folder or the folder containing its manifest.json.");
   if (mode == "Update" && !recognized) throw new IOException("Update needs the existing MISANEX extension folder. Choose Automatic for a new installation.");
   if (mode == "Repair" && !recognized && !SamePath(target, saved)) throw new IOException("Repair needs the folder recorded by a previous setup.");
   // The downgrade InvalidOperationException is not caught by the handlers here, so it escapes to
   // the caller; an unreadable or unparsable manifest is ignored.
   if (recognized) { try { var m = Json.Parse(Json.Read(Path.Combine(target,"manifest.json"))); Version v; if (System.Version.TryParse(Json.Text(m,"version"), out v) && v > new System.Version(Product.Version)) throw new InvalidOperationException("A newer extension is already in this folder. Setup will not downgrade it."); } catch (IOException) { } catch (ArgumentException) { }
   }
  }
  public static void ExtractVerified(Stream package, string stage, Action<int,string> progress, System.Threading.CancellationToken cancel) {
   using (var zip = new ZipArchive(package, ZipArchiveMode.Read, true)) {
    var list = zip.GetEntry("SHA256SUMS.txt"); if (list == null) throw new IOException("Package checksum list is missing.");
    Dictionary<string,string> expected; using (var r = new StreamReader(list.Open())) expected = HashList(r.ReadToEnd());
    var files = zip.Entries.Where(e => !e.FullName.EndsWith("/")).ToList();
    // Every file entry except the checksum list itself must be listed, hence expected.Count + 1,
    // and the declared uncompressed sizes must total at most 160 MiB.
    if (files.Count != expected.Count + 1 || files.Sum(e => e.Length) > 160L*1024*1024) throw new IOException("Package contents do not match the release manifest.");
    int count = 0;
    foreach (var entry in files) {
     cancel.ThrowIfCancellationRequested(); string name = entry.FullName;
     // Rejects rooted names, backslashes, ".." segments and colons before any path is built.
     if (name.StartsWith("/") || name.Contains("\\") || name.Split('/').Contains("..") || name.Contains(":")) throw new IOException("Invalid path inside the package.");
     string destination = Path.GetFullPath(Path.Combine(stage, name.Replace('/', Path.DirectorySeparatorChar)));
     // A second containment check on the resolved path; the test relies on stage being a full path
     // with no trailing separator, as Install builds it.
     if (!destination.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Package path leaves the staging folder.");
     if (name != "SHA256SUMS.txt" && !expected.ContainsKey(name)) throw new IOException("Unexpected package file.");
     Directory.CreateDirectory(Path.GetDirectoryName(destination));
     // CreateNew fails if the file already exists, so a name that appears twice in the archive
     // stops the extraction.
     using (var input = entry.Open()) using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write)) { byte[] b = new byte[65536]; int n; while ((n=input.Read(b,0,b.Length))>0) { cancel.ThrowIfCancellationRequested(); output.Write(b,0,n);} }
     // Each file is hashed from disk after writing, so the bytes verified are the bytes written.
     if (name != "SHA256SUMS.txt") using (var f = File.OpenRead(destination)) if (Hash(f) != expected[name]) throw new IOException("Package checksum mismatch: " + name);
     // Progress is the integer percent of files done; the 3rd of 40 files reports 3*100/40 = 7.
     progress(++count * 100 / files.Count, "Preparing extension files");
    }
    var manifest = Json.Parse(Json.Read(Path.Combine(stage, "manifest.json")));
    // The extracted manifest must match the product name and version exactly.
    if (Json.Text(manifest,"name") != Product.Family || Json.Text(manifest,"version") != Product.Version) throw new IOException("The embedded extension version is incorrect.");
   }
  }
  public static InstallResult Install(Stream package, string target, string mode, string saved, Action<int,string> progress, System.Threading.CancellationToken cancel, Action<string,string> move = null) {
   target = NormalizeTarget(target); ValidateMode(target, mode, saved);
   string parent = Path.GetDirectoryName(target); Directory.CreateDirectory(parent);
   // The stage is a sibling of the target so the later moves stay on one volume, which
   // Directory.Move requires.
   string stage = Path.Combine(parent, "MISANEX-stage-" + Guid.NewGuid().ToString("N").Substring(0,10)), backup = string.Empty; bool promoted = false;
   Directory.CreateDirectory(stage);
   // move can be replaced so the swap can run without touching the real file system.
   if (move == null) move = Directory.Move;
   try {
    ExtractVerified(package, stage, progress, cancel);
    // Writes the marker that Recognized checks, without a byte order mark.
    File.WriteAllText(Path.Combine(stage,"misanex-install.json"), new JavaScriptSerializer().Serialize(new { family=Product.Family, version=Product.Version, mode=mode }), new UTF8Encoding(false));
    cancel.ThrowIfCancellationRequested();
    // An existing target is moved aside to a timestamped backup before the new folder takes its
    // place.
    if (Directory.Exists(target)) { backup = Path.Combine(parent, "MISANEX-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0,4)); move(target, backup); }
    try { move(stage, target); promoted = true; }
    catch {
     // If the new folder cannot be moved in, the backup is moved back; if that also fails, the
     // error names where the backup is.
     if (backup != string.Empty) { try { move(backup,target); } catch { throw new IOException("Could not finish or restore the old folder. Your backup is safe at: " + backup); } }
     throw new IOException(backup != string.Empty ? "Could not replace the folder. The previous folder was restored. Close Crop Studio tabs and try again." : "Could not move the prepared files into the destination. Check folder permissions and try again.");
    }
    return new InstallResult { Target = target, Backup = backup };
   } finally { if (!promoted && Directory.Exists(stage)) { try { Directory.Delete(stage,true); } catch {} } }
  }
  public static void Remember(InstallResult r, string mode) {
   // Portable installs leave the registry untouched, so SavedTarget keeps returning the earlier
   // folder.
   if (mode == "Portable") return;
   // BackupDir is written even when empty, which clears a backup path left by an earlier run.
   using (var key = Registry.CurrentUser.CreateSubKey(Product.RegistryPath)) { key.SetValue("InstallDir", r.Target); key.SetValue("Version", Product.Version); key.SetValue("BackupDir", r.Backup); }
  }
 }
}
