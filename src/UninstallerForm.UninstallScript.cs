/*
 * Builds uninstall plans for the checked applications in three forms: a text preview in the
 * details box, a batch script written to a file the user picks, and a readiness summary of the
 * visible list rows. The preview and the export both take their order from
 * BuildUninstallQueueEntries. The export turns each queue entry into one command through
 * BuildBatchUninstallCommand and can wrap it with a close-running-app step and the pre and post
 * hooks. ConfigureQueueHooks sets the hook text in the form's queuePreUninstallCommand and
 * queuePostUninstallCommand fields, which the preview and the export later read. Escaping helpers
 * fit app names, token values and PowerShell scripts into batch syntax.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using static EvteZo.MainForm;

namespace EvteZo
{
    internal sealed partial class UninstallerForm : Form
    {
        /// <summary>
        /// Maps a value-kind name to RegistryValueKind without regard to case, so "dword" gives
        /// DWord. A numeric string parses to that number, as Enum.Parse allows, and any input that
        /// makes the parse throw, such as null, empty or an unknown name, yields String.
        /// </summary>
        private static RegistryValueKind ParseRegistryValueKind(string value)
        {
            try { return (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), value, true); }
            catch { return RegistryValueKind.String; }
        }

        /// <summary>
        /// Shows what an uninstall of the checked apps would do without running anything: the
        /// option switches, the hooks and, for each queue entry, its lane, action, command analysis
        /// and both command forms.
        /// </summary>
        private void PreviewUninstallPlan()
        {
            List<InstalledApplication> selected = GetCheckedApps();
            // An empty selection stops with a message before the details box is touched.
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "Pick one or more applications first.", "Nothing selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Uninstall plan");
            sb.AppendLine("==============");
            sb.AppendLine();
            sb.AppendLine("Selected entries: " + selected.Count);
            sb.AppendLine("Restore point: " + (createRestorePointCheckBox.Checked ? "Yes" : "No"));
            sb.AppendLine("Leftover scan afterward: " + (scanLeftoversAfterUninstallCheckBox.Checked ? "Yes" : "No"));
            sb.AppendLine("Close running apps first: " + (closeRunningBeforeUninstallCheckBox.Checked ? "Yes" : "No"));
            sb.AppendLine("Pre-uninstall hook: " + CleanSingleLine(queuePreUninstallCommand));
            sb.AppendLine("Post-uninstall hook: " + CleanSingleLine(queuePostUninstallCommand));
            sb.AppendLine();
            // The queue is built with quiet set to false, the same flag passed to
            // AnalyzeUninstallCommand below, while both command forms are still listed for each
            // entry.
            List<UninstallQueueEntry> queue = BuildUninstallQueueEntries(selected, false);
            sb.AppendLine("Queue lanes: " + BuildQueueLaneSummary(queue));
            sb.AppendLine();
            foreach (UninstallQueueEntry item in queue)
            {
                InstalledApplication app = item.App;
                sb.AppendLine(item.Index + ". " + app.DisplayName);
                // Printing the original selection index beside the queue index shows where
                // BuildUninstallQueueEntries moved an entry.
                sb.AppendLine("   Original selection: " + item.OriginalSelectionIndex);
                sb.AppendLine("   Type: " + app.Type + " | Flags: " + app.Flags);
                sb.AppendLine("   Safety: " + app.RemovalStatus);
                sb.AppendLine("   Queue lane: " + item.QueueLane);
                sb.AppendLine("   Action: " + item.Action);
                UninstallCommandAnalysis analysis = AnalyzeUninstallCommand(app, false);
                sb.AppendLine("   Engine: " + analysis.Engine + (analysis.QuietInferred ? " (quiet inferred)" : string.Empty));
                if (!string.IsNullOrWhiteSpace(analysis.Details)) sb.AppendLine("   Command details: " + analysis.Details);
                if (!string.IsNullOrWhiteSpace(analysis.Warning)) sb.AppendLine("   Command warning: " + analysis.Warning);
                sb.AppendLine("   Preflight: " + item.PreflightNotes);
                sb.AppendLine("   Collision: " + item.CollisionLabel);
                sb.AppendLine("   Collision key: " + item.CollisionKey);
                sb.AppendLine("   Normal: " + GetNormalUninstallCommand(app));
                sb.AppendLine("   Quiet: " + GetQuietUninstallCommand(app));
                sb.AppendLine();
            }
            detailsBox.Text = sb.ToString();
            Log("Previewed uninstall plan for " + selected.Count + " entry/entries.", "INFO");
        }

        /// <summary>
        /// Opens a modal editor for the pre- and post-uninstall hook commands; the stored fields
        /// change only when the dialog returns OK.
        /// </summary>
        private void ConfigureQueueHooks()
        {
            using (Form form = new Form())
            {
                form.Text = "Uninstall queue hooks";
                form.StartPosition = FormStartPosition.CenterParent;
                form.MinimizeBox = false; form.MaximizeBox = false; form.ShowIcon = false; form.ShowInTaskbar = false;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.ClientSize = new Size(680, 340);
                form.Font = this.Font;
                // Six rows: the labels, the token note and the button bar get fixed heights, and
                // the two text boxes split the remaining height at 50 percent each.
                TableLayoutPanel root = new TableLayoutPanel(); root.Dock = DockStyle.Fill; root.Padding = new Padding(12); root.ColumnCount = 1; root.RowCount = 6; root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 50f)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 50f)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f)); form.Controls.Add(root);
                Label preLabel = new Label(); preLabel.Text = "Before each uninstall:"; preLabel.Dock = DockStyle.Fill; preLabel.TextAlign = ContentAlignment.MiddleLeft; root.Controls.Add(preLabel, 0, 0);
                // The box is multiline but AcceptsReturn stays false, so Enter in it presses the
                // form's AcceptButton (OK) and Ctrl+Enter inserts a line break.
                TextBox preBox = new TextBox(); preBox.Multiline = true; preBox.ScrollBars = ScrollBars.Vertical; preBox.Dock = DockStyle.Fill; preBox.Text = queuePreUninstallCommand; root.Controls.Add(preBox, 0, 1);
                Label postLabel = new Label(); postLabel.Text = "After each uninstall:"; postLabel.Dock = DockStyle.Fill; postLabel.TextAlign = ContentAlignment.MiddleLeft; root.Controls.Add(postLabel, 0, 2);
                TextBox postBox = new TextBox(); postBox.Multiline = true; postBox.ScrollBars = ScrollBars.Vertical; postBox.Dock = DockStyle.Fill; postBox.Text = queuePostUninstallCommand; root.Controls.Add(postBox, 0, 3);
                Label tokenNote = new Label(); tokenNote.Text = "Tokens: {name}, {publisher}, {version}, {type}, {entry}, {install_location}, {selected_uninstall_command}, {signature_signer}"; tokenNote.Dock = DockStyle.Fill; tokenNote.TextAlign = ContentAlignment.MiddleLeft; root.Controls.Add(tokenNote, 0, 4);
                // With right-to-left flow the first button added sits rightmost, so the bar reads
                // Cancel, Clear, OK from left to right.
                FlowLayoutPanel buttons = new FlowLayoutPanel(); buttons.Dock = DockStyle.Fill; buttons.FlowDirection = FlowDirection.RightToLeft; root.Controls.Add(buttons, 0, 5);
                Button ok = CreateButton("OK", 76); ok.DialogResult = DialogResult.OK; buttons.Controls.Add(ok);
                // Clear has no DialogResult, so it only empties both boxes and leaves the dialog
                // open; the hooks become empty only if OK follows.
                Button clear = CreateButton("Clear", 76); clear.Click += delegate { preBox.Text = string.Empty; postBox.Text = string.Empty; }; buttons.Controls.Add(clear);
                Button cancel = CreateButton("Cancel", 76); cancel.DialogResult = DialogResult.Cancel; buttons.Controls.Add(cancel);
                form.AcceptButton = ok; form.CancelButton = cancel;
                // Cancel, Escape and the title-bar close all return something other than OK, which
                // leaves both hook fields as they were.
                if (form.ShowDialog(this) != DialogResult.OK) return;
                // Multi-line text is stored as one line joined with " && ", so each later line of
                // a hook runs only if the one before it succeeded.
                queuePreUninstallCommand = NormalizeHookCommand(preBox.Text);
                queuePostUninstallCommand = NormalizeHookCommand(postBox.Text);
                string status = "Queue hooks: pre=" + (string.IsNullOrWhiteSpace(queuePreUninstallCommand) ? "off" : "on") +
                    ", post=" + (string.IsNullOrWhiteSpace(queuePostUninstallCommand) ? "off" : "on") + ".";
                Log(status, "INFO");
                SetStatus(status);
            }
        }

        /// <summary>
        /// Exports a batch script for the checked apps after asking for quiet or normal mode, using
        /// the current checkbox states and the stored hooks.
        /// </summary>
        private void ExportSelectedUninstallScript()
        {
            List<InstalledApplication> selected = GetCheckedApps();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "Pick one or more applications first.", "Nothing selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Yes maps to quiet, No to normal and Cancel to stop; the script is built before the
            // save dialog, so cancelling that dialog discards it.
            DialogResult modeResult = MessageBox.Show(this, "Export a quiet automation script where quiet commands are available?" + Environment.NewLine + Environment.NewLine + "Yes exports quiet commands. No exports normal uninstall commands. Cancel stops.", "Export uninstall script", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (modeResult == DialogResult.Cancel) return;
            bool quiet = modeResult == DialogResult.Yes;
            string script = BuildUninstallBatchScript(selected, quiet, createRestorePointCheckBox.Checked, scanLeftoversAfterUninstallCheckBox.Checked, closeRunningBeforeUninstallCheckBox.Checked, queuePreUninstallCommand, queuePostUninstallCommand);
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Export uninstall automation script";
                dialog.Filter = "Command scripts (*.cmd)|*.cmd|Batch files (*.bat)|*.bat|Text files (*.txt)|*.txt|All files (*.*)|*.*";
                // The default name ends with the local time as yyyyMMdd-HHmmss, so repeated
                // exports get distinct names unless two fall within the same second.
                dialog.FileName = "solbevia-uninstall-script-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".cmd";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // UTF8Encoding(false) writes no byte order mark; a BOM at the start of the file
                // would be read by cmd as part of the first command, "@echo off".
                File.WriteAllText(dialog.FileName, script, new UTF8Encoding(false));
                // The details box shows the saved path followed by the full text that was written.
                detailsBox.Text = "Exported uninstall automation script:" + Environment.NewLine + dialog.FileName + Environment.NewLine + Environment.NewLine + script;
                Log("Exported uninstall automation script to " + dialog.FileName, "OK");
                SetStatus("Exported uninstall automation script for " + selected.Count + " selected app(s).");
            }
        }

        /// <summary>
        /// Generates the text of a cmd script, in order: a header, an elevation check, an optional
        /// restore point, one block per queue entry and a closing pause; it returns the text
        /// without writing it. A null selection gives an empty queue, so the script then holds only
        /// the header, the checks and the ending.
        /// </summary>
        private string BuildUninstallBatchScript(List<InstalledApplication> selected, bool quiet, bool createRestorePoint, bool scanLeftoversAfterUninstall, bool closeRunningBeforeUninstall, string preUninstallCommand, string postUninstallCommand)
        {
            List<InstalledApplication> apps = selected ?? new List<InstalledApplication>();
            List<UninstallQueueEntry> queue = BuildUninstallQueueEntries(apps, quiet);
            // Hooks are normalized here as well as in ConfigureQueueHooks; an already normalized
            // value holds no line breaks and comes back unchanged.
            string preHook = NormalizeHookCommand(preUninstallCommand);
            string postHook = NormalizeHookCommand(postUninstallCommand);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("@echo off");
            // setlocal keeps variables set by the script or its hooks local to the script until
            // endlocal.
            sb.AppendLine("setlocal");
            sb.AppendLine("title EvteZo uninstall script");
            sb.AppendLine("echo EvteZo uninstall script");
            // The "s" format gives a sortable, culture-independent timestamp, and escaping keeps
            // characters such as ")" from breaking the echo.
            sb.AppendLine("echo Generated: " + EscapeBatchText(DateTime.Now.ToString("s")));
            sb.AppendLine("echo Mode: " + (quiet ? "quiet uninstall" : "normal uninstall"));
            sb.AppendLine("echo Close running apps first: " + (closeRunningBeforeUninstall ? "on" : "off"));
            sb.AppendLine("echo Pre-hook: " + (string.IsNullOrWhiteSpace(preHook) ? "off" : "on"));
            sb.AppendLine("echo Post-hook: " + (string.IsNullOrWhiteSpace(postHook) ? "off" : "on")); sb.AppendLine("echo Queue lanes: " + EscapeBatchText(BuildQueueLaneSummary(queue))); sb.AppendLine("echo."); 
            // net session needs administrator rights and exits nonzero without them. Its output is
            // discarded, and "if errorlevel 1", true for any code of 1 or more, ends the script
            // with exit code 1 after a pause.
            sb.AppendLine("net session >nul 2>&1");
            sb.AppendLine("if errorlevel 1 (");
            sb.AppendLine("  echo Please run this script as Administrator.");
            sb.AppendLine("  pause");
            sb.AppendLine("  exit /b 1");
            sb.AppendLine(")");
            sb.AppendLine();
            if (createRestorePoint)
            {
                sb.AppendLine("echo Creating system restore point...");
                // ErrorActionPreference 'Stop' makes a failing Checkpoint-Computer a terminating
                // error, so powershell.exe exits nonzero and the next line can warn; the script
                // goes on either way.
                sb.AppendLine(PowerShellCommandForBatch("$ErrorActionPreference='Stop'; Checkpoint-Computer -Description 'Solbevia Cleanup Tool exported uninstall script' -RestorePointType 'MODIFY_SETTINGS'"));
                sb.AppendLine("if errorlevel 1 echo WARN: Restore point could not be created. Windows may block frequent restore points or have System Protection disabled.");
                sb.AppendLine();
            }
            else
            {
                sb.AppendLine("REM Restore point was not requested when this script was exported.");
                sb.AppendLine();
            }

            // Entries are written in queue order, each as a REM header followed either by a
            // SKIPPED echo or by the close step, pre-hook, command and post-hook.
            foreach (UninstallQueueEntry item in queue)
            {
                InstalledApplication app = item.App;
                string note;
                // The note out parameter explains a skip or carries the command analysis warning;
                // an empty command means nothing scriptable was found.
                string command = BuildBatchUninstallCommand(app, quiet, out note);
                sb.AppendLine("REM ------------------------------------------------------------");
                // Metadata goes into REM lines through EscapeBatchText, which turns line breaks
                // into spaces so a value cannot start a new command line.
                sb.AppendLine("REM [" + item.Index + "] " + EscapeBatchText(app == null ? "(unknown app)" : app.DisplayName));
                sb.AppendLine("REM Original selection: " + item.OriginalSelectionIndex.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("REM Type: " + EscapeBatchText(app == null ? string.Empty : app.Type) + " | Publisher: " + EscapeBatchText(app == null ? string.Empty : app.Publisher));
                sb.AppendLine("REM Safety: " + EscapeBatchText(app == null ? string.Empty : app.RemovalStatus));
                sb.AppendLine("REM Queue lane: " + EscapeBatchText(item.QueueLane));
                sb.AppendLine("REM Preflight: " + EscapeBatchText(item.PreflightNotes));
                sb.AppendLine("REM Collision: " + EscapeBatchText(item.CollisionLabel));
                if (!string.IsNullOrWhiteSpace(note)) sb.AppendLine("REM " + EscapeBatchText(note));
                // A skipped entry gets no per-entry label, and no goto refers to one, since gotos
                // are written only in the other branch.
                if (string.IsNullOrWhiteSpace(command))
                {
                    sb.AppendLine("echo SKIPPED: " + EscapeBatchText(app == null ? "(unknown app)" : app.DisplayName));
                    sb.AppendLine();
                }
                else
                {
                    if (closeRunningBeforeUninstall)
                    {
                        // The close step runs before the pre-hook; its failure only prints a
                        // warning and never skips the uninstall.
                        string closeCommand = BuildBatchCloseRunningCommand(app);
                        if (string.IsNullOrWhiteSpace(closeCommand)) sb.AppendLine("REM No scriptable close-running-app step was available for this entry.");
                        else { sb.AppendLine("echo Asking matching running app windows to close..."); sb.AppendLine(closeCommand); sb.AppendLine("if errorlevel 1 echo WARN: Close-running-app step returned a nonzero exit code."); }
                    }
                    if (!string.IsNullOrWhiteSpace(preHook))
                    {
                        sb.AppendLine("echo Running pre-hook for: " + EscapeBatchText(app == null ? "(unknown app)" : app.DisplayName));
                        // The hook is run through "call" so that a hook naming another batch file
                        // returns control to this script instead of ending it. A caret does not
                        // escape "%" in a batch file: the values' "^%" becomes "%%%%", which the
                        // file's parse and call's second one turn back into "%".
                        sb.AppendLine("call " + ExpandQueueHookCommand(preHook, app, quiet).Replace("^%", "%%%%"));
                        // A failing pre-hook jumps to this entry's label, so its uninstall command
                        // and post-hook are not run.
                        sb.AppendLine("if errorlevel 1 (");
                        sb.AppendLine("  echo ERROR: Pre-hook failed. Skipping " + EscapeBatchText(app == null ? "(unknown app)" : app.DisplayName) + ".");
                        sb.AppendLine("  goto solbevia_next_" + item.Index.ToString(CultureInfo.InvariantCulture));
                        sb.AppendLine(")");
                    }
                    sb.AppendLine("echo Running: " + EscapeBatchText(app == null ? "(unknown app)" : app.DisplayName));
                    sb.AppendLine(command);
                    // Branches on the uninstaller's exit code: 1 or more prints WARN and skips the
                    // post-hook, while 0 prints OK and runs it.
                    sb.AppendLine("if errorlevel 1 (");
                    // Names are escaped so that a ")" in them cannot close the parenthesized block
                    // early.
                    sb.AppendLine("  echo WARN: " + EscapeBatchText(app == null ? "(unknown app)" : app.DisplayName) + " returned a nonzero exit code.");
                    sb.AppendLine(") else (");
                    sb.AppendLine("  echo OK: " + EscapeBatchText(app == null ? "(unknown app)" : app.DisplayName));
                    if (!string.IsNullOrWhiteSpace(postHook))
                    {
                        sb.AppendLine("  echo Running post-hook for: " + EscapeBatchText(app == null ? "(unknown app)" : app.DisplayName));
                        sb.AppendLine("  call " + ExpandQueueHookCommand(postHook, app, quiet).Replace("^%", "%%%%"));
                        // Inside this block %errorlevel% would be expanded once, when cmd parses
                        // the whole block, but the "if errorlevel" form is checked when it is
                        // reached, so it sees the post-hook's own exit code.
                        sb.AppendLine("  if errorlevel 1 echo WARN: Post-hook returned a nonzero exit code.");
                    }
                    sb.AppendLine(")");
                    // Target of the pre-hook goto; its name carries the entry's Index.
                    sb.AppendLine(":solbevia_next_" + item.Index.ToString(CultureInfo.InvariantCulture));
                    sb.AppendLine();
                }
            }

            // No leftover scan is scripted; when that option was on, only REM reminders are
            // written.
            if (scanLeftoversAfterUninstall)
            {
                sb.AppendLine("REM Leftover scan requested in the UI when this script was exported.");
                sb.AppendLine("REM Reopen EvteZo after the script finishes, refresh Uninstaller Mode, and use Scan Leftovers/Quarantine for reviewed cleanup.");
                sb.AppendLine();
            }
            sb.AppendLine("echo.");
            sb.AppendLine("echo Script finished. Review any WARN lines above.");
            // pause keeps the console window open so the WARN lines can be read; endlocal then
            // drops the script's local variables.
            sb.AppendLine("pause");
            sb.AppendLine("endlocal");
            return sb.ToString();
        }

        /// <summary>
        /// Picks the scriptable removal for one app. The first matching kind wins, in this order:
        /// startup entry, Windows feature, Windows update, Steam game, Oculus app, portable, Store
        /// app, then the registered uninstall command. Whenever nothing can be scripted, it returns
        /// an empty string with a note.
        /// </summary>
        private static string BuildBatchUninstallCommand(InstalledApplication app, bool quiet, out string note)
        {
            note = string.Empty;
            if (app == null) { note = "No application metadata was available."; return string.Empty; }
            if (app.IsStartupEntry)
            {
                // A startup folder shortcut takes precedence over a registry value when both are
                // set.
                if (!string.IsNullOrWhiteSpace(app.StartupShortcutPath))
                {
                    note = "Disables startup folder entry by deleting the shortcut.";
                    return "del /f /q " + BatchQuote(app.StartupShortcutPath);
                }
                if (!string.IsNullOrWhiteSpace(app.RegistryPath) && !string.IsNullOrWhiteSpace(app.StartupValueName))
                {
                    note = "Disables startup registry value.";
                    // reg delete with /f removes the named value, not the key, without a prompt.
                    return "reg delete " + BatchQuote(app.RegistryPath) + " /v " + BatchQuote(app.StartupValueName) + " /f";
                }
                note = "Startup entry did not expose a scriptable folder or registry target.";
                return string.Empty;
            }
            if (app.IsWindowsFeature)
            {
                note = "Disables a Windows optional feature without restarting.";
                return PowerShellCommandForBatch("$ErrorActionPreference='Stop'; Disable-WindowsOptionalFeature -Online -FeatureName '" + EscapePowerShellSingleQuoted(app.WindowsFeatureName) + "' -NoRestart");
            }
            if (app.IsWindowsUpdate)
            {
                // Removing "KB" and "kb" leaves the bare number for wusa, e.g. "KB123456" becomes
                // "123456"; an id that is blank or only the prefix is reported and skipped.
                string kb = app.WindowsUpdateId.Replace("KB", string.Empty).Replace("kb", string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(kb)) { note = "Windows update id was empty."; return string.Empty; }
                note = "Runs Windows Update Standalone Installer; Windows may require a restart.";
                // /quiet is added only in quiet mode, while /norestart is always passed so the
                // script goes on to later entries.
                return "wusa.exe /uninstall /kb:" + kb + " /norestart" + (quiet ? " /quiet" : string.Empty);
            }
            if (app.IsSteamGame)
            {
                note = "Opens Steam uninstall URI; Steam may still need confirmation.";
                // The empty "" is the window title for start, which takes its first quoted
                // argument as a title; without it the steam URI would be read as the title.
                return "start \"\" " + BatchQuote("steam://uninstall/" + app.SteamAppId);
            }
            if (app.IsOculusApp)
            {
                // Oculus and portable entries are always skipped; their notes point to other ways
                // of removing them.
                note = "Oculus entries should be removed through the Oculus app first.";
                return string.Empty;
            }
            if (app.IsPortableCandidate) { note = "Portable entries have no registered uninstaller; use reviewed leftover quarantine/delete inside the app."; return string.Empty; }
            if (app.IsStoreApp)
            {
                if (string.IsNullOrWhiteSpace(app.StorePackageFullName)) { note = "Store app package name was empty."; return string.Empty; }
                note = "Removes the current user's Store app package.";
                return PowerShellCommandForBatch("$ErrorActionPreference='Stop'; Remove-AppxPackage -Package '" + EscapePowerShellSingleQuoted(app.StorePackageFullName) + "'");
            }
            // Registry-style entries use the quiet or the normal command according to the mode,
            // and the command text is inserted as stored, without escaping.
            string command = quiet ? GetQuietUninstallCommand(app) : GetNormalUninstallCommand(app);
            if (string.IsNullOrWhiteSpace(command)) { note = quiet ? "No quiet uninstall command was available." : "No uninstall command was available."; return string.Empty; }
            // A warning from the command analysis replaces the note, so it appears in the script's
            // REM line for this entry.
            UninstallCommandAnalysis analysis = AnalyzeUninstallCommand(app, quiet); if (!string.IsNullOrWhiteSpace(analysis.Warning)) note = analysis.Warning;
            // call lets a .bat or .cmd uninstaller return to this script instead of ending it.
            return "call " + command;
        }

        /// <summary>
        /// Builds a PowerShell step that asks windowed processes running from the app's folder to
        /// close, or returns empty when no folder can be found.
        /// </summary>
        private static string BuildBatchCloseRunningCommand(InstalledApplication app)
        {
            if (app == null) return string.Empty;
            // The fallback folder is the directory of the portable executable path, or else of the
            // executable taken from DisplayIcon.
            string executableDirectory = SafeGetDirectoryName(FirstNonEmpty(app.PortableExecutablePath, ExtractExecutablePath(app.DisplayIcon), string.Empty));
            // InstallLocation is preferred over that fallback directory.
            string root = NormalizeDirectoryPath(FirstNonEmpty(app.InstallLocation, executableDirectory, string.Empty));
            if (string.IsNullOrWhiteSpace(root)) return string.Empty;
            // The root gets exactly one trailing separator, so C:\Tools\App becomes
            // 'C:\Tools\App\' and a process in C:\Tools\App2 does not match. Processes whose Path
            // is empty or cannot be read are dropped by the try/catch and SilentlyContinue. Only
            // processes with a main window get CloseMainWindow, a close request rather than a
            // kill, and a fixed 4-second wait follows.
            string script = "$ErrorActionPreference='SilentlyContinue';$root='" + EscapePowerShellSingleQuoted(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar) + "';$targets=Get-Process|Where-Object{try{$_.Path -and $_.Path.StartsWith($root,[System.StringComparison]::OrdinalIgnoreCase)}catch{$false}};foreach($p in $targets){if($p.MainWindowHandle -ne 0){[void]$p.CloseMainWindow()}};Start-Sleep -Seconds 4";
            return PowerShellCommandForBatch(script);
        }

        /// <summary>
        /// Turns hook text into a single command line: CRLF and lone CR become LF, each line is
        /// trimmed, blank lines are dropped and the rest are joined with " &amp;&amp; ". For
        /// example, " a \r\n\r\n b " gives "a &amp;&amp; b"; null or whitespace gives an empty
        /// string, which callers treat as the hook being off.
        /// </summary>
        private static string NormalizeHookCommand(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            string[] lines = raw.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            List<string> cleaned = new List<string>();
            foreach (string line in lines) { string trimmed = (line ?? string.Empty).Trim(); if (trimmed.Length > 0) cleaned.Add(trimmed); }
            return string.Join(" && ", cleaned.ToArray());
        }

        /// <summary>
        /// Replaces each known {token} with the app's value as quoted by QuoteHookTokenValue; a
        /// null app expands every token to an empty quoted pair. For an app named My App, "echo
        /// {name}" becomes echo "My App", so a hook needs no quotes of its own around a token.
        /// </summary>
        private static string ExpandQueueHookCommand(string command, InstalledApplication app, bool quiet)
        {
            string expanded = command ?? string.Empty;
            ReplaceHookToken(ref expanded, "{name}", app == null ? string.Empty : app.DisplayName);
            ReplaceHookToken(ref expanded, "{publisher}", app == null ? string.Empty : app.Publisher);
            ReplaceHookToken(ref expanded, "{version}", app == null ? string.Empty : app.DisplayVersion);
            ReplaceHookToken(ref expanded, "{type}", app == null ? string.Empty : app.Type);
            ReplaceHookToken(ref expanded, "{entry}", app == null ? string.Empty : EntryLocator(app));
            ReplaceHookToken(ref expanded, "{install_location}", app == null ? string.Empty : app.InstallLocation);
            ReplaceHookToken(ref expanded, "{uninstall_command}", app == null ? string.Empty : GetNormalUninstallCommand(app));
            ReplaceHookToken(ref expanded, "{quiet_uninstall_command}", app == null ? string.Empty : GetQuietUninstallCommand(app));
            // {selected_uninstall_command} follows the export mode: the quiet command when quiet
            // is true, the normal one otherwise.
            ReplaceHookToken(ref expanded, "{selected_uninstall_command}", app == null ? string.Empty : (quiet ? GetQuietUninstallCommand(app) : GetNormalUninstallCommand(app)));
            ReplaceHookToken(ref expanded, "{signature_status}", app == null ? string.Empty : app.SignatureStatus); ReplaceHookToken(ref expanded, "{signature_signer}", app == null ? string.Empty : app.SignatureSigner); ReplaceHookToken(ref expanded, "{signature_target}", app == null ? string.Empty : app.SignatureTarget);
            return expanded;
        }

        /// <summary>
        /// The token is escaped before use as a pattern, so its braces match literally. Matching
        /// ignores case, so {NAME} is replaced too. The value is inserted as it is, so a "$" in it
        /// is no substitution pattern.
        /// </summary>
        private static void ReplaceHookToken(ref string command, string token, string value) { string quoted = QuoteHookTokenValue(value); command = Regex.Replace(command ?? string.Empty, Regex.Escape(token), match => quoted, RegexOptions.IgnoreCase); }
        /// <summary>
        /// Wraps a value in double quotes after turning line breaks into spaces, marking % as ^%
        /// and doubling inner quotes. For example, 50% "off" becomes "50^% ""off""", and
        /// BuildUninstallBatchScript later rewrites the ^% marker for its call line.
        /// </summary>
        private static string QuoteHookTokenValue(string value) { string safe = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace("%", "^%").Replace("\"", "\"\""); return "\"" + safe + "\""; }
        /// <summary>
        /// -NoProfile keeps the user's PowerShell profile from running first, and the script goes
        /// through BatchQuote as one quoted argument.
        /// </summary>
        private static string PowerShellCommandForBatch(string script) { return "powershell.exe -NoProfile -Command " + BatchQuote(script); }
        /// <summary>
        /// Doubles inner double quotes and wraps the whole value in quotes, so a"b becomes "a""b"
        /// and null becomes "".
        /// </summary>
        private static string BatchQuote(string value) { return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\""; }
        /// <summary>
        /// Makes text printable by echo or REM. The ^ is doubled first so the carets added by later
        /// steps are not doubled again, % becomes %% for the batch-file parse, the operators &amp;
        /// | &lt; &gt; ( ) get a caret each, and line breaks become spaces.
        /// </summary>
        private static string EscapeBatchText(string value) { return (value ?? string.Empty).Replace("^", "^^").Replace("%", "%%").Replace("&", "^&").Replace("|", "^|").Replace("<", "^<").Replace(">", "^>").Replace("(", "^(").Replace(")", "^)").Replace("\r", " ").Replace("\n", " "); }

        /// <summary>
        /// Classifies the uninstall command of each visible list row, updates each row's status
        /// text and writes counts, an engine breakdown and up to 80 review lines to the details
        /// box. Only rows whose Tag is an InstalledApplication are analyzed, but the total printed
        /// is the row count.
        /// </summary>
        private void AnalyzeVisibleUninstallCommands()
        {
            if (appsListView.Items.Count == 0)
            {
                MessageBox.Show(this, "There are no visible apps to analyze.", "Nothing to analyze", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Dictionary<string, int> engines = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<string> issueLines = new List<string>();
            // missing, noCommand and ready exclude each other for an app; productCode,
            // repairOrModify and runningNow are counted on their own and may overlap with them.
            int missing = 0, noCommand = 0, ready = 0, explicitQuiet = 0, inferredQuiet = 0, noQuiet = 0, productCode = 0, repairOrModify = 0, runningNow = 0;
            foreach (ListViewItem row in appsListView.Items)
            {
                InstalledApplication app = row.Tag as InstalledApplication;
                if (app == null) continue;
                UninstallCommandAnalysis normalAnalysis = AnalyzeUninstallCommand(app, false);
                UninstallCommandAnalysis quietAnalysis = AnalyzeUninstallCommand(app, true);
                IncrementCount(engines, normalAnalysis.Engine);
                // A missing uninstaller is detected by the phrase "appears missing" in the
                // analysis warning, so changing that wording in AnalyzeUninstallCommand changes
                // this count.
                bool hasMissingExecutableWarning = normalAnalysis.Warning.IndexOf("appears missing", StringComparison.OrdinalIgnoreCase) >= 0;
                bool hasNormalUninstall = HasUsableUninstallAction(app, false);
                bool hasQuietUninstall = HasUsableUninstallAction(app, true);
                string runningProcesses = DescribeRunningProcessesForApp(app);
                bool isRunning = !string.IsNullOrWhiteSpace(runningProcesses);
                if (!string.IsNullOrWhiteSpace(normalAnalysis.ProductCode)) productCode++;
                // Repair or modify is flagged either by the analysis flag or by one of two warning
                // phrases.
                if (normalAnalysis.RepairOrModifyCommand || ContainsIgnoreCase(normalAnalysis.Warning, "maintenance/repair") || ContainsIgnoreCase(normalAnalysis.Warning, "modify or repair"))
                {
                    repairOrModify++;
                    if (!string.IsNullOrWhiteSpace(normalAnalysis.Warning)) issueLines.Add(app.DisplayName + " - " + normalAnalysis.Warning);
                }
                if (isRunning)
                {
                    runningNow++;
                    issueLines.Add(app.DisplayName + " - running now: " + runningProcesses);
                }
                // A missing executable takes priority over having no command, which takes priority
                // over ready; in the ready branch a running app shows "Running" instead of "Ready"
                // or "Quiet inferred".
                if (hasMissingExecutableWarning)
                {
                    missing++;
                    SetAppRowStatus(app, "Broken command");
                    issueLines.Add(app.DisplayName + " - " + normalAnalysis.Warning);
                }
                else if (!hasNormalUninstall)
                {
                    noCommand++;
                    SetAppRowStatus(app, app.IsPortableCandidate ? "Portable target" : "No command");
                    issueLines.Add(app.DisplayName + " - " + normalAnalysis.Warning);
                }
                else
                {
                    ready++;
                    if (quietAnalysis.QuietInferred) { inferredQuiet++; SetAppRowStatus(app, isRunning ? "Running" : "Quiet inferred"); } else SetAppRowStatus(app, isRunning ? "Running" : "Ready");
                }
                // An app without a quiet action counts in noQuiet, and one with a quiet action
                // that was not inferred counts in explicitQuiet; inferredQuiet is counted only in
                // the ready branch above.
                if (!hasQuietUninstall) noQuiet++; else if (!quietAnalysis.QuietInferred) explicitQuiet++;
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Uninstall command analysis");
            sb.AppendLine("==========================");
            sb.AppendLine();
            sb.AppendLine("Visible entries analyzed: " + appsListView.Items.Count);
            sb.AppendLine("Ready normal uninstall actions: " + ready);
            sb.AppendLine("Missing uninstaller executable warnings: " + missing);
            sb.AppendLine("No normal uninstall command: " + noCommand);
            sb.AppendLine("Explicit quiet commands: " + explicitQuiet);
            sb.AppendLine("Inferred quiet commands: " + inferredQuiet);
            sb.AppendLine("No quiet command/action: " + noQuiet);
            sb.AppendLine("MSI product-code entries: " + productCode);
            sb.AppendLine("Repair/modify command warnings: " + repairOrModify);
            sb.AppendLine("Likely running now: " + runningNow);
            sb.AppendLine();
            sb.AppendLine("Engine breakdown:");
            // Engines are sorted by count, highest first; OrderByDescending is stable, so ties
            // keep the dictionary's enumeration order.
            foreach (KeyValuePair<string, int> pair in System.Linq.Enumerable.OrderByDescending(engines, pair => pair.Value))
                sb.AppendLine("- " + pair.Key + ": " + pair.Value);
            sb.AppendLine();
            if (issueLines.Count == 0)
            {
                sb.AppendLine("No missing, unusable, or running-app warnings were found among visible entries.");
            }
            else
            {
                sb.AppendLine("Items needing review:");
                // Only the first 80 issues are listed, so 95 issues print 80 lines plus "15 more
                // item(s) omitted". One app can add several lines: for running, for a repair
                // warning, and for a missing executable or no command.
                foreach (string issue in System.Linq.Enumerable.Take(issueLines, 80)) sb.AppendLine("- " + issue);
                if (issueLines.Count > 80) sb.AppendLine("- " + (issueLines.Count - 80) + " more item(s) omitted from this summary.");
            }
            detailsBox.Text = sb.ToString();
            SetStatus("Analyzed uninstall commands for " + appsListView.Items.Count + " visible app(s).");
            Log("Analyzed uninstall command readiness for " + appsListView.Items.Count + " visible app(s).", "INFO");
        }

        /// <summary>
        /// Adds one to a tally and counts a null or blank key under "Unknown". On a missing key
        /// TryGetValue leaves value at 0, so the first call stores 1; the dictionary's comparer
        /// decides whether keys that differ only in case share a tally.
        /// </summary>
        private static void IncrementCount(Dictionary<string, int> counts, string key)
        {
            string safeKey = string.IsNullOrWhiteSpace(key) ? "Unknown" : key;
            int value;
            counts.TryGetValue(safeKey, out value);
            counts[safeKey] = value + 1;
        }
    }
}
