/*
 * Saves the form's app list as tab-separated snapshot files, compares a snapshot with the live
 * list, and restores disabled startup entries from XML backups. Both sides of a comparison become
 * case-insensitive dictionaries keyed by BuildInventorySnapshotKey, with duplicates suffixed by
 * AddInventorySnapshotEntry. The install monitor is two calls: StartInstallMonitor writes a
 * baseline at a fixed path, then FinishInstallMonitor compares it with the refreshed list, checks
 * rows with new keys and saves a timestamped report. RestoreStartupBackupFile reapplies a
 * shortcut, registry value, scheduled task or service start mode according to the backup's type
 * attribute.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using static EvteZo.MainForm;

namespace EvteZo
{
    internal sealed partial class UninstallerForm : Form
    {
        /// <summary>
        /// Lets the user pick a file and writes installedApps to it through WriteInventorySnapshot.
        /// An empty inventory is refused before any dialog opens, so this path never writes a
        /// snapshot that has no app rows.
        /// </summary>
        private void SaveInventorySnapshot()
        {
            if (installedApps.Count == 0)
            {
                MessageBox.Show(this, "Refresh the app inventory first.", "No app inventory", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog saveDialog = new SaveFileDialog())
            {
                saveDialog.Title = "Save app inventory snapshot";
                saveDialog.Filter = "Solbevia inventory snapshots (*.solbevia-app-snapshot.tsv)|*.solbevia-app-snapshot.tsv|TSV files (*.tsv)|*.tsv|All files (*.*)|*.*";
                // The default name carries a local timestamp to the second and ends with the same
                // double extension that the first filter entry matches, so the file shows up under
                // that filter.
                saveDialog.FileName = "solbevia-app-snapshot-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".solbevia-app-snapshot.tsv";

                if (saveDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                WriteInventorySnapshot(saveDialog.FileName, installedApps);
                Log("Saved app inventory snapshot to " + saveDialog.FileName, "OK");
                SetStatus("Saved inventory snapshot.");
            }
        }

        /// <summary>
        /// Compares a chosen snapshot file (the "before") with the live inventory (the "current")
        /// and shows the report in detailsBox. It then sets each list row's check state to whether
        /// that row's key was absent from the file, so rows checked earlier are unchecked unless
        /// they are new.
        /// </summary>
        private void CompareInventorySnapshot()
        {
            if (installedApps.Count == 0)
            {
                MessageBox.Show(this, "Refresh the app inventory first.", "No app inventory", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (OpenFileDialog openDialog = new OpenFileDialog())
            {
                openDialog.Title = "Compare app inventory snapshot";
                openDialog.Filter = "Solbevia inventory snapshots (*.solbevia-app-snapshot.tsv;*.tsv;*.txt)|*.solbevia-app-snapshot.tsv;*.tsv;*.txt|All files (*.*)|*.*";

                if (openDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // Both sides are dictionaries keyed by the case-insensitive snapshot key, so the
                // comparison is a plain key lookup.
                Dictionary<string, InventorySnapshotEntry> before = ReadInventorySnapshot(openDialog.FileName);
                Dictionary<string, InventorySnapshotEntry> current = BuildInventorySnapshotDictionary(installedApps);
                HashSet<string> addedKeys;
                int addedCount;
                int removedCount;
                int changedCount;
                // The out parameters return the set of added keys and the three counts alongside
                // the report text.
                string report = BuildInventorySnapshotComparisonReport(before, current, out addedKeys, out addedCount, out removedCount, out changedCount);
                detailsBox.Text = report;

                int checkedCount = 0;
                foreach (ListViewItem listItem in appsListView.Items)
                {
                    // Rows whose Tag is not an InstalledApplication are skipped and keep their
                    // current check state.
                    InstalledApplication app = listItem.Tag as InstalledApplication;
                    if (app == null)
                    {
                        continue;
                    }

                    // The row's key is recomputed with BuildInventorySnapshotKey, the same
                    // function the "current" dictionary was built from.
                    bool isAdded = addedKeys.Contains(BuildInventorySnapshotKey(app));
                    listItem.Checked = isAdded;
                    if (isAdded)
                    {
                        checkedCount++;
                    }
                }

                Log("Compared app inventory snapshot " + openDialog.FileName + ". Added=" + addedCount + ", Removed=" + removedCount + ", Changed=" + changedCount + ".", "OK");
                // checkedCount can be lower than addedCount, because only rows present in
                // appsListView are counted.
                SetStatus("Snapshot compared. Added: " + addedCount + ", removed: " + removedCount + ", changed: " + changedCount + ". " + checkedCount + " visible added app(s) checked.");
            }
        }

        /// <summary>
        /// Writes the current inventory to the fixed baseline path, replacing any earlier baseline,
        /// and tells the user the remaining steps. Nothing runs in the background: the monitor
        /// consists of this saved file plus a later call to FinishInstallMonitor.
        /// </summary>
        private void StartInstallMonitor()
        {
            if (installedApps.Count == 0)
            {
                MessageBox.Show(this, "Refresh the app inventory first, then start the install monitor.", "No app inventory", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string baselinePath = GetInstallMonitorBaselineFile();
            // The log directory may not exist yet. CreateDirectory does nothing when it already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(baselinePath));
            WriteInventorySnapshot(baselinePath, installedApps);
            Log("Install monitor baseline saved to " + baselinePath, "OK");
            SetStatus("Install monitor baseline saved. Install the target app, refresh, then finish the monitor.");
            MessageBox.Show(this, "Baseline saved. Install the app you want to monitor, return here, click Refresh, then choose Snapshots > Finish Install Monitor.", "Install monitor started", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// This is the second half of the monitor. The baseline must exist and the inventory must
        /// be loaded, because the user is expected to refresh after installing. The baseline file
        /// is left in place, so finishing again compares against the same baseline until
        /// ClearInstallMonitorBaseline deletes it.
        /// </summary>
        private void FinishInstallMonitor()
        {
            string baselinePath = GetInstallMonitorBaselineFile();
            if (!File.Exists(baselinePath))
            {
                MessageBox.Show(this, "No install monitor baseline exists yet. Choose Snapshots > Start Install Monitor first.", "No monitor baseline", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (installedApps.Count == 0)
            {
                MessageBox.Show(this, "Refresh the app inventory first, then finish the install monitor.", "No app inventory", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Dictionary<string, InventorySnapshotEntry> before = ReadInventorySnapshot(baselinePath);
            Dictionary<string, InventorySnapshotEntry> current = BuildInventorySnapshotDictionary(installedApps);
            HashSet<string> addedKeys;
            int addedCount;
            int removedCount;
            int changedCount;
            // The monitor report embeds the same comparison that CompareInventorySnapshot
            // produces, with the baseline as the "before" side.
            string report = BuildInstallMonitorReport(baselinePath, before, current, out addedKeys, out addedCount, out removedCount, out changedCount);
            detailsBox.Text = report;
            // Checks the rows with added keys, unchecks the rest and refreshes the selected-count
            // display.
            int checkedCount = CheckAppsBySnapshotKeys(addedKeys);
            // Each finish writes a new report file named by the current second, so reports
            // accumulate in the log directory.
            string reportPath = SaveInstallMonitorReport(report);

            Log("Install monitor finished. Added=" + addedCount + ", Removed=" + removedCount + ", Changed=" + changedCount + ". Report: " + reportPath, "OK");
            SetStatus("Install monitor finished. Added: " + addedCount + ", removed: " + removedCount + ", changed: " + changedCount + ". " + checkedCount + " visible added app(s) checked.");
            MessageBox.Show(this, "Install monitor finished. Newly added visible apps were checked for review." + Environment.NewLine + Environment.NewLine + "Report saved to:" + Environment.NewLine + reportPath, "Install monitor finished", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Deletes the baseline, so FinishInstallMonitor refuses to run until StartInstallMonitor
        /// writes a new one.
        /// </summary>
        private void ClearInstallMonitorBaseline()
        {
            string baselinePath = GetInstallMonitorBaselineFile();
            if (File.Exists(baselinePath))
            {
                File.Delete(baselinePath);
                Log("Install monitor baseline cleared.", "OK");
                SetStatus("Install monitor baseline cleared.");
            }
            else
            {
                SetStatus("No install monitor baseline was present.");
            }
        }

        /// <summary>
        /// Sets every tagged list row's check state to whether its recomputed snapshot key is in
        /// keys, and returns how many rows ended up checked. Rows without an InstalledApplication
        /// tag are left alone.
        /// </summary>
        private int CheckAppsBySnapshotKeys(HashSet<string> keys)
        {
            int checkedCount = 0;
            foreach (ListViewItem listItem in appsListView.Items)
            {
                InstalledApplication app = listItem.Tag as InstalledApplication;
                if (app == null)
                {
                    continue;
                }

                bool shouldCheck = keys.Contains(BuildInventorySnapshotKey(app));
                listItem.Checked = shouldCheck;
                if (shouldCheck)
                {
                    checkedCount++;
                }
            }

            UpdateSelectedCount();
            return checkedCount;
        }

        /// <summary>
        /// The file name is fixed, so only one baseline exists at a time and each
        /// StartInstallMonitor call overwrites it.
        /// </summary>
        private static string GetInstallMonitorBaselineFile()
        {
            return Path.Combine(GetUninstallerLogDirectory(), "install-monitor-baseline.solbevia-app-snapshot.tsv");
        }

        /// <summary>
        /// Creates the log directory if needed and writes the report as UTF-8 without a byte order
        /// mark, returning the full path so it can be logged and shown.
        /// </summary>
        private static string SaveInstallMonitorReport(string report)
        {
            string root = GetUninstallerLogDirectory();
            Directory.CreateDirectory(root);
            string fileName = Path.Combine(root, "install-monitor-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            File.WriteAllText(fileName, report, new UTF8Encoding(false));
            return fileName;
        }

        /// <summary>
        /// Writes two "#" comment lines, a header row whose first column is "key", then one
        /// tab-separated row of nine columns per entry, sorted by name. ReadInventorySnapshot skips
        /// exactly those markers and reads columns by index, so the column order here and the
        /// indices there must stay in step.
        /// </summary>
        private static void WriteInventorySnapshot(string fileName, IEnumerable<InstalledApplication> apps)
        {
            List<string> lines = new List<string>();
            lines.Add("# EvteZo app inventory snapshot");
            lines.Add("# Saved " + DateTime.Now.ToString("s"));
            lines.Add("key\tname\tpublisher\tversion\ttype\trating\tstatus\tsource\tentry");

            // Going through the dictionary applies duplicate suffixing, so each written key is
            // unique and reading the file back yields the same keys.
            Dictionary<string, InventorySnapshotEntry> entries = BuildInventorySnapshotDictionary(apps);
            foreach (InventorySnapshotEntry entry in entries.Values.OrderBy(item => item.Name))
            {
                // Every field is escaped so that no value can contain a tab or line break, which
                // would shift the columns or split the row.
                lines.Add(string.Join("\t", new string[]
                {
                    SnapshotEscape(entry.Key),
                    SnapshotEscape(entry.Name),
                    SnapshotEscape(entry.Publisher),
                    SnapshotEscape(entry.Version),
                    SnapshotEscape(entry.Type),
                    SnapshotEscape(entry.Rating),
                    SnapshotEscape(entry.Status),
                    SnapshotEscape(entry.Source),
                    SnapshotEscape(entry.Entry)
                }));
            }

            // File.WriteAllLines replaces an existing file at this path.
            File.WriteAllLines(fileName, lines.ToArray(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Parses a snapshot file back into a case-insensitive dictionary. Blank lines, "#" lines
        /// and the "key" header row are skipped. A row with fewer than nine columns leaves the
        /// missing fields empty, so a row holding only "Foo" gets Key "Foo" and every other field
        /// empty. Each field is trimmed.
        /// </summary>
        private static Dictionary<string, InventorySnapshotEntry> ReadInventorySnapshot(string fileName)
        {
            Dictionary<string, InventorySnapshotEntry> entries = new Dictionary<string, InventorySnapshotEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawLine in File.ReadAllLines(fileName))
            {
                if (string.IsNullOrWhiteSpace(rawLine) || rawLine.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                // Split keeps empty fields, so consecutive tabs still map each value to its
                // correct column index.
                string[] columns = rawLine.Split(new char[] { '\t' });
                if (columns.Length == 0 || columns[0].Equals("key", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                InventorySnapshotEntry entry = new InventorySnapshotEntry();
                entry.Key = columns.Length > 0 ? columns[0].Trim() : string.Empty;
                entry.Name = columns.Length > 1 ? columns[1].Trim() : string.Empty;
                entry.Publisher = columns.Length > 2 ? columns[2].Trim() : string.Empty;
                entry.Version = columns.Length > 3 ? columns[3].Trim() : string.Empty;
                entry.Type = columns.Length > 4 ? columns[4].Trim() : string.Empty;
                entry.Rating = columns.Length > 5 ? columns[5].Trim() : string.Empty;
                entry.Status = columns.Length > 6 ? columns[6].Trim() : string.Empty;
                entry.Source = columns.Length > 7 ? columns[7].Trim() : string.Empty;
                entry.Entry = columns.Length > 8 ? columns[8].Trim() : string.Empty;
                // A row with an empty key column gets the same name|publisher|type key that
                // BuildInventorySnapshotKey falls back to. This lets such a row match a live app
                // that has no Id and no locator.
                if (string.IsNullOrWhiteSpace(entry.Key))
                {
                    entry.Key = NormalizeFolderName(entry.Name + "|" + entry.Publisher + "|" + entry.Type);
                }

                // Duplicates within the file get "#2", "#3" suffixes here, just as on the live
                // side.
                AddInventorySnapshotEntry(entries, entry);
            }

            return entries;
        }

        /// <summary>
        /// Builds the live side of a comparison. Entries are added in the order that apps
        /// enumerates them, and that order decides which duplicate gets which suffix.
        /// </summary>
        private static Dictionary<string, InventorySnapshotEntry> BuildInventorySnapshotDictionary(IEnumerable<InstalledApplication> apps)
        {
            Dictionary<string, InventorySnapshotEntry> entries = new Dictionary<string, InventorySnapshotEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (InstalledApplication app in apps)
            {
                AddInventorySnapshotEntry(entries, BuildInventorySnapshotEntry(app));
            }

            return entries;
        }

        /// <summary>
        /// Copies display fields from the app. The key is computed, and Rating and Entry come from
        /// GetApplicationRating and EntryLocator rather than from stored properties.
        /// </summary>
        private static InventorySnapshotEntry BuildInventorySnapshotEntry(InstalledApplication app)
        {
            InventorySnapshotEntry entry = new InventorySnapshotEntry();
            entry.Key = BuildInventorySnapshotKey(app);
            entry.Name = app.DisplayName;
            entry.Publisher = app.Publisher;
            entry.Version = app.DisplayVersion;
            entry.Type = app.Type;
            entry.Rating = GetApplicationRating(app);
            entry.Status = app.RemovalStatus;
            entry.Source = app.Source;
            entry.Entry = EntryLocator(app);
            return entry;
        }

        /// <summary>
        /// Picks an identifier in three steps. The trimmed Id comes first. Next is the trimmed
        /// entry locator, prefixed with the type passed through FirstNonEmpty with "Entry" as the
        /// fallback. Last is NormalizeFolderName of name|publisher|type. A null app gives
        /// "unknown", the same base key that AddInventorySnapshotEntry uses for blank keys.
        /// </summary>
        private static string BuildInventorySnapshotKey(InstalledApplication app)
        {
            if (app == null)
            {
                return "unknown";
            }

            if (!string.IsNullOrWhiteSpace(app.Id))
            {
                return app.Id.Trim();
            }

            string locator = EntryLocator(app);
            if (!string.IsNullOrWhiteSpace(locator))
            {
                return FirstNonEmpty(app.Type, "Entry", "Entry") + "|" + locator.Trim();
            }

            return NormalizeFolderName(app.DisplayName + "|" + app.Publisher + "|" + app.Type);
        }

        /// <summary>
        /// Inserts the entry under its key, or under the first free "key#n" starting at n = 2, and
        /// writes the final key back into the entry. Adding three entries keyed "X" stores "X",
        /// "X#2" and "X#3". A blank key becomes "unknown" first. Lookups ignore case, so "x" added
        /// after "X" becomes "x#2".
        /// </summary>
        private static void AddInventorySnapshotEntry(Dictionary<string, InventorySnapshotEntry> entries, InventorySnapshotEntry entry)
        {
            string baseKey = string.IsNullOrWhiteSpace(entry.Key) ? "unknown" : entry.Key;
            string key = baseKey;
            int suffix = 2;
            while (entries.ContainsKey(key))
            {
                key = baseKey + "#" + suffix.ToString(CultureInfo.InvariantCulture);
                suffix++;
            }

            entry.Key = key;
            entries[key] = entry;
        }

        /// <summary>
        /// Classifies each key as added (only in current), removed (only in before) or changed (in
        /// both, with a differing name, publisher, version, type or entry). Differences in rating,
        /// status and source are not reported. Added keys are returned so callers can check the
        /// matching rows.
        /// </summary>
        private static string BuildInventorySnapshotComparisonReport(Dictionary<string, InventorySnapshotEntry> before, Dictionary<string, InventorySnapshotEntry> current, out HashSet<string> addedKeys, out int addedCount, out int removedCount, out int changedCount)
        {
            addedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> added = new List<string>();
            List<string> removed = new List<string>();
            List<string> changed = new List<string>();

            // Ordering by name makes the report lines alphabetical instead of following dictionary
            // order.
            foreach (KeyValuePair<string, InventorySnapshotEntry> pair in current.OrderBy(item => item.Value.Name))
            {
                InventorySnapshotEntry previous;
                if (!before.TryGetValue(pair.Key, out previous))
                {
                    addedKeys.Add(pair.Key);
                    added.Add(FormatSnapshotEntry(pair.Value));
                    continue;
                }

                string difference = DescribeSnapshotDifference(previous, pair.Value);
                if (!string.IsNullOrWhiteSpace(difference))
                {
                    changed.Add(difference);
                }
            }

            // A second pass over the baseline is needed, because removed keys never appear while
            // iterating current.
            foreach (KeyValuePair<string, InventorySnapshotEntry> pair in before.OrderBy(item => item.Value.Name))
            {
                if (!current.ContainsKey(pair.Key))
                {
                    removed.Add(FormatSnapshotEntry(pair.Value));
                }
            }

            // The counts are the full list sizes, taken before AppendSnapshotSection truncates a
            // section to 200 lines.
            addedCount = added.Count;
            removedCount = removed.Count;
            changedCount = changed.Count;

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Inventory snapshot comparison");
            builder.AppendLine("=============================");
            builder.AppendLine();
            builder.AppendLine("Added: " + addedCount);
            builder.AppendLine("Removed: " + removedCount);
            builder.AppendLine("Changed: " + changedCount);
            builder.AppendLine();

            AppendSnapshotSection(builder, "Added apps", added);
            AppendSnapshotSection(builder, "Removed apps", removed);
            AppendSnapshotSection(builder, "Changed apps", changed);

            return builder.ToString();
        }

        /// <summary>
        /// Wraps the plain comparison report with a heading, the baseline path and the finish time.
        /// The out values pass straight through from BuildInventorySnapshotComparisonReport.
        /// </summary>
        private static string BuildInstallMonitorReport(string baselinePath, Dictionary<string, InventorySnapshotEntry> before, Dictionary<string, InventorySnapshotEntry> current, out HashSet<string> addedKeys, out int addedCount, out int removedCount, out int changedCount)
        {
            string comparison = BuildInventorySnapshotComparisonReport(before, current, out addedKeys, out addedCount, out removedCount, out changedCount);
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Install monitor report");
            builder.AppendLine("======================");
            builder.AppendLine();
            builder.AppendLine("Baseline: " + baselinePath);
            // "s" is the sortable ISO 8601 pattern, which gives local time with no zone offset.
            builder.AppendLine("Finished: " + DateTime.Now.ToString("s"));
            builder.AppendLine("Review: newly added visible apps are automatically checked, but nothing is removed until you run the uninstall queue.");
            builder.AppendLine();
            builder.AppendLine(comparison);
            return builder.ToString();
        }

        /// <summary>
        /// Writes a titled section underlined with dashes of the same length. An empty section
        /// prints "None.", and a long one is capped at 200 items. With 250 lines, items 0 to 199
        /// are written, followed by "- ... 50 more".
        /// </summary>
        private static void AppendSnapshotSection(StringBuilder builder, string title, List<string> lines)
        {
            builder.AppendLine(title);
            builder.AppendLine(new string('-', title.Length));
            if (lines.Count == 0)
            {
                builder.AppendLine("None.");
                builder.AppendLine();
                return;
            }

            int limit = Math.Min(200, lines.Count);
            for (int i = 0; i < limit; i++)
            {
                builder.AppendLine("- " + lines[i]);
            }

            if (lines.Count > limit)
            {
                builder.AppendLine("- ... " + (lines.Count - limit) + " more");
            }

            builder.AppendLine();
        }

        /// <summary>
        /// Returns an empty string when the five compared fields match, ignoring case and
        /// surrounding spaces. Otherwise it returns the current entry's summary followed by each
        /// change, for example version: "1.0" -&gt; "1.1".
        /// </summary>
        private static string DescribeSnapshotDifference(InventorySnapshotEntry previous, InventorySnapshotEntry current)
        {
            List<string> changes = new List<string>();
            AddSnapshotFieldChange(changes, "name", previous.Name, current.Name);
            AddSnapshotFieldChange(changes, "publisher", previous.Publisher, current.Publisher);
            AddSnapshotFieldChange(changes, "version", previous.Version, current.Version);
            AddSnapshotFieldChange(changes, "type", previous.Type, current.Type);
            AddSnapshotFieldChange(changes, "entry", previous.Entry, current.Entry);

            if (changes.Count == 0)
            {
                return string.Empty;
            }

            return FormatSnapshotEntry(current) + " | " + string.Join("; ", changes.ToArray());
        }

        /// <summary>
        /// Null is treated as empty and both values are trimmed before a case-insensitive compare,
        /// so "Foo " versus "foo" does not count as a change.
        /// </summary>
        private static void AddSnapshotFieldChange(List<string> changes, string label, string previous, string current)
        {
            string oldValue = (previous ?? string.Empty).Trim();
            string newValue = (current ?? string.Empty).Trim();
            if (oldValue.Equals(newValue, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            changes.Add(label + ": \"" + oldValue + "\" -> \"" + newValue + "\"");
        }

        /// <summary>
        /// Builds the summary line used in all three report sections. An empty publisher, version
        /// or rating gets a readable placeholder, while Name and Type are printed as they are.
        /// </summary>
        private static string FormatSnapshotEntry(InventorySnapshotEntry entry)
        {
            string publisher = string.IsNullOrWhiteSpace(entry.Publisher) ? "Unknown publisher" : entry.Publisher;
            string version = string.IsNullOrWhiteSpace(entry.Version) ? "no version" : entry.Version;
            string rating = string.IsNullOrWhiteSpace(entry.Rating) ? "unrated" : entry.Rating;
            return entry.Name + " | " + publisher + " | " + version + " | " + entry.Type + " | " + rating;
        }

        /// <summary>
        /// Keeps each field on one line and inside its column by turning tabs and line breaks into
        /// spaces; null becomes empty. For example, "a\tb\r\n" becomes "a b" after the trim.
        /// </summary>
        private static string SnapshotEscape(string value)
        {
            return (value ?? string.Empty).Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Opens the focused app's install folder through the shell, and only when that folder
        /// currently exists.
        /// </summary>
        private void OpenSelectedInstallLocation()
        {
            InstalledApplication app = GetFocusedApp();
            if (app == null || string.IsNullOrWhiteSpace(app.InstallLocation) || !Directory.Exists(app.InstallLocation))
            {
                MessageBox.Show(this, "The selected app does not have an existing install folder.", "No install folder", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // With UseShellExecute, the shell opens the folder path in the default folder viewer.
            Process.Start(new ProcessStartInfo(app.InstallLocation) { UseShellExecute = true });
        }

        /// <summary>
        /// Opens the tool that manages the focused entry. Entries with a task name open Task
        /// Scheduler, entries with a service name open the Services console, and all others open
        /// Registry Editor at the entry's key. The task check runs first, so an entry that has both
        /// names opens Task Scheduler.
        /// </summary>
        private void OpenSelectedRegistryEntry()
        {
            InstalledApplication app = GetFocusedApp();
            if (app != null && !string.IsNullOrWhiteSpace(app.StartupTaskName))
            {
                // Scheduled tasks use the Task Scheduler MMC rather than regedit.
                Process.Start(new ProcessStartInfo("taskschd.msc") { UseShellExecute = true });
                return;
            }

            if (app != null && !string.IsNullOrWhiteSpace(app.StartupServiceName))
            {
                // Service entries use the Services MMC rather than regedit.
                Process.Start(new ProcessStartInfo("services.msc") { UseShellExecute = true });
                return;
            }

            // Startup entries with a subkey build the path from the hive prefix and the subkey;
            // every other entry uses its stored RegistryPath. A null app yields an empty path and
            // the message below.
            string path = app == null ? string.Empty : (app.IsStartupEntry && !string.IsNullOrWhiteSpace(app.RegistrySubKey) ? RegistryHivePrefix(app.RegistryHive) + "\\" + app.RegistrySubKey : app.RegistryPath);
            if (app == null || string.IsNullOrWhiteSpace(path))
            {
                MessageBox.Show(this, "The selected entry does not have a registry key.", "No registry key", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Registry Editor reopens at the key stored in its LastKey value, so writing that
                // value before launch makes regedit start at this entry. CreateSubKey opens the
                // key, or creates it when missing.
                using (RegistryKey lastKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit"))
                {
                    lastKey.SetValue("LastKey", RegistryPathForRegedit(path), RegistryValueKind.String);
                }
                Process.Start(new ProcessStartInfo("regedit.exe") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Failures writing LastKey or starting regedit are shown to the user rather than
                // thrown.
                MessageBox.Show(this, ex.Message, "Open Registry", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Processes only checked rows that are startup entries, and only after a Yes/No
        /// confirmation. Each entry has its own try/catch, so one failure marks that row "Failed"
        /// and the loop continues with the rest.
        /// </summary>
        private void DisableSelectedStartupEntries()
        {
            List<InstalledApplication> selectedStartupEntries = GetCheckedApps().Where(app => app.IsStartupEntry).ToList();
            if (selectedStartupEntries.Count == 0)
            {
                MessageBox.Show(this, "Select one or more Startup entries first.", "No startup entries selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DialogResult confirm = MessageBox.Show(this, "Disable " + selectedStartupEntries.Count + " startup entry/entries?" + Environment.NewLine + Environment.NewLine + "Solbevia will save a restorable startup backup first.", "Confirm startup disable", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            foreach (InstalledApplication app in selectedStartupEntries)
            {
                try
                {
                    DisableStartupEntry(app);
                    SetAppRowStatus(app, "Startup disabled");
                    Log("Disabled startup entry for " + app.DisplayName + ".", "OK");
                }
                catch (Exception ex)
                {
                    SetAppRowStatus(app, "Failed");
                    Log("Could not disable startup entry for " + app.DisplayName + ": " + ex.Message, "ERROR");
                }
            }
        }

        /// <summary>
        /// Lets the user choose a backup file and restores it. On success it refreshes the
        /// inventory; any exception from restoring is logged and shown instead of propagating.
        /// </summary>
        private void RestoreStartupBackup()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Restore startup backup";
                dialog.Filter = "Solbevia startup backups (*.solbevia-startup-backup.xml)|*.solbevia-startup-backup.xml|XML files (*.xml)|*.xml|All files (*.*)|*.*";
                string backupRoot = GetStartupBackupDirectory();
                // InitialDirectory is set only when the backup directory already exists; otherwise
                // the dialog uses its own default.
                if (Directory.Exists(backupRoot))
                {
                    dialog.InitialDirectory = backupRoot;
                }

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    RestoreStartupBackupFile(dialog.FileName);
                    Log("Restored startup backup from " + dialog.FileName, "OK");
                    SetStatus("Startup backup restored. Refreshing inventory...");
                    // Refreshing rebuilds the app list, so the restored entry appears with its
                    // current state.
                    RefreshInstalledApps();
                }
                catch (Exception ex)
                {
                    Log("Could not restore startup backup: " + ex.Message, "ERROR");
                    MessageBox.Show(this, ex.Message, "Restore startup backup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Reads one backup file and reapplies it according to the root's type attribute:
        /// "shortcut", "registry", "scheduled-task" or "service". Each branch checks its own fields
        /// and throws InvalidOperationException with a message that RestoreStartupBackup displays.
        /// Any other type value throws as well.
        /// </summary>
        private static void RestoreStartupBackupFile(string metadataPath)
        {
            XmlDocument doc = new XmlDocument();
            // A null XmlResolver stops the loader from fetching external entities or DTDs that the
            // file references.
            doc.XmlResolver = null;
            doc.Load(metadataPath);
            XmlElement root = doc.DocumentElement;
            // The root element name is compared ignoring case. A missing or different root stops
            // the restore before anything is changed.
            if (root == null || !root.Name.Equals("solbeviaStartupBackup", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("This is not a Solbevia startup backup file.");
            }

            string type = XmlAttribute(root, "type");
            if (type.Equals("shortcut", StringComparison.OrdinalIgnoreCase))
            {
                XmlNode shortcutNode = root.SelectSingleNode("shortcut");
                string sourcePath = XmlAttribute(shortcutNode, "sourcePath");
                string backupPath = XmlAttribute(shortcutNode, "backupPath");
                // The backup copy must exist on disk, because the XML holds only the paths to it.
                if (string.IsNullOrWhiteSpace(sourcePath) || string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
                {
                    throw new InvalidOperationException("The shortcut backup file is missing or incomplete.");
                }
                // An existing shortcut at the original location is never replaced.
                if (File.Exists(sourcePath))
                {
                    throw new InvalidOperationException("The startup shortcut already exists. Remove or rename it before restoring this backup.");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(sourcePath));
                // With overwrite set to false, the copy throws if a file has appeared at
                // sourcePath since the check above.
                File.Copy(backupPath, sourcePath, false);
                return;
            }

            if (type.Equals("registry", StringComparison.OrdinalIgnoreCase))
            {
                XmlNode registryNode = root.SelectSingleNode("registry");
                // When the attribute does not parse, the hive falls back to CurrentUser and the
                // view to Default.
                RegistryHive hive = ParseRegistryHive(XmlAttribute(registryNode, "hive"));
                RegistryView view = ParseRegistryView(XmlAttribute(registryNode, "view"));
                RegistryValueKind valueKind = ParseRegistryValueKind(XmlAttribute(registryNode, "valueKind"));
                string subKey = XmlAttribute(registryNode, "subKey");
                string valueName = XmlAttribute(registryNode, "valueName");
                // The value is the element's inner text, which ConvertStartupRegistryValue turns
                // into the type matching valueKind.
                string value = registryNode == null ? string.Empty : registryNode.InnerText;
                if (string.IsNullOrWhiteSpace(subKey) || string.IsNullOrWhiteSpace(valueName))
                {
                    throw new InvalidOperationException("The registry startup backup is missing its key or value name.");
                }
                // OpenBaseKey with the stored view selects the registry view named in the backup,
                // and CreateSubKey opens the subkey or creates it.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = baseKey.CreateSubKey(subKey))
                {
                    if (key == null)
                    {
                        throw new InvalidOperationException("Could not create the startup registry key.");
                    }
                    // An existing value with the same name is replaced.
                    key.SetValue(valueName, ConvertStartupRegistryValue(value, valueKind), valueKind);
                }
                return;
            }

            if (type.Equals("scheduled-task", StringComparison.OrdinalIgnoreCase))
            {
                XmlNode taskNode = root.SelectSingleNode("scheduledTask");
                string taskName = XmlAttribute(taskNode, "name");
                // Names containing ".." are refused before the name is passed to schtasks.exe.
                if (string.IsNullOrWhiteSpace(taskName) || taskName.IndexOf("..", StringComparison.Ordinal) >= 0)
                {
                    throw new InvalidOperationException("The scheduled-task startup backup is missing a safe task name.");
                }
                // The restore only re-enables the task by name. On a non-zero exit code, the
                // exception carries whichever of the error text, the output or the fixed message
                // FirstNonEmpty picks.
                CommandResult enable = RunCommandCapture("schtasks.exe", new string[] { "/Change", "/TN", taskName.Trim(), "/Enable" }, ProbeCommandTimeoutMilliseconds);
                if (enable.ExitCode != 0)
                {
                    throw new InvalidOperationException(FirstNonEmpty(enable.Error, enable.Output, "schtasks.exe enable failed."));
                }
                return;
            }

            if (type.Equals("service", StringComparison.OrdinalIgnoreCase))
            {
                XmlNode serviceNode = root.SelectSingleNode("service");
                string serviceName = XmlAttribute(serviceNode, "name");
                // The start mode is reduced to one of the sc.exe values "auto", "demand" or
                // "disabled".
                string startMode = NormalizeServiceStartMode(XmlAttribute(serviceNode, "startMode"));
                // Service names must be 1 to 256 letters, digits, underscores, dots or hyphens.
                // Anything else is refused before sc.exe runs.
                if (string.IsNullOrWhiteSpace(serviceName) || !Regex.IsMatch(serviceName.Trim(), "^[A-Za-z0-9_.-]{1,256}$"))
                {
                    throw new InvalidOperationException("The service startup backup is missing a safe service name.");
                }
                // sc.exe takes "start=" and the mode as separate arguments, as in: sc config Name
                // start= demand.
                CommandResult restore = RunCommandCapture("sc.exe", new string[] { "config", serviceName.Trim(), "start=", startMode }, ProbeCommandTimeoutMilliseconds);
                if (restore.ExitCode != 0)
                {
                    throw new InvalidOperationException(FirstNonEmpty(restore.Error, restore.Output, "sc.exe restore failed."));
                }
                return;
            }

            // Reached when the type attribute is empty or not one of the four handled types.
            throw new InvalidOperationException("Unknown startup backup type: " + type);
        }

        /// <summary>
        /// Converts the backup's text for SetValue. DWord and QWord parse as integers, and
        /// unparsable text becomes 0. MultiString splits on '\n' and drops empty pieces, so
        /// "a\n\nb" becomes ["a", "b"]. Every other kind is stored as the string, with null
        /// becoming empty.
        /// </summary>
        private static object ConvertStartupRegistryValue(string value, RegistryValueKind valueKind)
        {
            if (valueKind == RegistryValueKind.DWord)
            {
                int parsed;
                return int.TryParse(value, out parsed) ? parsed : 0;
            }
            if (valueKind == RegistryValueKind.QWord)
            {
                long parsed;
                return long.TryParse(value, out parsed) ? parsed : 0L;
            }
            if (valueKind == RegistryValueKind.MultiString)
            {
                return (value ?? string.Empty).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return value ?? string.Empty;
        }

        /// <summary>
        /// Maps backup text to an sc.exe start mode, ignoring case: "Automatic" or "auto" gives
        /// "auto", "Manual" or "demand" gives "demand", and "disabled" stays. Empty or unrecognized
        /// text gives "auto".
        /// </summary>
        private static string NormalizeServiceStartMode(string value)
        {
            string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "automatic" || normalized == "auto") return "auto";
            if (normalized == "manual" || normalized == "demand") return "demand";
            if (normalized == "disabled") return "disabled";
            return "auto";
        }

        /// <summary>
        /// Parses the enum name ignoring case, so "localmachine" gives LocalMachine. For null,
        /// empty or unknown text, Enum.Parse throws and the hive defaults to CurrentUser.
        /// </summary>
        private static RegistryHive ParseRegistryHive(string value)
        {
            try { return (RegistryHive)Enum.Parse(typeof(RegistryHive), value, true); }
            catch { return RegistryHive.CurrentUser; }
        }

        /// <summary>
        /// Follows the same pattern as ParseRegistryHive; unparsable text gives
        /// RegistryView.Default.
        /// </summary>
        private static RegistryView ParseRegistryView(string value)
        {
            try { return (RegistryView)Enum.Parse(typeof(RegistryView), value, true); }
            catch { return RegistryView.Default; }
        }
    }
}
