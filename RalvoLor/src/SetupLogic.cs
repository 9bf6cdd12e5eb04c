/*
 * Installs a packaged browser extension into a user-chosen folder and reconciles it with copies
 * already registered in a Chrome profile. Product holds fixed identifiers and paths, and reads the
 * previously recorded install folder from the current user's registry. Core validates the target,
 * extracts a checksummed zip into a sibling staging folder, swaps it into place behind a backup,
 * and records the result. ChromeData reads the profile's Preferences and Secure Preferences JSON
 * through Json into ExtensionRecord values, which ReplacementRules merges and filters.
 * ReplacementWorkflow drives an IChromeInstaller through opening, optional removal, loading and
 * login, and keeps progress in a ReplacementSession so a failed or cancelled run can resume.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace RalvoLor
{
    public static class Product
    {
        public const string SetupVersion = "1.12.10";
        /// <summary>
        /// ExtractVerified rejects any package whose manifest version differs from this value.
        /// CandidateAt compares against it, and Remember stores it.
        /// </summary>
        public const string Version = "1.5.82";
        public const string Family = "Maha Marathi Hybrid Typing Pro";
        /// <summary>
        /// Key under HKEY_CURRENT_USER. Remember writes InstallDir, Version and BackupDir here, and
        /// SavedTarget reads InstallDir back.
        /// </summary>
        public const string RegistryPath = "Software\\MISANEX\\Marathi Typing";
        public const string LoginUrl = "https://portal.example/login?next=%2F";
        public const string LoadedStatus =
            "Studio 5.1 · Extension 1.5.82 · Crop, verify and print";

        /// <summary>
        /// Per-user local application data root. The default target and the log file both live
        /// below it.
        /// </summary>
        public static string Home
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MISANEX",
                    "Marathi-Typing");
            }
        }

        public static string DefaultTarget { get { return Path.Combine(Home, "extension"); } }
        /// <summary>
        /// The product version is part of the file name, so each release writes to its own log.
        /// </summary>
        public static string LogFile { get { return Path.Combine(Home, "setup-" + Version + ".log"); } }

        /// <summary>
        /// Returns the registry InstallDir when it is present and not blank, otherwise
        /// DefaultTarget. Any registry exception, such as a denied read, is swallowed and also
        /// falls back to the default. The stored value is returned unvalidated; Install runs
        /// NormalizeTarget on whatever target it receives.
        /// </summary>
        public static string SavedTarget()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    string value = key == null ? null : key.GetValue("InstallDir") as string;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            catch
            {
            }
            return DefaultTarget;
        }
    }

    public static class Json
    {
        /// <summary>
        /// JavaScriptSerializer turns JSON objects into Dictionary&lt;string, object&gt; and arrays
        /// into object[]. A top-level value that is not an object (an array, string or number)
        /// yields an empty dictionary instead of null. Malformed text throws, which is why callers
        /// catch ArgumentException. The 32 MiB length limit matches the size cap in Read.
        /// </summary>
        public static Dictionary<string, object> Parse(string text)
        {
            var serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 32 * 1024 * 1024;
            serializer.RecursionLimit = 120;
            return (serializer.DeserializeObject(text) as Dictionary<string, object>)
                ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// A missing key, or a value that is null, an array or a scalar, gives a fresh empty
        /// dictionary that is not attached to the parent. This lets chained lookups such as
        /// extensions→settings run without null checks.
        /// </summary>
        public static Dictionary<string, object> Map(Dictionary<string, object> parent, string key)
        {
            object value;
            return parent.TryGetValue(key, out value) ? value as Dictionary<string, object>
                                                       ?? new Dictionary<string, object>()
                                                       : new Dictionary<string, object>();
        }

        /// <summary>
        /// A missing or null value gives an empty string. Otherwise Convert.ToString renders the
        /// value, so a JSON number 4 becomes "4". This is how ParseRecords gets location and state
        /// as text for int.TryParse.
        /// </summary>
        public static string Text(Dictionary<string, object> parent, string key)
        {
            object value;
            return parent.TryGetValue(key, out value) && value != null
                ? Convert.ToString(value) : string.Empty;
        }

        /// <summary>
        /// The size check runs before opening, and throws FileNotFoundException (an IOException)
        /// when the file is absent. Sharing ReadWrite and Delete lets the read proceed while Chrome
        /// holds the file open or replaces it. The reader honours a byte-order mark and otherwise
        /// decodes UTF-8.
        /// </summary>
        public static string Read(string path)
        {
            if (new FileInfo(path).Length > 32L * 1024 * 1024)
            {
                throw new IOException("File is too large to inspect.");
            }
            using (var stream = new FileStream(
                       path,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// One entry from a profile's extensions.settings, keyed by its extension id. Location and
    /// State are the raw integers from the preferences and are 0 when absent or unparsable.
    /// </summary>
    public sealed class ExtensionRecord
    {
        public string Id, Name, Version, Path;
        public int Location, State;
        public bool EnabledInPreferences, OwnedManifest;

        /// <summary>
        /// A record is in the family when its id has Chrome's 32-letter form and either its name
        /// matches the family list (after a trailing version is stripped) or its manifest passes
        /// OwnedManifest.
        /// </summary>
        public bool IsFamily
        {
            get
            {
                return ReplacementRules.ValidId(Id)
                       && (ReplacementRules.FamilyName(Name) || OwnedManifest);
            }
        }

        /// <summary>
        /// Only these location codes may be removed. Any other code makes a family record block
        /// replacement in ReplacementWorkflow.Run, including 0 from a missing or unparsable
        /// location.
        /// </summary>
        public bool CanRemove
        {
            get { return IsFamily && new[] { 1, 2, 3, 4, 6 }.Contains(Location); }
        }

        /// <summary>
        /// Stricter than IsFamily. It needs the exact product name, location 4, the current product
        /// version, an enabled preference entry, and a path that resolves to the given folder.
        /// </summary>
        public bool CandidateAt(string folder)
        {
            return Name == "Maha Marathi Hybrid Typing"
                && ReplacementRules.ValidId(Id)
                && Location == 4
                && Version == Product.Version
                && EnabledInPreferences
                && Core.SamePath(Path, folder);
        }
    }

    public static class ChromeData
    {
        /// <summary>
        /// Covers only the standard per-user Chrome user data folder.
        /// </summary>
        public static string UserData
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "Google", "Chrome", "User Data");
            }
        }

        /// <summary>
        /// Accepts only "Default" or "Profile " followed by digits. "Profile 3" passes; "Profile",
        /// "Guest Profile" and anything containing separators or ".." fail. ReadRecords combines
        /// the name into a path, so this keeps it to a single folder name under UserData.
        /// </summary>
        public static bool ValidProfile(string p)
        {
            return p == "Default" || Regex.IsMatch(p ?? string.Empty, "^Profile [0-9]+$");
        }

        /// <summary>
        /// Reads profile.last_used from the "Local State" file. Any read or parse failure, a
        /// missing field, or a name that ValidProfile rejects all fall back to "Default".
        /// </summary>
        public static string LastProfile()
        {
            try
            {
                var root = Json.Parse(Json.Read(Path.Combine(UserData, "Local State")));
                var profile = Json.Map(root, "profile");
                string p = Json.Text(profile, "last_used");
                if (ValidProfile(p))
                {
                    return p;
                }
            }
            catch
            {
            }
            return "Default";
        }

        /// <summary>
        /// An absent "state" does not disqualify the entry, but a present one must parse to exactly
        /// 1. An absent disable_reasons means enabled, and an array means enabled only when it is
        /// empty. Otherwise only a boxed int 0 counts. Example: state 1 with disable_reasons []
        /// gives true; state 0, or disable_reasons 1, gives false.
        /// </summary>
        public static bool EnabledPreference(Dictionary<string, object> value)
        {
            object state, reasons;
            if (value.TryGetValue("state", out state))
            {
                int current;
                if (!int.TryParse(Convert.ToString(state), out current)
                    || current != 1)
                {
                    return false;
                }
            }
            if (!value.TryGetValue("disable_reasons", out reasons))
            {
                return true;
            }
            object[] items = reasons as object[];
            if (items != null)
            {
                return items.Length == 0;
            }
            return reasons is int && (int)reasons == 0;
        }

        /// <summary>
        /// Builds one record per object under extensions.settings and skips entries that are not
        /// objects. Location and state default to 0. For location-4 entries with a rooted path, the
        /// manifest cached in the preferences is replaced by manifest.json read from the extension
        /// folder through readManifest. The replacement happens only when that file parses and has
        /// a nonblank name.
        /// </summary>
        public static List<ExtensionRecord> ParseRecords(
            string text, Func<string, string> readManifest = null)
        {
            var records = new List<ExtensionRecord>();
            var root = Json.Parse(text);
            var extensions = Json.Map(root, "extensions");
            var settings = Json.Map(extensions, "settings");
            foreach (KeyValuePair<string, object> pair in settings)
            {
                var item = pair.Value as Dictionary<string, object>;
                if (item == null)
                {
                    continue;
                }
                var manifest = Json.Map(item, "manifest");
                int location;
                int.TryParse(Json.Text(item, "location"), out location);
                int state;
                int.TryParse(Json.Text(item, "state"), out state);
                string path = Json.Text(item, "path");
                if (location == 4 && readManifest != null && Path.IsPathRooted(path))
                {
                    try
                    {
                        // A missing file surfaces as IOException and bad JSON as
                        // ArgumentException. Either one keeps the cached manifest. Exception types
                        // not listed here propagate to the caller.
                        var fresh = Json.Parse(readManifest(Path.Combine(path, "manifest.json")));
                        if (!string.IsNullOrWhiteSpace(Json.Text(fresh, "name")))
                        {
                            manifest = fresh;
                        }
                    }
                    catch (IOException) {}
                    catch (UnauthorizedAccessException) {}
                    catch (ArgumentException) {}
                    catch (InvalidOperationException) {}
                }
                // Name, Version and OwnedManifest all come from whichever manifest won above, so
                // they always describe the same manifest.
                records.Add(new ExtensionRecord
                {
                    Id = pair.Key,
                    Name = Json.Text(manifest, "name"),
                    Version = Json.Text(manifest, "version"),
                    Path = path,
                    Location = location,
                    State = state,
                    EnabledInPreferences = EnabledPreference(item),
                    OwnedManifest = ReplacementRules.OwnedManifest(manifest)
                });
            }
            return records;
        }

        /// <summary>
        /// All-or-nothing. If a source failed to read, or no source was read at all, the result is
        /// an empty list rather than a partial one.
        /// </summary>
        public static List<ExtensionRecord> Records(string profile)
        {
            bool complete;
            var records = ReadRecords(profile, out complete);
            return complete ? records : new List<ExtensionRecord>();
        }

        /// <summary>
        /// The profile is validated before any path is built. Preferences is read first and Secure
        /// Preferences second. An id found in both is merged so that the later record wins, except
        /// where its fields are blank. Example: Preferences reads fine and Secure Preferences is
        /// missing, so complete stays true. If both are missing, complete becomes false.
        /// </summary>
        public static List<ExtensionRecord> ReadRecords(string profile, out bool complete)
        {
            if (!ValidProfile(profile))
            {
                throw new InvalidOperationException("Invalid Chrome profile.");
            }
            var unique = new Dictionary<string, ExtensionRecord>();
            bool anySourceRead = false;
            complete = true;
            string[] sources = { "Preferences", "Secure Preferences" };
            foreach (string name in sources)
            {
                string path = Path.Combine(UserData, profile, name);
                if (!File.Exists(path))
                {
                    continue;
                }
                try
                {
                    // Passing Json.Read as the manifest reader gives the manifest files the same
                    // size cap and sharing mode as the preference files.
                    foreach (var record in ParseRecords(Json.Read(path), Json.Read))
                    {
                        ExtensionRecord earlier;
                        if (unique.TryGetValue(record.Id, out earlier))
                        {
                            unique[record.Id] = ReplacementRules.Merge(earlier, record);
                        }
                        else
                        {
                            unique[record.Id] = record;
                        }
                    }
                    // This is set only after every record from this file has parsed and merged. A
                    // failure midway leaves earlier records from the file in unique, but complete
                    // is then false.
                    anySourceRead = true;
                }
                catch (IOException) { complete = false; }
                catch (UnauthorizedAccessException) { complete = false; }
                catch (ArgumentException) { complete = false; }
                catch (InvalidOperationException) { complete = false; }
            }
            // A run where neither file existed has nothing marked incomplete, yet it still reports
            // incomplete here.
            complete = complete && anySourceRead;
            return unique.Values.ToList();
        }

        /// <summary>
        /// Checks the App Paths registration for chrome.exe under HKEY_CURRENT_USER and then
        /// HKEY_LOCAL_MACHINE, each in the 64-bit and then the 32-bit view. A hit counts only if
        /// its default value names an existing file, and registry errors simply move on. After that
        /// it checks the standard install folders, and it returns an empty string when nothing is
        /// found.
        /// </summary>
        public static string FindChrome()
        {
            foreach (RegistryHive hive in new[]
                     {
                         RegistryHive.CurrentUser,
                         RegistryHive.LocalMachine
                     })
                foreach (RegistryView view in new[]
                         {
                             RegistryView.Registry64,
                             RegistryView.Registry32
                         })
                    try
                    {
                        using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey key = root.OpenSubKey(
                                   "Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe"))
                        {
                            string value = key == null
                                ? null : key.GetValue(string.Empty) as string;
                            if (!string.IsNullOrEmpty(value) && File.Exists(value))
                            {
                                return value;
                            }
                        }
                    }
                    catch
                    {
                    }

            Environment.SpecialFolder[] roots =
            {
                Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86
            };
            foreach (Environment.SpecialFolder root in roots)
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(root), "Google", "Chrome",
                    "Application", "chrome.exe");
                if (File.Exists(path))
                {
                    return path;
                }
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Backup is an empty string when no previous folder existed at the target.
    /// </summary>
    public sealed class InstallResult
    {
        public string Target, Backup;
    }

    public static class Core
    {
        /// <summary>
        /// Blank input gives false. Both paths are made absolute, stripped of trailing separators
        /// and compared case-insensitively, so "C:\Ext\" equals "c:\ext". Relative input resolves
        /// against the current directory. Input that GetFullPath rejects gives false through the
        /// catch.
        /// </summary>
        public static bool SamePath(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            {
                return false;
            }
            try
            {
                return string.Equals(
                    Path.GetFullPath(a).TrimEnd('\\', '/'),
                    Path.GetFullPath(b).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the absolute path without a trailing separator. Example: "C:\Tools\Ext\" becomes
        /// "C:\Tools\Ext". "C:\" trims to "C:", which equals its own trimmed root and is rejected.
        /// The reparse-point test applies only when the folder already exists.
        /// </summary>
        public static string NormalizeTarget(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
            {
                throw new IOException("Choose a full folder path.");
            }
            string full = Path.GetFullPath(path).TrimEnd('\\', '/');
            string root = Path.GetPathRoot(full).TrimEnd('\\', '/');
            if (full == root || full.Length < 4)
            {
                throw new IOException("Choose a dedicated extension folder, not a drive root.");
            }
            if (full.Length > 170)
            {
                throw new IOException("Choose a shorter folder path (maximum 170 characters).");
            }
            if (File.Exists(full))
            {
                throw new IOException("Choose a folder, not a file.");
            }
            if (Directory.Exists(full) &&
                (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Choose a normal folder, not a junction or symbolic link.");
            }
            return full;
        }

        /// <summary>
        /// Three independent tests, and any one succeeding is enough. The first needs a family or
        /// owned manifest plus premium.js and dict\hot.js. The second needs the JSON marker with
        /// the family field. The third needs the ini marker line. A missing, oversized or malformed
        /// file in one test just falls through to the next.
        /// </summary>
        public static bool Recognized(string path)
        {
            try
            {
                var manifest = Json.Parse(Json.Read(Path.Combine(path, "manifest.json")));
                if ((ReplacementRules.FamilyName(Json.Text(manifest, "name"))
                     || ReplacementRules.OwnedManifest(manifest))
                    && File.Exists(Path.Combine(path, "premium.js"))
                    && File.Exists(Path.Combine(path, "dict", "hot.js")))
                {
                    return true;
                }
            }
            catch
            {
            }
            try
            {
                // Install writes this marker into every staged folder, so a folder it produced
                // stays recognized while the marker remains.
                var meta = Json.Parse(Json.Read(Path.Combine(path, "misanex-install.json")));
                if (Json.Text(meta, "family") == "Maha Marathi Hybrid Typing")
                {
                    return true;
                }
            }
            catch
            {
            }
            try
            {
                return File.ReadAllText(Path.Combine(path, "misanex-install.ini"))
                    .Contains("Family=MISANEX-Marathi-Typing");
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Gives 64 lowercase hex characters for the SHA-256 of the stream from its current
        /// position. This is the same form that HashList requires, so the two compare directly.
        /// </summary>
        public static string Hash(Stream s)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", string.Empty)
                    .ToLowerInvariant();
            }
        }

        /// <summary>
        /// Parses lines in checksum-list form: 64 lowercase hex digits, two spaces, then the file
        /// name. Example: "&lt;64 hex&gt;  dict/hot.js" maps key "dict/hot.js" to that hash. Blank
        /// lines and CR before LF are tolerated. Uppercase hex, or a first double space anywhere
        /// other than position 64, throws. A repeated name throws from Dictionary.Add. Names match
        /// ordinally and case-sensitively.
        /// </summary>
        public static Dictionary<string, string> HashList(string text)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0)
                {
                    continue;
                }
                int marker = line.IndexOf("  ", StringComparison.Ordinal);
                if (marker != 64 || !Regex.IsMatch(line.Substring(0, 64), "^[0-9a-f]{64}$"))
                {
                    throw new IOException("Invalid package checksum list.");
                }
                result.Add(line.Substring(66), line.Substring(0, 64));
            }
            return result;
        }

        /// <summary>
        /// Checks run in this order. An unknown mode is rejected first. A nonempty unrecognized
        /// folder is refused in every mode, Portable and Clean reinstall included. Update then
        /// requires a recognized folder, so it fails on a missing or empty one. Repair accepts an
        /// unrecognized folder only when it is the saved one, which after the earlier check means
        /// that folder is missing or empty.
        /// </summary>
        public static void ValidateMode(string target, string mode, string saved)
        {
            string[] allowed =
            {
                "Automatic", "Update", "Repair", "Clean reinstall", "Portable"
            };
            if (!allowed.Contains(mode))
            {
                throw new IOException("Unknown setup mode.");
            }
            bool recognized = Recognized(target);
            if (Directory.Exists(target)
                && Directory.EnumerateFileSystemEntries(target).Any()
                && !recognized)
            {
                throw new IOException(
                    "This nonempty folder is not a recognized MISANEX extension. Choose an empty folder or the folder containing its manifest.json.");
            }
            if (mode == "Update" && !recognized)
            {
                throw new IOException("Update needs the existing MISANEX extension folder. Choose Automatic for a new installation.");
            }
            if (mode == "Repair" && !recognized && !SamePath(target, saved))
            {
                throw new IOException("Repair needs the folder recorded by a previous setup.");
            }
        }

        /// <summary>
        /// The archive is opened with leaveOpen, so the caller keeps ownership of the package
        /// stream. Directory entries are ignored. The file count must be exactly the listed count
        /// plus the checksum list itself. Entry.Length is the uncompressed size, so the 160 MiB cap
        /// limits what gets written to disk.
        /// </summary>
        public static void ExtractVerified(
            Stream package, string stage, Action<int, string> progress, CancellationToken cancel)
        {
            using (var archive = new ZipArchive(package, ZipArchiveMode.Read, true))
            {
                ZipArchiveEntry sumEntry = archive.GetEntry("SHA256SUMS.txt");
                if (sumEntry == null)
                {
                    throw new IOException("Package checksum list is missing.");
                }
                Dictionary<string, string> expected;
                using (var reader = new StreamReader(sumEntry.Open()))
                {
                    expected = HashList(reader.ReadToEnd());
                }
                List<ZipArchiveEntry> files = archive.Entries
                    .Where(e => !e.FullName.EndsWith("/"))
                    .ToList();
                if (files.Count != expected.Count + 1 || files.Sum(e => e.Length) > 160L * 1024 * 1024)
                {
                    throw new IOException("Package contents do not match the release manifest.");
                }
                int done = 0;
                foreach (ZipArchiveEntry entry in files)
                {
                    cancel.ThrowIfCancellationRequested();
                    string name = entry.FullName;
                    // Absolute names, backslashes, ".." segments and colons (drive letters or
                    // stream names) are refused before any path is built.
                    if (name.StartsWith("/") || name.Contains("\\")
                        || name.Split('/').Contains("..") || name.Contains(":"))
                    {
                        throw new IOException("Invalid path inside the package.");
                    }
                    string destination = Path.GetFullPath(
                        Path.Combine(stage, name.Replace('/', Path.DirectorySeparatorChar)));
                    // Comparing against stage plus a separator stops a sibling such as "<stage>x"
                    // from passing the prefix test. This relies on stage being a full path without
                    // a trailing separator, which Install provides.
                    if (!destination.StartsWith(stage + Path.DirectorySeparatorChar,
                                                StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Package path leaves the staging folder.");
                    }
                    if (name != "SHA256SUMS.txt" && !expected.ContainsKey(name))
                    {
                        throw new IOException("Unexpected package file.");
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    using (Stream source = entry.Open())
                    using (var output = new FileStream(
                               destination, FileMode.CreateNew, FileAccess.Write))
                    {
                        byte[] buf = new byte[65536];
                        int n;
                        while ((n = source.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Cancellation is checked on every 64 KiB chunk, so a large entry can
                            // be abandoned partway. The staging folder is then removed by
                            // Install's finally block.
                            cancel.ThrowIfCancellationRequested();
                            output.Write(buf, 0, n);
                        }
                    }
                    // Each file is hashed after it is fully written. A mismatch stops extraction
                    // and leaves the rest of the package unextracted.
                    if (name != "SHA256SUMS.txt")
                    {
                        using (var check = File.OpenRead(destination))
                        {
                            if (Hash(check) != expected[name])
                            {
                                throw new IOException("Package checksum mismatch: " + name);
                            }
                        }
                    }
                    // Integer percent of entries done. With 3 files, progress reports 33, 66 and
                    // then 100.
                    progress(++done * 100 / files.Count, "Preparing extension files");
                }
                // The manifest must sit at the staging root and name the exact product and
                // version. A missing file throws from Json.Read.
                var manifest = Json.Parse(Json.Read(Path.Combine(stage, "manifest.json")));
                if (Json.Text(manifest, "name") != "Maha Marathi Hybrid Typing"
                    || Json.Text(manifest, "version") != Product.Version)
                {
                    throw new IOException("The embedded extension version is incorrect.");
                }
            }
        }

        /// <summary>
        /// The target is normalized and validated before anything is created. The stage is a
        /// sibling of the target, so the final Directory.Move stays on one volume. The move
        /// delegate defaults to Directory.Move and can be replaced. If extraction fails, the target
        /// is untouched and the finally block deletes the stage.
        /// </summary>
        public static InstallResult Install(
            Stream package, string target, string mode, string saved,
            Action<int, string> progress, CancellationToken cancel,
            Action<string, string> move = null)
        {
            target = NormalizeTarget(target);
            ValidateMode(target, mode, saved);
            string parent = Path.GetDirectoryName(target);
            Directory.CreateDirectory(parent);
            string stage = Path.Combine(parent,
                "MISANEX-stage-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            string backup = string.Empty;
            bool promoted = false;
            Directory.CreateDirectory(stage);
            if (move == null)
            {
                move = Directory.Move;
            }
            try
            {
                ExtractVerified(package, stage, progress, cancel);
                // The marker is written without a BOM. Recognized's second test finds it in later
                // runs.
                File.WriteAllText(
                    Path.Combine(stage, "misanex-install.json"),
                    new JavaScriptSerializer().Serialize(new
                    {
                        family = "Maha Marathi Hybrid Typing",
                        version = Product.Version,
                        mode = mode
                    }), new UTF8Encoding(false));
                // This is the last cancellation point. After the old folder moves to the backup,
                // the swap runs to completion or rolls back.
                cancel.ThrowIfCancellationRequested();
                if (Directory.Exists(target))
                {
                    // The name combines the local time to the second with four random hex
                    // characters, so two runs within the same second get different backup folders.
                    backup = Path.Combine(parent,
                        "MISANEX-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
                        + "-" + Guid.NewGuid().ToString("N").Substring(0, 4));
                    move(target, backup);
                }
                try
                {
                    move(stage, target);
                    promoted = true;
                }
                catch
                {
                    // Rollback moves the backup back to the target only when there was a previous
                    // folder.
                    if (backup != string.Empty)
                    {
                        try
                        {
                            move(backup, target);
                        }
                        catch
                        {
                            // The old contents are still at the backup path and the target may be
                            // missing, so the message carries the backup location.
                            throw new IOException(
                                "Could not finish or restore the old folder. Your backup is safe at: "
                                + backup);
                        }
                    }
                    throw new IOException(
                        backup != string.Empty
                            ? "Folder restored. Close keyboard tabs and try again."
                            : "Could not move the prepared files into the destination. Check folder permissions and try again.");
                }
                return new InstallResult { Target = target, Backup = backup };
            }
            finally
            {
                // Once promoted, the stage path no longer exists because it became the target. Any
                // other exit deletes the leftover stage, and a failed delete is ignored.
                if (!promoted && Directory.Exists(stage))
                {
                    try
                    {
                        Directory.Delete(stage, true);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Portable installs leave the registry untouched. Other modes store the target, the
        /// product version and the backup path (possibly empty), and SavedTarget picks up the
        /// target on the next run.
        /// </summary>
        public static void Remember(InstallResult r, string mode)
        {
            if (mode == "Portable")
            {
                return;
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                       Product.RegistryPath))
            {
                key.SetValue("InstallDir", r.Target);
                key.SetValue("Version", Product.Version);
                key.SetValue("BackupDir", r.Backup);
            }
        }
    }

    public static class ReplacementRules
    {
        /// <summary>
        /// These are compared against names that have already passed through Normalize and had any
        /// trailing version stripped.
        /// </summary>
        static readonly string[] Names =
        {
            "maha marathi hybrid typing", "maha marathi typing",
            "marathi typing", "marathi hybrid"
        };

        /// <summary>
        /// Lowercases the text, turns each run of characters that are neither letters nor digits
        /// into a single space, and trims. Example: "Maha-Marathi  Typing!" becomes "maha marathi
        /// typing".
        /// </summary>
        static string Normalize(string name)
        {
            return Regex.Replace((name ?? string.Empty).ToLowerInvariant(),
                                 "[^\\p{L}\\p{N}]+", " ").Trim();
        }

        /// <summary>
        /// Chrome extension ids are 32 characters drawn from a to p. Uppercase and other lengths
        /// fail.
        /// </summary>
        public static bool ValidId(string id)
        {
            return Regex.IsMatch(id ?? string.Empty, "^[a-p]{32}$");
        }

        /// <summary>
        /// Strips one trailing version of two to four numeric parts, such as " v2.3", " - 1.5" or "
        /// (version 2.0.1)", then requires an exact list match. Example: "Marathi Typing v2.3"
        /// becomes "marathi typing" and matches. "Marathi Typing 2" keeps its single-part number
        /// and fails.
        /// </summary>
        public static bool FamilyName(string name)
        {
            string stripped = Regex.Replace(name ?? string.Empty,
                "\\s*(?:[-–—(]\\s*)?(?:v(?:ersion)?\\s*)?\\d+(?:\\.\\d+){1,3}\\)?\\s*$",
                string.Empty, RegexOptions.IgnoreCase);
            return Names.Contains(Normalize(stripped));
        }

        /// <summary>
        /// All three conditions must hold. The normalized name must be in this short list, which
        /// includes "marathi keyboard", a name absent from Names. The homepage must be http or
        /// https on a fixed host or one of its subdomains. The action title must start with a fixed
        /// brand word plus a space and contain "maha" or "typing" as a substring.
        /// </summary>
        public static bool OwnedManifest(Dictionary<string, object> manifest)
        {
            string name = Normalize(Json.Text(manifest, "name"));
            if (name != "marathi typing"
                && name != "maha marathi typing"
                && name != "marathi keyboard")
            {
                return false;
            }
            Uri home;
            bool homeOwned = Uri.TryCreate(
                                 Json.Text(manifest, "homepage_url"),
                                 UriKind.Absolute,
                                 out home)
                && (home.Scheme == Uri.UriSchemeHttps
                    || home.Scheme == Uri.UriSchemeHttp)
                && (home.Host == "portal.example"
                    || home.Host.EndsWith(".portal.example",
                                          StringComparison.Ordinal));
            string title = Normalize(Json.Text(Json.Map(manifest, "action"),
                                               "default_title"));
            return homeOwned
                   && title.StartsWith("misanex ", StringComparison.Ordinal)
                   && (title.Contains("maha") || title.Contains("typing"));
        }

        /// <summary>
        /// The later record is changed in place and returned. A blank name takes both the earlier
        /// name and its OwnedManifest flag, so the two still describe one manifest. Location 0
        /// inherits the earlier location. Id, State and EnabledInPreferences always come from the
        /// later record. Example: Preferences has the name and location 4, and Secure Preferences
        /// has only the state.
        /// </summary>
        public static ExtensionRecord Merge(ExtensionRecord earlier, ExtensionRecord later)
        {
            if (string.IsNullOrWhiteSpace(later.Name))
            {
                later.Name = earlier.Name;
                later.OwnedManifest = earlier.OwnedManifest;
            }
            if (string.IsNullOrWhiteSpace(later.Version))
            {
                later.Version = earlier.Version;
            }
            if (string.IsNullOrWhiteSpace(later.Path))
            {
                later.Path = earlier.Path;
            }
            if (later.Location == 0)
            {
                later.Location = earlier.Location;
            }
            return later;
        }

        /// <summary>
        /// Keeps family records, takes the first record for each id, and sorts by id ordinally, so
        /// removals happen in a fixed order.
        /// </summary>
        public static List<ExtensionRecord> Candidates(IEnumerable<ExtensionRecord> records)
        {
            return records.Where(r => r.IsFamily)
                          .GroupBy(r => r.Id)
                          .Select(g => g.First())
                          .OrderBy(r => r.Id, StringComparer.Ordinal)
                          .ToList();
        }

        /// <summary>
        /// True only for a dialog off the main surface that offers both remove and cancel and
        /// mentions the name as a whole word. Format characters such as zero-width marks are
        /// dropped and whitespace is collapsed. All labels joined together are also tested, so a
        /// name split across labels still matches. Example: "Marathi Typing" matches in the label
        /// “Marathi Typing”? but not in "Marathi Typings".
        /// </summary>
        public static bool ConfirmationSubject(
            IEnumerable<string> labels, string name, bool remove,
            bool cancel, bool mainSurface)
        {
            if (mainSurface || !remove || !cancel
                || string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            Func<string, string> clean = s => Regex.Replace(
                Regex.Replace(s ?? string.Empty, @"\p{Cf}", string.Empty),
                @"\s+", " ").Trim();
            var values = labels.Select(clean).Where(s => s != string.Empty)
                .ToList();
            // Escaping makes characters in the name that are special to regex match literally.
            string subject = Regex.Escape(clean(name));
            return values.Concat(new[] { string.Join(" ", values) })
                .Any(s => Regex.IsMatch(s,
                    @"(?<![\p{L}\p{N}])" + subject
                    + @"(?![\p{L}\p{N}])", RegexOptions.IgnoreCase));
        }
    }

    public sealed class RemovalActionState
    {
    }

    /// <summary>
    /// Carries progress between Run calls. VerifiedId lets a later run skip straight to login, and
    /// PendingRemoval lets it resume a removal that was interrupted.
    /// </summary>
    public sealed class ReplacementSession
    {
        string scope = string.Empty;
        public string VerifiedId = string.Empty;
        public ExtensionRecord PendingRemoval;
        public readonly RemovalActionState UiActions =
            new RemovalActionState();

        /// <summary>
        /// Run does not call Bind itself. When the browser, profile or target changes (compared
        /// case-insensitively), the verified id and the pending removal are discarded. The same
        /// triple keeps both.
        /// </summary>
        public void Bind(string browser, string profile, string target)
        {
            string key = browser + "|" + profile + "|" + target;
            if (!string.Equals(scope, key, StringComparison.OrdinalIgnoreCase))
            {
                scope = key;
                VerifiedId = string.Empty;
                PendingRemoval = null;
            }
        }
    }

    public static class ReplacementWorkflow
    {
        /// <summary>
        /// When a previously verified id is still confirmed by ResumeVerified, only login is
        /// reopened, and the returned record carries just the Id. Otherwise, any interrupted
        /// removal is finished first, and only when replace is set. Every removal candidate is
        /// checked before any removal starts, so one blocked copy stops the whole replacement.
        /// </summary>
        public static ExtensionRecord Run(
            IChromeInstaller chrome, ReplacementSession session, bool replace,
            CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            chrome.OpenManager();
            cancel.ThrowIfCancellationRequested();
            if (session.VerifiedId != string.Empty
                && chrome.ResumeVerified(session.VerifiedId))
            {
                cancel.ThrowIfCancellationRequested();
                chrome.OpenLogin();
                return new ExtensionRecord { Id = session.VerifiedId };
            }
            // The id is cleared before any work starts, so a failure from this point on forces
            // full verification next time.
            session.VerifiedId = string.Empty;
            if (session.PendingRemoval != null)
            {
                if (!replace)
                {
                    throw new InvalidOperationException(
                        "A previous MISANEX removal is still pending. Select Replace existing copies to resume that removal, or stop setup and finish its Chrome dialog manually.");
                }
                cancel.ThrowIfCancellationRequested();
                chrome.RemoveCopy(session.PendingRemoval);
                session.PendingRemoval = null;
            }

            chrome.PrepareReplacement();
            if (replace)
            {
                var candidates = ReplacementRules.Candidates(chrome.ReadInstalled());
                var blocked = candidates.FirstOrDefault(r => !r.CanRemove);
                if (blocked != null)
                {
                    throw new InvalidOperationException(
                        "Chrome controls removal of " + blocked.Name + " ("
                        + blocked.Id + "). This copy is managed, built in, or loaded by a command line. Remove it through its administrator or original launcher, then Retry Chrome.");
                }
                foreach (ExtensionRecord record in candidates)
                {
                    cancel.ThrowIfCancellationRequested();
                    // PendingRemoval is set before each RemoveCopy and cleared after it. An
                    // exception or cancellation during a removal leaves the record for the next
                    // Run to resume.
                    session.PendingRemoval = record;
                    chrome.RemoveCopy(record);
                    session.PendingRemoval = null;
                }
            }

            cancel.ThrowIfCancellationRequested();
            ExtensionRecord loaded = chrome.Load(replace);
            if (loaded == null || !ReplacementRules.ValidId(loaded.Id))
            {
                throw new InvalidOperationException(
                    "Chrome did not verify the installed extension.");
            }
            // The id is stored before the final cancellation check. A cancel at that point still
            // lets the next run take the resume path.
            session.VerifiedId = loaded.Id;
            cancel.ThrowIfCancellationRequested();
            chrome.OpenLogin();
            return loaded;
        }
    }
}
