/*
 * Shows a Hunter dialog that lists the visible top-level windows of other processes and scores
 * each one against installedApps to find the likely installed entry. From that dialog the user can
 * select or check the match in appsListView, open its executable or folder, or search the web for
 * it. The same partial class also handles bulk check presets, background signature checks, an
 * orphan folder scan, and drag-and-drop import of manual targets. These paths share installedApps
 * and appsListView. Any addition to installedApps is shown only after ApplyFilters rebuilds the
 * list, and background work returns to the UI thread before touching either collection.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Management;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Drawing;
using static EvteZo.MainForm;

namespace EvteZo {
    sealed partial class UninstallerForm : Form {

        /// <summary>
        /// Builds a query from the focused app's display name and publisher plus fixed words.
        /// Uri.EscapeDataString keeps spaces and symbols intact inside the query string, and shell
        /// execution hands the URL to the default browser. Does nothing when no app has focus.
        /// </summary>
        void SearchSelectedAppOnWeb() {
            InstalledApplication app = GetFocusedApp();
            if (app == null) { return; }
            string query = Uri.EscapeDataString(app.DisplayName + " " + app.Publisher + " uninstall safe");
            Process.Start(new ProcessStartInfo("https://www.google.com/search?q=" + query) { UseShellExecute = true });
        }

        void OpenHunterMode() {
            // The dialog and all its controls are built fresh on every call and disposed when
            // ShowDialog returns, so no list content or selection carries over between openings.
            using (Form dialog = new Form()) {
                dialog.Text = "Hunter";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ShowIcon = false;
                dialog.ShowInTaskbar = false;
                dialog.MinimumSize = new Size(900, 580);
                dialog.Size = new Size(1040, 680);
                // Uses the main form's font so the dialog text matches the rest of the window.
                dialog.Font = Font;

                TableLayoutPanel root = new TableLayoutPanel();
                root.Dock = DockStyle.Fill;
                root.Padding = new Padding(12);
                root.ColumnCount = 1;
                // Three rows: the window list takes 58 percent and the details box 42 percent of
                // the height left after the fixed 42-pixel footer row.
                root.RowCount = 3;
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 58f));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
                dialog.Controls.Add(root);

                ListView hunterList = new ListView();
                hunterList.Dock = DockStyle.Fill;
                hunterList.View = View.Details;
                hunterList.FullRowSelect = true;
                hunterList.GridLines = true;
                // Keeps the selected row highlighted while focus is on a footer button, so the
                // user can see which window the button will act on.
                hunterList.HideSelection = false;
                hunterList.Columns.Add("Window", 290);
                hunterList.Columns.Add("Process", 140);
                hunterList.Columns.Add("PID", 64);
                hunterList.Columns.Add("Match", 230);
                hunterList.Columns.Add("Reason", 230);
                root.Controls.Add(hunterList, 0, 0);

                TextBox hunterDetails = new TextBox();
                hunterDetails.Dock = DockStyle.Fill;
                hunterDetails.Multiline = true;
                hunterDetails.ScrollBars = ScrollBars.Vertical;
                hunterDetails.ReadOnly = true;
                hunterDetails.BackColor = Color.White;
                root.Controls.Add(hunterDetails, 0, 1);

                FlowLayoutPanel footer = new FlowLayoutPanel();
                footer.Dock = DockStyle.Fill;
                // Right-to-left flow places the first added button (Close) at the far right and
                // each later one to its left, so Refresh ends up leftmost.
                footer.FlowDirection = FlowDirection.RightToLeft;
                root.Controls.Add(footer, 0, 2);

                Button closeButton = CreateButton("Close", 76);
                closeButton.Click += delegate { dialog.Close(); };
                footer.Controls.Add(closeButton);
                Button searchButton = CreateButton("Search Web", 94);
                footer.Controls.Add(searchButton);
                Button openButton = CreateButton("Open Path", 88);
                footer.Controls.Add(openButton);
                Button checkButton = CreateButton("Check Match", 100);
                footer.Controls.Add(checkButton);
                Button selectButton = CreateButton("Select Match", 104);
                footer.Controls.Add(selectButton);
                Button refreshButton = CreateButton("Refresh", 80);
                footer.Controls.Add(refreshButton);

                // Rebuilds the list from a fresh window scan each time it runs. BeginUpdate and
                // EndUpdate stop a redraw per added item. Each item's Tag holds its candidate, and
                // every button handler reads it back through GetSelectedHunterCandidate.
                Action refresh = delegate {
                    hunterList.BeginUpdate();
                    hunterList.Items.Clear();
                    foreach (HunterWindowCandidate candidate in BuildHunterWindowCandidates()) {
                        // An unmatched candidate leaves the Match cell empty instead of showing a
                        // placeholder.
                        string matchName = candidate.MatchedApp == null ? string.Empty : candidate.MatchedApp.DisplayName;
                        ListViewItem item = new ListViewItem(TrimHunterCell(candidate.WindowTitle, 70));
                        item.SubItems.Add(candidate.ProcessName);
                        item.SubItems.Add(candidate.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        item.SubItems.Add(TrimHunterCell(matchName, 60));
                        item.SubItems.Add(TrimHunterCell(candidate.MatchReason, 60));
                        item.Tag = candidate;
                        // Tints matched rows light green; since BuildHunterWindowCandidates sorts
                        // matched candidates first, the tinted rows form a block at the top.
                        if (candidate.MatchedApp != null) {
                            item.BackColor = Color.FromArgb(239, 248, 241);
                        }
                        hunterList.Items.Add(item);
                    }
                    hunterList.EndUpdate();
                    // Selecting the first row fills the details box. The explicit
                    // UpdateHunterDetails call that follows also covers an empty scan, where it
                    // clears text left over from a previous refresh.
                    if (hunterList.Items.Count > 0) { hunterList.Items[0].Selected = true; }
                    UpdateHunterDetails(hunterList, hunterDetails);
                    SetStatus("Hunter scanned " + hunterList.Items.Count + " visible window(s).");
                    Log("Hunter scanned " + hunterList.Items.Count + " visible window(s).", "INFO");
                };

                hunterList.SelectedIndexChanged += delegate { UpdateHunterDetails(hunterList, hunterDetails); };
                // Double-click behaves like Select Match for matched rows but silently ignores
                // unmatched ones instead of showing a message.
                hunterList.DoubleClick += delegate {
                    HunterWindowCandidate candidate = GetSelectedHunterCandidate(hunterList);
                    if (candidate != null && candidate.MatchedApp != null) {
                        SelectHunterMatchedApp(candidate.MatchedApp, false);
                        dialog.Close();
                    }
                };
                refreshButton.Click += delegate { refresh(); };
                // Select Match and Check Match differ only in the checkMatch flag. On success the
                // dialog closes so the user sees the main list; on failure it stays open and
                // explains why.
                selectButton.Click += delegate {
                    if (!SelectHunterCandidate(GetSelectedHunterCandidate(hunterList), false)) {
                        MessageBox.Show(dialog, "This window could not be matched to an installed entry yet.", "No match", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    } else {
                        dialog.Close();
                    }
                };
                checkButton.Click += delegate {
                    if (!SelectHunterCandidate(GetSelectedHunterCandidate(hunterList), true)) {
                        MessageBox.Show(dialog, "This window could not be matched to an installed entry yet.", "No match", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    } else {
                        dialog.Close();
                    }
                };
                // Open Path leaves the dialog open, so several windows can be inspected in turn.
                openButton.Click += delegate {
                    if (!OpenHunterCandidateLocation(GetSelectedHunterCandidate(hunterList))) {
                        MessageBox.Show(dialog, "This window did not expose an existing executable or install folder.", "No path", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                };
                searchButton.Click += delegate {
                    SearchHunterCandidateOnWeb(GetSelectedHunterCandidate(hunterList));
                };

                // Fills the list before ShowDialog so it is populated when the dialog appears;
                // ShowDialog then blocks until the dialog closes.
                refresh();
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Only the first selected item counts. A Tag that is not a HunterWindowCandidate yields
        /// null through the as cast, the same as having no selection.
        /// </summary>
        static HunterWindowCandidate GetSelectedHunterCandidate(ListView list) {
            if (list == null || list.SelectedItems.Count == 0) { return null; }
            return list.SelectedItems[0].Tag as HunterWindowCandidate;
        }

        /// <summary>
        /// Writes a multi-line summary of the selected window, with full install details when a
        /// match exists. A null details box is a no-op, and having no selection clears the box.
        /// </summary>
        static void UpdateHunterDetails(ListView list, TextBox details) {
            if (details == null) { return; }
            HunterWindowCandidate candidate = GetSelectedHunterCandidate(list);
            if (candidate == null) { details.Text = string.Empty; return; }
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Window: " + candidate.WindowTitle);
            builder.AppendLine("Process: " + candidate.ProcessName + " (" + candidate.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
            builder.AppendLine("Executable: " + candidate.ProcessPath);
            builder.AppendLine("Match reason: " + candidate.MatchReason);
            builder.AppendLine();
            if (candidate.MatchedApp == null) {
                builder.AppendLine("No installed entry matched this window yet.");
            } else {
                InstalledApplication app = candidate.MatchedApp;
                builder.AppendLine("Matched app: " + app.DisplayName);
                builder.AppendLine("Publisher: " + app.Publisher);
                builder.AppendLine("Version: " + app.DisplayVersion);
                builder.AppendLine("Type: " + app.Type);
                builder.AppendLine("Rating: " + GetApplicationRating(app));
                builder.AppendLine("Status: " + app.RemovalStatus);
                builder.AppendLine("Install location: " + app.InstallLocation);
                builder.AppendLine("Entry: " + EntryLocator(app));
                builder.AppendLine("Uninstall command: " + app.UninstallString);
                builder.AppendLine("Quiet command: " + app.QuietUninstallString);
            }
            details.Text = builder.ToString();
        }

        /// <summary>
        /// Returns false for a null or unmatched candidate so the caller can show its "No match"
        /// message; otherwise it selects or checks the match and returns true.
        /// </summary>
        bool SelectHunterCandidate(HunterWindowCandidate candidate, bool checkMatch) {
            if (candidate == null || candidate.MatchedApp == null) { return false; }
            SelectHunterMatchedApp(candidate.MatchedApp, checkMatch);
            return true;
        }

        /// <summary>
        /// Resets the type and rating filters to their first entries and clears the stale-only,
        /// quiet-only and search filters. The system, Microsoft and package-manager-mirror toggles
        /// are switched on only when this app needs them. ApplyFilters then rebuilds appsListView,
        /// and the loop looks for the row by reference or by case-insensitive Id, so a row whose
        /// Tag is a different object with the same Id also counts. The search stops at the first
        /// hit.
        /// </summary>
        void SelectHunterMatchedApp(InstalledApplication app, bool checkMatch) {
            if (app == null) { return; }
            if (typeFilterComboBox.SelectedIndex != 0) { typeFilterComboBox.SelectedIndex = 0; }
            if (ratingFilterComboBox.SelectedIndex != 0) { ratingFilterComboBox.SelectedIndex = 0; }
            if (staleOnlyCheckBox.Checked) { staleOnlyCheckBox.Checked = false; }
            if (quietOnlyCheckBox.Checked) { quietOnlyCheckBox.Checked = false; }
            if (app.IsSystemComponent && !showSystemCheckBox.Checked) { showSystemCheckBox.Checked = true; }
            if (app.IsMicrosoft && !showMicrosoftCheckBox.Checked) { showMicrosoftCheckBox.Checked = true; }
            if (app.IsPackageManagerMirror && !showPackageManagerMirrorsCheckBox.Checked) {
                showPackageManagerMirrorsCheckBox.Checked = true;
            }
            if (!string.IsNullOrEmpty(searchBox.Text)) { searchBox.Text = string.Empty; }
            ApplyFilters();
            foreach (ListViewItem item in appsListView.Items) {
                InstalledApplication itemApp = item.Tag as InstalledApplication;
                if (object.ReferenceEquals(itemApp, app) || (itemApp != null && !string.IsNullOrWhiteSpace(itemApp.Id) && itemApp.Id.Equals(app.Id, StringComparison.OrdinalIgnoreCase))) {
                    item.Selected = true;
                    item.Focused = true;
                    if (checkMatch) { item.Checked = true; }
                    item.EnsureVisible();
                    // Runs after the item is selected so the main details pane shows the matched
                    // app.
                    UpdateDetailsFromSelection();
                    SetStatus((checkMatch ? "Checked" : "Selected") + " hunter match: " + app.DisplayName);
                    return;
                }
            }
            // Reached only when no row matched even after the filters were widened.
            SetStatus("Hunter matched " + app.DisplayName + ", but it is hidden by the current filters.");
        }

        /// <summary>
        /// Prefers the running executable: Explorer opens with that file highlighted. If the
        /// process path is empty or missing, it falls back to the matched app's install folder.
        /// Returns false when neither exists, for example when the process path could not be read
        /// and the entry has no InstallLocation.
        /// </summary>
        bool OpenHunterCandidateLocation(HunterWindowCandidate candidate) {
            string processPath = candidate == null ? string.Empty : candidate.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath) && File.Exists(processPath)) {
                // Starts explorer.exe directly with "/select," and the quoted path, so a path with
                // spaces stays one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select," + QuoteArgument(processPath)) { UseShellExecute = false });
                return true;
            }
            InstalledApplication app = candidate == null ? null : candidate.MatchedApp;
            string installLocation = app == null ? string.Empty : app.InstallLocation;
            if (!string.IsNullOrWhiteSpace(installLocation) && Directory.Exists(installLocation)) {
                // Shell execution of a directory path opens that folder in Explorer.
                Process.Start(new ProcessStartInfo(installLocation) { UseShellExecute = true });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the matched app's name and publisher when there is a match; otherwise it falls back
        /// to the process name and window title. For example, process "tool" with title "Editor"
        /// becomes "tool Editor uninstall safe".
        /// </summary>
        static void SearchHunterCandidateOnWeb(HunterWindowCandidate candidate) {
            if (candidate == null) { return; }
            string query = candidate.MatchedApp == null
                ? candidate.ProcessName + " " + candidate.WindowTitle + " uninstall safe"
                : candidate.MatchedApp.DisplayName + " " + candidate.MatchedApp.Publisher + " uninstall safe";
            string url = "https://www.google.com/search?q=" + Uri.EscapeDataString(query);
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Flattens the value to one line, then shortens it to fit the column. Example: with
        /// maxLength 70, a 75-character title becomes its first 67 characters plus "...", 70 in
        /// total. Math.Max keeps the Substring length from going negative when maxLength is below
        /// 3.
        /// </summary>
        static string TrimHunterCell(string value, int maxLength) {
            string clean = CleanSingleLine(value);
            if (clean.Length <= maxLength) { return clean; }
            return clean.Substring(0, Math.Max(0, maxLength - 3)) + "...";
        }

        /// <summary>
        /// EnumWindows calls the delegate once per top-level window, and returning true continues
        /// the enumeration. Windows are skipped when they are invisible, have no title or only
        /// whitespace, or belong to PID 0 or this process. The seen set keys on "pid|title"
        /// case-insensitively, so two windows of one process with the same title give a single row.
        /// </summary>
        List<HunterWindowCandidate> BuildHunterWindowCandidates() {
            List<HunterWindowCandidate> candidates = new List<HunterWindowCandidate>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int currentProcessId = Process.GetCurrentProcess().Id;
            EnumWindows(delegate(IntPtr hWnd, IntPtr lParam) {
                if (!IsWindowVisible(hWnd)) { return true; }
                int length = GetWindowTextLength(hWnd);
                if (length <= 0) { return true; }
                // Capacity is the title length plus one to leave room for the terminating null,
                // and GetWindowText writes at most Capacity characters.
                StringBuilder title = new StringBuilder(length + 1);
                GetWindowText(hWnd, title, title.Capacity);
                string titleText = CleanWhitespace(title.ToString());
                if (string.IsNullOrWhiteSpace(titleText)) { return true; }
                int processId;
                GetWindowThreadProcessId(hWnd, out processId);
                if (processId == 0 || processId == currentProcessId) { return true; }
                string hunterKey = processId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + titleText;
                if (seen.Contains(hunterKey)) { return true; }
                seen.Add(hunterKey);
                HunterWindowCandidate candidate = BuildHunterWindowCandidate(hWnd, titleText, processId);
                // A candidate is kept only when it has a process name. BuildHunterWindowCandidate
                // sets a "PID n" name when the process cannot be opened, so such windows still
                // appear.
                if (!string.IsNullOrWhiteSpace(candidate.ProcessName)) { candidates.Add(candidate); }
                return true;
            }, IntPtr.Zero);
            // Orders matched candidates before unmatched ones, then by process name, then by
            // title, all case-insensitive. Example: a matched row for process "beta" sorts above
            // an unmatched row for "alpha".
            candidates.Sort(delegate(HunterWindowCandidate left, HunterWindowCandidate right) {
                int leftScore = left.MatchedApp == null ? 1 : 0;
                int rightScore = right.MatchedApp == null ? 1 : 0;
                int result = leftScore.CompareTo(rightScore);
                if (result != 0) { return result; }
                result = string.Compare(left.ProcessName, right.ProcessName, StringComparison.OrdinalIgnoreCase);
                if (result != 0) { return result; }
                return string.Compare(left.WindowTitle, right.WindowTitle, StringComparison.OrdinalIgnoreCase);
            });
            return candidates;
        }

        /// <summary>
        /// Reads the process name and executable path. If the process has exited or cannot be
        /// opened, the catch names it "PID n" and the path stays unset. Matching still runs
        /// afterwards, relying on the name-based rules when there is no path.
        /// </summary>
        HunterWindowCandidate BuildHunterWindowCandidate(IntPtr hWnd, string title, int processId) {
            HunterWindowCandidate candidate = new HunterWindowCandidate();
            candidate.WindowHandle = hWnd;
            candidate.WindowTitle = title ?? string.Empty;
            candidate.ProcessId = processId;
            try {
                using (Process process = Process.GetProcessById(processId)) {
                    candidate.ProcessName = process.ProcessName;
                    candidate.ProcessPath = GetProcessExecutablePath(process);
                }
            } catch {
                candidate.ProcessName = "PID " + processId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            string reason;
            candidate.MatchedApp = FindBestHunterMatch(candidate.ProcessPath, candidate.ProcessName, candidate.WindowTitle, out reason);
            candidate.MatchReason = reason;
            return candidate;
        }

        /// <summary>
        /// Scores every entry in installedApps and keeps the highest. Because the comparison is
        /// strictly greater, the earliest entry wins a tie. The result is null unless the best
        /// score reaches 40, and reason is empty when nothing scored.
        /// </summary>
        InstalledApplication FindBestHunterMatch(string processPath, string processName, string windowTitle, out string reason) {
            InstalledApplication best = null;
            string bestReason = string.Empty;
            int bestScore = 0;
            foreach (InstalledApplication app in installedApps) {
                string localReason;
                int score = ScoreHunterMatch(app, processPath, processName, windowTitle, out localReason);
                if (score > bestScore) {
                    best = app;
                    bestScore = score;
                    bestReason = localReason;
                }
            }
            reason = best == null ? string.Empty : bestReason;
            return bestScore >= 40 ? best : null;
        }

        /// <summary>
        /// Checks rules from strongest to weakest evidence and returns at the first that holds, so
        /// the rule order is the priority order. Path rules (120 to 92) run only when a process
        /// path is known. Name rules (64 to 45) compare normalized keys and ignore a process or
        /// display key shorter than four characters.
        /// </summary>
        static int ScoreHunterMatch(InstalledApplication app, string processPath, string processName, string windowTitle, out string reason) {
            reason = string.Empty;
            if (app == null) { return 0; }
            string normalizedProcessPath = NormalizeDirectoryPath(processPath);
            if (!string.IsNullOrWhiteSpace(normalizedProcessPath)) {
                // Example: a process running from exactly an entry's PortableExecutablePath scores
                // 120, even if a later rule would also match.
                if (PathEquals(normalizedProcessPath, app.PortableExecutablePath)) { reason = "Portable executable"; return 120; }
                if (PathEquals(normalizedProcessPath, ExtractExecutablePath(app.UninstallString))) { reason = "Uninstaller executable"; return 115; }
                if (PathEquals(normalizedProcessPath, ExtractExecutablePath(app.DisplayIcon))) { reason = "Display icon executable"; return 110; }
                // Any executable inside the install folder or its subfolders counts, not only the
                // main one.
                if (!string.IsNullOrWhiteSpace(app.InstallLocation) && IsPathUnderDirectory(normalizedProcessPath, app.InstallLocation)) { reason = "Executable under install folder"; return 100; }
                if (!string.IsNullOrWhiteSpace(app.StorePackageFullName) && normalizedProcessPath.IndexOf(NormalizeStorePackageFamily(app.StorePackageFullName), StringComparison.OrdinalIgnoreCase) >= 0) { reason = "Store package path"; return 92; }
            }
            string displayKey = NormalizeFolderName(app.DisplayName);
            string rawDisplayKey = NormalizeFolderName(app.RawDisplayName);
            string processKey = NormalizeFolderName(processName);
            string titleKey = NormalizeFolderName(windowTitle);
            // Scores 64 when the process key appears inside the normalized display name or raw
            // display name.
            if (processKey.Length >= 4 && (displayKey.IndexOf(processKey, StringComparison.OrdinalIgnoreCase) >= 0 || rawDisplayKey.IndexOf(processKey, StringComparison.OrdinalIgnoreCase) >= 0)) { reason = "Process name matched app name"; return 64; }
            // Scores 58 when the whole display key appears inside the window title key.
            if (displayKey.Length >= 4 && titleKey.IndexOf(displayKey, StringComparison.OrdinalIgnoreCase) >= 0) { reason = "Window title matched app name"; return 58; }
            // The weakest rule needs two signals: the title contains the process key, and the raw
            // display name contains the raw process name.
            if (processKey.Length >= 4 && titleKey.IndexOf(processKey, StringComparison.OrdinalIgnoreCase) >= 0 && ContainsIgnoreCase(app.DisplayName, processName)) { reason = "Window title matched process"; return 45; }
            return 0;
        }

        /// <summary>
        /// Returns the whole value when there is no underscore or when it starts with one (index
        /// 0); a null name gives an empty string.
        /// </summary>
        static string NormalizeStorePackageFamily(string packageFullName) {
            string value = packageFullName ?? string.Empty;
            int index = value.IndexOf("_", StringComparison.Ordinal);
            return index <= 0 ? value : value.Substring(0, index);
        }

        /// <summary>
        /// Both sides are normalized first, and an empty side never matches, so two empty paths are
        /// not equal.
        /// </summary>
        static bool PathEquals(string left, string right) {
            string normalizedLeft = NormalizeDirectoryPath(left);
            string normalizedRight = NormalizeDirectoryPath(right);
            return normalizedLeft.Length > 0 && normalizedRight.Length > 0 && normalizedLeft.Equals(normalizedRight, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reading MainModule can throw, for example for a process this one may not inspect; any
        /// failure yields an empty path.
        /// </summary>
        static string GetProcessExecutablePath(Process process) {
            try { return process.MainModule == null ? string.Empty : process.MainModule.FileName; } catch { return string.Empty; }
        }

        /// <summary>
        /// Acts only on the rows currently in appsListView, so entries hidden by filters keep their
        /// checked state. UpdateSelectedCount then refreshes the count display.
        /// </summary>
        void SetVisibleChecked(bool isChecked) {
            foreach (ListViewItem item in appsListView.Items) { item.Checked = isChecked; }
            UpdateSelectedCount();
        }

        void SetRecommendedChecked() {
            SetSelectionPresetChecked("recommended", "recommended cleanup");
        }

        /// <summary>
        /// Sets every visible row to exactly the preset's result, so rows checked earlier that fail
        /// the preset become unchecked. The cast assumes every row's Tag is an
        /// InstalledApplication.
        /// </summary>
        void SetSelectionPresetChecked(string preset, string label) {
            int checkedCount = 0;
            foreach (ListViewItem item in appsListView.Items) {
                InstalledApplication app = (InstalledApplication)item.Tag;
                bool shouldCheck = MatchesSelectionPreset(app, preset);
                item.Checked = shouldCheck;
                if (shouldCheck) { checkedCount++; }
            }
            UpdateSelectedCount();
            SetStatus("Checked " + checkedCount + " " + label + " visible app(s).");
        }

        /// <summary>
        /// Flips each visible row independently, so checked rows become unchecked and unchecked
        /// rows become checked.
        /// </summary>
        void InvertVisibleChecked() {
            foreach (ListViewItem item in appsListView.Items) { item.Checked = !item.Checked; }
            UpdateSelectedCount();
        }

        /// <summary>
        /// Verifies the checked apps, or all visible rows when none are checked, and returns when
        /// both are empty. Controls stay disabled while the loop runs on a background task and are
        /// re-enabled by the continuation.
        /// </summary>
        void VerifyVisibleSignatures() {
            List<InstalledApplication> targets = GetCheckedApps();
            if (targets.Count == 0) {
                foreach (ListViewItem item in appsListView.Items) { targets.Add((InstalledApplication)item.Tag); }
            }
            if (targets.Count == 0) { return; }

            SetControlsEnabled(false);
            SetStatus("Verifying code signatures...");
            Task.Factory.StartNew(delegate {
                int index = 0;
                foreach (InstalledApplication app in targets) {
                    index++;
                    // Progress is the share done so far, truncated to an integer. Example: with 3
                    // targets the values are 33, 66 and 100.
                    SetProgress((int)Math.Min(100, (double)index / targets.Count * 100));
                    string status;
                    string signer;
                    string target;
                    GetAuthenticodeSignatureInfo(app, out status, out signer, out target);
                    // Results are stored on the app object and also pushed to its row through
                    // SetAppSignatureInfo.
                    app.SignatureStatus = status;
                    app.SignatureSigner = signer;
                    app.SignatureTarget = target;
                    SetAppSignatureInfo(app, status, signer, target);
                }
            }).ContinueWith(delegate(Task task) {
                SetProgress(0);
                SetControlsEnabled(true);
                SetStatus("Signature verification finished.");
                Log("Signature verification finished for " + targets.Count + " entry/entries.", "OK");
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Scans for orphan folders on a background task, then merges the results on the UI thread.
        /// Controls are re-enabled before the error check, so a failed scan also restores the UI. A
        /// failure is logged with the base exception message, and nothing is added.
        /// </summary>
        void FindOrphanApplications() {
            SetControlsEnabled(false);
            SetStatus("Scanning Program Files for orphan candidates...");
            Task.Factory.StartNew<List<InstalledApplication>>(delegate { return ScanOrphanApplicationFolders(); }).ContinueWith(delegate(Task<List<InstalledApplication>> task) {
                SetControlsEnabled(true);
                SetProgress(0);
                if (task.Exception != null) {
                    string failure = task.Exception.GetBaseException().Message;
                    Log("Orphan scan failed: " + failure, "ERROR");
                    SetStatus("Orphan scan failed.");
                    return;
                }
                int added = 0;
                // Seeds the known Ids from installedApps and adds each new Id as it goes. This
                // blocks both existing entries and duplicates within the scan results, comparing
                // case-insensitively.
                HashSet<string> knownIds = new HashSet<string>(installedApps.Select(app => app.Id), StringComparer.OrdinalIgnoreCase);
                foreach (InstalledApplication candidate in task.Result) {
                    if (!knownIds.Contains(candidate.Id)) {
                        installedApps.Add(candidate);
                        knownIds.Add(candidate.Id);
                        added++;
                    }
                }
                ApplyFilters();
                Log("Orphan scan added " + added + " candidate(s).", "OK");
                SetStatus("Orphan scan finished. " + added + " candidate(s) added.");
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Offers a copy effect only when files are dragged, so other data cannot be dropped on the
        /// list.
        /// </summary>
        void AppsListViewDragEnter(object sender, DragEventArgs e) {
            if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)) {
                e.Effect = DragDropEffects.Copy;
            } else {
                e.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Imports the dropped paths and refreshes the list. The log level is WARN when nothing was
        /// added, for example when every path was unusable or already known.
        /// </summary>
        void AppsListViewDragDrop(object sender, DragEventArgs e) {
            if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) { return; }
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0) { return; }
            int added = AddManualTargetsFromPaths(paths);
            ApplyFilters();
            Log("Manual target import added " + added + " candidate(s).", added > 0 ? "OK" : "WARN");
            SetStatus("Manual target import finished. " + added + " candidate(s) added.");
        }

        /// <summary>
        /// Ids are checked against installedApps and against paths added earlier in the same call.
        /// Since a manual Id is "Manual|" plus the install folder, dropping two executables from
        /// one folder adds only the first.
        /// </summary>
        int AddManualTargetsFromPaths(IEnumerable<string> paths) {
            int added = 0;
            HashSet<string> knownIds = new HashSet<string>(installedApps.Select(app => app.Id), StringComparer.OrdinalIgnoreCase);
            foreach (string rawPath in paths) {
                InstalledApplication candidate = CreateManualTargetApplication(rawPath);
                if (candidate == null || knownIds.Contains(candidate.Id)) { continue; }
                NormalizeApplicationMetadata(candidate);
                installedApps.Add(candidate);
                knownIds.Add(candidate.Id);
                added++;
            }
            return added;
        }

        /// <summary>
        /// Sorts the dropped path into a shortcut, an executable or a folder; anything else yields
        /// null. A .lnk is resolved to its target. If resolution fails, the shortcut's own folder
        /// becomes the install location and no executable is set. In every case the name comes from
        /// the dropped item, not from the target.
        /// </summary>
        static InstalledApplication CreateManualTargetApplication(string rawPath) {
            string normalizedPath = NormalizeManualTargetPath(rawPath);
            if (string.IsNullOrWhiteSpace(normalizedPath)) { return null; }
            string source = "Dropped target";
            string portableExe = string.Empty;
            string installLocation = string.Empty;
            string rawName = string.Empty;

            if (File.Exists(normalizedPath) && Path.GetExtension(normalizedPath).Equals(".lnk", StringComparison.OrdinalIgnoreCase)) {
                string resolvedTarget = ResolveShortcutTarget(normalizedPath);
                if (!string.IsNullOrWhiteSpace(resolvedTarget)) {
                    portableExe = resolvedTarget;
                    installLocation = Path.GetDirectoryName(resolvedTarget);
                } else {
                    installLocation = Path.GetDirectoryName(normalizedPath);
                }
                rawName = Path.GetFileNameWithoutExtension(normalizedPath);
                source = "Dropped shortcut";
            } else if (File.Exists(normalizedPath) && Path.GetExtension(normalizedPath).Equals(".exe", StringComparison.OrdinalIgnoreCase)) {
                portableExe = normalizedPath;
                installLocation = Path.GetDirectoryName(normalizedPath);
                rawName = Path.GetFileNameWithoutExtension(normalizedPath);
                source = "Dropped executable";
            } else if (Directory.Exists(normalizedPath)) {
                installLocation = normalizedPath;
                // For a folder, the executable is chosen by FindPrimaryExecutableInFolder.
                portableExe = FindPrimaryExecutableInFolder(normalizedPath);
                rawName = Path.GetFileName(normalizedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                source = "Dropped folder";
            } else {
                return null;
            }

            // A path without a parent folder, such as a drive root, gives no install location and
            // is rejected.
            if (string.IsNullOrWhiteSpace(installLocation)) { return null; }
            FileVersionInfo versionInfo = GetFileVersionInfo(portableExe);
            InstalledApplication candidate = new InstalledApplication();
            // The Id depends only on the install folder, so every target in one folder maps to the
            // same entry.
            candidate.Id = "Manual|" + installLocation;
            // Tries names in order: the product name from the executable's version resource, then
            // the dropped item's name, then a humanized folder name.
            candidate.DisplayName = FirstNonEmpty(versionInfo == null ? string.Empty : versionInfo.ProductName, rawName, HumanizeIdentifier(Path.GetFileName(installLocation)));
            candidate.Publisher = versionInfo == null ? string.Empty : versionInfo.CompanyName;
            candidate.DisplayVersion = FirstNonEmpty(versionInfo == null ? string.Empty : versionInfo.ProductVersion, versionInfo == null ? string.Empty : versionInfo.FileVersion, string.Empty);
            candidate.InstallLocation = installLocation;
            candidate.DisplayIcon = portableExe;
            candidate.Type = "Portable";
            candidate.Source = source;
            candidate.IsPortableCandidate = true;
            candidate.PortableExecutablePath = portableExe;
            candidate.EstimatedSize = FormatEstimatedSize(EstimateDirectorySizeKb(installLocation, 2000));
            candidate.Flags = BuildFlags(candidate);
            return candidate;
        }

        /// <summary>
        /// Trims whitespace and then surrounding double quotes, expands environment variables such
        /// as %TEMP%, and makes the path absolute. Blank input, or any exception from an invalid
        /// path, yields an empty string.
        /// </summary>
        static string NormalizeManualTargetPath(string rawPath) {
            if (string.IsNullOrWhiteSpace(rawPath)) { return string.Empty; }
            try {
                string cleaned = Environment.ExpandEnvironmentVariables(rawPath.Trim().Trim('"'));
                return Path.GetFullPath(cleaned);
            } catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the shortcut's TargetPath through the WScript.Shell COM object in PowerShell. The
        /// path is escaped for a single-quoted PowerShell literal, and ErrorActionPreference Stop
        /// halts the script on the first error.
        /// </summary>
        static string ResolveShortcutTarget(string shortcutPath) {
            if (string.IsNullOrWhiteSpace(shortcutPath) || !File.Exists(shortcutPath)) { return string.Empty; }
            string command = "$ErrorActionPreference='Stop';$shortcut=(New-Object -ComObject WScript.Shell).CreateShortcut('" + EscapePowerShellSingleQuoted(shortcutPath) + "');[string]$shortcut.TargetPath";
            CommandResult result = RunPowerShellCapture(command, ProbeCommandTimeoutMilliseconds);
            // A nonzero exit code or blank output means no target. Otherwise the first non-empty
            // output line is normalized like a dropped path.
            if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.Output)) { return string.Empty; }
            return NormalizeManualTargetPath(result.Output.Trim().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0]);
        }

        /// <summary>
        /// Copies only when the details box has visible text; Clipboard.SetText throws on an empty
        /// string, and this check also keeps a blank copy from replacing the clipboard.
        /// </summary>
        void CopySelectedDetails() {
            if (!string.IsNullOrWhiteSpace(detailsBox.Text)) {
                Clipboard.SetText(detailsBox.Text);
                SetStatus("Copied selected app details.");
            }
        }
    }
}
