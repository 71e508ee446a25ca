using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvteZo
{
    /// <summary>
    /// Inventory helpers of Uninstaller Mode: registry and JSON reads, path and size formatting,
    /// the portable-folder scan and duplicate marking.
    /// </summary>
    internal sealed partial class UninstallerForm : Form
    {
        private static readonly object MsiComponentInventoryLock = new object();

        /// <summary>
        /// A registry or manifest path as it can be used on disk: trimmed, without surrounding
        /// quotes, %VARS% expanded. Null or unusable input gives an empty string, never an
        /// exception, because every scanner calls this on raw values.
        /// </summary>
        private static string ExpandEnvironmentPath(string value)
        {
            string text = (value ?? string.Empty).Trim().Trim('"').Trim();
            if (text.Length == 0)
            {
                return string.Empty;
            }

            try
            {
                return Environment.ExpandEnvironmentVariables(text).Trim();
            }
            catch (Exception)
            {
                return text;
            }
        }

        /// <summary>
        /// Uninstall keys store InstallDate as "yyyyMMdd"; it is shown as "yyyy-MM-dd", the form
        /// Get-HotFix rows already use, so the Installed column sorts and reads the same for both.
        /// Any other text is kept as written.
        /// </summary>
        private static string FormatInstallDate(string raw)
        {
            string text = (raw ?? string.Empty).Trim();
            DateTime date;
            if (text.Length == 8 && DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            return text;
        }

        /// <summary>
        /// The size in kilobytes (the unit of the EstimatedSize value) as "640 KB", "12.3 MB" or
        /// "1.25 GB". Zero or less means unknown and gives an empty string, which is what lets
        /// MSI hydration fill a size the uninstall key did not have.
        /// </summary>
        private static string FormatEstimatedSize(long sizeKb)
        {
            if (sizeKb <= 0)
            {
                return string.Empty;
            }

            if (sizeKb < 1024)
            {
                return sizeKb.ToString(CultureInfo.InvariantCulture) + " KB";
            }

            if (sizeKb < 1024L * 1024L)
            {
                return (sizeKb / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            }

            return (sizeKb / (1024.0 * 1024.0)).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
        }

        /// <summary>
        /// One value from one registry view, as text; empty when the key or value is missing or
        /// cannot be read. Expandable strings are read unexpanded and expanded here, as Windows
        /// itself would return them.
        /// </summary>
        private static string ReadRegistryString(RegistryHive hive, RegistryView view, string subKey, string valueName)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = baseKey.OpenSubKey(subKey, false))
                {
                    if (key == null)
                    {
                        return string.Empty;
                    }

                    object value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (value == null)
                    {
                        return string.Empty;
                    }

                    string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    if (key.GetValueKind(valueName) == RegistryValueKind.ExpandString)
                    {
                        text = Environment.ExpandEnvironmentVariables(text);
                    }

                    return text ?? string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The first non-empty value of the named properties, tried in the order given, from a
        /// JSON text such as an Oculus manifest. String values are unescaped; a bare number is
        /// returned as written. No match gives an empty string.
        /// </summary>
        private static string ReadJsonString(string json, string[] propertyNames)
        {
            string text = json ?? string.Empty;
            foreach (string propertyName in propertyNames ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(propertyName))
                {
                    continue;
                }

                string pattern = "\"" + Regex.Escape(propertyName) + "\"\\s*:\\s*(?:\"(?<text>(?:[^\"\\\\]|\\\\.)*)\"|(?<number>-?[0-9][0-9.eE+-]*))";
                foreach (Match match in Regex.Matches(text, pattern, RegexOptions.IgnoreCase))
                {
                    string value = match.Groups["text"].Success ? UnescapeJsonString(match.Groups["text"].Value) : match.Groups["number"].Value;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }

            return string.Empty;
        }

        private static string UnescapeJsonString(string value)
        {
            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < value.Length; index++)
            {
                char c = value[index];
                if (c != '\\' || index + 1 >= value.Length)
                {
                    builder.Append(c);
                    continue;
                }

                char escaped = value[++index];
                int code;
                if (escaped == 'n') builder.Append('\n');
                else if (escaped == 'r') builder.Append('\r');
                else if (escaped == 't') builder.Append('\t');
                else if (escaped == 'b') builder.Append('\b');
                else if (escaped == 'f') builder.Append('\f');
                else if (escaped == 'u' && index + 4 < value.Length && int.TryParse(value.Substring(index + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                {
                    builder.Append((char)code);
                    index += 4;
                }
                else builder.Append(escaped);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Adds an existing folder, as a full path without trailing separators, unless it is
        /// blank, relative or already listed (ignoring case). Callers may be walking a copy of the
        /// same list while this appends to it.
        /// </summary>
        private static void AddRoot(List<string> roots, string path)
        {
            string folder = ExpandEnvironmentPath(path);
            if (folder.Length == 0)
            {
                return;
            }

            try
            {
                if (!Path.IsPathRooted(folder))
                {
                    return;
                }

                folder = TrimFolderPath(Path.GetFullPath(folder));
                if (!Directory.Exists(folder))
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }

            foreach (string existing in roots)
            {
                if (existing.Equals(folder, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            roots.Add(folder);
        }

        /// <summary>
        /// Drops trailing separators but keeps a drive or file-system root as it is ("C:\", "/").
        /// </summary>
        private static string TrimFolderPath(string fullPath)
        {
            string trimmed = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string root = Path.GetPathRoot(fullPath) ?? string.Empty;
            return trimmed.Length < root.Length || trimmed.Length == 0 ? fullPath : trimmed;
        }

        /// <summary>
        /// The program a folder most likely belongs to: an .exe at its top level (or, failing
        /// that, one folder down, as in "bin"), preferring one named like the folder and skipping
        /// uninstallers, installers, updaters and crash reporters. Empty when there is none.
        /// </summary>
        private static string FindPrimaryExecutableInFolder(string folder)
        {
            string path = ExpandEnvironmentPath(folder);
            if (path.Length == 0 || !Directory.Exists(path))
            {
                return string.Empty;
            }

            string folderKey = NormalizeFolderName(Path.GetFileName(TrimFolderPath(path)));
            string best = string.Empty;
            int bestScore = int.MinValue;
            List<string> levels = new List<string>();
            levels.Add(path);
            try
            {
                levels.AddRange(Directory.GetDirectories(path));
            }
            catch (Exception)
            {
            }

            for (int level = 0; level < levels.Count; level++)
            {
                // Subfolders are only looked at when the top level had no usable executable;
                // then all of them compete.
                if (level == 1 && best.Length > 0)
                {
                    break;
                }

                string[] files;
                try
                {
                    files = Directory.GetFiles(levels[level], "*.exe", SearchOption.TopDirectoryOnly);
                }
                catch (Exception)
                {
                    continue;
                }

                foreach (string file in files)
                {
                    if (IsHelperExecutableName(Path.GetFileNameWithoutExtension(file)))
                    {
                        continue;
                    }

                    int score = ScoreExecutableForFolder(file, folderKey);
                    if (score > bestScore)
                    {
                        best = file;
                        bestScore = score;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Uninstallers, installers, updaters and crash reporters sit beside the real program and
        /// must not be taken for it.
        /// </summary>
        private static bool IsHelperExecutableName(string fileName)
        {
            string name = NormalizeFolderName(fileName);
            string[] helperPrefixes = new string[] { "unins", "uninst", "uninstall", "setup", "install", "update", "updater", "autoupdate", "crash", "bugreport", "vcredist", "dotnetfx", "redist" };
            foreach (string prefix in helperPrefixes)
            {
                if (name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return name.EndsWith("uninstall", StringComparison.Ordinal) || name.EndsWith("setup", StringComparison.Ordinal) || name.EndsWith("updater", StringComparison.Ordinal) || name.EndsWith("crashhandler", StringComparison.Ordinal);
        }

        /// <summary>
        /// A name that equals the folder name wins over one that only shares part of it; among
        /// the rest the larger file wins, since the main program is usually the biggest.
        /// </summary>
        private static int ScoreExecutableForFolder(string file, string folderKey)
        {
            string name = NormalizeFolderName(Path.GetFileNameWithoutExtension(file));
            int score = 0;
            if (folderKey.Length > 0 && name.Length > 0)
            {
                if (name.Equals(folderKey, StringComparison.Ordinal))
                {
                    score += 2000;
                }
                else if (folderKey.Contains(name) || name.Contains(folderKey))
                {
                    score += 1000;
                }
            }

            try
            {
                score += (int)Math.Min(999L, new FileInfo(file).Length / (64L * 1024L));
            }
            catch (Exception)
            {
            }

            return score;
        }

        /// <summary>
        /// Version resources of an existing file; null for a blank or missing path or when the
        /// file cannot be read, which the callers treat as "no product name or version".
        /// </summary>
        private static FileVersionInfo GetFileVersionInfo(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return null;
                }

                return FileVersionInfo.GetVersionInfo(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Total size of the files under a folder in kilobytes, rounded up. The walk stops after
        /// maxFiles files, so the figure is a lower bound for very large folders; unreadable
        /// subfolders are passed over and a missing folder gives 0.
        /// </summary>
        private static long EstimateDirectorySizeKb(string path, int maxFiles)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return 0;
            }

            long totalBytes = 0;
            int files = 0;
            Stack<string> pending = new Stack<string>();
            pending.Push(path);
            while (pending.Count > 0 && files < maxFiles)
            {
                string current = pending.Pop();
                try
                {
                    foreach (string file in Directory.GetFiles(current))
                    {
                        if (files >= maxFiles)
                        {
                            break;
                        }

                        try
                        {
                            totalBytes += new FileInfo(file).Length;
                        }
                        catch (Exception)
                        {
                        }

                        files++;
                    }

                    foreach (string directory in Directory.GetDirectories(current))
                    {
                        pending.Push(directory);
                    }
                }
                catch (Exception)
                {
                }
            }

            return (totalBytes + 1023) / 1024;
        }

        /// <summary>
        /// Folders where portable programs are commonly kept: PortableApps and Tools on the system
        /// drive and in the user profile, and PortableApps on every ready removable drive. Only
        /// folders that exist are returned.
        /// </summary>
        private static List<string> GetPortableApplicationRoots()
        {
            List<string> roots = new List<string>();
            string systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
            if (!string.IsNullOrWhiteSpace(systemDrive))
            {
                string driveRoot = systemDrive.TrimEnd('\\') + "\\";
                AddRoot(roots, Path.Combine(driveRoot, "PortableApps"));
                AddRoot(roots, Path.Combine(driveRoot, "Tools"));
            }

            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(profile))
            {
                AddRoot(roots, Path.Combine(profile, "PortableApps"));
                AddRoot(roots, Path.Combine(profile, "Tools"));
            }

            try
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (drive.DriveType == DriveType.Removable && drive.IsReady)
                        {
                            AddRoot(roots, Path.Combine(drive.RootDirectory.FullName, "PortableApps"));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            return roots;
        }

        /// <summary>
        /// Walks current (root itself at depth 0) down to PortableScanMaxDepth. Every .exe found
        /// counts toward scanned, and the walk stops once maxExecutables is reached. A program's
        /// folder is the first-level folder below root that holds the .exe; for each such folder
        /// the best-scoring executable is kept. Executables lying loose in root itself are not
        /// programs with a folder of their own and are passed over, as are helpers such as
        /// uninstallers and folders that hold Windows or installed programs.
        /// </summary>
        private static void CollectPortableExecutableChoices(string root, string current, int depth, Dictionary<string, PortableExecutableChoice> choices, ref int scanned, int maxExecutables)
        {
            if (depth > PortableScanMaxDepth || scanned >= maxExecutables || string.IsNullOrWhiteSpace(current) || !Directory.Exists(current))
            {
                return;
            }

            if (depth > 0)
            {
                string[] files;
                try
                {
                    files = Directory.GetFiles(current, "*.exe", SearchOption.TopDirectoryOnly);
                }
                catch (Exception)
                {
                    files = new string[0];
                }

                string candidateRoot = GetPortableCandidateRoot(root, current);
                string folderKey = NormalizeFolderName(Path.GetFileName(candidateRoot));
                foreach (string file in files)
                {
                    if (scanned >= maxExecutables)
                    {
                        return;
                    }

                    scanned++;
                    if (IsHelperExecutableName(Path.GetFileNameWithoutExtension(file)))
                    {
                        continue;
                    }

                    // Deeper executables lose points, so a launcher at the top of the program's
                    // folder beats one buried in a subfolder.
                    int score = ScoreExecutableForFolder(file, folderKey) - (depth - 1) * 500;
                    PortableExecutableChoice existing;
                    if (!choices.TryGetValue(candidateRoot, out existing) || score > existing.Score)
                    {
                        PortableExecutableChoice choice = new PortableExecutableChoice();
                        choice.CandidateRoot = candidateRoot;
                        choice.ExecutablePath = file;
                        choice.Score = score;
                        choices[candidateRoot] = choice;
                    }
                }
            }

            if (depth + 1 > PortableScanMaxDepth)
            {
                return;
            }

            string[] directories;
            try
            {
                directories = Directory.GetDirectories(current);
            }
            catch (Exception)
            {
                return;
            }

            Array.Sort(directories, StringComparer.OrdinalIgnoreCase);
            foreach (string directory in directories)
            {
                if (scanned >= maxExecutables)
                {
                    return;
                }

                if (ShouldSkipPortableScanFolder(Path.GetFileName(directory)))
                {
                    continue;
                }

                CollectPortableExecutableChoices(root, directory, depth + 1, choices, ref scanned, maxExecutables);
            }
        }

        private static string GetPortableCandidateRoot(string root, string current)
        {
            string rootPath = TrimFolderPath(Path.GetFullPath(root));
            string path = Path.GetFullPath(current);
            string relative = path.Length > rootPath.Length ? path.Substring(rootPath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : string.Empty;
            int separator = relative.IndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            string firstLevel = separator < 0 ? relative : relative.Substring(0, separator);
            return firstLevel.Length == 0 ? TrimFolderPath(path) : Path.Combine(rootPath, firstLevel);
        }

        private static bool ShouldSkipPortableScanFolder(string name)
        {
            string value = name ?? string.Empty;
            return value.StartsWith("$", StringComparison.Ordinal)
                || value.Equals("Windows", StringComparison.OrdinalIgnoreCase)
                || value.Equals("Program Files", StringComparison.OrdinalIgnoreCase)
                || value.Equals("Program Files (x86)", StringComparison.OrdinalIgnoreCase)
                || value.Equals("ProgramData", StringComparison.OrdinalIgnoreCase)
                || value.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)
                || value.Equals("node_modules", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Folders the inventory already accounts for: each entry's install location and the
        /// folders of its portable executable, display icon and uninstaller, as full paths
        /// without a trailing backslash, ignoring case. Shared roots (drive roots, Windows,
        /// Program Files, ProgramData, the profile and its standard folders, temp) are left out:
        /// IsKnownInstalledFolder treats every folder inside a known location as known, so one
        /// such root would hide every portable and orphan candidate beneath it.
        /// </summary>
        private static HashSet<string> BuildKnownInstalledLocationSet(List<InstalledApplication> apps)
        {
            HashSet<string> sharedRoots = BuildSharedRootSet();
            HashSet<string> known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (InstalledApplication app in apps ?? new List<InstalledApplication>())
            {
                if (app == null)
                {
                    continue;
                }

                AddKnownLocation(known, sharedRoots, app.InstallLocation);
                AddKnownLocation(known, sharedRoots, SafeGetDirectoryName(ExtractExecutablePath(app.PortableExecutablePath)));
                AddKnownLocation(known, sharedRoots, SafeGetDirectoryName(ExtractExecutablePath(app.DisplayIcon)));
                AddKnownLocation(known, sharedRoots, SafeGetDirectoryName(ExtractExecutablePath(app.UninstallString)));
            }

            return known;
        }

        private static HashSet<string> BuildSharedRootSet()
        {
            HashSet<string> roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Environment.SpecialFolder[] folders = new Environment.SpecialFolder[]
            {
                Environment.SpecialFolder.Windows,
                Environment.SpecialFolder.System,
                Environment.SpecialFolder.SystemX86,
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonProgramFiles,
                Environment.SpecialFolder.CommonProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.UserProfile,
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.CommonDesktopDirectory,
                Environment.SpecialFolder.MyDocuments,
                Environment.SpecialFolder.StartMenu,
                Environment.SpecialFolder.CommonStartMenu,
                Environment.SpecialFolder.Programs,
                Environment.SpecialFolder.CommonPrograms,
                Environment.SpecialFolder.Startup,
                Environment.SpecialFolder.CommonStartup
            };
            List<string> paths = new List<string>();
            foreach (Environment.SpecialFolder folder in folders)
            {
                paths.Add(Environment.GetFolderPath(folder));
            }

            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            paths.Add(SafeGetDirectoryName(profile));
            paths.Add(string.IsNullOrWhiteSpace(profile) ? string.Empty : Path.Combine(profile, "Downloads"));
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            paths.Add(string.IsNullOrWhiteSpace(localAppData) ? string.Empty : Path.Combine(localAppData, "Programs"));
            paths.Add(Path.GetTempPath());
            paths.AddRange(GetPortableApplicationRoots());
            foreach (string path in paths)
            {
                string normalized = NormalizeKnownLocation(path);
                if (normalized.Length > 0)
                {
                    roots.Add(normalized);
                }
            }

            return roots;
        }

        private static void AddKnownLocation(HashSet<string> known, HashSet<string> sharedRoots, string path)
        {
            string normalized = NormalizeKnownLocation(path);
            if (normalized.Length == 0 || sharedRoots.Contains(normalized))
            {
                return;
            }

            // A drive root ("C:" once trimmed, or "/" off Windows) contains everything.
            string root = (Path.GetPathRoot(normalized) ?? string.Empty).TrimEnd('\\', '/');
            if (normalized.TrimEnd('\\', '/').Length <= root.Length)
            {
                return;
            }

            known.Add(normalized);
        }

        /// <summary>
        /// The same form IsKnownInstalledFolder compares: Path.GetFullPath without a trailing
        /// backslash. Blank, relative or invalid paths give an empty string.
        /// </summary>
        private static string NormalizeKnownLocation(string path)
        {
            string text = ExpandEnvironmentPath(path);
            if (text.Length == 0)
            {
                return string.Empty;
            }

            try
            {
                if (!Path.IsPathRooted(text))
                {
                    return string.Empty;
                }

                string full = Path.GetFullPath(text).TrimEnd('\\');
                return full.Length > 1 ? full.TrimEnd('/') : full;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The task's full path from its folder and name: ("\Vendor\", "Widget Update") gives
        /// "\Vendor\Widget Update", and a task in the root folder gives "\Widget Update". A name
        /// that already holds its full path is kept as it is. A blank name gives "".
        /// </summary>
        private static string NormalizeScheduledTaskName(string taskPath, string taskName)
        {
            string name = (taskName ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                return string.Empty;
            }

            string folder = (taskPath ?? string.Empty).Trim().Replace('/', '\\');
            string full = name.StartsWith("\\", StringComparison.Ordinal) ? name : folder.TrimEnd('\\') + "\\" + name;
            full = Regex.Replace(full, @"\\{2,}", "\\");
            if (!full.StartsWith("\\", StringComparison.Ordinal))
            {
                full = "\\" + full;
            }

            return full.TrimEnd('\\');
        }

        /// <summary>
        /// Groups entries that describe the same product: the same key seen through both registry
        /// views, or the same product found by two sources, which shows as the same cleaned name,
        /// publisher and version. Every member of a group gets the group's DuplicateGroupKey, so
        /// the queue treats them as one collision group; the first member in scan order that is
        /// not stale stays the primary entry and the others are marked IsDuplicateCandidate.
        /// winget and Chocolatey rows that list a product the registry or Store already lists are
        /// marked IsPackageManagerMirror and join that product's group. Flags and status of the
        /// changed entries are rebuilt, and their rating and recommendation are left to be
        /// rebuilt on their next read.
        /// </summary>
        private static void MarkDuplicateAndMirroredEntries(List<InstalledApplication> apps)
        {
            if (apps == null)
            {
                return;
            }

            Dictionary<string, List<InstalledApplication>> groups = new Dictionary<string, List<InstalledApplication>>(StringComparer.OrdinalIgnoreCase);
            List<string> groupOrder = new List<string>();
            List<InstalledApplication> packageManagerEntries = new List<InstalledApplication>();
            List<InstalledApplication> changed = new List<InstalledApplication>();
            foreach (InstalledApplication app in apps)
            {
                if (app == null)
                {
                    continue;
                }

                if (app.IsDuplicateCandidate || app.IsPackageManagerMirror || !string.IsNullOrWhiteSpace(app.DuplicateGroupKey))
                {
                    // A second run starts from clean marks, so the result does not depend on how
                    // often the list was marked.
                    app.IsDuplicateCandidate = false;
                    app.IsPackageManagerMirror = false;
                    app.DuplicateGroupKey = string.Empty;
                    changed.Add(app);
                }

                if (app.IsPackageManagerEntry)
                {
                    packageManagerEntries.Add(app);
                    continue;
                }

                string key = BuildDuplicateGroupKey(app);
                if (key.Length == 0)
                {
                    continue;
                }

                List<InstalledApplication> members;
                if (!groups.TryGetValue(key, out members))
                {
                    members = new List<InstalledApplication>();
                    groups[key] = members;
                    groupOrder.Add(key);
                }

                members.Add(app);
            }

            foreach (string key in groupOrder)
            {
                List<InstalledApplication> members = groups[key];
                if (members.Count < 2)
                {
                    continue;
                }

                InstalledApplication primary = members.Find(delegate (InstalledApplication member) { return !member.IsStale; }) ?? members[0];
                foreach (InstalledApplication member in members)
                {
                    member.DuplicateGroupKey = key;
                    member.IsDuplicateCandidate = !object.ReferenceEquals(member, primary);
                    changed.Add(member);
                }
            }

            foreach (InstalledApplication entry in packageManagerEntries)
            {
                string key = FindMirroredGroupKey(entry, groupOrder, groups);
                if (key.Length == 0)
                {
                    continue;
                }

                List<InstalledApplication> members = groups[key];
                foreach (InstalledApplication member in members)
                {
                    if (string.IsNullOrWhiteSpace(member.DuplicateGroupKey))
                    {
                        member.DuplicateGroupKey = key;
                        changed.Add(member);
                    }
                }

                entry.IsPackageManagerMirror = true;
                entry.DuplicateGroupKey = key;
                changed.Add(entry);
            }

            foreach (InstalledApplication app in changed)
            {
                app.Flags = BuildFlags(app);
                app.RemovalStatus = BuildRemovalStatus(app);
                app.AppRating = string.Empty;
                app.Recommendation = string.Empty;
            }
        }

        /// <summary>
        /// "name|publisher|version" from the cleaned fields, letters and digits only, for entries
        /// that stand for an installed product. Startup items, Windows features and updates and
        /// orphan folders are records of another kind and are never grouped; they give "".
        /// </summary>
        private static string BuildDuplicateGroupKey(InstalledApplication app)
        {
            if (app.IsStartupEntry || app.IsWindowsFeature || app.IsWindowsUpdate || app.IsOrphanCandidate || app.IsPackageManagerEntry)
            {
                return string.Empty;
            }

            string name = NormalizeFolderName(app.DisplayName);
            if (name.Length == 0)
            {
                return string.Empty;
            }

            return name + "|" + NormalizeFolderName(app.Publisher) + "|" + (app.DisplayVersion ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The group of the registry or Store product a package-manager row lists, or "". A row
        /// mirrors a product when its name (or, for Chocolatey, its package id without the
        /// ".install"/".portable" suffix) equals the product's cleaned name, or starts it and the
        /// versions agree, e.g. choco "git" 2.43.0 and "Git" 2.43.0.
        /// </summary>
        private static string FindMirroredGroupKey(InstalledApplication entry, List<string> groupOrder, Dictionary<string, List<InstalledApplication>> groups)
        {
            string packageId = Regex.Replace(entry.PackageManagerId ?? string.Empty, @"\.(install|portable|app|commandline)$", string.Empty, RegexOptions.IgnoreCase);
            List<string> names = new List<string>();
            foreach (string candidate in new string[] { NormalizeFolderName(entry.DisplayName), NormalizeFolderName(packageId) })
            {
                if (candidate.Length > 0 && !names.Contains(candidate))
                {
                    names.Add(candidate);
                }
            }

            string version = NormalizeFolderName(entry.DisplayVersion);
            foreach (string key in groupOrder)
            {
                foreach (InstalledApplication member in groups[key])
                {
                    if (!member.IsStoreApp && member.RegistryPath.Length == 0)
                    {
                        continue;
                    }

                    string memberName = NormalizeFolderName(member.DisplayName);
                    foreach (string name in names)
                    {
                        if (memberName.Equals(name, StringComparison.Ordinal))
                        {
                            return key;
                        }

                        if (name.Length >= 3 && version.Length > 0 && memberName.StartsWith(name, StringComparison.Ordinal) && NormalizeFolderName(member.DisplayVersion).Equals(version, StringComparison.Ordinal))
                        {
                            return key;
                        }
                    }
                }
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Sorts the app list by one column; the Size and Installed columns sort by value.
    /// </summary>
    internal sealed class ListViewItemComparer : IComparer
    {
        /// <summary>
        /// Positions of the Size and Installed columns in the app list (see BuildGui).
        /// </summary>
        private const int SizeColumnIndex = 4;
        private const int InstalledColumnIndex = 5;
        private readonly int column;
        private readonly bool descending;

        public ListViewItemComparer(int column, bool descending)
        {
            this.column = column;
            this.descending = descending;
        }

        /// <summary>
        /// Sizes compare as amounts ("900 KB" before "1.2 MB"), dates as dates, everything else
        /// as text ignoring case; a blank cell counts as the smallest value. Ties fall back to the
        /// application name so the order is the same on every sort.
        /// </summary>
        public int Compare(object x, object y)
        {
            ListViewItem left = x as ListViewItem;
            ListViewItem right = y as ListViewItem;
            string leftText = CellText(left, column);
            string rightText = CellText(right, column);
            int result;
            if (column == SizeColumnIndex)
            {
                result = ParseSizeKb(leftText).CompareTo(ParseSizeKb(rightText));
            }
            else if (column == InstalledColumnIndex)
            {
                result = ParseDate(leftText).CompareTo(ParseDate(rightText));
            }
            else
            {
                result = string.Compare(leftText, rightText, StringComparison.CurrentCultureIgnoreCase);
            }

            if (result == 0 && column != 0)
            {
                result = string.Compare(CellText(left, 0), CellText(right, 0), StringComparison.CurrentCultureIgnoreCase);
            }

            return descending ? -result : result;
        }

        private static string CellText(ListViewItem item, int index)
        {
            if (item == null || index < 0 || index >= item.SubItems.Count)
            {
                return string.Empty;
            }

            return item.SubItems[index].Text ?? string.Empty;
        }

        /// <summary>
        /// Reads the "640 KB", "12.3 MB", "1.25 GB" text FormatEstimatedSize writes; blank or
        /// unreadable text gives -1.
        /// </summary>
        private static double ParseSizeKb(string text)
        {
            Match match = Regex.Match(text ?? string.Empty, @"^\s*([0-9]+(?:[.,][0-9]+)?)\s*(KB|MB|GB|TB)?\s*$", RegexOptions.IgnoreCase);
            double value;
            if (!match.Success || !double.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return -1;
            }

            string unit = match.Groups[2].Value.ToUpperInvariant();
            if (unit == "MB") return value * 1024.0;
            if (unit == "GB") return value * 1024.0 * 1024.0;
            if (unit == "TB") return value * 1024.0 * 1024.0 * 1024.0;
            return value;
        }

        private static DateTime ParseDate(string text)
        {
            DateTime date;
            string value = (text ?? string.Empty).Trim();
            if (DateTime.TryParseExact(value, new string[] { "yyyy-MM-dd", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }

            if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
            {
                return date;
            }

            return DateTime.MinValue;
        }
    }
}
