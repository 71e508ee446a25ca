/*
 * Holds the uninstaller form's self-checks and its headless automation path. The Smoke methods
 * each build sample InstalledApplication entries and call the form's analysis, script, matching,
 * detection or command helpers. They throw InvalidOperationException when the output lacks the
 * expected text or values. RunAutomationCommand is the command-line entry: it parses switches,
 * loads installed entries, passes them through FilterAutomationApplications and renders CSV, JSON
 * or XML. It then optionally writes a file, and only after that runs the uninstall plan.
 * AdjustUninstallerSplit and RefreshInstalledApps serve the interactive form by sizing the
 * list/details splitter and loading entries off the UI thread into installedApps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace EvteZo {
    internal sealed partial class UninstallerForm : Form {
        /// <summary>
        /// Checks the planning helpers without touching the form's controls or installedApps. Each
        /// block builds one sample entry and runs one helper. It throws with its own message when
        /// an expected substring or value is absent, so the first failing check names itself.
        /// </summary>
        public void SmokeValidateLaunchReadinessPlanning() {
            var app = new InstalledApplication();
            app.DisplayName = "Missing Uninstaller Sample";
            app.Publisher = "Solbevia Labs";
            app.Type = "Desktop";
            // The quoted path points at a folder that should not exist, so the analyzer is
            // expected to report the executable as missing.
            app.UninstallString = "\"C:\\DefinitelyMissingSolbeviaSmoke\\unins000.exe\"";
            app.RemovalStatus = BuildRemovalStatus(app);

            // The second argument is false here and true in the MSI case below, where the test
            // then expects a /qn command. It selects whether a quiet command is produced.
            UninstallCommandAnalysis missingInno = AnalyzeUninstallCommand(app, false);
            if (missingInno.Engine.IndexOf("Inno", StringComparison.OrdinalIgnoreCase) < 0 || missingInno.Warning.IndexOf("appears missing", StringComparison.OrdinalIgnoreCase) < 0) {
                throw new InvalidOperationException("Command analysis did not flag a missing Inno-style uninstaller.");
            }

            // An MsiExec /I string is given with quiet requested. The check expects the MSI engine
            // label and a rewritten command containing /qn.
            UninstallCommandAnalysis msi = AnalyzeUninstallCommand(new InstalledApplication {
                DisplayName = "MSI Sample",
                Publisher = "Solbevia Labs",
                Type = "MSI",
                UninstallString = "MsiExec.exe /I{11111111-1111-1111-1111-111111111111}"
            }, true);
            if (msi.Engine.IndexOf("MSI", StringComparison.OrdinalIgnoreCase) < 0 || msi.Command.IndexOf("/qn", StringComparison.OrdinalIgnoreCase) < 0) {
                throw new InvalidOperationException("Command analysis did not classify or quiet-convert MSI uninstall metadata.");
            }

            // No UninstallString is set, and only RegistrySubKey ends in a braced product code.
            // The test expects the analyzer to build msiexec.exe /x with that code, and
            // HasUsableUninstallAction to accept the entry.
            var registryOnlyMsi = new InstalledApplication();
            registryOnlyMsi.DisplayName = "Registry MSI Sample";
            registryOnlyMsi.Publisher = "Solbevia Labs";
            registryOnlyMsi.Type = "MSI";
            registryOnlyMsi.RegistrySubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{55555555-5555-5555-5555-555555555555}";
            UninstallCommandAnalysis registryMsiAction = AnalyzeUninstallCommand(registryOnlyMsi, false);
            if (registryMsiAction.Command.IndexOf("msiexec.exe /x {55555555-5555-5555-5555-555555555555}", StringComparison.OrdinalIgnoreCase) < 0 || !HasUsableUninstallAction(registryOnlyMsi, false)) {
                throw new InvalidOperationException("Registry-only MSI product code did not generate an uninstall action.");
            }

            // A plain setup.exe /repair line must set RepairOrModifyCommand and carry a warning
            // that mentions modify or repair.
            UninstallCommandAnalysis repair = AnalyzeUninstallCommand(new InstalledApplication {
                DisplayName = "Repair Command Sample",
                Publisher = "Solbevia Labs",
                Type = "Desktop",
                UninstallString = "setup.exe /repair"
            }, false);
            if (!repair.RepairOrModifyCommand || repair.Warning.IndexOf("modify or repair", StringComparison.OrdinalIgnoreCase) < 0) {
                throw new InvalidOperationException("Repair/modify command warning was not detected.");
            }

            var metadataHints = new InstalledApplication();
            metadataHints.DisplayName = "Solbevia Widget";
            metadataHints.RawDisplayName = "solbevia.widget";
            metadataHints.Publisher = "Solbevia Labs";
            metadataHints.InstallLocation = @"C:\Program Files\Solbevia Widget";
            // Tokens come from the sample's display name, raw name, publisher and install
            // location, and both classifications below reuse the same list.
            List<string> metadataTokens = BuildLeftoverNameTokens(metadataHints);
            // A service whose command line sits under the install location is expected to rate
            // High. A task whose name matches but whose executable lies outside that folder is
            // expected to rate Medium.
            string serviceHighConfidence = ClassifyLeftoverMetadataConfidence(metadataHints, metadataTokens, "Solbevia Widget Service", @"C:\Program Files\Solbevia Widget\widgetsvc.exe --service");
            string taskMediumConfidence = ClassifyLeftoverMetadataConfidence(metadataHints, metadataTokens, "Solbevia Widget Update Task", @"C:\Users\Public\widget-updater.exe");
            if (serviceHighConfidence != "High" || taskMediumConfidence != "Medium") {
                throw new InvalidOperationException("Leftover service/task metadata confidence classification was not stable.");
            }

            // The folder already ends with a backslash, and the expected result has a single
            // separator before the task name, not two.
            string normalizedTaskName = NormalizeScheduledTaskName(@"\Vendor\", "Solbevia Widget Update");
            if (normalizedTaskName != @"\Vendor\Solbevia Widget Update") {
                throw new InvalidOperationException("Scheduled task name normalization failed.");
            }
        }

        /// <summary>
        /// Exercises the visible-list analysis end to end through the real controls. The control
        /// handle and layout are forced first so the splitter has a width. Three entries then
        /// replace installedApps, ApplyFilters rebuilds the view, and
        /// AnalyzeVisibleUninstallCommands writes its summary into detailsBox, which the checks
        /// read.
        /// </summary>
        public void SmokeValidateCommandAnalyzer() {
            CreateControl();
            PerformLayout();
            AdjustUninstallerSplit();

            var missingApp = new InstalledApplication();
            missingApp.DisplayName = "Analyzer Missing Tool";
            missingApp.Publisher = "Solbevia Labs";
            missingApp.Type = "Desktop";
            missingApp.Source = "Smoke";
            missingApp.UninstallString = "\"C:\\DefinitelyMissingSolbeviaAnalyzer\\unins000.exe\"";
            missingApp.RemovalStatus = BuildRemovalStatus(missingApp);
            missingApp.Flags = BuildFlags(missingApp);

            var msiApp = new InstalledApplication();
            msiApp.DisplayName = "Analyzer MSI Tool";
            msiApp.Publisher = "Solbevia Labs";
            msiApp.Type = "MSI";
            msiApp.Source = "Smoke";
            msiApp.UninstallString = "MsiExec.exe /I{22222222-2222-2222-2222-222222222222}";
            msiApp.RemovalStatus = BuildRemovalStatus(msiApp);
            msiApp.Flags = BuildFlags(msiApp);

            var repairApp = new InstalledApplication();
            repairApp.DisplayName = "Analyzer Repair Tool";
            repairApp.Publisher = "Solbevia Labs";
            repairApp.Type = "Desktop";
            repairApp.Source = "Smoke";
            repairApp.UninstallString = "setup.exe /repair";
            repairApp.RemovalStatus = BuildRemovalStatus(repairApp);
            repairApp.Flags = BuildFlags(repairApp);

            installedApps.Clear();
            installedApps.Add(missingApp);
            installedApps.Add(msiApp);
            installedApps.Add(repairApp);
            ApplyFilters();
            AnalyzeVisibleUninstallCommands();

            // Counts are read as text: one missing executable, one MSI product-code entry, and two
            // repair/modify warnings among the three entries. So more than the /repair entry alone
            // is expected to be flagged. The full details text is appended to the exception for
            // diagnosis.
            if (detailsBox.Text.IndexOf("Missing uninstaller executable warnings: 1", StringComparison.OrdinalIgnoreCase) < 0 ||
                detailsBox.Text.IndexOf("MSI / Windows Installer", StringComparison.OrdinalIgnoreCase) < 0 ||
                detailsBox.Text.IndexOf("MSI product-code entries: 1", StringComparison.OrdinalIgnoreCase) < 0 ||
                detailsBox.Text.IndexOf("Repair/modify command warnings: 2", StringComparison.OrdinalIgnoreCase) < 0) {
                throw new InvalidOperationException("Command analyzer summary did not include expected command-analysis data." + Environment.NewLine + detailsBox.Text);
            }
        }

        /// <summary>
        /// Builds a batch script for an MSI, a Store and a portable entry and checks its text. It
        /// then checks hook token expansion and multiline hook normalization.
        /// </summary>
        public void SmokeValidateExportUninstallScript() {
            var msiApp = new InstalledApplication();
            msiApp.DisplayName = "Script MSI Tool";
            msiApp.Publisher = "Solbevia Labs";
            msiApp.Type = "MSI";
            msiApp.Source = "Smoke";
            msiApp.InstallLocation = @"C:\Program Files\ScriptMsiTool";
            msiApp.UninstallString = "MsiExec.exe /I{33333333-3333-3333-3333-333333333333}";
            // A QuietUninstallString is supplied, and the script is expected to contain it
            // verbatim.
            msiApp.QuietUninstallString = "MsiExec.exe /X{33333333-3333-3333-3333-333333333333} /qn /norestart";
            msiApp.RemovalStatus = BuildRemovalStatus(msiApp);
            msiApp.Flags = BuildFlags(msiApp);

            var storeApp = new InstalledApplication();
            storeApp.DisplayName = "Script Store Tool";
            storeApp.Publisher = "Solbevia Labs";
            storeApp.Type = "Store App";
            storeApp.Source = "Smoke";
            storeApp.IsStoreApp = true;
            storeApp.StorePackageFullName = "Solbevia.ScriptStore_1.0.0.0_x64__smoke";
            storeApp.RemovalStatus = BuildRemovalStatus(storeApp);
            storeApp.Flags = BuildFlags(storeApp);

            var portableApp = new InstalledApplication();
            portableApp.DisplayName = "Script Portable Tool";
            portableApp.Publisher = "Solbevia Labs";
            portableApp.Type = "Portable";
            portableApp.Source = "Smoke";
            // A portable candidate with only an executable path is expected to be listed as
            // SKIPPED in the script rather than given an uninstall command.
            portableApp.IsPortableCandidate = true;
            portableApp.PortableExecutablePath = @"C:\PortableApps\ScriptPortable\ScriptPortable.exe";
            portableApp.RemovalStatus = BuildRemovalStatus(portableApp);
            portableApp.Flags = BuildFlags(portableApp);

            // The four true flags and the before/after hook templates must together produce
            // several pieces of output, all checked below: a restore-point call, a
            // close-running-apps step using CloseMainWindow, both hooks and a leftover-scan note.
            string script = BuildUninstallBatchScript(
                new List<InstalledApplication> { msiApp, storeApp, portableApp },
                true,
                true,
                true,
                true,
                "echo before {name}",
                "echo after {name}");

            if (script.IndexOf("Checkpoint-Computer", StringComparison.OrdinalIgnoreCase) < 0
                || script.IndexOf("MsiExec.exe /X{33333333-3333-3333-3333-333333333333} /qn /norestart", StringComparison.OrdinalIgnoreCase) < 0
                || script.IndexOf("Remove-AppxPackage", StringComparison.OrdinalIgnoreCase) < 0
                || script.IndexOf("SKIPPED: Script Portable Tool", StringComparison.OrdinalIgnoreCase) < 0
                || script.IndexOf("Close running apps first: on", StringComparison.OrdinalIgnoreCase) < 0
                || script.IndexOf("CloseMainWindow", StringComparison.OrdinalIgnoreCase) < 0
                || script.IndexOf("echo before", StringComparison.OrdinalIgnoreCase) < 0
                || script.IndexOf("echo after", StringComparison.OrdinalIgnoreCase) < 0
                || script.IndexOf("Leftover scan requested", StringComparison.OrdinalIgnoreCase) < 0) {
                throw new InvalidOperationException("Exported uninstall script did not include the expected automation content.");
            }

            // With the third argument true, {selected_uninstall_command} is expected to expand to
            // the quiet command. {name} and {publisher} are expected to expand to double-quoted
            // values.
            string hookCommand = ExpandQueueHookCommand("echo {name} {publisher} {selected_uninstall_command}", msiApp, true);
            if (hookCommand.IndexOf("\"Script MSI Tool\"", StringComparison.OrdinalIgnoreCase) < 0
                || hookCommand.IndexOf("\"Solbevia Labs\"", StringComparison.OrdinalIgnoreCase) < 0
                || hookCommand.IndexOf("/qn /norestart", StringComparison.OrdinalIgnoreCase) < 0) {
                throw new InvalidOperationException("Uninstall hook token expansion did not include expected quoted values.");
            }

            var hookSpecialApp = new InstalledApplication();
            // The name holds an ampersand and a percent-delimited variable. The expected expansion
            // keeps the value inside double quotes and escapes each percent sign with a caret, so
            // the shell does not substitute the variable.
            hookSpecialApp.DisplayName = "Name & Percent %PATH%";
            string protectedHookCommand = ExpandQueueHookCommand("echo {name}", hookSpecialApp, false);
            if (protectedHookCommand.IndexOf("\"Name & Percent ^%PATH^%\"", StringComparison.OrdinalIgnoreCase) < 0) {
                throw new InvalidOperationException("Uninstall hook token expansion did not protect command metacharacters.");
            }

            // Two lines separated by CRLF must become one line joined with &&, so the hook still
            // runs as a single command line.
            if (NormalizeHookCommand("echo one\r\necho two") != "echo one && echo two") {
                throw new InvalidOperationException("Uninstall hook command normalization did not chain multiline commands correctly.");
            }
        }

        /// <summary>
        /// Tests FindBestHunterMatch against a two-entry list. installedApps is copied first and
        /// restored in the finally block, so the form's real entries come back even when a check
        /// throws.
        /// </summary>
        public void SmokeValidateHunterMatching() {
            List<InstalledApplication> originalApps = new List<InstalledApplication>(installedApps);
            // A GUID in N format gives each run its own temp folder, so repeated or leftover runs
            // do not collide.
            string tempRoot = Path.Combine(Path.GetTempPath(), "SolbeviaHunterSmoke-" + Guid.NewGuid().ToString("N"));
            string exePath = Path.Combine(tempRoot, "HunterSmoke.exe");
            try {
                Directory.CreateDirectory(tempRoot);
                // Only a four-byte stub starting with the "MZ" signature is written. The file only
                // needs to exist with an executable-like start.
                File.WriteAllBytes(exePath, new byte[] { 0x4D, 0x5A, 0x00, 0x00 });

                InstalledApplication pathApp = new InstalledApplication();
                pathApp.Id = "hunter-path";
                pathApp.DisplayName = "Hunter Smoke Tool";
                pathApp.Publisher = "Solbevia Labs";
                pathApp.Type = "Desktop";
                pathApp.Source = "Smoke";
                pathApp.InstallLocation = tempRoot;
                // The entry points at the stub through both InstallLocation and a quoted
                // UninstallString. That gives the matcher paths to compare with the executable
                // passed below.
                pathApp.UninstallString = "\"" + exePath + "\" /uninstall";

                // This entry has no paths at all, so it can only be reached by name.
                InstalledApplication fallbackApp = new InstalledApplication();
                fallbackApp.Id = "hunter-fallback";
                fallbackApp.DisplayName = "Fallback Smoke Tool";
                fallbackApp.Publisher = "Solbevia Labs";
                fallbackApp.Type = "Desktop";
                fallbackApp.Source = "Smoke";

                installedApps.Clear();
                installedApps.Add(pathApp);
                installedApps.Add(fallbackApp);

                string reason;
                // Given the stub's full path, the match must be this exact object and come with a
                // non-blank reason.
                InstalledApplication bestPathMatch = FindBestHunterMatch(exePath, "HunterSmoke", "Hunter Smoke Tool", out reason);
                if (!object.ReferenceEquals(bestPathMatch, pathApp) || String.IsNullOrWhiteSpace(reason)) {
                    throw new InvalidOperationException("Hunter path matching did not select the expected installed app.");
                }

                // With an empty path, only the process name and title remain. The reason must say
                // the match came from the process name.
                InstalledApplication fallbackMatch = FindBestHunterMatch(string.Empty, "FallbackSmoke", "Fallback Smoke Tool", out reason);
                if (!object.ReferenceEquals(fallbackMatch, fallbackApp) || reason.IndexOf("Process name", StringComparison.OrdinalIgnoreCase) < 0) {
                    throw new InvalidOperationException("Hunter fallback matching did not select the expected installed app.");
                }
            }
            finally {
                installedApps.Clear();
                installedApps.AddRange(originalApps);
                // Cleanup failures are ignored, so a locked temp file cannot replace the test's
                // own exception or result.
                try {
                    if (Directory.Exists(tempRoot)) {
                        Directory.Delete(tempRoot, true);
                    }
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Creates a temp root holding one folder with the same four-byte executable stub as the
        /// hunter test. It checks that the portable scan reports exactly one candidate with that
        /// path. It also checks that a manual target built from the same folder is a portable
        /// candidate located there.
        /// </summary>
        public void SmokeValidatePortableDetection() {
            string tempRoot = Path.Combine(Path.GetTempPath(), "SolbeviaPortableSmoke-" + Guid.NewGuid().ToString("N"));
            string sampleDir = Path.Combine(tempRoot, "SamplePortable");
            string exePath = Path.Combine(sampleDir, "SampleTool.exe");
            try {
                Directory.CreateDirectory(sampleDir);
                File.WriteAllBytes(exePath, new byte[] { 0x4D, 0x5A, 0x00, 0x00 });

                var found = new List<InstalledApplication>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // found and seen start empty and the fourth argument is an empty set, so only the
                // temp root can contribute results.
                AddPortableApplicationsFromRoots(
                    found,
                    seen,
                    new List<string> { tempRoot },
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                    20);

                if (found.Count != 1) {
                    throw new InvalidOperationException("Portable detector found " + found.Count + " sample app(s); expected 1.");
                }

                if (!found[0].IsPortableCandidate || !found[0].PortableExecutablePath.Equals(exePath, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidOperationException("Portable detector did not preserve the sample executable path.");
                }

                InstalledApplication manualTarget = CreateManualTargetApplication(sampleDir);
                if (manualTarget == null || !manualTarget.IsPortableCandidate || !manualTarget.InstallLocation.Equals(sampleDir, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidOperationException("Manual folder target did not create a portable candidate.");
                }
            }
            finally {
                try {
                    if (Directory.Exists(tempRoot)) {
                        Directory.Delete(tempRoot, true);
                    }
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Runs a five-second PowerShell sleep with a limit of 500 passed to RunCommandCapture. The
        /// test expects TimedOut to be set and ExitCode to be -1 for the cut-off run.
        /// </summary>
        public void SmokeValidateCommandTimeout() {
            CommandResult result = RunCommandCapture("powershell.exe", new string[] {
                "-NoProfile",
                "-NonInteractive",
                "-Command",
                "Start-Sleep -Seconds 5"
            }, 500);

            if (!result.TimedOut || result.ExitCode != -1) {
                throw new InvalidOperationException("Command timeout smoke test did not time out as expected.");
            }
        }

        /// <summary>
        /// Sizes the list/details splitter from its current width. It returns early when the
        /// splitter is absent, has no width yet, or has 80 pixels or less beyond the splitter bar.
        /// </summary>
        private void AdjustUninstallerSplit() {
            if (uninstallerSplit == null || uninstallerSplit.Width <= 0) {
                return;
            }

            int available = uninstallerSplit.Width - uninstallerSplit.SplitterWidth;
            if (available <= 80) {
                return;
            }

            // The minimums drop to 25 before the new distance is set, so old, possibly larger
            // minimums cannot reject it. The final minimums are applied only after the distance.
            if (uninstallerSplit.Panel1MinSize != 25) {
                uninstallerSplit.Panel1MinSize = 25;
            }
            if (uninstallerSplit.Panel2MinSize != 25) {
                uninstallerSplit.Panel2MinSize = 25;
            }

            // The list gets the rest after reserving 420 for details, clamped to 360..860. With
            // available 600, 600 - 420 = 180, which is raised to 360.
            int desiredList = Math.Min(860, Math.Max(360, available - 420));
            // The details panel gets the remainder, clamped to 220..300. With available 1200 and
            // a 780 list, min(300, max(220, 420)) = 300.
            int desiredDetails = Math.Min(300, Math.Max(220, available - desiredList));
            // The clamps can ask for more than fits on narrow widths. The details minimum then
            // shrinks to whatever is left, but never below 25.
            if (desiredList + desiredDetails > available) {
                desiredDetails = Math.Max(25, available - desiredList);
            }

            // The preferred details width is a quarter of the splitter, clamped to 320..440. It
            // is converted into a distance from the left edge on the next line.
            int preferredDetailsWidth = Math.Min(440, Math.Max(320, uninstallerSplit.Width / 4));
            // Worked case: width 1208 and splitter bar 8 give available 1200, list 780 and details
            // 300. A quarter of 1208 is 302, raised to 320, so distance = 1208 - 320 - 8 = 880.
            // That lies inside 780..900 and is kept.
            int distance = uninstallerSplit.Width - preferredDetailsWidth - uninstallerSplit.SplitterWidth;
            int minDistance = desiredList;
            int maxDistance = available - desiredDetails;
            // If the minimum sizes leave no valid range, the splitter is left as it is rather than
            // moved to a position outside its limits.
            if (maxDistance < minDistance) {
                return;
            }

            if (distance < minDistance) {
                distance = minDistance;
            }
            if (distance > maxDistance) {
                distance = maxDistance;
            }

            if (uninstallerSplit.SplitterDistance != distance) {
                uninstallerSplit.SplitterDistance = distance;
            }
            if (uninstallerSplit.Panel1MinSize != desiredList) {
                uninstallerSplit.Panel1MinSize = desiredList;
            }
            if (uninstallerSplit.Panel2MinSize != desiredDetails) {
                uninstallerSplit.Panel2MinSize = desiredDetails;
            }
        }

        /// <summary>
        /// Throws when a flow panel is missing, when its preferred height exceeds its actual height
        /// by more than 8 pixels, or when any visible child reaches more than 8 pixels past the
        /// client area. Layout is forced first so that PreferredSize and child bounds reflect the
        /// current controls.
        /// </summary>
        private static void ValidateFlowLayout(FlowLayoutPanel panel, string label) {
            if (panel == null) {
                throw new InvalidOperationException("Uninstaller " + label + " was not created.");
            }

            panel.PerformLayout();
            Size preferred = panel.PreferredSize;
            if (preferred.Height > panel.Height + 8) {
                throw new InvalidOperationException("Uninstaller " + label + " is too short for its controls.");
            }

            foreach (Control control in panel.Controls) {
                if (!control.Visible) {
                    continue;
                }
                if (control.Right > panel.ClientSize.Width + 8 || control.Bottom > panel.ClientSize.Height + 8) {
                    throw new InvalidOperationException("Uninstaller " + label + " clips " + control.Text + ".");
                }
            }
        }

        /// <summary>
        /// Every button made here has a fixed height of 30, and only the width varies per caller.
        /// </summary>
        private static Button CreateButton(string text, int width) {
            return new Button {
                Text = text,
                Width = width,
                Height = 30
            };
        }

        /// <summary>
        /// Loads installed entries on a worker task and applies them on the UI thread. Controls are
        /// disabled and progress is set while the scan runs. The continuation uses the
        /// synchronization context captured at this call, so it must be called from the UI thread
        /// for the control updates to be marshalled back.
        /// </summary>
        private void RefreshInstalledApps() {
            SetControlsEnabled(false);
            SetProgress(15);
            SetStatus("Scanning installed applications...");
            Log("Uninstaller Mode scan started.", "INFO");

            System.Threading.Tasks.Task.Factory.StartNew(() => {
                return LoadInstalledApplications();
            }).ContinueWith(task => {
                SetProgress(0);
                SetControlsEnabled(true);
                // A faulted scan leaves installedApps untouched. GetBaseException unwraps the
                // AggregateException to the original error for the message.
                if (task.Exception != null) {
                    string message = task.Exception.GetBaseException().Message;
                    SetStatus("Installed app scan failed.");
                    Log("Installed app scan failed: " + message, "ERROR");
                    MessageBox.Show(this, message, "Uninstaller Mode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // task.Result is read only after the fault check, so a scan fault is not rethrown
                // here. Rendering errors are caught separately, after the new entries are already
                // stored.
                installedApps.Clear();
                installedApps.AddRange(task.Result);
                try {
                    ApplyFilters();
                    Log("Uninstaller Mode scan found " + installedApps.Count + " installed entry/entries.", "OK");
                }
                catch (Exception ex) {
                    SetStatus("Installed app list could not be rendered.");
                    Log("Installed app list render failed: " + ex.Message, "ERROR");
                    MessageBox.Show(this, ex.Message, "Uninstaller Mode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Static route to the same loader the form's refresh uses, so headless runs need no form
        /// instance.
        /// </summary>
        internal static List<InstalledApplication> LoadInstalledApplicationsForAutomation() {
            return LoadInstalledApplications();
        }

        /// <summary>
        /// Returns true when any argument equals one of the four automation switches, ignoring
        /// case. A null array returns false.
        /// </summary>
        internal static bool IsAutomationCommand(string[] args) {
            if (args == null) {
                return false;
            }

            return args.Any(arg => arg.Equals("--uninstaller-cli", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--uninstaller-headless", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--uninstaller-export", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--smoke-test-uninstaller-automation", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Command-line entry point. It returns 0 on success, or 2 on any exception after writing
        /// the message to the console. The smoke switch runs an in-memory check and returns before
        /// any real scan, permission check or file output.
        /// </summary>
        internal static int RunAutomationCommand(string[] args) {
            try {
                bool smoke = HasAutomationSwitch(args, "--smoke-test-uninstaller-automation");
                // Smoke runs default to JSON and normal runs to CSV. Any value other than json or
                // xml falls through to CSV below.
                string format = FirstAutomationOption(args, "--format", smoke ? "json" : "csv").ToLowerInvariant();
                string query = FirstAutomationOption(args, "--query", string.Empty);
                string typeFilter = FirstAutomationOption(args, "--type", "All");
                string outPath = FirstAutomationOption(args, "--out", string.Empty);
                bool quiet = HasAutomationSwitch(args, "--quiet");
                bool execute = HasAutomationSwitch(args, "--execute");
                bool confirmed = HasAutomationSwitch(args, "--confirm-uninstall");
                bool includeSystem = HasAutomationSwitch(args, "--include-system");
                bool includeMicrosoft = HasAutomationSwitch(args, "--include-microsoft");
                bool includeMirrors = HasAutomationSwitch(args, "--include-mirrors");
                bool staleOnly = HasAutomationSwitch(args, "--stale-only");
                bool quietOnly = HasAutomationSwitch(args, "--quiet-only");
                bool recommendedOnly = HasAutomationSwitch(args, "--recommended");

                if (smoke) {
                    List<InstalledApplication> apps = BuildAutomationSmokeApplications();
                    // The rating:cleanup query with every include switch off must leave exactly
                    // the one sample named Automation Bloat Sample.
                    List<InstalledApplication> filtered = FilterAutomationApplications(apps, "rating:cleanup", "All", false, false, false, false, false, false);
                    if (filtered.Count != 1 || filtered[0].DisplayName != "Automation Bloat Sample") {
                        throw new InvalidOperationException("Automation filter did not isolate the expected smoke app.");
                    }

                    // Rendered as a dry run with execute false, so the check looks for dryRun true
                    // and an action field.
                    string json = BuildAutomationJson(filtered, false, true, quiet);
                    if (json.IndexOf("\"dryRun\": true", StringComparison.OrdinalIgnoreCase) < 0
                        || json.IndexOf("\"action\"", StringComparison.OrdinalIgnoreCase) < 0) {
                        throw new InvalidOperationException("Automation JSON export did not include dry-run plan fields.");
                    }

                    return 0;
                }

                // Execution needs both --execute and --confirm-uninstall, plus administrator
                // rights. Both checks run before any scan, so a refused run loads nothing and
                // writes nothing.
                if (execute && !confirmed) {
                    throw new InvalidOperationException("Headless uninstall execution requires --execute --confirm-uninstall.");
                }
                if (execute && !DiagnosticsSupport.IsAdministrator()) {
                    throw new InvalidOperationException("Headless uninstall execution requires administrator rights.");
                }

                List<InstalledApplication> installed = LoadInstalledApplicationsForAutomation();
                List<InstalledApplication> matches = FilterAutomationApplications(installed, query, typeFilter, includeSystem, includeMicrosoft, includeMirrors, staleOnly, quietOnly, recommendedOnly);
                string output;
                if (format == "json") {
                    // dryRun is always the opposite of execute, so a run without --execute only
                    // describes the planned actions.
                    output = BuildAutomationJson(matches, execute, !execute, quiet);
                }
                else if (format == "xml") {
                    output = BuildAutomationXml(matches, execute, !execute, quiet);
                }
                else {
                    output = BuildAutomationCsv(matches, execute, !execute, quiet);
                }

                if (!String.IsNullOrWhiteSpace(outPath)) {
                    // Surrounding quotes are removed and environment variables expanded before the
                    // path is resolved, so "%TEMP%\plan.json" becomes a full path. The parent
                    // folder is created if needed.
                    string fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(outPath.Trim().Trim('"')));
                    string parent = Path.GetDirectoryName(fullPath);
                    if (!String.IsNullOrWhiteSpace(parent)) {
                        Directory.CreateDirectory(parent);
                    }
                    // Only CSV output gets a UTF-8 byte order mark, while JSON and XML are written
                    // without one.
                    File.WriteAllText(fullPath, output, new UTF8Encoding(format == "csv"));
                }

                // The plan is written before execution starts, so the file already exists if an
                // uninstall fails and the method returns 2.
                if (execute) {
                    ExecuteAutomationUninstallPlan(matches, quiet);
                }

                // With an output path, only this summary line is printed; without one, the whole
                // export follows it. The summary shows the path as given, not the expanded full
                // path.
                TryWriteConsoleLine("Solbevia uninstaller automation matched " + matches.Count.ToString(CultureInfo.InvariantCulture) + " entry/entries." + (String.IsNullOrWhiteSpace(outPath) ? String.Empty : " Output: " + outPath));
                if (String.IsNullOrWhiteSpace(outPath)) {
                    TryWriteConsoleLine(output);
                }

                return 0;
            }
            catch (Exception ex) {
                TryWriteConsoleLine("Solbevia uninstaller automation failed: " + ex.Message);
                return 2;
            }
        }

        /// <summary>
        /// Applies the automation filters in sequence and keeps matches in input order, and a null
        /// list yields an empty result. NormalizeApplicationMetadata runs on every entry before any
        /// filter, so it changes even entries that are later excluded.
        /// </summary>
        private static List<InstalledApplication> FilterAutomationApplications(List<InstalledApplication> apps, string query, string type, bool includeSystem, bool includeMicrosoft, bool includeMirrors, bool staleOnly, bool quietOnly, bool recommendedOnly) {
            List<InstalledApplication> matches = new List<InstalledApplication>();
            foreach (InstalledApplication app in apps ?? new List<InstalledApplication>()) {
                NormalizeApplicationMetadata(app);
                if (!includeMirrors && app.IsPackageManagerMirror) {
                    continue;
                }
                if (!includeSystem && app.IsSystemComponent) {
                    continue;
                }
                // Microsoft entries are hidden by default. Those that look like bloat or are stale
                // stay in without --include-microsoft.
                if (!includeMicrosoft && app.IsMicrosoft && !LooksLikeLikelyBloat(app) && !app.IsStale) {
                    continue;
                }
                if (staleOnly && !app.IsStale) {
                    continue;
                }
                if (quietOnly && !app.HasQuietUninstall) {
                    continue;
                }
                if (recommendedOnly && !IsRecommendedBulkUninstallTarget(app)) {
                    continue;
                }
                // A blank type is treated as All, and the query is normalized before matching.
                if (!MatchesTypeFilter(app, String.IsNullOrWhiteSpace(type) ? "All" : type)) {
                    continue;
                }
                if (!MatchesSearchQuery(app, NormalizeSearch(query))) {
                    continue;
                }
                matches.Add(app);
            }

            return matches;
        }

        /// <summary>
        /// Emits one header row and one row per entry, each field passed through Csv. The header
        /// has 18 columns, and the row array must keep the same order. Rows are joined with
        /// Environment.NewLine, and the text ends with a trailing newline.
        /// </summary>
        private static string BuildAutomationCsv(List<InstalledApplication> apps, bool execute, bool dryRun, bool quiet) {
            List<string> lines = new List<string>();
            lines.Add("Name,Publisher,Version,Type,Rating,Recommendation,Flags,Status,Action,DryRun,Quiet,MSIProductCode,MSIInstalledFiles,MSILocalPackage,InstallLocation,UninstallString,QuietUninstallString,Entry");
            foreach (var app in apps) {
                // For the product-code column, MsiProductCode is passed first and
                // FindMsiProductCode second, with an empty string as the last argument to
                // FirstNonEmpty.
                lines.Add(String.Join(",", new[] {
                    Csv(app.DisplayName),
                    Csv(app.Publisher),
                    Csv(app.DisplayVersion),
                    Csv(app.Type),
                    Csv(GetApplicationRating(app)),
                    Csv(GetApplicationRecommendation(app)),
                    Csv(app.Flags),
                    Csv(app.RemovalStatus),
                    Csv(DescribeUninstallAction(app, quiet)),
                    Csv(dryRun ? "true" : "false"),
                    Csv(quiet ? "true" : "false"),
                    Csv(FirstNonEmpty(app.MsiProductCode, FindMsiProductCode(app), string.Empty)),
                    Csv(app.MsiInstalledFileCount.ToString(CultureInfo.InvariantCulture)),
                    Csv(app.MsiLocalPackage),
                    Csv(app.InstallLocation),
                    Csv(app.UninstallString),
                    Csv(app.QuietUninstallString),
                    Csv(EntryLocator(app))
                }));
            }

            return String.Join(Environment.NewLine, lines.ToArray()) + Environment.NewLine;
        }

        /// <summary>
        /// Builds the JSON by hand. The header holds the version, a local timestamp in sortable s
        /// format, and the execute, dryRun and quiet flags, followed by an applications array.
        /// String values go through Json for escaping, while msiInstalledFileCount is written as a
        /// bare invariant-culture number.
        /// </summary>
        private static string BuildAutomationJson(List<InstalledApplication> apps, bool execute, bool dryRun, bool quiet) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"version\": \"" + Json(GetCurrentVersionTextForExport()) + "\",");
            sb.AppendLine("  \"generatedAt\": \"" + Json(DateTime.Now.ToString("s")) + "\",");
            sb.AppendLine("  \"execute\": " + (execute ? "true" : "false") + ",");
            sb.AppendLine("  \"dryRun\": " + (dryRun ? "true" : "false") + ",");
            sb.AppendLine("  \"quiet\": " + (quiet ? "true" : "false") + ",");
            sb.AppendLine("  \"applications\": [");
            for (int i = 0; i < apps.Count; i++) {
                var app = apps[i];
                sb.AppendLine("    {");
                sb.AppendLine("      \"name\": \"" + Json(app.DisplayName) + "\",");
                sb.AppendLine("      \"publisher\": \"" + Json(app.Publisher) + "\",");
                sb.AppendLine("      \"version\": \"" + Json(app.DisplayVersion) + "\",");
                sb.AppendLine("      \"type\": \"" + Json(app.Type) + "\",");
                sb.AppendLine("      \"rating\": \"" + Json(GetApplicationRating(app)) + "\",");
                sb.AppendLine("      \"recommendation\": \"" + Json(GetApplicationRecommendation(app)) + "\",");
                sb.AppendLine("      \"flags\": \"" + Json(app.Flags) + "\",");
                sb.AppendLine("      \"status\": \"" + Json(app.RemovalStatus) + "\",");
                sb.AppendLine("      \"action\": \"" + Json(DescribeUninstallAction(app, quiet)) + "\",");
                sb.AppendLine("      \"msiProductCode\": \"" + Json(FirstNonEmpty(app.MsiProductCode, FindMsiProductCode(app), string.Empty)) + "\",");
                sb.AppendLine("      \"msiInstalledFileCount\": " + app.MsiInstalledFileCount.ToString(CultureInfo.InvariantCulture) + ",");
                sb.AppendLine("      \"msiLocalPackage\": \"" + Json(app.MsiLocalPackage) + "\",");
                sb.AppendLine("      \"installLocation\": \"" + Json(app.InstallLocation) + "\",");
                sb.AppendLine("      \"entry\": \"" + Json(EntryLocator(app)) + "\"");
                sb.Append("    }");
                // A comma follows every object except the last, keeping the array valid, and an
                // empty list produces an empty array.
                if (i + 1 < apps.Count) {
                    sb.Append(",");
                }
                sb.AppendLine();
            }
            sb.AppendLine("  ]");
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Renders the same plan as XML, with the run flags as root attributes and every value
        /// passed through Xml for escaping. Each application carries name, publisher, type and
        /// rating as attributes. The remaining fields are child elements, and an msi element holds
        /// the product code, file count and local package.
        /// </summary>
        private static string BuildAutomationXml(List<InstalledApplication> apps, bool execute, bool dryRun, bool quiet) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<solbeviaUninstallerAutomation version=\"" + Xml(GetCurrentVersionTextForExport()) + "\" generatedAt=\"" + Xml(DateTime.Now.ToString("s")) + "\" execute=\"" + Xml(execute ? "true" : "false") + "\" dryRun=\"" + Xml(dryRun ? "true" : "false") + "\" quiet=\"" + Xml(quiet ? "true" : "false") + "\">");
            foreach (var app in apps) {
                sb.AppendLine("  <application name=\"" + Xml(app.DisplayName) + "\" publisher=\"" + Xml(app.Publisher) + "\" type=\"" + Xml(app.Type) + "\" rating=\"" + Xml(GetApplicationRating(app)) + "\">");
                sb.AppendLine("    <recommendation>" + Xml(GetApplicationRecommendation(app)) + "</recommendation>");
                sb.AppendLine("    <flags>" + Xml(app.Flags) + "</flags>");
                sb.AppendLine("    <status>" + Xml(app.RemovalStatus) + "</status>");
                sb.AppendLine("    <action>" + Xml(DescribeUninstallAction(app, quiet)) + "</action>");
                sb.AppendLine("    <msi productCode=\"" + Xml(FirstNonEmpty(app.MsiProductCode, FindMsiProductCode(app), string.Empty)) + "\" installedFileCount=\"" + app.MsiInstalledFileCount.ToString(CultureInfo.InvariantCulture) + "\" localPackage=\"" + Xml(app.MsiLocalPackage) + "\" />");
                sb.AppendLine("    <installLocation>" + Xml(app.InstallLocation) + "</installLocation>");
                sb.AppendLine("    <entry>" + Xml(EntryLocator(app)) + "</entry>");
                sb.AppendLine("  </application>");
            }
            sb.AppendLine("</solbeviaUninstallerAutomation>");
            return sb.ToString();
        }
    }
}
