/*
 * Builds the uninstaller window in code and checks that it works. BuildGui fills the form with a
 * four-row TableLayoutPanel: a dark header, two wrapping toolbars (action buttons, then search and
 * filter controls), a split pane with the app list on the left and a read-only details box on the
 * right, and a status row with a progress bar. Each button, menu item and filter control forwards
 * to a member method, and every filter change calls ApplyFilters. The Smoke methods force layout
 * and a scan without user input and throw InvalidOperationException when a check fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EvteZo
{
    internal sealed partial class UninstallerForm : Form
    {
        /// <summary>
        /// Creates every control field the rest of this class touches and wires up their events.
        /// SmokePopulateInstalledApplications and SmokeValidateLayout dereference appsListView,
        /// detailsBox, uninstallerSplit and the two flow panels, so this method must run before
        /// either of them.
        /// </summary>
        private void BuildGui()
        {
            // The root has one column, so each child goes in with column 0 and its row index: 0
            // header, 1 toolbars, 2 list and details split, 3 status.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.RowCount = 4;
            root.ColumnCount = 1;
            // Row heights are 68 for the header, 220 for both toolbars, the remainder for the
            // list, and 32 for the status bar. The 220 has to hold the inner toolbar rows, 112 +
            // 94 = 206, plus the 8 + 4 vertical padding, which comes to 218.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 220));
            // The Percent row takes what the three absolute rows leave. A 700-pixel-high client
            // area gives 700 - 68 - 220 - 32 = 380 pixels to the list.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            // The root is docked to fill the form, so resizing the window resizes the table and
            // its percent row.
            Controls.Add(root);

            // A plain Panel does no layout of its own, so the title and subtitle below are placed
            // by fixed Location coordinates inside it.
            Panel header = new Panel();
            header.Dock = DockStyle.Fill;
            header.BackColor = Color.FromArgb(32, 38, 46);
            root.Controls.Add(header, 0, 0);

            Label title = new Label();
            title.Text = "Uninstaller Mode";
            title.ForeColor = Color.White;
            title.Font = new Font("Segoe UI Semibold", 18f);
            title.AutoSize = true;
            title.Location = new Point(18, 10);
            header.Controls.Add(title);

            // The subtitle sits at y = 44, below the larger title at y = 10. Both are AutoSize, so
            // each label takes the size of its text, and the 68-pixel header row has to fit both.
            Label subtitle = new Label();
            subtitle.Text = "Bulk uninstall, quiet uninstall where available, stale-entry cleanup, app export, and leftover scanning.";
            subtitle.ForeColor = Color.FromArgb(218, 224, 232);
            subtitle.AutoSize = true;
            subtitle.Location = new Point(21, 44);
            header.Controls.Add(subtitle);

            // The actions table stacks the button flow in row 0 above the filter flow in row 1.
            TableLayoutPanel actions = new TableLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.ColumnCount = 1;
            actions.RowCount = 2;
            // The 12-pixel left and right padding matches the outer padding of the split panels
            // below (Panel1 left 12, Panel2 right 12), so the toolbars line up with the list and
            // the details box.
            actions.Padding = new Padding(12, 8, 12, 4);
            // If buttons or filters are added and wrap onto another line, these row heights and
            // the outer 220 row need to grow together, otherwise the wrapped line is clipped. The
            // buttons take three lines of 36 px at every width the form allows.
            actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
            actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 94));
            root.Controls.Add(actions, 0, 1);

            // This flow is stored in a field because SmokeValidateLayout passes it to
            // ValidateFlowLayout as the "action toolbar".
            uninstallerButtonFlow = new FlowLayoutPanel();
            uninstallerButtonFlow.Dock = DockStyle.Fill;
            uninstallerButtonFlow.FlowDirection = FlowDirection.LeftToRight;
            // Wrapping lets the long button row break into several lines inside the fixed
            // 112-pixel row instead of running off the right edge.
            uninstallerButtonFlow.WrapContents = true;
            actions.Controls.Add(uninstallerButtonFlow, 0, 0);

            // Buttons appear left to right, and wrap, in the order they are added to the flow.
            // Adding a button here changes where later buttons wrap and may need taller rows.
            refreshButton = CreateButton("Refresh", 82);
            refreshButton.Click += delegate { RefreshInstalledApps(); };
            uninstallerButtonFlow.Controls.Add(refreshButton);

            // This is the only button styled with a blue fill and white text. It and the Quiet
            // Uninstall button call the same UninstallSelected method: false here, true for the
            // quiet variant.
            uninstallButton = CreateButton("Uninstall Selected", 124);
            uninstallButton.BackColor = Color.FromArgb(26, 115, 232);
            uninstallButton.ForeColor = Color.White;
            uninstallButton.FlatStyle = FlatStyle.Flat;
            uninstallButton.Click += delegate { UninstallSelected(false); };
            uninstallerButtonFlow.Controls.Add(uninstallButton);

            quietUninstallButton = CreateButton("Quiet Uninstall", 112);
            quietUninstallButton.Click += delegate { UninstallSelected(true); };
            uninstallerButtonFlow.Controls.Add(quietUninstallButton);

            forceRemoveButton = CreateButton("Remove Entry", 104);
            forceRemoveButton.Click += delegate { ForceRemoveSelectedEntries(); };
            uninstallerButtonFlow.Controls.Add(forceRemoveButton);

            // Scan Leftovers and Delete Leftovers both call ScanLeftoversForSelection. Only the
            // flag differs: false here, true for Delete Leftovers.
            leftoverScanButton = CreateButton("Scan Leftovers", 112);
            leftoverScanButton.Click += delegate { ScanLeftoversForSelection(false); };
            uninstallerButtonFlow.Controls.Add(leftoverScanButton);

            quarantineLeftoversButton = CreateButton("Quarantine", 92);
            quarantineLeftoversButton.Click += delegate { QuarantineLeftoversForSelection(); };
            uninstallerButtonFlow.Controls.Add(quarantineLeftoversButton);

            restoreQuarantineButton = CreateButton("Restore Quarantine", 132);
            restoreQuarantineButton.Click += delegate { RestoreLeftoverQuarantine(); };
            uninstallerButtonFlow.Controls.Add(restoreQuarantineButton);

            deleteLeftoversButton = CreateButton("Delete Leftovers", 118);
            deleteLeftoversButton.Click += delegate { ScanLeftoversForSelection(true); };
            uninstallerButtonFlow.Controls.Add(deleteLeftoversButton);

            exportButton = CreateButton("Export Apps", 92);
            exportButton.Click += delegate { ExportVisibleApps(); };
            uninstallerButtonFlow.Controls.Add(exportButton);

            saveListButton = CreateButton("Save List", 86);
            saveListButton.Click += delegate { SaveSelectedUninstallList(); };
            uninstallerButtonFlow.Controls.Add(saveListButton);

            loadListButton = CreateButton("Load List", 86);
            loadListButton.Click += delegate { LoadUninstallList(); };
            uninstallerButtonFlow.Controls.Add(loadListButton);

            // Snapshots runs no action itself. Clicking it opens the menu below, whose items each
            // call their own method; the separator splits the snapshot items from the
            // install-monitor items.
            snapshotsButton = CreateButton("Snapshots", 92);
            ContextMenuStrip snapshotsMenu = new ContextMenuStrip();
            snapshotsMenu.Items.Add("Save Inventory Snapshot", null, delegate { SaveInventorySnapshot(); });
            snapshotsMenu.Items.Add("Compare Snapshot", null, delegate { CompareInventorySnapshot(); });
            snapshotsMenu.Items.Add(new ToolStripSeparator());
            snapshotsMenu.Items.Add("Start Install Monitor", null, delegate { StartInstallMonitor(); });
            snapshotsMenu.Items.Add("Finish Install Monitor", null, delegate { FinishInstallMonitor(); });
            snapshotsMenu.Items.Add("Clear Monitor Baseline", null, delegate { ClearInstallMonitorBaseline(); });
            // The menu is shown at (0, button height) relative to the button, which places it at
            // the button's bottom-left corner.
            snapshotsButton.Click += delegate { snapshotsMenu.Show(snapshotsButton, new Point(0, snapshotsButton.Height)); };
            uninstallerButtonFlow.Controls.Add(snapshotsButton);

            openLocationButton = CreateButton("Open Location", 108);
            openLocationButton.Click += delegate { OpenSelectedInstallLocation(); };
            uninstallerButtonFlow.Controls.Add(openLocationButton);

            openRegistryButton = CreateButton("Open Registry", 104);
            openRegistryButton.Click += delegate { OpenSelectedRegistryEntry(); };
            uninstallerButtonFlow.Controls.Add(openRegistryButton);

            copyDetailsButton = CreateButton("Copy Details", 98);
            copyDetailsButton.Click += delegate { CopySelectedDetails(); };
            uninstallerButtonFlow.Controls.Add(copyDetailsButton);

            disableStartupButton = CreateButton("Disable Startup", 112);
            disableStartupButton.Click += delegate { DisableSelectedStartupEntries(); };
            uninstallerButtonFlow.Controls.Add(disableStartupButton);

            restoreStartupButton = CreateButton("Restore Startup", 112);
            restoreStartupButton.Click += delegate { RestoreStartupBackup(); };
            uninstallerButtonFlow.Controls.Add(restoreStartupButton);

            webSearchButton = CreateButton("Search Web", 92);
            webSearchButton.Click += delegate { SearchSelectedAppOnWeb(); };
            uninstallerButtonFlow.Controls.Add(webSearchButton);

            hunterButton = CreateButton("Hunter", 76);
            hunterButton.Click += delegate { OpenHunterMode(); };
            uninstallerButtonFlow.Controls.Add(hunterButton);

            backupEntriesButton = CreateButton("Backup Entries", 112);
            backupEntriesButton.Click += delegate { BackupSelectedUninstallEntries(); };
            uninstallerButtonFlow.Controls.Add(backupEntriesButton);

            restoreEntryButton = CreateButton("Restore Reg", 98);
            restoreEntryButton.Click += delegate { RestoreUninstallEntryBackup(); };
            uninstallerButtonFlow.Controls.Add(restoreEntryButton);

            // Check Visible and Clear Visible share SetVisibleChecked and pass true and false.
            checkVisibleButton = CreateButton("Check Visible", 98);
            checkVisibleButton.Click += delegate { SetVisibleChecked(true); };
            uninstallerButtonFlow.Controls.Add(checkVisibleButton);

            checkRecommendedButton = CreateButton("Check Recommended", 128);
            checkRecommendedButton.Click += delegate { SetRecommendedChecked(); };
            uninstallerButtonFlow.Controls.Add(checkRecommendedButton);

            // Each preset passes a hyphenated key and a lower-case phrase to
            // SetSelectionPresetChecked. The phrase is not always the caption, e.g. "Warnings /
            // Manual Review" passes "warning/manual-review entries".
            selectionPresetsButton = CreateButton("Presets", 78);
            ContextMenuStrip presetMenu = new ContextMenuStrip();
            presetMenu.Items.Add("Recommended Cleanup", null, delegate { SetSelectionPresetChecked("recommended", "recommended cleanup"); });
            presetMenu.Items.Add("Likely Bloat", null, delegate { SetSelectionPresetChecked("likely-bloat", "likely bloat"); });
            presetMenu.Items.Add("Safe Cleanup", null, delegate { SetSelectionPresetChecked("safe-cleanup", "safe cleanup"); });
            presetMenu.Items.Add("Optional Consumer Apps", null, delegate { SetSelectionPresetChecked("optional-consumer", "optional consumer apps"); });
            presetMenu.Items.Add("Startup Entries", null, delegate { SetSelectionPresetChecked("startup", "startup entries"); });
            presetMenu.Items.Add("Portable Candidates", null, delegate { SetSelectionPresetChecked("portable", "portable candidates"); });
            presetMenu.Items.Add("Quiet-Capable Non-Microsoft", null, delegate { SetSelectionPresetChecked("quiet-non-microsoft", "quiet-capable non-Microsoft apps"); });
            presetMenu.Items.Add("Package Manager Entries", null, delegate { SetSelectionPresetChecked("package-manager", "package manager entries"); });
            presetMenu.Items.Add("Invalid Uninstallers", null, delegate { SetSelectionPresetChecked("invalid", "invalid uninstallers"); });
            presetMenu.Items.Add("Warnings / Manual Review", null, delegate { SetSelectionPresetChecked("warnings", "warning/manual-review entries"); });
            selectionPresetsButton.Click += delegate { presetMenu.Show(selectionPresetsButton, new Point(0, selectionPresetsButton.Height)); };
            uninstallerButtonFlow.Controls.Add(selectionPresetsButton);

            clearVisibleButton = CreateButton("Clear Visible", 94);
            clearVisibleButton.Click += delegate { SetVisibleChecked(false); };
            uninstallerButtonFlow.Controls.Add(clearVisibleButton);

            invertCheckedButton = CreateButton("Invert Checked", 112);
            invertCheckedButton.Click += delegate { InvertVisibleChecked(); };
            uninstallerButtonFlow.Controls.Add(invertCheckedButton);

            verifySignaturesButton = CreateButton("Verify Sig", 86);
            verifySignaturesButton.Click += delegate { VerifyVisibleSignatures(); };
            uninstallerButtonFlow.Controls.Add(verifySignaturesButton);

            orphanScanButton = CreateButton("Find Orphans", 104);
            orphanScanButton.Click += delegate { FindOrphanApplications(); };
            uninstallerButtonFlow.Controls.Add(orphanScanButton);

            previewPlanButton = CreateButton("Preview Plan", 98);
            previewPlanButton.Click += delegate { PreviewUninstallPlan(); };
            uninstallerButtonFlow.Controls.Add(previewPlanButton);

            hooksButton = CreateButton("Hooks", 72);
            hooksButton.Click += delegate { ConfigureQueueHooks(); };
            uninstallerButtonFlow.Controls.Add(hooksButton);

            exportScriptButton = CreateButton("Export Script", 98);
            exportScriptButton.Click += delegate { ExportSelectedUninstallScript(); };
            uninstallerButtonFlow.Controls.Add(exportScriptButton);

            analyzeCommandsButton = CreateButton("Analyze Cmds", 104);
            analyzeCommandsButton.Click += delegate { AnalyzeVisibleUninstallCommands(); };
            uninstallerButtonFlow.Controls.Add(analyzeCommandsButton);

            // The filter flow fills the second, 94-pixel row of the actions table and also wraps,
            // and SmokeValidateLayout checks it as the "filter toolbar".
            uninstallerFilterFlow = new FlowLayoutPanel();
            uninstallerFilterFlow.Dock = DockStyle.Fill;
            uninstallerFilterFlow.FlowDirection = FlowDirection.LeftToRight;
            uninstallerFilterFlow.WrapContents = true;
            actions.Controls.Add(uninstallerFilterFlow, 0, 1);

            Label searchLabel = new Label();
            searchLabel.Text = "Search:";
            searchLabel.AutoSize = true;
            searchLabel.TextAlign = ContentAlignment.MiddleLeft;
            // The 7-pixel top padding pushes the label text down so it lines up with the text box
            // beside it. The filter labels below use the same 7, plus 10 on the left to space them
            // from the previous control.
            searchLabel.Padding = new Padding(0, 7, 4, 0);
            uninstallerFilterFlow.Controls.Add(searchLabel);

            searchBox = new TextBox();
            searchBox.Width = 300;
            // TextChanged fires on every keystroke, so the list is filtered again after each typed
            // character.
            searchBox.TextChanged += delegate { ApplyFilters(); };
            uninstallerFilterFlow.Controls.Add(searchBox);

            Label typeLabel = new Label();
            typeLabel.Text = "Type:";
            typeLabel.AutoSize = true;
            typeLabel.Padding = new Padding(10, 7, 4, 0);
            uninstallerFilterFlow.Controls.Add(typeLabel);

            typeFilterComboBox = new ComboBox();
            typeFilterComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            typeFilterComboBox.Width = 140;
            // The text of these items is what ApplyFilters can see as the selection; "Duplicate"
            // is the last entry at index 12.
            typeFilterComboBox.Items.AddRange(new object[] { "All", "Desktop/MSI", "Store", "Windows Feature", "Windows Update", "Startup", "Steam", "Oculus", "Portable", "Chocolatey", "winget", "Orphan", "Duplicate" });
            // The default index is set before SelectedIndexChanged is subscribed, so choosing
            // "All" at startup does not run ApplyFilters.
            typeFilterComboBox.SelectedIndex = 0;
            typeFilterComboBox.SelectedIndexChanged += delegate { ApplyFilters(); };
            uninstallerFilterFlow.Controls.Add(typeFilterComboBox);

            Label ratingLabel = new Label();
            ratingLabel.Text = "Rating:";
            ratingLabel.AutoSize = true;
            ratingLabel.Padding = new Padding(10, 7, 4, 0);
            uninstallerFilterFlow.Controls.Add(ratingLabel);

            ratingFilterComboBox = new ComboBox();
            ratingFilterComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            ratingFilterComboBox.Width = 156;
            ratingFilterComboBox.Items.AddRange(new object[]
            {
                "All ratings",
                "Likely bloat",
                "Safe cleanup",
                "Optional consumer",
                "Startup impact",
                "Portable candidate",
                "Normal uninstall",
                "Microsoft/review",
                "Protected/system",
                "Warnings only",
                "Manual review"
            });
            // Index 0, "All ratings", is set before the handler is attached for the same reason as
            // the type filter above.
            ratingFilterComboBox.SelectedIndex = 0;
            ratingFilterComboBox.SelectedIndexChanged += delegate { ApplyFilters(); };
            uninstallerFilterFlow.Controls.Add(ratingFilterComboBox);

            // The four view checkboxes start unchecked, and each change of any of them runs
            // ApplyFilters.
            showSystemCheckBox = new CheckBox();
            showSystemCheckBox.Text = "Show system entries";
            showSystemCheckBox.AutoSize = true;
            showSystemCheckBox.CheckedChanged += delegate { ApplyFilters(); };
            uninstallerFilterFlow.Controls.Add(showSystemCheckBox);

            showMicrosoftCheckBox = new CheckBox();
            showMicrosoftCheckBox.Text = "Show Microsoft entries";
            showMicrosoftCheckBox.AutoSize = true;
            showMicrosoftCheckBox.CheckedChanged += delegate { ApplyFilters(); };
            uninstallerFilterFlow.Controls.Add(showMicrosoftCheckBox);

            showPackageManagerMirrorsCheckBox = new CheckBox();
            showPackageManagerMirrorsCheckBox.Text = "Show package-manager mirrors";
            showPackageManagerMirrorsCheckBox.AutoSize = true;
            showPackageManagerMirrorsCheckBox.CheckedChanged += delegate { ApplyFilters(); };
            uninstallerFilterFlow.Controls.Add(showPackageManagerMirrorsCheckBox);

            staleOnlyCheckBox = new CheckBox();
            staleOnlyCheckBox.Text = "Stale/orphaned only";
            staleOnlyCheckBox.AutoSize = true;
            staleOnlyCheckBox.CheckedChanged += delegate { ApplyFilters(); };
            uninstallerFilterFlow.Controls.Add(staleOnlyCheckBox);

            quietOnlyCheckBox = new CheckBox();
            quietOnlyCheckBox.Text = "Quiet capable only";
            quietOnlyCheckBox.AutoSize = true;
            quietOnlyCheckBox.CheckedChanged += delegate { ApplyFilters(); };
            uninstallerFilterFlow.Controls.Add(quietOnlyCheckBox);

            // These three options start checked and have no event handler here, so changing them
            // does not refilter the list.
            createRestorePointCheckBox = new CheckBox();
            createRestorePointCheckBox.Text = "Restore point before uninstall";
            createRestorePointCheckBox.AutoSize = true;
            createRestorePointCheckBox.Checked = true;
            uninstallerFilterFlow.Controls.Add(createRestorePointCheckBox);

            scanLeftoversAfterUninstallCheckBox = new CheckBox();
            scanLeftoversAfterUninstallCheckBox.Text = "Scan leftovers after uninstall";
            scanLeftoversAfterUninstallCheckBox.AutoSize = true;
            scanLeftoversAfterUninstallCheckBox.Checked = true;
            uninstallerFilterFlow.Controls.Add(scanLeftoversAfterUninstallCheckBox);

            closeRunningBeforeUninstallCheckBox = new CheckBox();
            closeRunningBeforeUninstallCheckBox.Text = "Close running apps first";
            closeRunningBeforeUninstallCheckBox.AutoSize = true;
            closeRunningBeforeUninstallCheckBox.Checked = true;
            uninstallerFilterFlow.Controls.Add(closeRunningBeforeUninstallCheckBox);

            Label leftoverConfidenceLabel = new Label();
            leftoverConfidenceLabel.Text = "Leftovers:";
            leftoverConfidenceLabel.AutoSize = true;
            leftoverConfidenceLabel.Padding = new Padding(10, 7, 4, 0);
            uninstallerFilterFlow.Controls.Add(leftoverConfidenceLabel);

            leftoverConfidenceComboBox = new ComboBox();
            leftoverConfidenceComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            leftoverConfidenceComboBox.Width = 96;
            leftoverConfidenceComboBox.Items.AddRange(new object[] { "High only", "Medium+", "Low+" });
            // Index 1 makes "Medium+" the default. This combo box has no change handler either, so
            // changing it does not refilter the list.
            leftoverConfidenceComboBox.SelectedIndex = 1;
            uninstallerFilterFlow.Controls.Add(leftoverConfidenceComboBox);

            // Orientation.Vertical gives a vertical splitter with the panels side by side. The
            // inner paddings of 6 + 6 put 12 pixels between the list and the details box.
            uninstallerSplit = new SplitContainer();
            uninstallerSplit.Dock = DockStyle.Fill;
            uninstallerSplit.Orientation = Orientation.Vertical;
            uninstallerSplit.Panel1.Padding = new Padding(12, 0, 6, 8);
            uninstallerSplit.Panel2.Padding = new Padding(6, 0, 12, 8);
            root.Controls.Add(uninstallerSplit, 0, 2);

            appsListView = new ListView();
            appsListView.Dock = DockStyle.Fill;
            appsListView.View = System.Windows.Forms.View.Details;
            // Checking and selecting are separate in this list: a selection change fills the
            // details box, and a checkbox change updates the selected count.
            appsListView.CheckBoxes = true;
            appsListView.FullRowSelect = true;
            appsListView.GridLines = true;
            appsListView.HideSelection = false;
            appsListView.AllowDrop = true;
            // The eleven column widths add up to 1408 pixels, more than the 840-pixel minimum
            // checked in SmokeValidateLayout, so narrower lists scroll sideways.
            appsListView.Columns.Add("Application", 250);
            appsListView.Columns.Add("Publisher", 160);
            appsListView.Columns.Add("Version", 86);
            appsListView.Columns.Add("Type", 82);
            appsListView.Columns.Add("Size", 72);
            appsListView.Columns.Add("Installed", 82);
            appsListView.Columns.Add("Rating", 148);
            appsListView.Columns.Add("Flags", 170);
            appsListView.Columns.Add("Signature", 96);
            appsListView.Columns.Add("Signer", 150);
            appsListView.Columns.Add("Status", 112);
            appsListView.SelectedIndexChanged += delegate { UpdateDetailsFromSelection(); };
            appsListView.ItemChecked += delegate { UpdateSelectedCount(); };
            // e.Column is the zero-based index of the clicked column in the order added above,
            // from 0 for "Application" to 10 for "Status".
            appsListView.ColumnClick += delegate(object sender, ColumnClickEventArgs e) { SortAppListByColumn(e.Column); };
            // Drag events reach these handlers only because AllowDrop is set to true above.
            appsListView.DragEnter += AppsListViewDragEnter;
            appsListView.DragDrop += AppsListViewDragDrop;
            uninstallerSplit.Panel1.Controls.Add(appsListView);

            detailsBox = new TextBox();
            detailsBox.Dock = DockStyle.Fill;
            detailsBox.Multiline = true;
            detailsBox.ScrollBars = ScrollBars.Vertical;
            detailsBox.ReadOnly = true;
            // A read-only TextBox otherwise draws on the gray control color, so the white
            // background is set explicitly.
            detailsBox.BackColor = Color.White;
            uninstallerSplit.Panel2.Controls.Add(detailsBox);

            TableLayoutPanel status = new TableLayoutPanel();
            status.Dock = DockStyle.Fill;
            status.ColumnCount = 2;
            status.RowCount = 1;
            // The status row splits 76 : 24 between text and progress bar; a 1000-pixel-wide form
            // gives 760 and 240.
            status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 76));
            status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24));
            root.Controls.Add(status, 0, 3);

            statusLabel = new Label();
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            statusLabel.Padding = new Padding(10, 0, 0, 0);
            status.Controls.Add(statusLabel, 0, 0);

            progressBar = new ProgressBar();
            progressBar.Dock = DockStyle.Fill;
            progressBar.Minimum = 0;
            // With a range of 0 to 100, a progress value reads as a percentage.
            progressBar.Maximum = 100;
            status.Controls.Add(progressBar, 1, 0);

            // On first display the split is adjusted first and the app list refreshed second.
            // Shown fires only once per form, so the initial refresh runs once.
            Shown += delegate
            {
                AdjustUninstallerSplit();
                RefreshInstalledApps();
            };
            // Each resize recomputes the split, so the panel sizes follow the window size.
            Resize += delegate { AdjustUninstallerSplit(); };
        }

        /// <summary>
        /// Returns only the number of applications LoadInstalledApplications finds; it does not
        /// touch installedApps or any control.
        /// </summary>
        public int SmokeScanInstalledApplications()
        {
            return LoadInstalledApplications().Count;
        }

        /// <summary>
        /// CreateControl and PerformLayout let this run on a form that has not been shown. The scan
        /// then replaces installedApps and is drawn through ApplyFilters.
        /// </summary>
        public int SmokePopulateInstalledApplications()
        {
            CreateControl();
            PerformLayout();
            AdjustUninstallerSplit();
            List<InstalledApplication> scanned = LoadInstalledApplications();
            // Clearing before AddRange replaces any earlier contents instead of appending, so
            // repeated calls do not add duplicate entries.
            installedApps.Clear();
            installedApps.AddRange(scanned);
            // The active filters may hide rows, so the return value can be smaller than the scan
            // count. A scan of 150 apps with 20 filtered out returns 130.
            ApplyFilters();
            // The check fails only when the scan found something and no row at all was drawn. A
            // filtered but non-empty list passes.
            if (scanned.Count > 0 && appsListView.Items.Count == 0)
            {
                throw new InvalidOperationException("Uninstaller scan found apps, but the app list rendered no rows.");
            }
            if (detailsBox == null)
            {
                throw new InvalidOperationException("Uninstaller details panel was not created.");
            }
            return appsListView.Items.Count;
        }

        public void SmokeCloseAfter(int milliseconds)
        {
            Timer closeTimer = new Timer();
            // The delay never goes below one second: 250 gives 1000 ms, and 5000 stays 5000 ms.
            closeTimer.Interval = Math.Max(1000, milliseconds);
            // This Timer comes from System.Windows.Forms, so Tick runs on the form's UI thread,
            // where Close can be called directly.
            closeTimer.Tick += delegate
            {
                // The timer is stopped and disposed before Close, so Tick runs once even if
                // closing takes time.
                closeTimer.Stop();
                closeTimer.Dispose();
                Close();
            };
            // The countdown starts only when the form is shown. Shown fires once, so this must be
            // called before the form is displayed or the timer never starts.
            Shown += delegate
            {
                closeTimer.Start();
            };
        }

        /// <summary>
        /// Runs the same layout steps as a real display, then throws if either toolbar fails
        /// ValidateFlowLayout or the list or details side ends up narrower than its minimum.
        /// </summary>
        public void SmokeValidateLayout()
        {
            CreateControl();
            PerformLayout();
            AdjustUninstallerSplit();
            ValidateFlowLayout(uninstallerButtonFlow, "action toolbar");
            ValidateFlowLayout(uninstallerFilterFlow, "filter toolbar");
            // The null test comes first so that a missing list is reported through the same
            // exception instead of a NullReferenceException.
            if (appsListView == null || appsListView.Width < 840)
            {
                throw new InvalidOperationException("Uninstaller app list is too narrow after layout.");
            }
            // Panel2 holds the details box, so its width is the width available for details. The
            // 280-pixel minimum applies after AdjustUninstallerSplit has run.
            if (uninstallerSplit == null || uninstallerSplit.Panel2.Width < 280)
            {
                throw new InvalidOperationException("Uninstaller details panel is too narrow after layout.");
            }
        }
    }
}
