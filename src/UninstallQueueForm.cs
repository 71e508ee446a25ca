/*
 * Runs a list of queued uninstall entries one at a time on a background task, while a window shows
 * a row per entry, the selected entry's details, a progress bar and a status line. Start/Resume
 * sends pending entries and Retry Failed sends failed ones to RunQueue, which blocks re-entry,
 * registers a shutdown block reason and starts ExecuteQueueTargets. That loop drives the restore
 * point, close-running step, hooks and uninstall through the owner form and reports every status
 * change through SetEntryStatus, whose row updates reach the controls via BeginInvoke. A
 * continuation on the UI thread then clears the running flag, releases the shutdown block, saves a
 * report and may offer a leftover scan. The UI thread sets the volatile cancel flag, and the
 * worker checks it only before each entry starts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvteZo
{ 
    internal sealed class UninstallQueueForm : Form
    {
        /// <summary>
        /// Owner form that performs every real action (uninstall, hooks, restore point, logging,
        /// report saving) and mirrors status and progress; this form only sequences calls to it.
        /// </summary>
        private readonly UninstallerForm owner;
        /// <summary>
        /// Shared list of entries shown in the grid; entries are mutated in place by the worker,
        /// and rows find them again by reference through ListViewItem.Tag.
        /// </summary>
        private readonly List<UninstallQueueEntry> entries;
        private readonly bool quiet;
        private readonly bool createRestorePoint;
        private readonly bool scanLeftoversAfterUninstall;
        private readonly bool closeRunningBeforeUninstall;
        private readonly string preUninstallCommand;
        private readonly string postUninstallCommand;
        private ListView queueListView;
        private TextBox queueDetailsBox;
        private Label statusLabel;
        private ProgressBar progressBar;
        private Button startButton;
        private Button retryFailedButton;
        private Button cancelButton;
        private Button saveReportButton;
        private Button closeButton;
        /// <summary>
        /// Written on the UI thread (Cancel button, closing prompt) and read by the worker loop
        /// between entries, hence volatile; it is reset to false at the start of each run.
        /// </summary>
        private volatile bool cancelRequested;
        /// <summary>
        /// True from RunQueue until its UI-thread continuation runs; it gates the buttons, blocks a
        /// second concurrent run and makes closing the form ask for cancellation instead.
        /// </summary>
        private bool isRunning;
        /// <summary>
        /// Set once the first run starts; it switches the start button caption to Resume and keeps
        /// queueStartedAt at the first run's start.
        /// </summary>
        private bool hasRun;
        /// <summary>
        /// Makes the restore point a once-per-window attempt: later resumes and retries skip it,
        /// even if the first attempt threw.
        /// </summary>
        private bool restorePointAttempted;
        /// <summary>
        /// Both stay DateTime.MinValue until a run starts or finishes, which SaveQueueReportFromUi
        /// treats as "not set".
        /// </summary>
        private DateTime queueStartedAt;
        private DateTime queueFinishedAt;
        private string lastReportPath = String.Empty;
        /// <summary>
        /// Tracks whether ShutdownBlockReasonCreate succeeded, so the guard is registered at most
        /// once and only destroyed when it is actually active.
        /// </summary>
        private bool shutdownBlockActive;

        /// <summary>
        /// Win32 shutdown block reason calls; they take a window handle, which is why
        /// BeginQueueRebootGuard forces handle creation before calling them.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, string pwszReason);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);

        public UninstallQueueForm(
            UninstallerForm owner,
            List<UninstallQueueEntry> entries,
            bool quiet,
            bool createRestorePoint,
            bool scanLeftoversAfterUninstall,
            bool closeRunningBeforeUninstall,
            string preUninstallCommand,
            string postUninstallCommand)
        {
            this.owner = owner;
            // A null list becomes empty, so the grid and GetRunnableEntries need no null checks; a
            // null hook command becomes empty, which counts as "no hook" everywhere.
            this.entries = entries ?? new List<UninstallQueueEntry>();
            this.quiet = quiet;
            this.createRestorePoint = createRestorePoint;
            this.scanLeftoversAfterUninstall = scanLeftoversAfterUninstall;
            this.closeRunningBeforeUninstall = closeRunningBeforeUninstall;
            this.preUninstallCommand = preUninstallCommand ?? String.Empty;
            this.postUninstallCommand = postUninstallCommand ?? String.Empty;

            Text = "Solbevia's Windows Cleanup Tool - Uninstall Queue";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(1120, 720);
            // Size follows the primary screen's working area minus 130 px, clamped to 1180–1480
            // wide and 740–860 high; for example, a 1920x1040 area gives 1480x860, and a 1366x728
            // area gives 1236x740.
            Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
            Size = new Size(
                Math.Min(1480, Math.Max(1180, workingArea.Width - 130)),
                Math.Min(860, Math.Max(740, workingArea.Height - 130)));
            BackColor = Color.FromArgb(248, 249, 251);
            Font = new Font("Segoe UI", 9f);

            // Controls must exist before PopulateQueueRows fills them and before
            // UpdateQueueControls reads the buttons.
            BuildGui();
            PopulateQueueRows();
            UpdateQueueControls();

            FormClosing += QueueFormClosing;
            // Releases the shutdown block when the window goes away; EndQueueRebootGuard returns
            // early when no block is active, so this is harmless after the continuation has
            // already released it.
            FormClosed += delegate { EndQueueRebootGuard(); };
        }

        /// <summary>
        /// Builds a single-column, five-row layout: fixed 58 px header, list and details sharing
        /// the remaining height 58/42, a fixed 50 px button bar and a fixed 30 px footer with
        /// status and progress.
        /// </summary>
        private void BuildGui()
        {
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 5;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 58f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            Controls.Add(root);

            Panel header = new Panel();
            header.Dock = DockStyle.Fill;
            header.BackColor = Color.FromArgb(32, 38, 46);
            root.Controls.Add(header, 0, 0);

            Label title = new Label();
            title.Text = quiet ? "Quiet Uninstall Queue" : "Uninstall Queue";
            title.ForeColor = Color.White;
            title.Font = new Font("Segoe UI Semibold", 16f);
            title.AutoSize = true;
            title.Location = new Point(16, 8);
            header.Controls.Add(title);

            Label subtitle = new Label();
            subtitle.Text = "Review preflight notes, run selected entries in a safer sequence, retry failures, and save a report.";
            subtitle.ForeColor = Color.FromArgb(218, 224, 232);
            subtitle.AutoSize = true;
            subtitle.Location = new Point(18, 38);
            header.Controls.Add(subtitle);

            queueListView = new ListView();
            queueListView.Dock = DockStyle.Fill;
            queueListView.View = View.Details;
            queueListView.FullRowSelect = true;
            queueListView.GridLines = true;
            queueListView.HideSelection = false;
            // Column order must match the sub-item order in CreateQueueRow; SmokeValidateLayout
            // expects at least nine columns.
            queueListView.Columns.Add("#", 42);
            queueListView.Columns.Add("Application", 240);
            queueListView.Columns.Add("Type", 78);
            queueListView.Columns.Add("Safety", 150);
            queueListView.Columns.Add("Lane", 138);
            queueListView.Columns.Add("Collision", 130);
            queueListView.Columns.Add("Action", 240);
            queueListView.Columns.Add("Queue Status", 108);
            queueListView.Columns.Add("Message", 250);
            // Selection drives the details box; selecting a row programmatically (first row on
            // fill, replaced row on update) raises this too.
            queueListView.SelectedIndexChanged += delegate { UpdateQueueDetailsFromSelection(); };

            Panel queueListHost = new Panel();
            queueListHost.Dock = DockStyle.Fill;
            queueListHost.Padding = new Padding(12, 10, 12, 4);
            queueListHost.Controls.Add(queueListView);
            root.Controls.Add(queueListHost, 0, 1);

            queueDetailsBox = new TextBox();
            queueDetailsBox.Dock = DockStyle.Fill;
            queueDetailsBox.Multiline = true;
            queueDetailsBox.ScrollBars = ScrollBars.Vertical;
            queueDetailsBox.ReadOnly = true;
            queueDetailsBox.BackColor = Color.White;

            Panel detailsHost = new Panel();
            detailsHost.Dock = DockStyle.Fill;
            detailsHost.Padding = new Padding(12, 4, 12, 6);
            detailsHost.Controls.Add(queueDetailsBox);
            root.Controls.Add(detailsHost, 0, 2);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            buttons.FlowDirection = FlowDirection.LeftToRight;
            buttons.Padding = new Padding(12, 8, 12, 6);
            root.Controls.Add(buttons, 0, 3);

            startButton = CreateQueueButton("Start Queue", 106);
            startButton.BackColor = Color.FromArgb(26, 115, 232);
            startButton.ForeColor = Color.White;
            startButton.FlatStyle = FlatStyle.Flat;
            // Both buttons share RunQueue; the flag picks failed entries (CanRetry) instead of
            // pending ones (CanRun).
            startButton.Click += delegate { RunQueue(false); };
            buttons.Controls.Add(startButton);

            retryFailedButton = CreateQueueButton("Retry Failed", 102);
            retryFailedButton.Click += delegate { RunQueue(true); };
            buttons.Controls.Add(retryFailedButton);

            cancelButton = CreateQueueButton("Cancel Queue", 106);
            // Cancel only sets the flag; a running uninstaller is not interrupted, and the worker
            // marks the remaining entries Cancelled when it reaches them.
            cancelButton.Click += delegate
            {
                cancelRequested = true;
                SetQueueStatus("Cancel requested. The current uninstaller is allowed to finish; the next queued item will not start.");
                UpdateQueueControls();
            };
            buttons.Controls.Add(cancelButton);

            saveReportButton = CreateQueueButton("Save Report", 98);
            saveReportButton.Click += delegate { SaveQueueReportFromUi(); };
            buttons.Controls.Add(saveReportButton);

            closeButton = CreateQueueButton("Close", 76);
            closeButton.Click += delegate { Close(); };
            buttons.Controls.Add(closeButton);

            TableLayoutPanel footer = new TableLayoutPanel();
            footer.Dock = DockStyle.Fill;
            footer.ColumnCount = 2;
            footer.RowCount = 1;
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 76f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24f));
            root.Controls.Add(footer, 0, 4);

            statusLabel = new Label();
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            statusLabel.Padding = new Padding(12, 0, 0, 0);
            footer.Controls.Add(statusLabel, 0, 0);

            progressBar = new ProgressBar();
            progressBar.Dock = DockStyle.Fill;
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            footer.Controls.Add(progressBar, 1, 0);
        }

        /// <summary>
        /// Buttons default to the system flat style; the start button overrides it to Flat so its
        /// custom colours show.
        /// </summary>
        private static Button CreateQueueButton(string text, int width)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 30,
                Margin = new Padding(3),
                FlatStyle = FlatStyle.System
            };
        }
        
        /// <summary>
        /// Layout self-check that throws InvalidOperationException when the list has fewer than
        /// nine columns or the details box is under 500 px wide after a forced handle creation and
        /// layout, and then briefly registers and releases the shutdown block to exercise the
        /// native calls.
        /// </summary>
        public void SmokeValidateLayout()
        {
            CreateControl();
            PerformLayout();
            if (queueListView == null || queueListView.Columns.Count < 9)
            {
                throw new InvalidOperationException("Queue list was not created with the expected columns.");
            }

            if (queueDetailsBox == null || queueDetailsBox.Width < 500)
            {
                throw new InvalidOperationException("Queue details panel is too narrow after layout.");
            }

            BeginQueueRebootGuard();
            EndQueueRebootGuard();
        }

        /// <summary>
        /// Rebuilds every row from entries inside BeginUpdate/EndUpdate, selects the first row so
        /// the details box fills, and posts a count with the owner's lane summary to the status
        /// line.
        /// </summary>
        private void PopulateQueueRows()
        {
            if (queueListView == null)
            {
                return;
            }

            queueListView.BeginUpdate();
            queueListView.Items.Clear();
            foreach (UninstallQueueEntry entry in entries)
            {
                queueListView.Items.Add(CreateQueueRow(entry));
            }

            queueListView.EndUpdate();
            if (queueListView.Items.Count > 0)
            {
                queueListView.Items[0].Selected = true;
            }

            SetQueueStatus(entries.Count + " entry/entries queued. Lanes: " + owner.BuildQueueLaneSummary(entries) + ".");
        }

        /// <summary>
        /// Builds one grid row whose sub-items follow the column order and whose Tag holds the
        /// entry itself.
        /// </summary>
        private ListViewItem CreateQueueRow(UninstallQueueEntry entry)
        {
            InstalledApplication app = entry.App;
            ListViewItem item = new ListViewItem(entry.Index.ToString(CultureInfo.InvariantCulture));
            item.SubItems.Add(TrimForCell(app == null ? String.Empty : app.DisplayName, 48));
            item.SubItems.Add(app == null ? String.Empty : app.Type);
            item.SubItems.Add(TrimForCell(app == null ? String.Empty : app.RemovalStatus, 32));
            item.SubItems.Add(TrimForCell(entry.QueueLane, 32));
            item.SubItems.Add(TrimForCell(entry.CollisionLabel, 30));
            item.SubItems.Add(TrimForCell(entry.Action, 48));
            item.SubItems.Add(entry.Status);
            item.SubItems.Add(TrimForCell(entry.Message, 60));
            item.Tag = entry;

            // Background colour precedence: Failed, Running, Cancelled, then caution (system,
            // Microsoft, Windows feature or update app, or "Caution" in the preflight notes), then
            // a "Shared" collision label. Any other status, such as Launched or pending, keeps the
            // caution or shared colour if one applies, and otherwise the default colour.
            if (entry.Status == "Failed")
            {
                item.BackColor = Color.FromArgb(255, 235, 235);
            }
            else if (entry.Status == "Running")
            {
                item.BackColor = Color.FromArgb(230, 244, 255);
            }
            else if (entry.Status == "Cancelled")
            {
                item.BackColor = Color.FromArgb(247, 247, 247);
            }
            else if ((app != null && (app.IsSystemComponent || app.IsMicrosoft || app.IsWindowsFeature || app.IsWindowsUpdate)) ||
                     entry.PreflightNotes.IndexOf("Caution", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                item.BackColor = Color.FromArgb(238, 244, 252);
            }
            else if (entry.CollisionLabel.IndexOf("Shared", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                item.BackColor = Color.FromArgb(255, 249, 230);
            }

            return item;
        }

        /// <summary>
        /// Called from the worker through SetEntryStatus; when off the UI thread it re-posts itself
        /// with BeginInvoke and returns, so all control access happens on the UI thread. It returns
        /// early once the form is disposed.
        /// </summary>
        private void UpdateEntryRow(UninstallQueueEntry entry)
        {
            if (IsDisposed || queueListView == null)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action<UninstallQueueEntry>(UpdateEntryRow), entry);
                return;
            }

            // The row is found by reference to the entry object, so duplicate names or indexes
            // cannot confuse it; if no row matches, only the details and buttons are refreshed.
            foreach (ListViewItem item in queueListView.Items)
            {
                if (ReferenceEquals(item.Tag, entry))
                {
                    int index = item.Index;
                    // Replacing the row rebuilds every cell and the background colour in one step;
                    // selecting and scrolling to it keeps the active entry in view.
                    ListViewItem replacement = CreateQueueRow(entry);
                    queueListView.Items.RemoveAt(index);
                    queueListView.Items.Insert(index, replacement);
                    queueListView.SelectedItems.Clear();
                    replacement.Selected = true;
                    replacement.EnsureVisible();
                    break;
                }
            }

            UpdateQueueDetailsFromSelection();
            UpdateQueueControls();
        }

        /// <summary>
        /// Writes a multi-line report for the first selected row, or clears the box when nothing is
        /// selected or the Tag is not an entry.
        /// </summary>
        private void UpdateQueueDetailsFromSelection()
        {
            if (queueDetailsBox == null)
            {
                return;
            }

            if (queueListView == null || queueListView.SelectedItems.Count == 0)
            {
                queueDetailsBox.Text = String.Empty;
                return;
            }

            UninstallQueueEntry entry = queueListView.SelectedItems[0].Tag as UninstallQueueEntry;
            if (entry == null)
            {
                queueDetailsBox.Text = String.Empty;
                return;
            }

            InstalledApplication app = entry.App;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Queue item: " + entry.Index);
            sb.AppendLine("Original selection: " + entry.OriginalSelectionIndex);
            sb.AppendLine("Application: " + (app == null ? String.Empty : app.DisplayName));
            sb.AppendLine("Publisher: " + (app == null ? String.Empty : app.Publisher));
            sb.AppendLine("Version: " + (app == null ? String.Empty : app.DisplayVersion));
            sb.AppendLine("Type: " + (app == null ? String.Empty : app.Type));
            sb.AppendLine("Safety: " + (app == null ? String.Empty : app.RemovalStatus));
            sb.AppendLine("Queue lane: " + entry.QueueLane);
            sb.AppendLine("Action: " + entry.Action);
            sb.AppendLine("Preflight: " + entry.PreflightNotes);
            // Option-dependent lines appear only when the matching option was set for this queue,
            // so the details reflect what the worker will actually run.
            if (closeRunningBeforeUninstall)
            {
                sb.AppendLine("Close running apps first: Yes");
                sb.AppendLine("Close-running result: " + entry.CloseRunningResult);
            }
            if (!String.IsNullOrWhiteSpace(preUninstallCommand))
            {
                sb.AppendLine("Pre-uninstall hook: " + preUninstallCommand);
                sb.AppendLine("Pre-hook result: " + entry.PreHookResult);
            }
            if (!String.IsNullOrWhiteSpace(postUninstallCommand))
            {
                sb.AppendLine("Post-uninstall hook: " + postUninstallCommand);
                sb.AppendLine("Post-hook result: " + entry.PostHookResult);
            }
            if (app != null)
            {
                // The command analysis is recomputed from the app and the quiet flag on every
                // selection change rather than stored on the entry.
                UninstallCommandAnalysis analysis = UninstallerForm.AnalyzeCommandForQueue(app, quiet);
                sb.AppendLine("Command engine: " + analysis.Engine + (analysis.QuietInferred ? " (quiet inferred)" : String.Empty));
                sb.AppendLine("Command executable: " + analysis.ExecutablePath);
                if (!String.IsNullOrWhiteSpace(analysis.Details))
                {
                    sb.AppendLine("Command details: " + analysis.Details);
                }
                if (!String.IsNullOrWhiteSpace(analysis.Warning))
                {
                    sb.AppendLine("Command warning: " + analysis.Warning);
                }
            }
            sb.AppendLine("Collision: " + entry.CollisionLabel);
            sb.AppendLine("Collision key: " + entry.CollisionKey);
            sb.AppendLine("Entry: " + (app == null ? String.Empty : UninstallerForm.GetEntryLocatorForQueue(app)));
            sb.AppendLine("Normal command: " + (app == null ? String.Empty : UninstallerForm.GetNormalCommandForQueue(app)));
            sb.AppendLine("Quiet command: " + (app == null ? String.Empty : UninstallerForm.GetQuietCommandForQueue(app)));
            sb.AppendLine();
            sb.AppendLine("Queue status: " + entry.Status);
            sb.AppendLine("Attempts: " + entry.Attempts);
            sb.AppendLine("Started: " + FormatDate(entry.StartedAt));
            sb.AppendLine("Finished: " + FormatDate(entry.FinishedAt));
            sb.AppendLine("Duration: " + FormatDuration(entry.Duration));
            sb.AppendLine("Message: " + entry.Message);
            queueDetailsBox.Text = sb.ToString();
        }

        /// <summary>
        /// Entry point for both buttons: ignores calls while a run is active, shows a message box
        /// instead of starting when nothing qualifies, and otherwise hands a snapshot list of
        /// targets to a background task.
        /// </summary>
        private void RunQueue(bool failedOnly)
        {
            if (isRunning)
            {
                return;
            }

            // Targets are chosen once here; entries whose state changes during the run are neither
            // added nor removed.
            List<UninstallQueueEntry> targets = GetRunnableEntries(failedOnly);
            if (targets.Count == 0)
            {
                MessageBox.Show(
                    this,
                    failedOnly ? "There are no failed queue items to retry." : "There are no pending queue items to run.",
                    "Nothing to run",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            cancelRequested = false;
            isRunning = true;
            // Only the first run records the start time, so a report after resumes or retries
            // spans from the first start to the last finish.
            if (!hasRun)
            {
                queueStartedAt = DateTime.Now;
            }
            hasRun = true;
            SetQueueProgress(0);
            SetQueueStatus("Running " + targets.Count + " queued entry/entries.");
            UpdateQueueControls();
            // The shutdown block is registered on the UI thread before the worker starts, and is
            // released in the continuation whether the run succeeded, was cancelled or threw.
            BeginQueueRebootGuard();

            // ContinueWith on the UI synchronization context runs the completion block on the UI
            // thread, so it can touch fields and controls directly.
            Task.Factory.StartNew(delegate
            {
                ExecuteQueueTargets(targets);
            }).ContinueWith(delegate(Task task)
            {
                isRunning = false;
                queueFinishedAt = DateTime.Now;
                SetQueueProgress(0);
                // task.Exception is set only when ExecuteQueueTargets throws outside its per-entry
                // catch, for example from an owner status or log call; the remaining targets then
                // keep whatever status they had.
                if (task.Exception != null)
                {
                    SetQueueStatus("Queue stopped with an internal error: " + task.Exception.GetBaseException().Message);
                    owner.LogQueueMessage("Uninstall queue stopped with an internal error: " + task.Exception.GetBaseException().Message, "ERROR");
                }
                else if (cancelRequested)
                {
                    SetQueueStatus("Queue cancelled. You can resume cancelled items or retry failed items.");
                }
                else
                {
                    SetQueueStatus("Queue finished. Refresh after uninstallers complete.");
                }
                // Order here: release the shutdown block, save the report, refresh the buttons,
                // then the leftover prompt, which can block on a message box.
                EndQueueRebootGuard();
                SaveQueueReportAfterRun();
                UpdateQueueControls();
                PromptForLeftoverScan(targets);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Registers a shutdown block reason on this window's handle, creating the handle first
        /// when needed. A false return or an exception is logged as a warning and leaves the flag
        /// false, so the queue still runs without the guard.
        /// </summary>
        private void BeginQueueRebootGuard()
        {
            if (shutdownBlockActive)
            {
                return;
            }

            try
            {
                if (!IsHandleCreated)
                {
                    CreateControl();
                }

                shutdownBlockActive = ShutdownBlockReasonCreate(Handle, "Solbevia uninstall queue is running. Finish or cancel the queue before restarting.");
                owner.LogQueueMessage(shutdownBlockActive ? "Temporary restart guard enabled for uninstall queue." : "Windows did not enable the temporary restart guard.", shutdownBlockActive ? "OK" : "WARN");
            }
            catch (Exception ex)
            {
                owner.LogQueueMessage("Temporary restart guard could not be enabled: " + ex.Message, "WARN");
                shutdownBlockActive = false;
            }
        }

        /// <summary>
        /// Releases the block only when it was registered; the flag is cleared in finally, so a
        /// later run can register again even if releasing threw.
        /// </summary>
        private void EndQueueRebootGuard()
        {
            if (!shutdownBlockActive)
            {
                return;
            }

            try
            {
                ShutdownBlockReasonDestroy(Handle);
                owner.LogQueueMessage("Temporary restart guard released.", "OK");
            }
            catch (Exception ex)
            {
                owner.LogQueueMessage("Temporary restart guard release warning: " + ex.Message, "WARN");
            }
            finally
            {
                shutdownBlockActive = false;
            }
        }


        /// <summary>
        /// Runs on the background task. Each entry is processed in order, and any exception inside
        /// an entry's try block is caught there, so one failure never stops the next entry.
        /// </summary>
        private void ExecuteQueueTargets(List<UninstallQueueEntry> targets)
        {
            // The flag is set before the attempt, so a failed restore point is logged as a warning
            // and is not retried, and the queue continues without it.
            if (createRestorePoint && !restorePointAttempted)
            {
                restorePointAttempted = true;
                try
                {
                    owner.LogQueueMessage("Creating restore point before uninstall queue.", "INFO");
                    owner.CreateUninstallerQueueRestorePoint();
                    owner.LogQueueMessage("Restore point created before uninstall queue.", "OK");
                }
                catch (Exception ex)
                {
                    owner.LogQueueMessage("Restore point was not created before uninstall queue: " + ex.Message, "WARN");
                }
            }

            for (int i = 0; i < targets.Count; i++)
            {
                UninstallQueueEntry entry = targets[i];
                // Cancellation is checked only here, before an entry starts; once the flag is set,
                // every remaining target is marked Cancelled and the loop still runs to the end
                // without advancing progress.
                if (cancelRequested)
                {
                    MarkEntryCancelled(entry, "Cancelled before this item started.");
                    continue;
                }

                // Retries reuse the entry, so the attempt count accumulates and the previous
                // finish time is cleared before the new attempt.
                entry.Attempts++;
                entry.StartedAt = DateTime.Now;
                entry.FinishedAt = null;
                SetEntryStatus(entry, "Running", "Starting " + entry.Action);
                owner.SetQueuedAppRowStatus(entry.App, "Running");
                owner.LogQueueMessage("Queue item " + entry.Index + " running: " + SafeAppName(entry.App) + ".", "INFO");
                bool hasPostHookWarning = false;
                try
                {
                    // Step order per entry: close running app windows, pre-hook, uninstall,
                    // post-hook. An exception from any of the first three marks the entry Failed,
                    // and anything after that step is skipped.
                    if (closeRunningBeforeUninstall)
                    {
                        SetEntryStatus(entry, "Running", "Closing matching running app windows.");
                        entry.CloseRunningResult = owner.CloseRunningProcessesForApp(entry.App);
                        owner.LogQueueMessage("Queue item " + entry.Index + " close-running result: " + entry.CloseRunningResult, "INFO");
                    }

                    if (!String.IsNullOrWhiteSpace(preUninstallCommand))
                    {
                        SetEntryStatus(entry, "Running", "Running pre-uninstall hook.");
                        entry.PreHookResult = owner.ExecuteQueueHookForApp(preUninstallCommand, entry.App, quiet, "pre");
                        owner.LogQueueMessage("Queue item " + entry.Index + " pre-hook completed: " + entry.PreHookResult, "OK");
                    }

                    owner.ExecuteQueuedUninstall(entry.App, quiet);
                    // The post-hook has its own catch: a failure there is only a warning, and the
                    // entry is still marked Launched with the hook error in its message.
                    if (!String.IsNullOrWhiteSpace(postUninstallCommand))
                    {
                        try
                        {
                            SetEntryStatus(entry, "Running", "Running post-uninstall hook.");
                            entry.PostHookResult = owner.ExecuteQueueHookForApp(postUninstallCommand, entry.App, quiet, "post");
                            owner.LogQueueMessage("Queue item " + entry.Index + " post-hook completed: " + entry.PostHookResult, "OK");
                        }
                        catch (Exception postHookEx)
                        {
                            hasPostHookWarning = true;
                            entry.PostHookResult = CleanMessage(postHookEx.Message);
                            owner.LogQueueMessage("Queue item " + entry.Index + " post-hook warning: " + postHookEx.Message, "WARN");
                        }
                    }
                    entry.FinishedAt = DateTime.Now;
                    SetEntryStatus(entry, "Launched", hasPostHookWarning ? "Command completed/launched; post-hook warning: " + entry.PostHookResult : "Command completed or uninstaller launched.");
                    owner.SetQueuedAppRowStatus(entry.App, "Launched");
                    owner.LogQueueMessage("Queue item " + entry.Index + " launched/completed: " + SafeAppName(entry.App) + ".", "OK");
                }
                catch (Exception ex)
                {
                    entry.FinishedAt = DateTime.Now;
                    SetEntryStatus(entry, "Failed", CleanMessage(ex.Message));
                    owner.SetQueuedAppRowStatus(entry.App, "Failed");
                    owner.LogQueueMessage("Queue item " + entry.Index + " failed: " + SafeAppName(entry.App) + ": " + ex.Message, "ERROR");
                }

                // Progress counts finished targets; with 3 targets it goes 33, 66, 100, because
                // the cast truncates 33.3 and 66.7.
                int progress = (int)Math.Min(100.0, ((double)(i + 1) / targets.Count) * 100.0);
                SetQueueProgress(progress);
            }
        }

        /// <summary>
        /// Marks an entry Cancelled on both this grid and the owner's row and stamps its finish
        /// time; it does not count as an attempt.
        /// </summary>
        private void MarkEntryCancelled(UninstallQueueEntry entry, string message)
        {
            entry.FinishedAt = DateTime.Now;
            SetEntryStatus(entry, "Cancelled", message);
            owner.SetQueuedAppRowStatus(entry.App, "Cancelled");
        }

        /// <summary>
        /// All status changes go through here so the message is flattened to one line and the row
        /// is redrawn, which marshals to the UI thread when needed.
        /// </summary>
        private void SetEntryStatus(UninstallQueueEntry entry, string status, string message)
        {
            entry.Status = status;
            entry.Message = CleanMessage(message);
            UpdateEntryRow(entry);
        }

        /// <summary>
        /// Keeps list order; Retry selects entries whose CanRetry is true and Start/Resume selects
        /// those whose CanRun is true, both properties of the entry.
        /// </summary>
        private List<UninstallQueueEntry> GetRunnableEntries(bool failedOnly)
        {
            List<UninstallQueueEntry> targets = new List<UninstallQueueEntry>();
            foreach (UninstallQueueEntry entry in entries)
            {
                if ((failedOnly && entry.CanRetry) || (!failedOnly && entry.CanRun))
                {
                    targets.Add(entry);
                }
            }
            return targets;
        }

        /// <summary>
        /// Offers a leftover scan for entries of this run that ended as Launched and have an app;
        /// it returns silently when the option is off or no entry qualifies.
        /// </summary>
        private void PromptForLeftoverScan(List<UninstallQueueEntry> targets)
        {
            if (!scanLeftoversAfterUninstall)
            {
                return;
            }

            List<InstalledApplication> launchedApps = new List<InstalledApplication>();
            foreach (UninstallQueueEntry entry in targets)
            {
                if (entry.Status == "Launched" && entry.App != null)
                {
                    launchedApps.Add(entry.App);
                }
            }

            if (launchedApps.Count == 0)
            {
                return;
            }

            DialogResult result = MessageBox.Show(
                this,
                "Queue finished. Scan successfully launched/completed app(s) for leftover files, shortcuts, and registry keys now?",
                "Scan leftovers",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                owner.ShowQueuedLeftoverCandidates(launchedApps);
            }
        }

        /// <summary>
        /// Automatic save after a run; failures are only logged so the continuation finishes, and
        /// an empty returned path is not logged.
        /// </summary>
        private void SaveQueueReportAfterRun()
        {
            try
            {
                lastReportPath = owner.SaveUninstallQueueReport(entries, quiet, queueStartedAt, queueFinishedAt, createRestorePoint, cancelRequested, closeRunningBeforeUninstall, preUninstallCommand, postUninstallCommand);
                if (!String.IsNullOrWhiteSpace(lastReportPath))
                {
                    owner.LogQueueMessage("Saved uninstall queue report to " + lastReportPath, "OK");
                }
            }
            catch (Exception ex)
            {
                owner.LogQueueMessage("Could not save uninstall queue report: " + ex.Message, "ERROR");
            }
        }

        /// <summary>
        /// Manual save; unset start or finish times fall back to now, and a failure is shown in a
        /// message box instead of the log.
        /// </summary>
        private void SaveQueueReportFromUi()
        {
            DateTime startedAt = queueStartedAt == DateTime.MinValue ? DateTime.Now : queueStartedAt;
            DateTime finishedAt = queueFinishedAt == DateTime.MinValue ? DateTime.Now : queueFinishedAt;
            try
            {
                lastReportPath = owner.SaveUninstallQueueReport(entries, quiet, startedAt, finishedAt, createRestorePoint, cancelRequested, closeRunningBeforeUninstall, preUninstallCommand, postUninstallCommand);
                SetQueueStatus("Report saved: " + lastReportPath);
                owner.LogQueueMessage("Saved uninstall queue report to " + lastReportPath, "OK");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not save report: " + ex.Message, "Save report failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            UpdateQueueControls();
        }

        /// <summary>
        /// Recomputes button state from the current entries and flags; it can be called from any
        /// thread because it re-posts itself with BeginInvoke.
        /// </summary>
        private void UpdateQueueControls()
        {
            if (startButton == null)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action(UpdateQueueControls));
                return;
            }

            int pendingCount = GetRunnableEntries(false).Count;
            int failedCount = GetRunnableEntries(true).Count;
            startButton.Text = hasRun ? "Resume Queue" : "Start Queue";
            // Start and Retry require no active run and at least one qualifying entry; Cancel is
            // enabled only during a run and until a cancel has been requested.
            startButton.Enabled = !isRunning && pendingCount > 0;
            retryFailedButton.Enabled = !isRunning && failedCount > 0;
            cancelButton.Enabled = isRunning && !cancelRequested;
            // Save Report becomes available once a run has started or a report path exists, and
            // never during a run.
            saveReportButton.Enabled = !isRunning && (hasRun || !String.IsNullOrWhiteSpace(lastReportPath));
            closeButton.Enabled = !isRunning;
        }

        /// <summary>
        /// Clamps to 0–100 before any dispatch, so a value of 150 shows as 100 both here and in the
        /// owner's mirrored progress.
        /// </summary>
        private void SetQueueProgress(int value)
        {
            int safe = Math.Max(0, Math.Min(100, value));
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action<int>(SetQueueProgress), safe);
                return;
            }

            progressBar.Value = safe;
            owner.SetQueuedProgress(safe);
        }

        /// <summary>
        /// Updates the footer status line and the owner's mirrored status, marshalling to the UI
        /// thread when needed; it does nothing once disposed.
        /// </summary>
        private void SetQueueStatus(string message)
        {
            if (statusLabel == null || IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(SetQueueStatus), message);
                return;
            }

            statusLabel.Text = message;
            owner.SetQueuedStatus(message);
        }

        /// <summary>
        /// Closing is allowed only when no run is active, and then the owner's progress is reset.
        /// During a run, closing is always cancelled; answering Yes also requests cancellation, so
        /// the user can close after the current entry finishes.
        /// </summary>
        private void QueueFormClosing(object sender, FormClosingEventArgs e)
        {
            if (!isRunning)
            {
                owner.SetQueuedProgress(0);
                return;
            }

            DialogResult result = MessageBox.Show(
                this,
                "The uninstall queue is still running. Cancellation can stop before the next queued item, but it cannot safely kill an uninstaller that is already running. Request cancellation and keep this window open?",
                "Queue is running",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (result == DialogResult.Yes)
            {
                cancelRequested = true;
                SetQueueStatus("Cancel requested. Waiting for the current item to finish.");
            }

            e.Cancel = true;
        }
        /// <summary>
        /// Flattens line breaks, collapses whitespace runs and truncates with "..."; for example, "
        /// Foo\r\nBar   Baz " with max 10 becomes "Foo Bar Baz" (11 chars) and then "Foo Bar...".
        /// Limits of 3 or less cut without an ellipsis.
        /// </summary>
        private static string TrimForCell(string value, int maxLength)
        {
            string clean = (value ?? String.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            clean = Regex.Replace(clean, @"\s{2,}", " ");
            if (clean.Length <= maxLength)
            {
                return clean;
            }

            if (maxLength <= 3)
            {
                return clean.Substring(0, maxLength);
            }

            return clean.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Same flattening as TrimForCell without truncation; null becomes an empty string.
        /// </summary>
        private static string CleanMessage(string value)
        {
            string clean = (value ?? String.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            clean = Regex.Replace(clean, @"\s{2,}", " ");
            return clean;
        }

        private static string SafeAppName(InstalledApplication app)
        {
            return app == null ? "(unknown app)" : app.DisplayName;
        }

        /// <summary>
        /// Empty text for a missing value, so unstarted entries show blank times in the details
        /// box.
        /// </summary>
        private static string FormatDate(DateTime? value)
        {
            return value.HasValue ? value.Value.ToString("yyyy-MM-dd HH:mm:ss") : String.Empty;
        }

        /// <summary>
        /// Seconds with one decimal in invariant culture, for example 12.34 s becomes "12.3
        /// seconds"; empty when there is no duration.
        /// </summary>
        private static string FormatDuration(TimeSpan? value)
        {
            return value.HasValue ? value.Value.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " seconds" : String.Empty;
        }
    }
}
