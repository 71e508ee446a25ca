/*
 * Classifies installed-application entries and keeps the form's controls in step with background
 * work. The UI setters check InvokeRequired and repost themselves with BeginInvoke when called off
 * the UI thread. The internal wrappers forward to those setters, so an outside queue can drive row
 * status, progress, status text and logging. Static helpers read registry values, detect MSI
 * entries and product codes, pull executables out of command lines, and judge whether an entry is
 * stale. A rating is built from flags and keyword matches, cached on the app, and then drives the
 * recommendation text, bulk-selection presets and warnings.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using static EvteZo.MainForm;

namespace EvteZo
{
    internal sealed partial class UninstallerForm : Form
    {
        /// <summary>
        /// Enables or disables every action button, filter box and option checkbox together, so the
        /// form can be locked during an operation and unlocked afterwards. Off the UI thread the
        /// call is queued with BeginInvoke and returns at once, so the change lands later rather
        /// than before this method returns.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool>(SetControlsEnabled), enabled);
                return;
            }

            refreshButton.Enabled = enabled;
            uninstallButton.Enabled = enabled;
            quietUninstallButton.Enabled = enabled;
            forceRemoveButton.Enabled = enabled;
            leftoverScanButton.Enabled = enabled;
            quarantineLeftoversButton.Enabled = enabled;
            restoreQuarantineButton.Enabled = enabled;
            deleteLeftoversButton.Enabled = enabled;
            exportButton.Enabled = enabled;
            saveListButton.Enabled = enabled;
            loadListButton.Enabled = enabled;
            snapshotsButton.Enabled = enabled;
            openLocationButton.Enabled = enabled;
            openRegistryButton.Enabled = enabled;
            copyDetailsButton.Enabled = enabled;
            disableStartupButton.Enabled = enabled;
            restoreStartupButton.Enabled = enabled;
            webSearchButton.Enabled = enabled;
            hunterButton.Enabled = enabled;
            backupEntriesButton.Enabled = enabled;
            restoreEntryButton.Enabled = enabled;
            checkVisibleButton.Enabled = enabled;
            checkRecommendedButton.Enabled = enabled;
            selectionPresetsButton.Enabled = enabled;
            clearVisibleButton.Enabled = enabled;
            invertCheckedButton.Enabled = enabled;
            verifySignaturesButton.Enabled = enabled;
            orphanScanButton.Enabled = enabled;
            previewPlanButton.Enabled = enabled;
            hooksButton.Enabled = enabled;
            exportScriptButton.Enabled = enabled;
            analyzeCommandsButton.Enabled = enabled;
            searchBox.Enabled = enabled;
            typeFilterComboBox.Enabled = enabled;
            ratingFilterComboBox.Enabled = enabled;
            leftoverConfidenceComboBox.Enabled = enabled;
            showSystemCheckBox.Enabled = enabled;
            showMicrosoftCheckBox.Enabled = enabled;
            showPackageManagerMirrorsCheckBox.Enabled = enabled;
            staleOnlyCheckBox.Enabled = enabled;
            quietOnlyCheckBox.Enabled = enabled;
            createRestorePointCheckBox.Enabled = enabled;
            scanLeftoversAfterUninstallCheckBox.Enabled = enabled;
            closeRunningBeforeUninstallCheckBox.Enabled = enabled;
        }

        /// <summary>
        /// Finds the first row whose Tag is this exact object, using reference equality rather than
        /// Id, and sets its status column. If no row holds that instance, nothing changes. Off the
        /// UI thread the call is queued with BeginInvoke.
        /// </summary>
        private void SetAppRowStatus(InstalledApplication app, string status)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<InstalledApplication, string>(SetAppRowStatus), app, status);
                return;
            }

            foreach (ListViewItem item in appsListView.Items)
            {
                if (!ReferenceEquals(item.Tag, app))
                {
                    continue;
                }

                item.SubItems[StatusColumnIndex].Text = status;
                break;
            }
        }

        /// <summary>
        /// Matches the row by the same object reference as SetAppRowStatus and is marshalled the
        /// same way. If no row holds the instance, the values are dropped.
        /// </summary>
        private void SetAppSignatureInfo(InstalledApplication app, string signatureStatus, string signer, string target)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<InstalledApplication, string, string, string>(SetAppSignatureInfo), app, signatureStatus, signer, target);
                return;
            }

            foreach (ListViewItem item in appsListView.Items)
            {
                if (!ReferenceEquals(item.Tag, app))
                {
                    continue;
                }

                // Only the signature status and signer columns are updated; the target path is
                // received but not displayed.
                item.SubItems[SignatureColumnIndex].Text = signatureStatus;
                item.SubItems[SignerColumnIndex].Text = signer;
                break;
            }
        }

        /// <summary>
        /// Clamps the value into 0..100 before assigning it, so 130 becomes 100 and -5 becomes 0.
        /// That range is the ProgressBar default, and the control throws when given a value outside
        /// its range.
        /// </summary>
        private void SetProgress(int value)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<int>(SetProgress), value);
                return;
            }

            progressBar.Value = Math.Max(0, Math.Min(100, value));
        }

        private void SetStatus(string message)
        {
            // This check comes before InvokeRequired, so a call made while statusLabel is null is
            // dropped rather than queued.
            if (statusLabel == null)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(SetStatus), message);
                return;
            }

            statusLabel.Text = message;
        }

        /// <summary>
        /// Every message is prefixed with "[Uninstaller] " and passed to the owner's log with its
        /// level unchanged.
        /// </summary>
        private void Log(string message, string level)
        {
            owner.Log("[Uninstaller] " + message, level);
        }

        /// <summary>
        /// Lets a queue outside this class run one uninstall through the same RunUninstall path the
        /// form uses, passing quiet straight through.
        /// </summary>
        internal void ExecuteQueuedUninstall(InstalledApplication app, bool quiet)
        {
            RunUninstall(app, quiet);
        }

        internal void SetQueuedAppRowStatus(InstalledApplication app, string status)
        {
            // A null app is ignored here, so the row lookup never receives null from the queue.
            if (app != null)
            {
                SetAppRowStatus(app, status);
            }
        }

        internal void SetQueuedProgress(int value)
        {
            SetProgress(value);
        }

        internal void SetQueuedStatus(string message)
        {
            SetStatus(message);
        }

        internal void LogQueueMessage(string message, string level)
        {
            Log(message, level);
        }

        internal void CreateUninstallerQueueRestorePoint()
        {
            TryCreateRestorePoint("Solbevia Cleanup Tool uninstaller mode");
        }

        internal void ShowQueuedLeftoverCandidates(List<InstalledApplication> apps)
        {
            // A null list is replaced with an empty one, so ShowLeftoverCandidates always receives
            // a list; both flags are passed as false.
            ShowLeftoverCandidates(apps ?? new List<InstalledApplication>(), false, false);
        }

        /// <summary>
        /// Finds an executable for the app and asks PowerShell's Get-AuthenticodeSignature for its
        /// status and signer. status starts as "Unknown" and becomes "No EXE" when no file is
        /// found. It stays "Unknown" if PowerShell exits non-zero or prints nothing. target is set
        /// only after an existing file has been found.
        /// </summary>
        private static void GetAuthenticodeSignatureInfo(InstalledApplication app, out string status, out string signer, out string target)
        {
            status = "Unknown";
            signer = string.Empty;
            target = string.Empty;

            // The executable is searched in order: uninstall command, portable path, display icon,
            // then the first .exe at the top of the install folder. Each step is taken while no
            // existing file was found, so a bare "MsiExec.exe" or a missing file falls through.
            string path = ExtractExecutablePath(app.UninstallString);
            if (!File.Exists(path))
            {
                path = app.PortableExecutablePath;
            }
            if (!File.Exists(path))
            {
                path = ExtractExecutablePath(app.DisplayIcon);
            }
            if (!File.Exists(path) && !string.IsNullOrWhiteSpace(app.InstallLocation) && Directory.Exists(app.InstallLocation))
            {
                try
                {
                    // Directory.GetFiles does not guarantee an order, so when a folder holds
                    // several executables, files[0] may be any of them. An access error is
                    // swallowed and leaves path unresolved, which then reports "No EXE".
                    string[] files = Directory.GetFiles(app.InstallLocation, "*.exe", SearchOption.TopDirectoryOnly);
                    if (files.Length > 0)
                    {
                        path = files[0];
                    }
                }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                status = "No EXE";
                return;
            }

            target = path;
            // The path goes through EscapePowerShellSingleQuoted before being placed inside the
            // single-quoted -LiteralPath argument. The script prints the status, a tab, then the
            // certificate subject (empty when there is no certificate), or 'Unknown' when there is
            // no result.
            string script = "$ErrorActionPreference='SilentlyContinue';$sig=Get-AuthenticodeSignature -LiteralPath '" + EscapePowerShellSingleQuoted(path) + "';if($sig){ $cert=''; if($sig.SignerCertificate){ $cert=[string]$sig.SignerCertificate.Subject }; ([string]$sig.Status) + \"`t\" + $cert } else { 'Unknown' }";
            CommandResult result = RunPowerShellCapture(script);
            if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.Output))
            {
                return;
            }

            // Only the first non-empty line is parsed, split at the first tab into at most two
            // parts. For example, "Valid\tCN=Example, O=Example" gives status "Valid" and passes
            // "CN=Example, O=Example" to CleanCertificateSubject. A line with no tab leaves signer
            // empty.
            string firstLine = result.Output.Trim().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0];
            string[] parts = firstLine.Split(new[] { '\t' }, 2);
            status = parts.Length > 0 ? parts[0].Trim() : "Unknown";
            signer = parts.Length > 1 ? CleanCertificateSubject(parts[1]) : string.Empty;
        }

        /// <summary>
        /// Looks at the immediate subfolders of both Program Files folders and turns those no
        /// installed entry accounts for into orphan candidates. A folder qualifies when it is not
        /// on the skip list and is not inside or around a known install location. It must also
        /// either have an .exe at most one level down or contain no files at all.
        /// </summary>
        private List<InstalledApplication> ScanOrphanApplicationFolders()
        {
            // The known-location set is built once from installedApps before any folder is
            // checked.
            HashSet<string> knownLocations = BuildKnownInstalledLocationSet(installedApps);
            List<InstalledApplication> found = new List<InstalledApplication>();
            string[] roots = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };

            foreach (string root in roots)
            {
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                {
                    continue;
                }

                DirectoryInfo[] children;
                try
                {
                    // A root that cannot be listed is skipped as a whole.
                    children = new DirectoryInfo(root).GetDirectories();
                }
                catch
                {
                    continue;
                }

                foreach (DirectoryInfo child in children)
                {
                    bool hasExe = ContainsLikelyExecutable(child.FullName);
                    bool empty = IsLikelyEmptyApplicationFolder(child.FullName);
                    // A folder that has files but no executable near the top is neither an app nor
                    // empty, so it is not offered.
                    if (ShouldSkipOrphanRoot(child.Name) || IsKnownInstalledFolder(child.FullName, knownLocations) || (!hasExe && !empty))
                    {
                        continue;
                    }

                    InstalledApplication candidate = new InstalledApplication();
                    // The "Orphan|" prefix plus the full path keeps each candidate's Id unique per
                    // folder.
                    candidate.Id = "Orphan|" + child.FullName;
                    candidate.DisplayName = child.Name;
                    candidate.Publisher = empty ? "Empty folder candidate" : "Orphan candidate";
                    candidate.InstallLocation = child.FullName;
                    candidate.Source = empty ? "Program Files empty-folder scan" : "Program Files scan";
                    candidate.Type = "Orphan";
                    // With both IsOrphanCandidate and IsStale set and the other flags at their
                    // defaults, BuildApplicationRating returns "Safe cleanup". BuildRemovalStatus
                    // returns "Stale entry", because IsStale is tested before IsOrphanCandidate.
                    candidate.IsOrphanCandidate = true;
                    candidate.IsStale = true;
                    candidate.EstimatedSize = FormatEstimatedSize(EstimateDirectorySizeKb(child.FullName, 1000));
                    // Flags are built last because BuildFlags reads the fields set above; for a
                    // typical candidate this gives "Orphan, Stale".
                    candidate.Flags = BuildFlags(candidate);
                    found.Add(candidate);
                }
            }

            return found;
        }


        /// <summary>
        /// Normalizes the folder with GetFullPath and strips trailing backslashes, then treats it
        /// as known if it equals a known location, contains one, or lies inside one. For example, a
        /// known "C:\Program Files\Foo\bin" marks "C:\Program Files\Foo" as known. The added "\\"
        /// keeps "C:\Program Files\Foo" from matching "C:\Program Files\Foobar". Known entries are
        /// compared as stored, so they must be in the same full, no-trailing-backslash form.
        /// </summary>
        private static bool IsKnownInstalledFolder(string folder, HashSet<string> knownLocations)
        {
            string normalizedFolder;
            try
            {
                normalizedFolder = Path.GetFullPath(folder).TrimEnd('\\');
            }
            catch
            {
                // A path that GetFullPath rejects counts as known, so that folder is never offered
                // as an orphan.
                return true;
            }

            foreach (string location in knownLocations)
            {
                if (location.Equals(normalizedFolder, StringComparison.OrdinalIgnoreCase) ||
                    location.StartsWith(normalizedFolder + "\\", StringComparison.OrdinalIgnoreCase) ||
                    normalizedFolder.StartsWith(location + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack and returns true only if no file
        /// exists anywhere under the folder. Visiting more than 100 directories, or any access
        /// error, returns false, so a large or unreadable tree is never treated as empty. For
        /// example, a folder with three empty subfolders takes four visits and returns true.
        /// </summary>
        private static bool IsLikelyEmptyApplicationFolder(string folder)
        {
            try
            {
                Stack<string> stack = new Stack<string>();
                stack.Push(folder);
                int directoryCount = 0;
                while (stack.Count > 0)
                {
                    string current = stack.Pop();
                    directoryCount++;
                    if (directoryCount > 100)
                    {
                        return false;
                    }

                    if (Directory.GetFiles(current, "*", SearchOption.TopDirectoryOnly).Length > 0)
                    {
                        return false;
                    }

                    foreach (string child in Directory.GetDirectories(current))
                    {
                        stack.Push(child);
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the folder itself and its direct subfolders only. So Foo\bin\app.exe counts, but
        /// Foo\bin\x64\app.exe does not. An error on any folder ends the search with false.
        /// </summary>
        private static bool ContainsLikelyExecutable(string folder)
        {
            try
            {
                if (Directory.GetFiles(folder, "*.exe", SearchOption.TopDirectoryOnly).Length > 0)
                {
                    return true;
                }

                foreach (string child in Directory.GetDirectories(folder))
                {
                    if (Directory.GetFiles(child, "*.exe", SearchOption.TopDirectoryOnly).Length > 0)
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private static bool ShouldSkipOrphanRoot(string name)
        {
            // Names are compared whole and case-insensitively; a null name becomes empty and
            // matches none of them.
            string value = name ?? string.Empty;
            return value.Equals("Common Files", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Windows Defender", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Windows Mail", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Windows Media Player", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Windows NT", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Windows Photo Viewer", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("WindowsPowerShell", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Internet Explorer", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Microsoft", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Microsoft Office", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Microsoft OneDrive", StringComparison.OrdinalIgnoreCase);
        }

        private static string ReadString(RegistryKey key, string name)
        {
            object value = key.GetValue(name);
            // A missing value gives an empty string rather than null, so callers can use IndexOf
            // on the result directly.
            return value == null ? string.Empty : Convert.ToString(value);
        }

        private static int ReadInt(RegistryKey key, string name)
        {
            object value = key.GetValue(name);
            if (value == null)
            {
                return 0;
            }

            // A value that cannot be converted also gives 0. For example, the string "abc" throws
            // FormatException, and a QWORD above int.MaxValue throws OverflowException, and both
            // are caught.
            try { return Convert.ToInt32(value); }
            catch { return 0; }
        }

        private static long ReadLong(RegistryKey key, string name)
        {
            object value = key.GetValue(name);
            if (value == null)
            {
                return 0;
            }

            // Same rules as ReadInt, widened to long, so a QWORD size fits without overflow.
            try { return Convert.ToInt64(value); }
            catch { return 0; }
        }

        private static bool IsUpdateEntry(RegistryKey key)
        {
            string releaseType = ReadString(key, "ReleaseType");
            string parent = ReadString(key, "ParentKeyName");
            // An entry counts as an update when ReleaseType contains "Update" or "Hotfix" (so
            // "Security Update" matches), or when ParentKeyName is set to anything at all.
            return releaseType.IndexOf("Update", StringComparison.OrdinalIgnoreCase) >= 0 ||
                releaseType.IndexOf("Hotfix", StringComparison.OrdinalIgnoreCase) >= 0 ||
                !string.IsNullOrWhiteSpace(parent);
        }

        private static bool IsMsiEntry(string keyName, string uninstallString, int windowsInstaller)
        {
            // Any one signal is enough. The key-name pattern checks only the braces, the length of
            // 36 and the character set, not where the hyphens sit.
            return windowsInstaller == 1 ||
                Regex.IsMatch(keyName ?? string.Empty, @"^\{[0-9A-Fa-f-]{36}\}$") ||
                LooksLikeMsiCommand(uninstallString);
        }

        private static bool LooksLikeMsiCommand(string command)
        {
            // This is a case-insensitive substring test, so "msiexec" anywhere in the command
            // counts, not only as the program name.
            return !string.IsNullOrWhiteSpace(command) && command.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsMsiProductCodeUninstallable(InstalledApplication app)
        {
            // Requires a braced product code somewhere in the app's text, plus at least one MSI
            // signal. Here the RegistrySubKey pattern is unanchored, unlike the whole-name match
            // in IsMsiEntry.
            if (app == null || string.IsNullOrWhiteSpace(FindMsiProductCode(app)))
            {
                return false;
            }

            return app.Type.Equals("MSI", StringComparison.OrdinalIgnoreCase) ||
                LooksLikeMsiCommand(app.UninstallString) ||
                LooksLikeMsiCommand(app.QuietUninstallString) ||
                Regex.IsMatch(app.RegistrySubKey ?? string.Empty, @"\{[0-9A-Fa-f-]{36}\}");
        }

        private static bool LooksLikeMsiMaintenanceCommand(string command)
        {
            if (!LooksLikeMsiCommand(command))
            {
                return false;
            }

            // Collapsing whitespace and padding with spaces lets the (^|\s) anchors see every
            // switch. "MsiExec.exe /I{GUID}" returns true, while any command that also carries /x
            // or /uninstall returns false.
            string normalized = " " + Regex.Replace(command ?? string.Empty, @"\s+", " ").Trim() + " ";
            return Regex.IsMatch(normalized, @"(?i)(^|\s)/(i|package)\s*\{?[0-9A-F-]{36}\}?") &&
                !Regex.IsMatch(normalized, @"(?i)(^|\s)/(x|uninstall)\b");
        }

        private static bool LooksLikeRepairOrModifyCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return false;
            }

            string normalized = " " + Regex.Replace(command, @"\s+", " ").Trim() + " ";
            // Matches msiexec repair switches (/f and its letter variants) or /repair only as
            // whole switches. "/fa" matches, but "/forceremove" does not, because \b fails between
            // the letters.
            if (Regex.IsMatch(normalized, @"(?i)(^|\s)/(f|fa|fm|fu|fv|fp|fe|fc|fs|fo|repair)\b"))
            {
                return true;
            }

            // These words count only when bounded by spaces. So "setup.exe repair" matches, but
            // "setup.exe /modify" does not.
            return normalized.IndexOf(" repair ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.IndexOf(" modify ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.IndexOf(" maintenance ", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string FindMsiProductCode(InstalledApplication app)
        {
            if (app == null)
            {
                return string.Empty;
            }

            // Fields are joined in priority order (Id, subkey, path, uninstall command, quiet
            // command), so the first braced GUID in that order wins. It is returned uppercased, or
            // as an empty string when there is none.
            string haystack = string.Join(" ", new[] { app.Id ?? string.Empty, app.RegistrySubKey ?? string.Empty, app.RegistryPath ?? string.Empty, app.UninstallString ?? string.Empty, app.QuietUninstallString ?? string.Empty });
            Match match = Regex.Match(haystack, @"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}");
            return match.Success ? match.Value.ToUpperInvariant() : string.Empty;
        }

        private static bool IsMicrosoftPublisher(string publisher)
        {
            return !string.IsNullOrWhiteSpace(publisher) && publisher.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsRegistryEntryStale(InstalledApplication app)
        {
            // Decides staleness by elimination. Store apps and msiexec commands are never stale.
            // An entry with no command is stale only when its install folder is missing. Otherwise
            // it is stale only when both the extracted executable and the install folder are gone.
            if (app.IsStoreApp)
            {
                return false;
            }

            bool installLocationExists = !string.IsNullOrWhiteSpace(app.InstallLocation) && Directory.Exists(app.InstallLocation);
            if (string.IsNullOrWhiteSpace(app.UninstallString))
            {
                return !installLocationExists;
            }

            if (LooksLikeMsiCommand(app.UninstallString))
            {
                return false;
            }

            string executable = ExtractExecutablePath(app.UninstallString);
            if (string.IsNullOrWhiteSpace(executable))
            {
                return false;
            }

            // A bare file name such as "setup.exe /x" has no directory part, so its existence
            // cannot be checked against a real path, and the entry is kept as not stale.
            if (Path.GetDirectoryName(executable) == string.Empty)
            {
                return false;
            }

            return !File.Exists(executable) && !installLocationExists;
        }

        private static string ExtractExecutablePath(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return string.Empty;
            }

            string expanded = Environment.ExpandEnvironmentVariables(command.Trim());
            Match quoted = Regex.Match(expanded, "^\"([^\"]+\\.exe)\"", RegexOptions.IgnoreCase);
            if (quoted.Success)
            {
                return quoted.Groups[1].Value;
            }

            // An unquoted path without spaces. "MsiExec.exe /X{...}" yields "MsiExec.exe", and
            // "C:\Program Files\..." fails here because of the space.
            Match plain = Regex.Match(expanded, "^([^\\s]+\\.exe)", RegexOptions.IgnoreCase);
            if (plain.Success)
            {
                return plain.Groups[1].Value.Trim('"');
            }

            Match embedded = Regex.Match(expanded, "^(.+?\\.exe)(?:\\s|$)", RegexOptions.IgnoreCase);
            return embedded.Success ? embedded.Groups[1].Value.Trim('"') : string.Empty;
        }

        private static string GetApplicationRating(InstalledApplication app)
        {
            if (app == null)
            {
                return "Manual review";
            }

            // The rating is computed once and cached in AppRating; later flag changes are not
            // reflected until AppRating is cleared.
            if (string.IsNullOrWhiteSpace(app.AppRating))
            {
                app.AppRating = BuildApplicationRating(app);
            }

            return app.AppRating;
        }

        private static string GetApplicationRecommendation(InstalledApplication app)
        {
            if (app == null)
            {
                return "Review details before uninstalling.";
            }

            // Cached the same way as the rating, in Recommendation, so it must be cleared to pick
            // up changed flags.
            if (string.IsNullOrWhiteSpace(app.Recommendation))
            {
                app.Recommendation = BuildApplicationRecommendation(app);
            }

            return app.Recommendation;
        }

        /// <summary>
        /// The first matching rule wins, in the order written. The driver, runtime and security
        /// keyword test blocks both keyword categories. So "Xbox Audio" hits "xbox" but also
        /// "audio", skips "Optional consumer", and falls to "Manual review" unless IsMicrosoft is
        /// set. IsMicrosoft is tested before that keyword check, so a Microsoft runtime rates
        /// "Microsoft/review".
        /// </summary>
        private static string BuildApplicationRating(InstalledApplication app)
        {
            if (app == null)
            {
                return "Manual review";
            }

            if (app.IsSystemComponent || app.IsWindowsFeature || app.IsWindowsUpdate)
            {
                return "Protected/system";
            }

            if (app.IsPackageManagerMirror || app.IsDuplicateCandidate)
            {
                return "Duplicate/mirror";
            }

            if (app.IsStale || app.IsOrphanCandidate)
            {
                return "Safe cleanup";
            }

            if (app.IsStartupEntry)
            {
                return "Startup impact";
            }

            if (app.IsPortableCandidate)
            {
                return "Portable candidate";
            }

            if (!LooksLikeDriverRuntimeOrSecurityApp(app) && LooksLikeLikelyBloat(app))
            {
                return "Likely bloat";
            }

            if (!LooksLikeDriverRuntimeOrSecurityApp(app) && LooksLikeOptionalConsumerApp(app))
            {
                return "Optional consumer";
            }

            if (app.IsMicrosoft)
            {
                return "Microsoft/review";
            }

            if (LooksLikeDriverRuntimeOrSecurityApp(app))
            {
                return "Manual review";
            }

            if (!string.IsNullOrWhiteSpace(app.UninstallString) || app.IsStoreApp || app.IsSteamGame || app.IsOculusApp || app.IsPackageManagerEntry || app.HasQuietUninstall)
            {
                return "Normal uninstall";
            }

            return "Manual review";
        }

        private static string BuildApplicationRecommendation(InstalledApplication app)
        {
            // Uses the cached rating when present and otherwise computes it without storing it.
            // Each branch compares exact literals, so any new or renamed rating in
            // BuildApplicationRating needs a matching branch here, or it falls through to the last
            // message.
            string rating = string.IsNullOrWhiteSpace(app.AppRating) ? BuildApplicationRating(app) : app.AppRating;

            if (rating == "Protected/system")
            {
                return "Leave installed unless you intentionally manage this Windows component.";
            }
            if (rating == "Duplicate/mirror")
            {
                return "Prefer the primary uninstall entry; hide mirrors unless auditing package manager records.";
            }
            if (rating == "Safe cleanup")
            {
                return "Good candidate for stale-entry cleanup or leftover scanning after review.";
            }
            if (rating == "Startup impact")
            {
                return "Disable startup first; uninstall only if the app is not used.";
            }
            if (rating == "Portable candidate")
            {
                return "Remove its folder only when this portable tool is intentionally unwanted.";
            }
            if (rating == "Likely bloat")
            {
                return "Good cleanup candidate; review publisher and install location before uninstalling.";
            }
            if (rating == "Optional consumer")
            {
                return "Remove if unwanted; keep if it was intentionally installed or is actively used.";
            }
            if (rating == "Microsoft/review")
            {
                return "Review carefully; Microsoft entries can include required runtimes or platform components.";
            }
            if (rating == "Normal uninstall")
            {
                return app.HasQuietUninstall ? "Use normal uninstall; quiet mode is available when you trust the entry." : "Use normal uninstall and review any prompts.";
            }

            return "Review details before uninstalling; metadata is limited or sensitive.";
        }

        private static bool LooksLikeLikelyBloat(InstalledApplication app)
        {
            // Needles are substrings matched case-insensitively against the normalized text. Short
            // ones such as "tips", "people" or "deals" can also hit inside longer words.
            string text = BuildClassificationText(app);
            return ContainsAnyNormalized(
                text,
                "onedrivephotos",
                "clipchamp",
                "microsoftsolitairecollection",
                "officehub",
                "microsoft365",
                "gethelp",
                "getstarted",
                "tips",
                "feedbackhub",
                "bingnews",
                "bingweather",
                "bingsearch",
                "webexperiencepack",
                "windowswebexperience",
                "widgetsplatformruntime",
                "cortana",
                "people",
                "windowsmaps",
                "mixedreality",
                "devhome",
                "powerautomate",
                "windowsbackup",
                "toolbar",
                "coupon",
                "coupons",
                "shopping",
                "deals",
                "promo",
                "promotion",
                "offers",
                "trialware",
                "wildtangent");
        }

        private static bool LooksLikeOptionalConsumerApp(InstalledApplication app)
        {
            string text = BuildClassificationText(app);
            return ContainsAnyNormalized(
                text,
                "spotify",
                "netflix",
                "tiktok",
                "facebook",
                "instagram",
                "whatsapp",
                "skype",
                "teams",
                "xbox",
                "gamebar",
                "gamingapp",
                "solitaire",
                "weather",
                "news",
                "moviesandtv",
                "zunevideo",
                "zunemusic",
                "mediaplayer",
                "camera",
                "soundrecorder",
                "todo",
                "journal",
                "whiteboard",
                "phonehub",
                "phonelink");
        }

        private static bool LooksLikeDriverRuntimeOrSecurityApp(InstalledApplication app)
        {
            // A hit here overrides both keyword categories above, and short needles such as "amd"
            // or "audio" can match inside unrelated words.
            string text = BuildClassificationText(app);
            return ContainsAnyNormalized(
                text,
                "driver",
                "drivers",
                "bluetooth",
                "wifi",
                "wireless",
                "chipset",
                "realtek",
                "synaptics",
                "qualcomm",
                "broadcom",
                "nvidia",
                "advancedmicrodevices",
                "amd",
                "intel",
                "graphics",
                "audio",
                "printer",
                "firmware",
                "runtime",
                "redistributable",
                "visualc",
                "dotnet",
                "netruntime",
                "security",
                "antivirus",
                "defender",
                "firewall",
                "vpn");
        }

        private static string BuildClassificationText(InstalledApplication app)
        {
            if (app == null)
            {
                return string.Empty;
            }

            // Null fields join as empty strings, and the whole string is normalized once. Because
            // RegistryPath and InstallLocation are included, a keyword that appears only in a
            // path, such as a "Drivers" folder, still counts.
            return NormalizeFolderName(string.Join(" ", new[]
            {
                app.DisplayName,
                app.RawDisplayName,
                app.Publisher,
                app.RawPublisher,
                app.StorePackageFullName,
                app.PackageManagerId,
                app.RegistryPath,
                app.InstallLocation,
                app.MsiProductCode,
                app.MsiInstalledFilesSummary
            }));
        }

        private static bool ContainsAnyNormalized(string normalizedText, params string[] normalizedNeedles)
        {
            string haystack = normalizedText ?? string.Empty;
            foreach (string needle in normalizedNeedles)
            {
                // Blank needles are skipped, and the method returns on the first hit.
                if (!string.IsNullOrWhiteSpace(needle) && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Flags are listed in a fixed order, joined with ", ", and "Normal" is used only when none
        /// apply. "Update" appears at most once: from IsWindowsUpdate, or from IsUpdate only when
        /// it is not a Windows update. A quiet-capable stale Microsoft entry gives "Microsoft,
        /// Quiet, Stale".
        /// </summary>
        private static string BuildFlags(InstalledApplication app)
        {
            List<string> parts = new List<string>();
            if (app.IsStoreApp) parts.Add("Store");
            if (app.IsWindowsFeature) parts.Add("Feature");
            if (app.IsWindowsUpdate) parts.Add("Update");
            if (app.IsStartupEntry) parts.Add("Startup");
            if (app.IsSteamGame) parts.Add("Steam");
            if (app.IsOculusApp) parts.Add("Oculus");
            if (app.IsPortableCandidate) parts.Add("Portable");
            // Package-manager entries contribute the manager's own name rather than a fixed label.
            if (app.IsPackageManagerEntry) parts.Add(app.PackageManagerName);
            if (app.IsOrphanCandidate) parts.Add("Orphan");
            if (app.IsDuplicateCandidate) parts.Add("Duplicate");
            if (app.IsPackageManagerMirror) parts.Add("Mirror");
            if (IsMsiProductCodeUninstallable(app)) parts.Add("MSI");
            if (app.MsiInstalledFileCount > 0) parts.Add("MSI files");
            if (app.IsMicrosoft) parts.Add("Microsoft");
            if (app.IsSystemComponent) parts.Add("System");
            if (app.IsUpdate && !app.IsWindowsUpdate) parts.Add("Update");
            if (app.HasQuietUninstall) parts.Add("Quiet");
            if (app.IsStale) parts.Add("Stale");
            if (parts.Count == 0) parts.Add("Normal");
            return string.Join(", ", parts.ToArray());
        }

        private static string BuildRemovalStatus(InstalledApplication app)
        {
            // The first match wins and cautions come first. So a stale Microsoft entry shows
            // "Caution: Microsoft entry", not "Stale entry".
            if (app.IsSystemComponent) return "Caution: system entry";
            if (app.IsWindowsUpdate) return "Caution: Windows update";
            if (app.IsWindowsFeature) return "Caution: Windows feature";
            if (app.IsPackageManagerMirror) return "Mirror: use primary entry";
            if (app.IsMicrosoft) return "Caution: Microsoft entry";
            if (app.IsStale) return "Stale entry";
            if (app.IsOrphanCandidate) return "Orphan candidate";
            if (app.IsPortableCandidate) return "Portable target";
            // Startup entries are told apart by service name first, then task name.
            if (app.IsStartupEntry)
            {
                if (!string.IsNullOrWhiteSpace(app.StartupServiceName)) return "Startup service";
                if (!string.IsNullOrWhiteSpace(app.StartupTaskName)) return "Startup task";
                return "Startup entry";
            }
            if (app.HasQuietUninstall) return "Ready: quiet capable";
            return "Ready";
        }

        private static bool IsRecommendedBulkUninstallTarget(InstalledApplication app)
        {
            if (app == null)
            {
                return false;
            }

            // Protected and mirror entries are excluded before the rating is consulted, so keyword
            // matches can never select them.
            if (app.IsSystemComponent || app.IsWindowsFeature || app.IsWindowsUpdate || app.IsPackageManagerMirror)
            {
                return false;
            }

            string rating = GetApplicationRating(app);
            if (rating.Equals("Likely bloat", StringComparison.OrdinalIgnoreCase) || rating.Equals("Safe cleanup", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // This catches stale or orphan entries whose rating is something else. A stale
            // duplicate candidate rates "Duplicate/mirror", yet it is still recommended here.
            return app.IsStale || app.IsOrphanCandidate;
        }

        private static bool IsInvalidUninstallerEntry(InstalledApplication app)
        {
            if (app == null)
            {
                return false;
            }

            // Stale, portable and Oculus entries count as invalid before any command is analyzed.
            if (app.IsStale || app.IsPortableCandidate || app.IsOculusApp)
            {
                return true;
            }

            if (!HasUsableUninstallAction(app, false))
            {
                return true;
            }

            // The warning is matched by its wording, so these phrases must stay in step with the
            // text AnalyzeUninstallCommand produces.
            UninstallCommandAnalysis analysis = AnalyzeUninstallCommand(app, false);
            return analysis.Warning.IndexOf("appears missing", StringComparison.OrdinalIgnoreCase) >= 0 ||
                analysis.Warning.IndexOf("No uninstall command", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool MatchesSelectionPreset(InstalledApplication app, string preset)
        {
            if (app == null)
            {
                return false;
            }

            // The preset is trimmed and lowercased, so " Likely-Bloat " still matches. Fetching
            // the rating here also caches it on the app.
            string normalizedPreset = (preset ?? string.Empty).Trim().ToLowerInvariant();
            string rating = GetApplicationRating(app);
            switch (normalizedPreset)
            {
                case "recommended":
                    return IsRecommendedBulkUninstallTarget(app);
                case "likely-bloat":
                    return rating.Equals("Likely bloat", StringComparison.OrdinalIgnoreCase);
                case "safe-cleanup":
                    return rating.Equals("Safe cleanup", StringComparison.OrdinalIgnoreCase) || app.IsStale || app.IsOrphanCandidate;
                case "optional-consumer":
                    return rating.Equals("Optional consumer", StringComparison.OrdinalIgnoreCase);
                case "startup":
                    return app.IsStartupEntry || rating.Equals("Startup impact", StringComparison.OrdinalIgnoreCase);
                case "portable":
                    return app.IsPortableCandidate || rating.Equals("Portable candidate", StringComparison.OrdinalIgnoreCase);
                case "quiet-non-microsoft":
                    return app.HasQuietUninstall && !app.IsMicrosoft && !app.IsSystemComponent && !app.IsWindowsFeature && !app.IsWindowsUpdate && !app.IsPackageManagerMirror;
                case "package-manager":
                    return app.IsPackageManagerEntry;
                case "invalid":
                    return IsInvalidUninstallerEntry(app);
                // Warnings come from the rating or from RemovalStatus text containing "Caution" or
                // "Mirror", so the BuildRemovalStatus wording feeds this preset.
                case "warnings":
                    return rating.Equals("Protected/system", StringComparison.OrdinalIgnoreCase) ||
                        rating.Equals("Microsoft/review", StringComparison.OrdinalIgnoreCase) ||
                        rating.Equals("Duplicate/mirror", StringComparison.OrdinalIgnoreCase) ||
                        rating.Equals("Manual review", StringComparison.OrdinalIgnoreCase) ||
                        ContainsIgnoreCase(app.RemovalStatus, "Caution") ||
                        ContainsIgnoreCase(app.RemovalStatus, "Mirror");
                // An unknown preset name selects nothing.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the string that identifies where the entry lives, chosen by the first matching
        /// type. The order matters because an entry can carry several flags: a Store app that is
        /// also a startup entry gets its package full name. Startup entries prefer the shortcut
        /// path and fall back to the registry path.
        /// </summary>
        private static string EntryLocator(InstalledApplication app)
        {
            if (app.IsStoreApp) return app.StorePackageFullName;
            if (app.IsWindowsFeature) return app.WindowsFeatureName;
            if (app.IsWindowsUpdate) return app.WindowsUpdateId;
            if (app.IsStartupEntry) return string.IsNullOrWhiteSpace(app.StartupShortcutPath) ? app.RegistryPath : app.StartupShortcutPath;
            if (app.IsPackageManagerEntry) return app.PackageManagerName + ":" + app.PackageManagerId;
            if (app.IsSteamGame) return "steam://uninstall/" + app.SteamAppId;
            if (app.IsOculusApp) return "Oculus:" + app.OculusAppId;
            if (app.IsPortableCandidate) return app.PortableExecutablePath;
            return app.RegistryPath;
        }
    }
}
