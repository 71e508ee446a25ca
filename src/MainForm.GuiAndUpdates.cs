/*
 * Builds the main window and runs the in-app update check. BuildGui creates every control, stores
 * the ones other methods need in fields, and fills the checkable list from cleanupItems, with each
 * row's Tag holding its CleanupItem. The list handlers read that Tag back to show details, count
 * checked rows or apply the preset selections. The update path starts in CheckForUpdates, which
 * runs FetchUpdateManifest on a worker task and then, on the UI thread, validates and normalizes
 * the manifest, compares versions and asks the user. StartVerifiedUpdateDownload then runs
 * DownloadAndVerifyUpdate, which checks the SHA-256 hash, the Authenticode signature and the
 * signer name before writing a receipt, and deletes the download if any check fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvteZo
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Must run before any handler in this class fires, because those handlers use the fields
        /// it assigns (listView, statusLabel, descriptionBox and the buttons). Rows of the root
        /// table are filled in order: header, list/details splitter, log box, footer.
        /// </summary>
        private void BuildGui()
        {
            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.RowCount = 4;
            root.ColumnCount = 1;
            // Absolute rows take their pixels first: 76 for the header and 32 for the footer. The
            // two percent rows split what is left 62:38, so on a 700-pixel-high client area the
            // splitter gets about 366 pixels and the log about 226.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            Controls.Add(root);

            var header = new Panel();
            header.Dock = DockStyle.Fill;
            header.BackColor = Color.FromArgb(32, 38, 46);
            root.Controls.Add(header, 0, 0);

            var title = new Label();
            title.Text = "Solbevia's Windows Cleanup Tool";
            title.ForeColor = Color.White;
            title.Font = new Font("Segoe UI Semibold", 18);
            title.AutoSize = true;
            title.Location = new Point(18, 12);
            header.Controls.Add(title);

            var subtitle = new Label();
            subtitle.Text = "Created by Solbevia Labs - Windows 10/11 cleanup and gaming-performance tuning.";
            subtitle.ForeColor = Color.FromArgb(218, 224, 232);
            subtitle.AutoSize = true;
            subtitle.Location = new Point(21, 47);
            header.Controls.Add(subtitle);

            uninstallerModeButton = CreateButton("Uninstaller Mode", 138);
            uninstallerModeButton.Height = 34;
            uninstallerModeButton.BackColor = Color.FromArgb(26, 115, 232);
            uninstallerModeButton.ForeColor = Color.White;
            uninstallerModeButton.FlatStyle = FlatStyle.Flat;
            uninstallerModeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // At this point header.Width may not yet match its docked size, so this first position
            // can be off. The Resize handler below recomputes it, keeping the button 18 pixels
            // from the right edge.
            uninstallerModeButton.Location = new Point(header.Width - uninstallerModeButton.Width - 18, 21);
            uninstallerModeButton.Click += delegate { OpenUninstallerMode(); };
            header.Controls.Add(uninstallerModeButton);
            header.Resize += delegate
            {
                uninstallerModeButton.Location = new Point(header.Width - uninstallerModeButton.Width - 18, 21);
            };

            var splitter = new SplitContainer();
            splitter.Dock = DockStyle.Fill;
            splitter.Orientation = Orientation.Vertical;
            splitter.SplitterDistance = 760;
            splitter.Panel1.Padding = new Padding(12);
            splitter.Panel2.Padding = new Padding(8, 12, 12, 12);
            root.Controls.Add(splitter, 0, 1);

            var leftLayout = new TableLayoutPanel();
            leftLayout.Dock = DockStyle.Fill;
            leftLayout.RowCount = 2;
            leftLayout.ColumnCount = 1;
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            splitter.Panel1.Controls.Add(leftLayout);

            var toolbar = new FlowLayoutPanel();
            toolbar.Dock = DockStyle.Fill;
            toolbar.FlowDirection = FlowDirection.LeftToRight;
            toolbar.WrapContents = false;
            leftLayout.Controls.Add(toolbar, 0, 0);

            // Each preset button maps to one mode string that SetCheckedByMode compares exactly.
            // The strings here and there must stay identical, or the click changes no check boxes.
            defaultButton = CreateButton("Recommended", 105);
            defaultButton.Click += delegate { SetCheckedByMode("Default"); };
            toolbar.Controls.Add(defaultButton);

            lowButton = CreateButton("Low Risk", 82);
            lowButton.Click += delegate { SetCheckedByMode("Low"); };
            toolbar.Controls.Add(lowButton);

            allButton = CreateButton("Select All", 82);
            allButton.Click += delegate { SetCheckedByMode("All"); };
            toolbar.Controls.Add(allButton);

            clearButton = CreateButton("Clear", 70);
            clearButton.Click += delegate { SetCheckedByMode("Clear"); };
            toolbar.Controls.Add(clearButton);

            scanButton = CreateButton("Scan Apps", 90);
            scanButton.Click += delegate { ScanSelectedPackages(); };
            toolbar.Controls.Add(scanButton);

            previewButton = CreateButton("Preview", 84);
            previewButton.Click += delegate { ShowSelectedPreview(); };
            toolbar.Controls.Add(previewButton);

            applyButton = CreateButton("Apply Selected", 118);
            applyButton.BackColor = Color.FromArgb(26, 115, 232);
            applyButton.ForeColor = Color.White;
            applyButton.FlatStyle = FlatStyle.Flat;
            applyButton.Click += delegate { ApplySelectedCleanup(); };
            toolbar.Controls.Add(applyButton);

            listView = new ListView();
            listView.Dock = DockStyle.Fill;
            listView.View = View.Details;
            listView.CheckBoxes = true;
            listView.FullRowSelect = true;
            listView.GridLines = true;
            listView.HideSelection = false;
            listView.Columns.Add("Cleanup item", 360);
            listView.Columns.Add("Category", 118);
            listView.Columns.Add("Risk", 72);
            listView.Columns.Add("Status", 128);
            // SelectedIndexChanged drives the details pane, and ItemChecked drives the selection
            // count in the status bar. Checking and selecting are separate: a row can be
            // highlighted without being checked.
            listView.SelectedIndexChanged += delegate { UpdateDescriptionFromSelection(); };
            listView.ItemChecked += delegate { UpdateSelectedCount(); };
            leftLayout.Controls.Add(listView, 0, 1);

            // Rows are created in cleanupItems order, and the CleanupItem is kept in Tag. Every
            // handler that casts Tag back to CleanupItem relies on this, so any row added
            // elsewhere must also carry a CleanupItem in its Tag.
            foreach (CleanupItem item in cleanupItems)
            {
                var listItem = new ListViewItem(item.Name);
                listItem.SubItems.Add(item.Category);
                listItem.SubItems.Add(item.Risk);
                listItem.SubItems.Add("Ready");
                listItem.Checked = item.DefaultChecked;
                listItem.Tag = item;
                // Risk is matched as an exact, case-sensitive string. "Medium" gets a pale yellow
                // row and "High" a pale red one, while any other value keeps the default
                // background.
                if (item.Risk == "Medium")
                {
                    listItem.BackColor = Color.FromArgb(255, 249, 230);
                }
                else if (item.Risk == "High")
                {
                    listItem.BackColor = Color.FromArgb(255, 235, 235);
                }
                listView.Items.Add(listItem);
            }

            var rightLayout = new TableLayoutPanel();
            rightLayout.Dock = DockStyle.Fill;
            rightLayout.RowCount = 5;
            rightLayout.ColumnCount = 1;
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            splitter.Panel2.Controls.Add(rightLayout);

            var detailsLabel = new Label();
            detailsLabel.Text = "Details";
            detailsLabel.Dock = DockStyle.Fill;
            detailsLabel.Font = new Font("Segoe UI Semibold", 13);
            rightLayout.Controls.Add(detailsLabel, 0, 0);

            descriptionBox = new TextBox();
            descriptionBox.Multiline = true;
            descriptionBox.ReadOnly = true;
            descriptionBox.BorderStyle = BorderStyle.FixedSingle;
            descriptionBox.BackColor = Color.White;
            descriptionBox.Dock = DockStyle.Fill;
            descriptionBox.ScrollBars = ScrollBars.Vertical;
            rightLayout.Controls.Add(descriptionBox, 0, 1);

            restorePointCheckBox = new CheckBox();
            restorePointCheckBox.Text = "Create a restore point before applying";
            restorePointCheckBox.Checked = true;
            restorePointCheckBox.Dock = DockStyle.Fill;
            rightLayout.Controls.Add(restorePointCheckBox, 0, 2);

            var warning = new TextBox();
            warning.Multiline = true;
            warning.ReadOnly = true;
            warning.BorderStyle = BorderStyle.None;
            // Copying the form's BackColor makes this read-only box look like a plain label.
            warning.BackColor = BackColor;
            warning.Text = "Created by Solbevia Labs. Medium/high-risk items are normal Windows commands, but they remove apps, disable services, or trade security/power for gaming performance. Registry backups are exported before every Apply run.";
            warning.Dock = DockStyle.Fill;
            rightLayout.Controls.Add(warning, 0, 3);

            var bottom = new FlowLayoutPanel();
            bottom.Dock = DockStyle.Fill;
            bottom.FlowDirection = FlowDirection.TopDown;
            bottom.WrapContents = false;
            bottom.AutoScroll = true;
            bottom.Padding = new Padding(0);
            rightLayout.Controls.Add(bottom, 0, 4);

            Button saveLogButton = CreateButton("Save Log", 90);
            saveLogButton.Click += delegate { SaveLogFile(); };
            bottom.Controls.Add(saveLogButton);

            Button saveDiagnosticsButton = CreateButton("Save Diagnostics", 124);
            saveDiagnosticsButton.Click += delegate { SaveDiagnosticsFile(); };
            bottom.Controls.Add(saveDiagnosticsButton);

            restoreCenterButton = CreateButton("Restore Center", 124);
            restoreCenterButton.Click += delegate { ShowRestoreCenter(); };
            bottom.Controls.Add(restoreCenterButton);

            updateButton = CreateButton("Check Updates", 112);
            updateButton.Click += delegate { CheckForUpdates(); };
            bottom.Controls.Add(updateButton);

            restoreWindowsUpdateButton = CreateButton("Restore Windows Update", 160);
            restoreWindowsUpdateButton.Click += delegate { RestoreWindowsUpdateWithConfirmation(); };
            bottom.Controls.Add(restoreWindowsUpdateButton);

            keepFixesEnforcedCheckBox = new CheckBox();
            keepFixesEnforcedCheckBox.Text = "Keep selected fixes enforced";
            keepFixesEnforcedCheckBox.Width = 260;
            keepFixesEnforcedCheckBox.AutoSize = true;
            // The initial state comes from whether the enforcer task is already installed, so the
            // box shows the current system state rather than a fixed default.
            keepFixesEnforcedCheckBox.Checked = IsEnforcerTaskInstalled();
            bottom.Controls.Add(keepFixesEnforcedCheckBox);

            logBox = new TextBox();
            logBox.Dock = DockStyle.Fill;
            logBox.Multiline = true;
            logBox.ScrollBars = ScrollBars.Vertical;
            logBox.ReadOnly = true;
            logBox.BackColor = Color.FromArgb(19, 24, 31);
            logBox.ForeColor = Color.FromArgb(224, 230, 236);
            logBox.Font = new Font("Consolas", 9);
            // The log box goes straight into the root table's third row, under the splitter, and
            // stays visible whichever list row is selected.
            root.Controls.Add(logBox, 0, 2);

            var footer = new TableLayoutPanel();
            footer.Dock = DockStyle.Fill;
            footer.ColumnCount = 2;
            footer.RowCount = 1;
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 76));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24));
            root.Controls.Add(footer, 0, 3);

            statusLabel = new Label();
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            statusLabel.Padding = new Padding(10, 0, 0, 0);
            footer.Controls.Add(statusLabel, 0, 0);

            progressBar = new ProgressBar();
            progressBar.Dock = DockStyle.Fill;
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            footer.Controls.Add(progressBar, 1, 0);

            // These steps run on Shown, after construction and layout. At that point statusLabel
            // exists, so UpdateSelectedCount can write the first count. Selecting row 0 raises
            // SelectedIndexChanged, which fills the details pane.
            Shown += delegate
            {
                UpdateSelectedCount();
                Log("Solbevia's Windows Cleanup Tool started as administrator. Created by Solbevia Labs.", "INFO");
                Log("Detected OS: " + GetOperatingSystemSummary(), "INFO");
                Log("Use Preview to review selected items, Scan Apps to count removable Appx matches, then Apply Selected.", "INFO");
                if (listView.Items.Count > 0)
                {
                    listView.Items[0].Selected = true;
                }
            };
        }

        /// <summary>
        /// Every button gets a fixed height of 30. Callers that need another height, such as the
        /// header button, change it afterwards.
        /// </summary>
        private static Button CreateButton(string text, int width)
        {
            var button = new Button();
            button.Text = text;
            button.Width = width;
            button.Height = 30;
            return button;
        }

        /// <summary>
        /// When nothing is selected it returns and leaves the previous description in place; it
        /// does not clear the box. Only the first selected row is shown, even though multi-select
        /// is not turned off.
        /// </summary>
        private void UpdateDescriptionFromSelection()
        {
            if (listView.SelectedItems.Count == 0)
            {
                return;
            }
            CleanupItem item = (CleanupItem)listView.SelectedItems[0].Tag;
            descriptionBox.Text = "[" + item.Category + "] " + item.Name + Environment.NewLine +
                "Risk: " + item.Risk + Environment.NewLine + Environment.NewLine + item.Description;
        }

        private void UpdateSelectedCount()
        {
            // Rows are added, some already checked, before statusLabel is created further down in
            // BuildGui. If ItemChecked fires during that loop, this guard makes the call a no-op
            // instead of a null dereference.
            if (statusLabel == null || listView == null)
            {
                return;
            }
            int selected = 0;
            foreach (ListViewItem item in listView.Items)
            {
                if (item.Checked)
                {
                    selected++;
                }
            }
            // GetOperatingSystemSummary is called each time the count is refreshed, including once
            // per row during a preset change.
            SetStatus(selected + " cleanup item(s) selected. Running as administrator on " + GetOperatingSystemSummary() + ".");
        }

        /// <summary>
        /// Each Checked assignment raises ItemChecked and so recounts once per row; the final call
        /// covers the case where no row changed. An unrecognized mode leaves every check box as it
        /// was but still refreshes the count.
        /// </summary>
        private void SetCheckedByMode(string mode)
        {
            foreach (ListViewItem item in listView.Items)
            {
                CleanupItem cleanup = (CleanupItem)item.Tag;
                if (mode == "Default")
                {
                    item.Checked = cleanup.DefaultChecked;
                }
                else if (mode == "Low")
                {
                    // "Low" mode checks exactly the rows whose Risk is the string "Low" and
                    // unchecks all others, including any the user had checked.
                    item.Checked = cleanup.Risk == "Low";
                }
                else if (mode == "All")
                {
                    item.Checked = true;
                }
                else if (mode == "Clear")
                {
                    item.Checked = false;
                }
            }
            UpdateSelectedCount();
        }

        private void ShowSelectedPreview()
        {
            Log("Preview of selected cleanup items:", "INFO");
            // n is both the 1-based number printed for each checked row and the sign that none was
            // found. After the loop n is one more than the count, so n == 1 means zero rows were
            // checked.
            int n = 1;
            foreach (ListViewItem item in listView.Items)
            {
                if (item.Checked)
                {
                    CleanupItem cleanup = (CleanupItem)item.Tag;
                    Log(n + ". [" + cleanup.Risk + "] " + cleanup.Name + " - " + cleanup.Description, "INFO");
                    n++;
                }
            }
            if (n == 1)
            {
                Log("No items selected.", "WARN");
            }
        }

        /// <summary>
        /// Action controls are disabled before the worker task starts and enabled again in the
        /// continuation, so the user cannot start a second check or a cleanup while the request
        /// runs.
        /// </summary>
        private void CheckForUpdates()
        {
            SetActionControlsEnabled(false);
            SetProgress(12);
            SetStatus("Checking for updates...");
            Log("Checking for updates from " + UpdateManifestUrl, "INFO");

            // The continuation is scheduled on the UI synchronization context, so it can update
            // controls and show message boxes. Faults from FetchUpdateManifest, such as network or
            // JSON errors, arrive as task.Exception and are not thrown here.
            Task.Factory.StartNew(() => FetchUpdateManifest()).ContinueWith(delegate (Task<UpdateManifest> task)
            {
                SetProgress(0);
                SetActionControlsEnabled(true);

                if (task.Exception != null)
                {
                    // task.Exception is an AggregateException. GetBaseException gives the
                    // innermost cause, such as the WebException, so the error shown is the real
                    // failure.
                    ShowUpdateError("Could not check for updates", "Update check failed.", task.Exception.GetBaseException());
                    return;
                }

                try
                {
                    UpdateManifest manifest = task.Result;
                    // ValidateUpdateManifest throws on a bad version, a non-HTTPS URL or a
                    // malformed hash, and it also rewrites DownloadUrl, Sha256 and Publisher into
                    // normalized form. The download path later uses those rewritten values.
                    ValidateUpdateManifest(manifest);
                    Version latestVersion = ParseUpdateVersion(manifest.LatestVersion);
                    Version currentVersion = GetCurrentAssemblyVersion();

                    if (latestVersion.CompareTo(currentVersion) <= 0)
                    {
                        string current = GetCurrentVersionText();
                        SetStatus("You are running the current version.");
                        Log("No update available. Current version: " + current + ".", "OK");
                        MessageBox.Show(this, "You are running the current version: " + current, "No update available", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    string message = "Version " + manifest.LatestVersion.Trim() + " is available." + Environment.NewLine +
                        "Current version: " + GetCurrentVersionText() + Environment.NewLine;
                    if (!string.IsNullOrWhiteSpace(manifest.PublishedAt))
                    {
                        message += "Published: " + manifest.PublishedAt.Trim() + Environment.NewLine;
                    }
                    if (!string.IsNullOrWhiteSpace(manifest.ReleaseNotes))
                    {
                        // Release notes are passed through TrimForMessage with a limit of 900 so a
                        // long text does not produce an oversized dialog.
                        message += Environment.NewLine + "Release notes:" + Environment.NewLine + TrimForMessage(manifest.ReleaseNotes, 900) + Environment.NewLine;
                    }
                    message += Environment.NewLine + "Download and verify this update now?";

                    DialogResult answer = MessageBox.Show(this, message, "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (answer == DialogResult.Yes)
                    {
                        // This call happens inside the update-check continuation after controls
                        // were re-enabled above. StartVerifiedUpdateDownload disables them again
                        // for the download.
                        StartVerifiedUpdateDownload(manifest);
                    }
                    else
                    {
                        SetStatus("Update download skipped.");
                        Log("Update download skipped by user.", "WARN");
                    }
                }
                catch (Exception ex)
                {
                    ShowUpdateError("Could not read update manifest", "Update check failed.", ex);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void StartVerifiedUpdateDownload(UpdateManifest manifest)
        {
            SetActionControlsEnabled(false);
            SetProgress(35);
            SetStatus("Downloading update...");
            Log("Downloading update version " + manifest.LatestVersion.Trim() + ".", "INFO");

            // Same pattern as the check: the download and all verification run on a worker task,
            // and the result or fault is handled on the UI thread. Any hash, signature or
            // publisher failure reaches this continuation as task.Exception.
            Task.Factory.StartNew(() => DownloadAndVerifyUpdate(manifest)).ContinueWith(delegate (Task<string> task)
            {
                SetProgress(0);
                SetActionControlsEnabled(true);

                if (task.Exception != null)
                {
                    ShowUpdateError("Could not download update", "Update download failed.", task.Exception.GetBaseException());
                    return;
                }

                // task.Result is read only after the fault check, so here it is the path of a file
                // that passed the hash, signature and publisher checks.
                string downloadPath = task.Result;
                SetStatus("Update downloaded and verified.");
                Log("Update downloaded and verified: " + downloadPath, "OK");
                DialogResult openAnswer = MessageBox.Show(this, "Update downloaded and verified:" + Environment.NewLine + downloadPath + Environment.NewLine + Environment.NewLine + "Open the new EXE now?", "Update ready", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (openAnswer == DialogResult.Yes)
                {
                    try
                    {
                        // UseShellExecute lets Windows start the downloaded EXE as a document
                        // would be opened. A failure to launch is reported, but the verified file
                        // is left in the cache.
                        Process.Start(new ProcessStartInfo(downloadPath) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        ShowUpdateError("Could not open update", "Update downloaded and verified.", ex);
                    }
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private UpdateManifest FetchUpdateManifest()
        {
            // The OR adds TLS 1.2 to whatever protocols are already enabled, without removing any.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var client = new System.Net.WebClient())
            {
                // Encoding sets how DownloadString decodes the response body. The string is then
                // re-encoded to UTF-8 bytes because DataContractJsonSerializer reads from a
                // stream.
                client.Encoding = Encoding.UTF8;
                client.Headers[System.Net.HttpRequestHeader.UserAgent] = "EvteZo/" + GetCurrentVersionText();
                client.Headers[System.Net.HttpRequestHeader.Accept] = "application/json";
                // Any HTTP or network error, and any JSON that cannot be read into UpdateManifest,
                // propagates out of this method and becomes the task's fault in CheckForUpdates.
                string json = client.DownloadString(UpdateManifestUrl);
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(UpdateManifest));
                    return (UpdateManifest)serializer.ReadObject(stream);
                }
            }
        }

        /// <summary>
        /// Runs on a worker task. It returns the path of the verified EXE, or throws after deleting
        /// whatever it wrote. The order is: validate inputs, download, compare hashes, verify
        /// signature and publisher, write the receipt.
        /// </summary>
        private string DownloadAndVerifyUpdate(UpdateManifest manifest)
        {
            // The URL and hash are checked again here, so this method throws before any download
            // if it is given a manifest that was not validated.
            Uri downloadUri = CreateHttpsUri(manifest.DownloadUrl, "downloadUrl");
            string expectedHash = NormalizeSha256(manifest.Sha256);
            // Any character outside letters, digits, '.', '_' and '-' becomes '_', so the version
            // cannot add path separators to the file name. For example, "2.0/beta" becomes
            // "EvteZo-2.0_beta.exe".
            string safeVersion = Regex.Replace(manifest.LatestVersion.Trim(), @"[^0-9A-Za-z._-]", "_");
            // If the trimmed version is empty, a fixed name is used so the file is never just
            // "EvteZo-.exe".
            if (string.IsNullOrWhiteSpace(safeVersion))
            {
                safeVersion = "latest";
            }

            string cacheDir = GetUpdateCacheDirectory();
            Directory.CreateDirectory(cacheDir);
            // The file name depends only on the version, so downloading the same version twice
            // writes over the earlier file in the cache directory.
            string downloadPath = Path.Combine(cacheDir, "EvteZo-" + safeVersion + ".exe");

            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var client = new System.Net.WebClient())
            {
                client.Headers[System.Net.HttpRequestHeader.UserAgent] = "EvteZo/" + GetCurrentVersionText();
                client.DownloadFile(downloadUri, downloadPath);
            }

            // Both hashes are uppercase hex, and the comparison also ignores case. Any byte
            // difference in the file changes the hash, so a truncated or altered download is
            // deleted and reported with both values.
            string actualHash = ComputeSha256(downloadPath);
            if (!actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                DeleteQuietly(downloadPath);
                throw new InvalidOperationException("Downloaded file hash did not match the published manifest. Expected " + expectedHash + " but got " + actualHash + ".");
            }

            try
            {
                // The signature is checked only after the hash matches. The receipt is written
                // only after the signer passes, so a receipt next to the EXE means every check
                // succeeded.
                string signer = VerifyDownloadedUpdateSignature(downloadPath, manifest.Publisher);
                Log("Update signature verified: " + signer, "OK");
                string receiptPath = WriteUpdateVerificationReceipt(downloadPath, manifest, actualHash, signer);
                Log("Saved update verification receipt: " + receiptPath, "OK");
            }
            catch
            {
                DeleteQuietly(downloadPath);
                DeleteQuietly(downloadPath + ".verified.txt");
                throw;
            }

            return downloadPath;
        }

        /// <summary>
        /// Writes a plain-text record of what was checked, next to the EXE, with the
        /// ".verified.txt" suffix that DownloadAndVerifyUpdate deletes on failure. A null manifest
        /// yields empty fields, and the default publisher appears as the expected publisher.
        /// </summary>
        private static string WriteUpdateVerificationReceipt(string downloadPath, UpdateManifest manifest, string actualHash, string signer)
        {
            string receiptPath = downloadPath + ".verified.txt";
            var lines = new List<string>();
            var file = new FileInfo(downloadPath);

            lines.Add("Solbevia's Windows Cleanup Tool update verification receipt");
            // The "O" round-trip format keeps full precision and the time zone offset; the UTC
            // line gives a zone-independent time.
            lines.Add("Verified local: " + DateTime.Now.ToString("O"));
            lines.Add("Verified UTC: " + DateTime.UtcNow.ToString("O"));
            lines.Add("Current app version: " + GetCurrentVersionText());
            lines.Add("Manifest version: " + (manifest == null ? string.Empty : manifest.LatestVersion));
            lines.Add("Manifest published: " + (manifest == null ? string.Empty : manifest.PublishedAt));
            lines.Add("Download URL: " + (manifest == null ? string.Empty : manifest.DownloadUrl));
            lines.Add("Downloaded file: " + downloadPath);
            // The invariant culture keeps the byte count free of locale-specific digit grouping.
            lines.Add("Downloaded bytes: " + (file.Exists ? file.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0"));
            lines.Add("SHA-256: " + actualHash);
            lines.Add("Expected publisher: " + (manifest == null ? DefaultUpdatePublisher : manifest.Publisher));
            lines.Add("Verified signer: " + signer);
            lines.Add("Release notes: " + CleanForReceipt(manifest == null ? string.Empty : manifest.ReleaseNotes));
            // UTF8Encoding(false) writes the file without a byte-order mark. WriteAllLines
            // replaces any receipt already present.
            File.WriteAllLines(receiptPath, lines.ToArray(), new UTF8Encoding(false));
            return receiptPath;
        }

        /// <summary>
        /// Turns any run of whitespace, including line breaks, into one space and trims the ends,
        /// so multi-line release notes fit on a single receipt line. Example: "Fixes:\r\n\r\n
        /// crash" becomes "Fixes: crash". Null becomes an empty string.
        /// </summary>
        private static string CleanForReceipt(string value)
        {
            return Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Validates and normalizes in place. It checks that the version parses and that the URL is
        /// HTTPS, stores the URL as its absolute form and the hash as 64 uppercase hex characters,
        /// and puts the default publisher in place of a blank one. Any failure throws
        /// InvalidOperationException.
        /// </summary>
        private static void ValidateUpdateManifest(UpdateManifest manifest)
        {
            if (manifest == null)
            {
                throw new InvalidOperationException("The update manifest was empty.");
            }

            // Only the exception matters here; the parsed Version is discarded and parsed again by
            // the caller.
            ParseUpdateVersion(manifest.LatestVersion);
            manifest.DownloadUrl = CreateHttpsUri(manifest.DownloadUrl, "downloadUrl").AbsoluteUri;
            manifest.Sha256 = NormalizeSha256(manifest.Sha256);
            manifest.Publisher = string.IsNullOrWhiteSpace(manifest.Publisher) ? DefaultUpdatePublisher : manifest.Publisher.Trim();
        }

        private static Uri CreateHttpsUri(string value, string fieldName)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri) || !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The update manifest field '" + fieldName + "' must be an HTTPS URL.");
            }

            return uri;
        }

        private static string NormalizeSha256(string value)
        {
            // Whitespace is removed first, so a hash split by spaces or line breaks is still
            // accepted. The anchored pattern then requires exactly 64 hex characters, the length
            // of a 32-byte SHA-256 digest, with nothing before or after.
            string hash = Regex.Replace(value ?? string.Empty, @"\s+", string.Empty);
            if (!Regex.IsMatch(hash, @"\A[0-9A-Fa-f]{64}\z"))
            {
                throw new InvalidOperationException("The update manifest field 'sha256' must be a 64-character SHA256 hash.");
            }

            // Uppercasing gives one canonical form, so the stored hash, the receipt and the
            // comparison all use the same case.
            return hash.ToUpperInvariant();
        }

        /// <summary>
        /// Hashes the whole file as a stream. The 32-byte digest becomes 64 lowercase hex
        /// characters, two per byte, which are then uppercased to match NormalizeSha256.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(stream);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString().ToUpperInvariant();
            }
        }

        private static string VerifyDownloadedUpdateSignature(string path, string expectedPublisher)
        {
            string trustError;
            // This is the first gate: Windows must accept the file's Authenticode signature, and
            // the error text it returns is included in the exception.
            if (!AuthenticodeVerifier.VerifyFile(path, out trustError))
            {
                throw new InvalidOperationException("Downloaded update is not trusted by Windows Authenticode: " + trustError);
            }

            X509Certificate2 certificate;
            try
            {
                // CreateFromSignedFile extracts the signer's certificate from the signed file.
                // Wrapping it in X509Certificate2 gives access to GetNameInfo for the name check
                // below.
                certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Downloaded update did not include a readable publisher certificate: " + ex.Message, ex);
            }

            // The app's own publisher is the only accepted signer. A blank expected publisher falls
            // back to it, just as ValidateUpdateManifest does, and a manifest naming another one
            // is refused.
            string expected = DefaultUpdatePublisher;
            if (!string.IsNullOrWhiteSpace(expectedPublisher) && !expectedPublisher.Trim().Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The update manifest names publisher '" + expectedPublisher.Trim() + "', not '" + expected + "'.");
            }
            string subject = certificate.Subject ?? string.Empty;
            // The simple name (false means subject, not issuer) is compared, not the full
            // distinguished name, so extra subject fields such as organization or country do not
            // affect the match.
            string simpleName = certificate.GetNameInfo(X509NameType.SimpleName, false) ?? string.Empty;
            // The publisher matches only if the certificate's simple name is the expected name,
            // ignoring case.
            if (!simpleName.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Downloaded update was signed by '" + subject + "', not '" + expected + "'.");
            }

            // The subject is returned only when the simple name is blank; otherwise the matched
            // simple name is logged and written to the receipt.
            return string.IsNullOrWhiteSpace(simpleName) ? subject : simpleName;
        }

        /// <summary>
        /// Errors are swallowed on purpose: it is called from catch blocks before a rethrow, and a
        /// failed delete there would replace the real verification error with an unrelated IO
        /// exception.
        /// </summary>
        private static void DeleteQuietly(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        private static Version GetCurrentAssemblyVersion()
        {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }
    }
}
