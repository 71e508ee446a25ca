/*
 * Runs the main form's long actions and reports on them. It reads the app's version text, parses
 * version strings from an update manifest, and runs Appx package scans and the checked cleanup
 * items on background tasks. Progress, row status, status text and log lines are sent back to the
 * UI thread. Every log line also goes into the shared logLines list under a lock, so the on-screen
 * log, saved log files and support bundles all read the same history. The Restore Center is a
 * modal window built in code; its buttons save snapshots, diagnostics and support bundles, start
 * restore actions and open tool data folders, and most of them then rebuild the snapshot text.
 * Background work disables the action controls first and turns them back on in a continuation that
 * runs on the UI context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvteZo
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Prefers the assembly's informational version, trimmed. If that attribute is missing or
        /// blank, it falls back to GetCurrentAssemblyVersion().ToString().
        /// </summary>
        internal static string GetCurrentVersionText()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);

            if (attributes.Length > 0)
            {
                // Only the first attribute found is used; with inherit set to false, attributes
                // inherited from elsewhere are not searched.
                string informationalVersion = ((AssemblyInformationalVersionAttribute)attributes[0]).InformationalVersion;
                if (!string.IsNullOrWhiteSpace(informationalVersion))
                {
                    return informationalVersion.Trim();
                }
            }

            return GetCurrentAssemblyVersion().ToString();
        }

        /// <summary>
        /// Turns a manifest version string into a four-part Version or throws
        /// InvalidOperationException. It trims the text, drops one leading v or V, cuts build
        /// metadata after '+' and any prerelease tag after '-', then needs two to four
        /// dot-separated non-negative integers. For example, "v1.2.3-beta+45" becomes "1.2.3-beta",
        /// then "1.2.3", then Version(1,2,3,0). Null, empty or whitespace input throws before any
        /// parsing.
        /// </summary>
        private static Version ParseUpdateVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException("The update manifest field 'latestVersion' is required.");
            }

            string normalized = value.Trim();
            // Strips only one prefix character, so "vv1.0" keeps a 'v' and then fails numeric
            // parsing.
            if (normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(1);
            }

            int metadataIndex = normalized.IndexOf('+');
            if (metadataIndex >= 0)
            {
                normalized = normalized.Substring(0, metadataIndex);
            }

            // A prerelease tag is discarded rather than compared, so "2.0.0-rc1" parses to the
            // same Version as "2.0.0".
            int prereleaseIndex = normalized.IndexOf('-');
            if (prereleaseIndex >= 0)
            {
                normalized = normalized.Substring(0, prereleaseIndex);
            }

            // An empty segment, as in "1..2" or "1.2.", fails TryParse below and throws.
            string[] parts = normalized.Split(new[] { '.' });
            if (parts.Length < 2 || parts.Length > 4)
            {
                throw new InvalidOperationException("The update manifest field 'latestVersion' must use a numeric version like 0.0.8.");
            }

            int[] numbers = new int[4];
            for (int i = 0; i < parts.Length; i++)
            {
                int part;
                // A value larger than int.MaxValue makes TryParse fail and throws. The explicit
                // check also rejects negative numbers.
                if (!int.TryParse(parts[i], out part) || part < 0)
                {
                    throw new InvalidOperationException("The update manifest field 'latestVersion' must use only numeric version parts.");
                }

                numbers[i] = part;
            }

            return new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
        }

        /// <summary>
        /// Null counts as empty. The text is trimmed and its line breaks are changed to
        /// Environment.NewLine. "\r\n" is first collapsed to "\n" so it is not doubled; a lone "\r"
        /// is left alone. Longer text is cut: with maxLength 5, "abcdefg" becomes "abcde", then a
        /// newline, then "...".
        /// </summary>
        private static string TrimForMessage(string value, int maxLength)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.Length <= maxLength)
            {
                return text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            }

            return text.Substring(0, maxLength).TrimEnd().Replace("\r\n", "\n").Replace("\n", Environment.NewLine) + Environment.NewLine + "...";
        }

        /// <summary>
        /// Shows only the exception's Message, not its type or stack. The same text goes to the
        /// status label, to the log at ERROR level, and to a warning box owned by this form.
        /// </summary>
        private void ShowUpdateError(string title, string status, Exception ex)
        {
            string message = ex.Message;
            SetStatus(status);
            Log(title + ": " + message, "ERROR");
            MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Builds the row list on the calling thread, since it reads listView.Items, and then
        /// counts package matches on a background task.
        /// </summary>
        private void ScanSelectedPackages()
        {
            List<Tuple<ListViewItem, CleanupItem>> rows = new List<Tuple<ListViewItem, CleanupItem>>();
            foreach (ListViewItem item in listView.Items)
            {
                // Assumes every row's Tag is a CleanupItem; any other Tag type throws
                // InvalidCastException here. Rows with no package patterns are skipped.
                CleanupItem cleanupItem = (CleanupItem)item.Tag;

                if (cleanupItem.PackagePatterns.Length > 0)
                {
                    rows.Add(Tuple.Create(item, cleanupItem));
                }
            }

            // Nothing is disabled or started when no row has package patterns; the method only
            // logs and returns.
            if (rows.Count == 0)
            {
                Log("No package-backed cleanup items to scan.", "INFO");
                return;
            }

            // Controls are turned off before the task starts. The continuation below turns them
            // back on whether the scan succeeds or faults.
            SetActionControlsEnabled(false);
            SetStatus("Scanning Appx package matches...");
            Log("Scanning Appx package matches. This can take a little while.", "INFO");

            Task.Factory.StartNew(() =>
            {
                int processed = 0;
                foreach (Tuple<ListViewItem, CleanupItem> pair in rows)
                {
                    processed++;
                    // Progress is set after each row is counted. With 3 rows it reads 33, 66, then
                    // 100.
                    SetProgress((int)Math.Min(100, ((double)processed / rows.Count) * 100));
                    // The "third_party_trials" item is counted with GetProvisionedAppxMatchCount;
                    // every other row uses GetAppxMatchCount. Each result becomes that row's
                    // status text.
                    if (pair.Item2.Id == "third_party_trials")
                    {
                        SetRowStatus(pair.Item1, GetProvisionedAppxMatchCount(pair.Item2.PackagePatterns));
                    }
                    else
                    {
                        SetRowStatus(pair.Item1, GetAppxMatchCount(pair.Item2.PackagePatterns));
                    }
                }
            }).ContinueWith(_ =>
            {
                // TaskScheduler.FromCurrentSynchronizationContext captures the context of the
                // thread that called ScanSelectedPackages, so this method has to be called from
                // the UI thread. A fault in the scan is not inspected or logged here.
                SetProgress(0);
                SetActionControlsEnabled(true);
                UpdateSelectedCount();
                Log("Package scan complete.", "OK");
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Applies the checked rows after a confirmation prompt. On a background task it backs up
        /// registry keys, then creates a restore point if that option is on, then runs each item in
        /// list order, and finally configures fix enforcement.
        /// </summary>
        private void ApplySelectedCleanup()
        {
            List<Tuple<ListViewItem, CleanupItem>> selected = new List<Tuple<ListViewItem, CleanupItem>>();
            foreach (ListViewItem item in listView.Items)
            {
                if (item.Checked)
                {
                    selected.Add(Tuple.Create(item, (CleanupItem)item.Tag));
                }
            }

            if (selected.Count == 0)
            {
                MessageBox.Show("Pick at least one cleanup item first.", "Nothing selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Any Risk value other than exactly "Low" counts toward the medium-risk warning,
            // including labels that are not "Medium".
            int mediumRiskCount = selected.Count(pair => pair.Item2.Risk != "Low");
            string message = "Apply " + selected.Count + " selected cleanup item(s)?";
            if (mediumRiskCount > 0)
            {
                message += Environment.NewLine + Environment.NewLine + mediumRiskCount + " selected item(s) are Medium risk. App removals may need Microsoft Store, winget, or a restore point to reverse.";
            }
            message += Environment.NewLine + Environment.NewLine + "Close apps you care about before continuing.";

            DialogResult confirm = MessageBox.Show(
                message,
                "Confirm cleanup",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            // Closing the dialog or choosing No both cancel the run; only Yes goes on.
            if (confirm != DialogResult.Yes)
            {
                Log("Cleanup cancelled by user.", "WARN");
                return;
            }

            // Both checkbox states are read on the UI thread before the task starts, so the worker
            // never reads the controls.
            bool createRestorePoint = restorePointCheckBox.Checked;
            bool keepFixesEnforced = keepFixesEnforcedCheckBox.Checked;
            var selectedCleanupItems = selected.Select(pair => pair.Item2).ToList();
            SetActionControlsEnabled(false);
            Task.Factory.StartNew(() =>
            {
                // The registry backup runs before any change. If it throws, the whole task faults,
                // no item runs, and the continuation logs "Cleanup stopped".
                BackupRegistryKeys();

                if (createRestorePoint)
                {
                    TryCreateRestorePoint();
                }
                else
                {
                    Log("Restore point creation skipped by user.", "INFO");
                }

                int total = selected.Count;
                int completed = 0;
                // Items run one after another in the order they appear in the list, starting from
                // the top.
                foreach (Tuple<ListViewItem, CleanupItem> pair in selected)
                {
                    completed++;
                    CleanupItem cleanupItem = pair.Item2;
                    SetRowStatus(pair.Item1, "Running");
                    // Progress shows the share done before the current item. With 4 items it reads
                    // 0, 25, 50, then 75, and the continuation resets it to 0.
                    SetProgress((int)Math.Min(100, ((double)(completed - 1) / total) * 100));
                    SetStatus("Running " + completed + " of " + total + ": " + cleanupItem.Name);
                    Log("=== " + cleanupItem.Name + " ===", "INFO");

                    // Each item's failure is caught here, so the remaining items still run. Only
                    // the exception message is logged.
                    try
                    {
                        cleanupItem.Execute(this);
                        SetRowStatus(pair.Item1, "Done");
                        Log("Completed: " + cleanupItem.Name, "OK");
                    }
                    catch (Exception ex)
                    {
                        SetRowStatus(pair.Item1, "Failed");
                        Log("Failed: " + cleanupItem.Name + ": " + ex.Message, "ERROR");
                    }
                }

                // Runs once after every item has been tried, including failed ones. It receives
                // the full checked list, not just the items that succeeded.
                ConfigureKeepFixesEnforced(keepFixesEnforced, selectedCleanupItems);
            }).ContinueWith(task =>
            {
                // task.Exception is set only when something outside the per-item try throws, such
                // as the backup, the restore point step or the enforcement setup.
                if (task.Exception != null)
                {
                    Log("Cleanup stopped: " + task.Exception.GetBaseException().Message, "ERROR");
                }

                SetProgress(0);
                SetActionControlsEnabled(true);
                SetStatus("Cleanup finished. A sign out or restart is recommended.");
                Log("Cleanup finished. Restart Windows to make every policy and shell change settle.", "OK");
                // The backup location is logged only when backupRoot has a value.
                if (!string.IsNullOrEmpty(backupRoot))
                {
                    Log("Registry backups: " + backupRoot, "INFO");
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// A call from a worker thread is queued to the UI thread with BeginInvoke and returns at
        /// once. All action buttons and the enforcement checkbox switch together to the same state.
        /// </summary>
        private void SetActionControlsEnabled(bool enabled)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool>(SetActionControlsEnabled), enabled);
                return;
            }

            defaultButton.Enabled = enabled;
            lowButton.Enabled = enabled;
            allButton.Enabled = enabled;
            clearButton.Enabled = enabled;
            scanButton.Enabled = enabled;
            previewButton.Enabled = enabled;
            applyButton.Enabled = enabled;
            updateButton.Enabled = enabled;
            restoreCenterButton.Enabled = enabled;
            restoreWindowsUpdateButton.Enabled = enabled;
            uninstallerModeButton.Enabled = enabled;
            keepFixesEnforcedCheckBox.Enabled = enabled;
        }

        /// <summary>
        /// Opens the uninstaller window modally; the using block disposes it after it closes.
        /// </summary>
        private void OpenUninstallerMode()
        {
            using (UninstallerForm uninstallerForm = new UninstallerForm(this))
            {
                uninstallerForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Creates the uninstaller form without showing it, returns the count from
        /// SmokePopulateInstalledApplications, then disposes the form.
        /// </summary>
        public int SmokeOpenUninstallerMode()
        {
            using (UninstallerForm uninstallerForm = new UninstallerForm(this))
            {
                return uninstallerForm.SmokePopulateInstalledApplications();
            }
        }

        public void SmokeShowUninstallerModeDialog()
        {
            using (UninstallerForm uninstallerForm = new UninstallerForm(this))
            {
                // SmokeCloseAfter(7000) is called before ShowDialog because ShowDialog blocks
                // until the window closes.
                uninstallerForm.SmokeCloseAfter(7000);
                uninstallerForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Safe to call from the background tasks above, because off-thread calls are queued with
        /// BeginInvoke.
        /// </summary>
        private void SetRowStatus(ListViewItem item, string status)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<ListViewItem, string>(SetRowStatus), item, status);
                return;
            }

            // SubItems[3] is the status column; every row needs at least four sub-items or this
            // throws.
            item.SubItems[3].Text = status;
        }

        private void SetProgress(int value)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<int>(SetProgress), value);
                return;
            }

            // Clamps the value to 0–100 before assigning it, so 150 becomes 100 and -5 becomes 0.
            progressBar.Value = Math.Max(0, Math.Min(100, value));
        }

        private void SetStatus(string message)
        {
            // The null check comes before InvokeRequired, so calls made before the status label
            // exists are silently ignored.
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
        /// Formats lines as "[HH:mm:ss] [LEVEL] message" in local time. The line is always stored
        /// in logLines first, so saved logs include messages logged before logBox exists or after
        /// the form is disposed.
        /// </summary>
        public void Log(string message, string level)
        {
            string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] [" + level + "] " + message;
            lock (logLines)
            {
                logLines.Add(line);
            }

            if (logBox == null || IsDisposed)
            {
                return;
            }

            // BeginInvoke can throw when the window handle is missing or being destroyed. Any
            // error is swallowed so that logging never breaks the caller.
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action<string>(AppendLogLine), line);
                }
                else
                {
                    AppendLogLine(line);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moving the selection to the end before ScrollToCaret keeps the newest line in view.
        /// </summary>
        private void AppendLogLine(string line)
        {
            if (logBox == null || logBox.IsDisposed)
            {
                return;
            }

            logBox.AppendText(line + Environment.NewLine);
            logBox.SelectionStart = logBox.TextLength;
            logBox.ScrollToCaret();
        }

        /// <summary>
        /// Copies logLines under the lock and writes the file outside it, so other threads logging
        /// at the same time only wait for the copy. The "Saved log" line is logged after the copy
        /// and so is not in the file.
        /// </summary>
        private void SaveLogFile()
        {
            string logDir = DiagnosticsSupport.GetDataSubfolder("Logs");
            // The file name has one-second resolution; two saves within the same second write to
            // the same path, and the later one replaces the file.
            string path = Path.Combine(logDir, "cleanup-log-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            string[] lines;
            lock (logLines)
            {
                lines = logLines.ToArray();
            }

            File.WriteAllLines(path, lines);
            Log("Saved log to " + path, "OK");
        }

        private void SaveDiagnosticsFile()
        {
            string path = WriteDiagnosticsFile();
            Log("Saved diagnostics to " + path, "OK");
        }

        /// <summary>
        /// Writes the report as UTF-8 without a byte-order mark and returns the path so callers can
        /// log or show it.
        /// </summary>
        private string WriteDiagnosticsFile()
        {
            string logDir = DiagnosticsSupport.GetDataSubfolder("Logs");
            string path = Path.Combine(logDir, "diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            File.WriteAllText(path, BuildDiagnosticsReport(), new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// Builds the Restore Center on each call; the using block disposes it once ShowDialog
        /// returns. The rows are a 54-pixel title, a snapshot box that takes the remaining height,
        /// and a 110-pixel button bar that wraps and scrolls.
        /// </summary>
        private void ShowRestoreCenter()
        {
            using (Form restoreForm = new Form())
            {
                restoreForm.Text = "Restore Center";
                restoreForm.StartPosition = FormStartPosition.CenterParent;
                restoreForm.MinimumSize = new System.Drawing.Size(840, 560);
                restoreForm.Size = new System.Drawing.Size(960, 680);
                restoreForm.BackColor = BackColor;
                restoreForm.Font = Font;

                TableLayoutPanel layout = new TableLayoutPanel();
                layout.Dock = DockStyle.Fill;
                layout.ColumnCount = 1;
                layout.RowCount = 3;
                layout.Padding = new Padding(12);
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
                restoreForm.Controls.Add(layout);

                Label title = new Label();
                title.Dock = DockStyle.Fill;
                title.Text = "Restore Center";
                title.Font = new System.Drawing.Font(Font.FontFamily, 16, System.Drawing.FontStyle.Bold);
                title.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                layout.Controls.Add(title, 0, 0);

                TextBox snapshotBox = new TextBox();
                snapshotBox.Dock = DockStyle.Fill;
                snapshotBox.Multiline = true;
                snapshotBox.ReadOnly = true;
                snapshotBox.ScrollBars = ScrollBars.Both;
                snapshotBox.WordWrap = false;
                snapshotBox.BackColor = System.Drawing.Color.FromArgb(19, 24, 31);
                snapshotBox.ForeColor = System.Drawing.Color.FromArgb(224, 230, 236);
                snapshotBox.Font = new System.Drawing.Font("Consolas", 9F);
                // The snapshot text is built on the UI thread when the window opens and again
                // after most button actions.
                snapshotBox.Text = BuildRestoreCenterSnapshotText();
                layout.Controls.Add(snapshotBox, 0, 1);

                FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
                buttonPanel.Dock = DockStyle.Fill;
                buttonPanel.FlowDirection = FlowDirection.LeftToRight;
                buttonPanel.WrapContents = true;
                buttonPanel.AutoScroll = true;
                buttonPanel.Padding = new Padding(0, 8, 0, 0);
                layout.Controls.Add(buttonPanel, 0, 2);

                Button refreshButton = CreateButton("Refresh", 82);
                refreshButton.Click += delegate
                {
                    snapshotBox.Text = BuildRestoreCenterSnapshotText();
                };
                buttonPanel.Controls.Add(refreshButton);

                Button supportBundleButton = CreateButton("Save Support Bundle", 152);
                // On success, the bundle's folder is opened after the message box, then the
                // snapshot is rebuilt. Any exception is logged and shown in a warning box instead.
                supportBundleButton.Click += delegate
                {
                    try
                    {
                        string bundlePath = SaveSupportBundle();
                        Log("Saved Restore Center support bundle to " + bundlePath, "OK");
                        MessageBox.Show(restoreForm, "Support bundle saved to:" + Environment.NewLine + bundlePath, "Support bundle saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        OpenFolderFromRestoreCenter(bundlePath, "support bundle");
                        snapshotBox.Text = BuildRestoreCenterSnapshotText();
                    }
                    catch (Exception bundleEx)
                    {
                        Log("Support bundle failed: " + bundleEx.Message, "ERROR");
                        MessageBox.Show(restoreForm, bundleEx.Message, "Support bundle failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };
                buttonPanel.Controls.Add(supportBundleButton);

                Button saveSnapshotButton = CreateButton("Save Snapshot", 116);
                saveSnapshotButton.Click += delegate
                {
                    try
                    {
                        string snapshotPath = SaveRestoreCenterSnapshot();
                        Log("Saved Restore Center snapshot to " + snapshotPath, "OK");
                        MessageBox.Show(restoreForm, "Snapshot saved to:" + Environment.NewLine + snapshotPath, "Snapshot saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        snapshotBox.Text = BuildRestoreCenterSnapshotText();
                    }
                    catch (Exception snapshotEx)
                    {
                        Log("Restore Center snapshot failed: " + snapshotEx.Message, "ERROR");
                        MessageBox.Show(restoreForm, snapshotEx.Message, "Snapshot failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };
                buttonPanel.Controls.Add(saveSnapshotButton);

                Button saveDiagnosticsButton = CreateButton("Save Diagnostics", 124);
                saveDiagnosticsButton.Click += delegate
                {
                    try
                    {
                        string diagnosticsPath = WriteDiagnosticsFile();
                        Log("Saved diagnostics to " + diagnosticsPath, "OK");
                        MessageBox.Show(restoreForm, "Diagnostics saved to:" + Environment.NewLine + diagnosticsPath, "Diagnostics saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        snapshotBox.Text = BuildRestoreCenterSnapshotText();
                    }
                    catch (Exception diagEx)
                    {
                        Log("Diagnostics save failed: " + diagEx.Message, "ERROR");
                        MessageBox.Show(restoreForm, diagEx.Message, "Diagnostics failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };
                buttonPanel.Controls.Add(saveDiagnosticsButton);

                Button restoreWindowsUpdateNowButton = CreateButton("Restore Windows Update", 160);
                // The snapshot is not refreshed after this action, unlike the save, import and
                // repair buttons.
                restoreWindowsUpdateNowButton.Click += delegate
                {
                    RestoreWindowsUpdateWithConfirmation();
                };
                buttonPanel.Controls.Add(restoreWindowsUpdateNowButton);

                Button importRegistryButton = CreateButton("Import Registry Backup", 158);
                // The snapshot is rebuilt after the import dialog returns, whatever its outcome.
                importRegistryButton.Click += delegate
                {
                    RestoreRegistryBackupFromDialog(restoreForm);
                    snapshotBox.Text = BuildRestoreCenterSnapshotText();
                };
                buttonPanel.Controls.Add(importRegistryButton);

                Button repairGodModeButton = CreateButton("Repair God Mode", 126);
                repairGodModeButton.Click += delegate
                {
                    try
                    {
                        EnableGodModeDesktopFolder();
                        MessageBox.Show(restoreForm, "God Mode desktop launcher was repaired.", "God Mode repaired", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        snapshotBox.Text = BuildRestoreCenterSnapshotText();
                    }
                    catch (Exception godModeEx)
                    {
                        Log("God Mode repair failed: " + godModeEx.Message, "ERROR");
                        MessageBox.Show(restoreForm, godModeEx.Message, "God Mode repair failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };
                buttonPanel.Controls.Add(repairGodModeButton);

                Button supportButton = CreateButton("Open Support Folder", 142);
                // The four folder buttons each pass a subfolder name to GetProgramDataToolPath and
                // a label to OpenFolderFromRestoreCenter.
                supportButton.Click += delegate { OpenFolderFromRestoreCenter(GetProgramDataToolPath(string.Empty), "support folder"); };
                buttonPanel.Controls.Add(supportButton);

                Button registryBackupButton = CreateButton("Open Registry Backups", 150);
                registryBackupButton.Click += delegate { OpenFolderFromRestoreCenter(GetProgramDataToolPath("Backups"), "registry backups"); };
                buttonPanel.Controls.Add(registryBackupButton);

                Button uninstallerBackupsButton = CreateButton("Open Uninstaller Backups", 174);
                uninstallerBackupsButton.Click += delegate { OpenFolderFromRestoreCenter(GetProgramDataToolPath("UninstallerBackups"), "uninstaller backups"); };
                buttonPanel.Controls.Add(uninstallerBackupsButton);

                Button leftoverButton = CreateButton("Open Quarantine", 124);
                leftoverButton.Click += delegate { OpenFolderFromRestoreCenter(GetProgramDataToolPath("LeftoverQuarantine"), "leftover quarantine"); };
                buttonPanel.Controls.Add(leftoverButton);

                Button closeButton = CreateButton("Close", 76);
                closeButton.Click += delegate { restoreForm.Close(); };
                buttonPanel.Controls.Add(closeButton);

                // Blocks until the window is closed, either with the Close button or the window
                // frame.
                restoreForm.ShowDialog(this);
            }
        }

        private string SaveRestoreCenterSnapshot()
        {
            string logDir = DiagnosticsSupport.GetDataSubfolder("Logs");
            // Eight hex characters from a new GUID are added after the seconds timestamp, so two
            // snapshots saved in the same second get different names.
            string path = Path.Combine(logDir, "restore-center-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
            File.WriteAllText(path, BuildRestoreCenterSnapshotText(), new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// Creates a new bundle folder named with a timestamp plus eight GUID hex characters. It
        /// writes the snapshot, the diagnostics and the current log into it, copies recent files
        /// from each tool data folder, writes manifest.txt last, and returns the folder path.
        /// </summary>
        private string SaveSupportBundle()
        {
            string root = GetProgramDataToolPath("SupportBundles");
            string bundleDir = Path.Combine(root, "support-bundle-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(bundleDir);

            File.WriteAllText(Path.Combine(bundleDir, "restore-center.txt"), BuildRestoreCenterSnapshotText(), new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(bundleDir, "diagnostics.txt"), BuildDiagnosticsReport(), new UTF8Encoding(false));

            string[] currentLogLines;
            // Takes a copy of the log under the lock, as SaveLogFile does, so lines logged during
            // the write don't change the array being written.
            lock (logLines)
            {
                currentLogLines = logLines.ToArray();
            }
            File.WriteAllLines(Path.Combine(bundleDir, "current-log.txt"), currentLogLines, new UTF8Encoding(false));

            StringBuilder manifest = new StringBuilder();
            manifest.AppendLine("Solbevia's Windows Cleanup Tool support bundle");
            manifest.AppendLine("Generated local: " + DateTime.Now.ToString("O"));
            manifest.AppendLine("Generated UTC: " + DateTime.UtcNow.ToString("O"));
            manifest.AppendLine("Version: " + GetCurrentVersionText());
            manifest.AppendLine("Bundle root: " + bundleDir);
            manifest.AppendLine();
            manifest.AppendLine("Included files:");
            manifest.AppendLine("restore-center.txt");
            manifest.AppendLine("diagnostics.txt");
            manifest.AppendLine("current-log.txt");
            manifest.AppendLine();
            // The CopyRecentSupportFiles calls below add their own lines under this heading; each
            // passes a label, a source folder, a search pattern and two numeric limits.
            manifest.AppendLine("Copied recent support files:");

            CopyRecentSupportFiles(manifest, bundleDir, "Logs", GetProgramDataToolPath("Logs"), "*.txt", 12, 1048576);
            CopyRecentSupportFiles(manifest, bundleDir, "Crash Reports", GetProgramDataToolPath("Crash Reports"), "crash-report-*.txt", 6, 1048576);
            CopyRecentSupportFiles(manifest, bundleDir, "Registry Backup Manifests", GetProgramDataToolPath("Backups"), "backup-manifest.txt", 8, 524288);
            CopyRecentSupportFiles(manifest, bundleDir, "Uninstaller Logs", GetProgramDataToolPath("UninstallerLogs"), "uninstall-run-*.*", 10, 1048576);
            CopyRecentSupportFiles(manifest, bundleDir, "Uninstaller Registry Backups", GetProgramDataToolPath("UninstallerBackups"), "*.reg", 10, 2097152);
            CopyRecentSupportFiles(manifest, bundleDir, "Startup Backups", GetProgramDataToolPath("StartupBackups"), "*.solbevia-startup-backup.xml", 10, 524288);
            CopyRecentSupportFiles(manifest, bundleDir, "Leftover Backup Manifests", GetProgramDataToolPath("LeftoverBackups"), "*.reg", 10, 2097152);
            CopyRecentSupportFiles(manifest, bundleDir, "Leftover Quarantine Metadata", GetProgramDataToolPath("LeftoverQuarantine"), "quarantine.solbevia-leftover.xml", 10, 524288);
            // "Enforcer\\Logs" is a nested subfolder, combined into one path by
            // GetProgramDataToolPath.
            CopyRecentSupportFiles(manifest, bundleDir, "Enforcer Logs", GetProgramDataToolPath("Enforcer\\Logs"), "enforcer-*.log", 8, 524288);

            // Written only after every copy step, so the manifest includes whatever those steps
            // appended.
            File.WriteAllText(Path.Combine(bundleDir, "manifest.txt"), manifest.ToString(), new UTF8Encoding(false));
            return bundleDir;
        }
    }
}
