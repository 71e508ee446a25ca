/*
 * Turns an uninstall queue into text and JSON reports and carries out each removal.
 * SaveUninstallQueueReport writes one text block per entry, builds a JSON copy with
 * BuildUninstallQueueReportJson, and returns whatever WriteUninstallRunReport gives back for the
 * two. RunUninstall picks a removal path from the application's kind: startup entry, Windows
 * feature, Windows update, Steam game, package-manager entry, Store app or registered uninstaller.
 * It reports failure by throwing InvalidOperationException. ExecuteQueueHookForApp runs a
 * user-supplied pre- or post-uninstall command for one application and throws on a non-zero exit.
 * Startup entries are disabled only after an XML metadata backup is written under the machine-wide
 * application data folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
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
        /// Builds the readable report as a list of lines: a header with the run settings and status
        /// counts, then one block per entry in list order. The status counts compare against the
        /// exact strings "Launched", "Failed", "Cancelled" and "Pending", case-sensitively, so any
        /// other status value is counted in none of them.
        /// </summary>
        internal string SaveUninstallQueueReport(
            List<UninstallQueueEntry> entries,
            bool quiet,
            DateTime started,
            DateTime finished,
            bool createRestorePoint,
            bool cancelled,
            bool closeRunningBeforeUninstall,
            string preUninstallCommand,
            string postUninstallCommand)
        {
            // A null list is treated as an empty queue, so the report still gets its header, with
            // zero counts and "Queue lanes: none".
            entries = entries ?? new List<UninstallQueueEntry>();
            List<string> lines = new List<string>();
            lines.Add("Solbevia's Windows Cleanup Tool uninstall queue report");
            // The round-trip "O" pattern keeps fractional seconds and the offset marker that
            // matches the DateTime's Kind, so start and finish can be compared exactly.
            lines.Add("Started local: " + started.ToString("O"));
            lines.Add("Finished local: " + finished.ToString("O"));
            lines.Add("Mode: " + (quiet ? "quiet uninstall" : "uninstall"));
            lines.Add("Selected entries: " + entries.Count);
            lines.Add("Restore point requested: " + createRestorePoint);
            lines.Add("Cancellation requested: " + cancelled);
            lines.Add("Close running apps first: " + closeRunningBeforeUninstall);
            lines.Add("Pre-uninstall hook: " + CleanSingleLine(preUninstallCommand));
            lines.Add("Post-uninstall hook: " + CleanSingleLine(postUninstallCommand));
            lines.Add("Queue lanes: " + BuildQueueLaneSummary(entries));
            // The "Launched/completed" label counts only entries whose status is exactly
            // "Launched".
            lines.Add("Launched/completed: " + entries.Count(entry => entry.Status == "Launched"));
            lines.Add("Failed: " + entries.Count(entry => entry.Status == "Failed"));
            lines.Add("Cancelled: " + entries.Count(entry => entry.Status == "Cancelled"));
            lines.Add("Pending: " + entries.Count(entry => entry.Status == "Pending"));
            lines.Add(string.Empty);

            foreach (UninstallQueueEntry queueEntry in entries)
            {
                InstalledApplication app = queueEntry.App;
                // An entry without an App still gets its block. Its name reads "(unknown app)",
                // fields taken from the app are left empty, and fields held on the queue entry are
                // still written.
                lines.Add(queueEntry.Index + ". " + (app == null ? "(unknown app)" : app.DisplayName));
                lines.Add("   Original selection: " + queueEntry.OriginalSelectionIndex);
                lines.Add("   Publisher: " + (app == null ? string.Empty : app.Publisher));
                lines.Add("   Version: " + (app == null ? string.Empty : app.DisplayVersion));
                lines.Add("   Type: " + (app == null ? string.Empty : app.Type));
                lines.Add("   Safety before run: " + (app == null ? string.Empty : app.RemovalStatus));
                lines.Add("   Queue lane: " + queueEntry.QueueLane);
                lines.Add("   Entry: " + (app == null ? string.Empty : EntryLocator(app)));
                lines.Add("   Action: " + queueEntry.Action);
                if (app != null)
                {
                    // The command analysis is computed again here from the app and the run's quiet
                    // flag, so it reflects what AnalyzeUninstallCommand returns when the report is
                    // built.
                    UninstallCommandAnalysis analysis = AnalyzeUninstallCommand(app, quiet);
                    lines.Add("   Command engine: " + analysis.Engine + (analysis.QuietInferred ? " (quiet inferred)" : string.Empty));
                    lines.Add("   Command executable: " + analysis.ExecutablePath);
                    lines.Add("   Command details: " + CleanSingleLine(analysis.Details));
                    lines.Add("   Command warning: " + CleanSingleLine(analysis.Warning));
                }
                lines.Add("   Preflight: " + queueEntry.PreflightNotes);
                lines.Add("   Collision label: " + queueEntry.CollisionLabel);
                lines.Add("   Collision key: " + queueEntry.CollisionKey);
                lines.Add("   Close-running result: " + CleanSingleLine(queueEntry.CloseRunningResult));
                lines.Add("   Pre-hook result: " + CleanSingleLine(queueEntry.PreHookResult));
                lines.Add("   Post-hook result: " + CleanSingleLine(queueEntry.PostHookResult));
                lines.Add("   Attempts: " + queueEntry.Attempts);
                // FormatReportDate turns a missing start or finish time into empty text instead of
                // a default date.
                lines.Add("   Started: " + FormatReportDate(queueEntry.StartedAt));
                lines.Add("   Finished: " + FormatReportDate(queueEntry.FinishedAt));
                lines.Add("   Duration: " + FormatReportDuration(queueEntry.Duration));
                lines.Add("   Result: " + queueEntry.Status);
                lines.Add("   Message: " + CleanSingleLine(queueEntry.Message));
                lines.Add(string.Empty);
            }

            // The JSON builder gets the same inputs and recomputes counts, lane summary and
            // analyses on its own. Both outputs therefore describe the same list.
            string json = BuildUninstallQueueReportJson(entries, quiet, started, finished, createRestorePoint, cancelled, closeRunningBeforeUninstall, preUninstallCommand, postUninstallCommand);
            return WriteUninstallRunReport(lines, json);
        }

        /// <summary>
        /// Writes the JSON by hand, line by line, with two-space indentation and a fixed key order.
        /// Every string value passes through Json before it is wrapped in quotes. Numbers use the
        /// invariant culture, so no culture-specific digits or grouping enter the output, and
        /// booleans are written as lowercase literals.
        /// </summary>
        private string BuildUninstallQueueReportJson(
            List<UninstallQueueEntry> entries,
            bool quiet,
            DateTime started,
            DateTime finished,
            bool createRestorePoint,
            bool cancelled,
            bool closeRunningBeforeUninstall,
            string preUninstallCommand,
            string postUninstallCommand)
        {
            entries = entries ?? new List<UninstallQueueEntry>();
            StringBuilder json = new StringBuilder();
            json.AppendLine("{");
            json.AppendLine("  \"schema\": \"solbevia-uninstall-queue-report-v1\",");
            json.AppendLine("  \"toolVersion\": \"" + Json(GetCurrentVersionTextForExport()) + "\",");
            // generatedAt is read from the clock when the JSON is built, independently of the
            // started and finished times passed in.
            json.AppendLine("  \"generatedAt\": \"" + Json(DateTime.Now.ToString("O")) + "\",");
            json.AppendLine("  \"startedLocal\": \"" + Json(started.ToString("O")) + "\",");
            json.AppendLine("  \"finishedLocal\": \"" + Json(finished.ToString("O")) + "\",");
            json.AppendLine("  \"mode\": \"" + Json(quiet ? "quiet uninstall" : "uninstall") + "\",");
            json.AppendLine("  \"quiet\": " + (quiet ? "true" : "false") + ",");
            json.AppendLine("  \"selectedEntries\": " + entries.Count.ToString(CultureInfo.InvariantCulture) + ",");
            json.AppendLine("  \"restorePointRequested\": " + (createRestorePoint ? "true" : "false") + ",");
            json.AppendLine("  \"cancelled\": " + (cancelled ? "true" : "false") + ",");
            json.AppendLine("  \"closeRunningAppsFirst\": " + (closeRunningBeforeUninstall ? "true" : "false") + ",");
            json.AppendLine("  \"preUninstallHook\": \"" + Json(CleanSingleLine(preUninstallCommand)) + "\",");
            json.AppendLine("  \"postUninstallHook\": \"" + Json(CleanSingleLine(postUninstallCommand)) + "\",");
            json.AppendLine("  \"queueLaneSummary\": \"" + Json(BuildQueueLaneSummary(entries)) + "\",");
            json.AppendLine("  \"summary\": {");
            json.AppendLine("    \"launched\": " + entries.Count(entry => entry.Status == "Launched").ToString(CultureInfo.InvariantCulture) + ",");
            json.AppendLine("    \"failed\": " + entries.Count(entry => entry.Status == "Failed").ToString(CultureInfo.InvariantCulture) + ",");
            json.AppendLine("    \"cancelled\": " + entries.Count(entry => entry.Status == "Cancelled").ToString(CultureInfo.InvariantCulture) + ",");
            // The last summary property has no trailing comma, since JSON does not allow one
            // before a closing brace.
            json.AppendLine("    \"pending\": " + entries.Count(entry => entry.Status == "Pending").ToString(CultureInfo.InvariantCulture));
            json.AppendLine("  },");
            json.AppendLine("  \"entries\": [");
            // An indexed loop is used instead of foreach so that the last element can be detected
            // and its comma left off.
            for (int i = 0; i < entries.Count; i++)
            {
                UninstallQueueEntry queueEntry = entries[i];
                InstalledApplication app = queueEntry.App;
                // A null App gets a default-constructed analysis instead of a call to
                // AnalyzeUninstallCommand, and its fields are written as they stand.
                UninstallCommandAnalysis analysis = app == null ? new UninstallCommandAnalysis() : AnalyzeUninstallCommand(app, quiet);
                json.AppendLine("    {");
                json.AppendLine("      \"queueIndex\": " + queueEntry.Index.ToString(CultureInfo.InvariantCulture) + ",");
                json.AppendLine("      \"originalSelectionIndex\": " + queueEntry.OriginalSelectionIndex.ToString(CultureInfo.InvariantCulture) + ",");
                json.AppendLine("      \"name\": \"" + Json(app == null ? string.Empty : app.DisplayName) + "\",");
                json.AppendLine("      \"publisher\": \"" + Json(app == null ? string.Empty : app.Publisher) + "\",");
                json.AppendLine("      \"version\": \"" + Json(app == null ? string.Empty : app.DisplayVersion) + "\",");
                json.AppendLine("      \"type\": \"" + Json(app == null ? string.Empty : app.Type) + "\",");
                json.AppendLine("      \"source\": \"" + Json(app == null ? string.Empty : app.Source) + "\",");
                json.AppendLine("      \"rating\": \"" + Json(app == null ? string.Empty : GetApplicationRating(app)) + "\",");
                json.AppendLine("      \"recommendation\": \"" + Json(app == null ? string.Empty : GetApplicationRecommendation(app)) + "\",");
                json.AppendLine("      \"flags\": \"" + Json(app == null ? string.Empty : app.Flags) + "\",");
                json.AppendLine("      \"safetyBeforeRun\": \"" + Json(app == null ? string.Empty : app.RemovalStatus) + "\",");
                json.AppendLine("      \"queueLane\": \"" + Json(queueEntry.QueueLane) + "\",");
                json.AppendLine("      \"queueLaneRank\": " + queueEntry.QueueLaneRank.ToString(CultureInfo.InvariantCulture) + ",");
                json.AppendLine("      \"entry\": \"" + Json(app == null ? string.Empty : EntryLocator(app)) + "\",");
                json.AppendLine("      \"action\": \"" + Json(queueEntry.Action) + "\",");
                json.AppendLine("      \"preflight\": \"" + Json(queueEntry.PreflightNotes) + "\",");
                json.AppendLine("      \"collisionLabel\": \"" + Json(queueEntry.CollisionLabel) + "\",");
                json.AppendLine("      \"collisionKey\": \"" + Json(queueEntry.CollisionKey) + "\",");
                json.AppendLine("      \"commandEngine\": \"" + Json(analysis.Engine + (analysis.QuietInferred ? " (quiet inferred)" : string.Empty)) + "\",");
                json.AppendLine("      \"commandExecutable\": \"" + Json(analysis.ExecutablePath) + "\",");
                json.AppendLine("      \"commandDetails\": \"" + Json(CleanSingleLine(analysis.Details)) + "\",");
                json.AppendLine("      \"commandWarning\": \"" + Json(CleanSingleLine(analysis.Warning)) + "\",");
                json.AppendLine("      \"closeRunningResult\": \"" + Json(CleanSingleLine(queueEntry.CloseRunningResult)) + "\",");
                json.AppendLine("      \"preHookResult\": \"" + Json(CleanSingleLine(queueEntry.PreHookResult)) + "\",");
                json.AppendLine("      \"postHookResult\": \"" + Json(CleanSingleLine(queueEntry.PostHookResult)) + "\",");
                json.AppendLine("      \"attempts\": " + queueEntry.Attempts.ToString(CultureInfo.InvariantCulture) + ",");
                json.AppendLine("      \"started\": \"" + Json(FormatReportDate(queueEntry.StartedAt)) + "\",");
                json.AppendLine("      \"finished\": \"" + Json(FormatReportDate(queueEntry.FinishedAt)) + "\",");
                json.AppendLine("      \"duration\": \"" + Json(FormatReportDuration(queueEntry.Duration)) + "\",");
                json.AppendLine("      \"result\": \"" + Json(queueEntry.Status) + "\",");
                json.AppendLine("      \"message\": \"" + Json(CleanSingleLine(queueEntry.Message)) + "\"");
                // With two entries, i=0 writes "}," and i=1 writes "}", because i+1 equals Count.
                // With no entries the loop never runs and the array is empty.
                json.AppendLine("    }" + (i + 1 == entries.Count ? string.Empty : ","));
            }
            json.AppendLine("  ]");
            json.AppendLine("}");
            return json.ToString();
        }

        /// <summary>
        /// Lane names are counted without regard to case and listed in key order, for example
        /// "Standard 2, Unclassified 1". A null or empty list gives "none".
        /// </summary>
        internal string BuildQueueLaneSummary(List<UninstallQueueEntry> entries)
        {
            if (entries == null || entries.Count == 0)
            {
                return "none";
            }

            // The case-insensitive comparer merges "Standard" and "standard" into one key. The key
            // keeps the spelling seen first, because later assignments through the indexer only
            // update the value.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (UninstallQueueEntry entry in entries)
            {
                // A lane that is null or whitespace is counted under "Unclassified".
                string lane = string.IsNullOrWhiteSpace(entry.QueueLane) ? "Unclassified" : entry.QueueLane;
                int current;
                // TryGetValue leaves current at 0 for a lane not seen yet, so the first occurrence
                // stores 1.
                counts.TryGetValue(lane, out current);
                counts[lane] = current + 1;
            }

            List<string> parts = new List<string>();
            // OrderBy uses the default string comparer, not the dictionary's ordinal one, so the
            // key order follows the current culture's string comparison.
            foreach (KeyValuePair<string, int> item in counts.OrderBy(item => item.Key))
            {
                parts.Add(item.Key + " " + item.Value.ToString(CultureInfo.InvariantCulture));
            }
            return string.Join(", ", parts.ToArray());
        }

        private static string FormatReportDate(DateTime? value)
        {
            if (!value.HasValue)
            {
                return string.Empty;
            }
            return value.Value.ToString("O");
        }

        private static string FormatReportDuration(TimeSpan? value)
        {
            if (!value.HasValue)
            {
                return string.Empty;
            }
            // The invariant culture keeps a dot as the decimal separator. For example, 1.234
            // seconds gives "1.2 seconds" and 90 seconds gives "90.0 seconds".
            return value.Value.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " seconds";
        }

        /// <summary>
        /// Checks the application's kind flags in a fixed order and takes the first one set, so an
        /// entry with several flags follows only the earliest branch. A normal return means the
        /// chosen command exited with code 0, the startup entry was disabled, or the Steam request
        /// was handed to the shell. Every other outcome is an exception.
        /// </summary>
        private void RunUninstall(InstalledApplication app, bool quiet)
        {
            if (app.IsStartupEntry)
            {
                // Startup entries are disabled rather than uninstalled, with a backup written
                // first.
                DisableStartupEntry(app);
                return;
            }

            if (app.IsWindowsFeature)
            {
                // The feature name goes through EscapePowerShellSingleQuoted before it is placed
                // inside a single-quoted literal. $ErrorActionPreference='Stop' turns the cmdlet's
                // non-terminating errors into terminating ones, and -NoRestart keeps the cmdlet
                // from restarting the machine.
                string script = "$ErrorActionPreference='Stop'; Disable-WindowsOptionalFeature -Online -FeatureName '" + EscapePowerShellSingleQuoted(app.WindowsFeatureName) + "' -NoRestart";
                CommandResult result = RunPowerShellCapture(script, UninstallCommandTimeoutMilliseconds);
                if (result.ExitCode != 0)
                {
                    throw new InvalidOperationException(FirstNonEmpty(result.Error, result.Output, "Disable-WindowsOptionalFeature failed."));
                }
                return;
            }

            if (app.IsWindowsUpdate)
            {
                // Only an upper-case "KB" or a lower-case "kb" is removed, so that wusa receives
                // the bare number. For example, "KB123456" becomes "/kb:123456".
                string kb = app.WindowsUpdateId.Replace("KB", string.Empty).Replace("kb", string.Empty).Trim();
                string commandLine = "wusa.exe /uninstall /kb:" + kb + " /norestart";
                if (quiet)
                {
                    // /norestart is always present. /quiet is added only for a quiet run.
                    commandLine += " /quiet";
                }

                CommandResult result = RunShellCommand(commandLine, UninstallCommandTimeoutMilliseconds);
                if (result.ExitCode != 0)
                {
                    throw new InvalidOperationException(FirstNonEmpty(result.Error, result.Output, "wusa exited with code " + result.ExitCode + "."));
                }
                return;
            }

            if (app.IsSteamGame)
            {
                Process.Start(new ProcessStartInfo("steam://uninstall/" + app.SteamAppId) { UseShellExecute = true });
                return;
            }

            if (app.IsOculusApp)
            {
                // Oculus and portable entries always throw, so they show up as failures with
                // guidance instead of being skipped silently.
                throw new InvalidOperationException("Oculus library entries do not expose a reliable Windows uninstall command. Remove it through the Oculus app first, then scan leftovers here.");
            }

            if (app.IsPortableCandidate)
            {
                throw new InvalidOperationException("Portable entries do not have a registered uninstaller. Use Scan Leftovers/Delete Leftovers only if you want to remove the portable app folder.");
            }

            if (app.IsPackageManagerEntry)
            {
                // Uses the package manager's quiet or normal string directly. There is no fallback
                // between them, unlike the registered-uninstaller path below.
                string packageCommand = quiet ? app.QuietUninstallString : app.UninstallString;
                CommandResult result = RunShellCommand(packageCommand, UninstallCommandTimeoutMilliseconds);
                if (result.ExitCode != 0)
                {
                    throw new InvalidOperationException(FirstNonEmpty(result.Error, result.Output, app.PackageManagerName + " uninstall exited with code " + result.ExitCode + "."));
                }
                return;
            }

            if (app.IsStoreApp)
            {
                string script = "$ErrorActionPreference='Stop'; Remove-AppxPackage -Package '" + EscapePowerShellSingleQuoted(app.StorePackageFullName) + "'";
                CommandResult result = RunPowerShellCapture(script, UninstallCommandTimeoutMilliseconds);
                if (result.ExitCode != 0)
                {
                    throw new InvalidOperationException(FirstNonEmpty(result.Error, result.Output, "Remove-AppxPackage failed."));
                }
                return;
            }

            // Everything not matched above uses the registered uninstaller. The quiet path can
            // fall back to an MSI or inferred command, and the normal path can swap in msiexec.
            string commandText = quiet ? GetQuietUninstallCommand(app) : GetNormalUninstallCommand(app);
            if (string.IsNullOrWhiteSpace(commandText))
            {
                // A blank command fails here, and the message states whether the quiet or the
                // normal command was missing.
                throw new InvalidOperationException(quiet ? "No quiet uninstall command is available." : "No uninstall command is available.");
            }

            CommandResult shellResult = RunShellCommand(commandText, UninstallCommandTimeoutMilliseconds);
            if (shellResult.ExitCode != 0)
            {
                throw new InvalidOperationException(FirstNonEmpty(shellResult.Error, shellResult.Output, "Uninstaller exited with code " + shellResult.ExitCode + "."));
            }
        }

        /// <summary>
        /// When FindMsiProductCode returns a code and IsMsiProductCodeUninstallable accepts the
        /// app, a bare "msiexec.exe /x" command with that code replaces the registered string.
        /// Otherwise UninstallString is returned unchanged, which may be null or empty.
        /// </summary>
        private static string GetNormalUninstallCommand(InstalledApplication app)
        {
            string code = FindMsiProductCode(app);
            if (!string.IsNullOrEmpty(code) && IsMsiProductCodeUninstallable(app))
            {
                return "msiexec.exe /x " + code;
            }

            return app.UninstallString;
        }

        /// <summary>
        /// A hook that NormalizeHookCommand reduces to blank is skipped and returns empty text.
        /// Otherwise the command is expanded for this app and quiet flag, run with the hook
        /// timeout, and its summary returned. A non-zero exit throws with the summary, prefixed by
        /// the hook name: "pre" gives "pre-hook failed: Exit 1: …", and a blank name gives
        /// "queue-hook failed: …".
        /// </summary>
        internal string ExecuteQueueHookForApp(string hookCommand, InstalledApplication app, bool quiet, string hookName)
        {
            string normalized = NormalizeHookCommand(hookCommand);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            string expanded = ExpandQueueHookCommand(normalized, app, quiet);
            CommandResult result = RunShellCommand(expanded, HookCommandTimeoutMilliseconds);
            string summary = BuildHookCommandSummary(result);
            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException((string.IsNullOrWhiteSpace(hookName) ? "queue" : hookName) + "-hook failed: " + summary);
            }
            return summary;
        }

        private static string BuildHookCommandSummary(CommandResult result)
        {
            if (result == null)
            {
                return "No command result was returned.";
            }

            // Error text takes precedence over standard output in the summary.
            string text = FirstNonEmpty(result.Error, result.Output, string.Empty);
            text = CleanSingleLine(text);
            // Caps the summary at 180 characters. Longer text keeps its first 177 characters plus
            // "...", so 250 characters become exactly 180.
            if (text.Length > 180)
            {
                text = text.Substring(0, 177) + "...";
            }
            // The timeout check comes after truncation, so a timed-out result uses the same
            // shortened text, with "Timed out" in place of the exit code.
            if (result.TimedOut)
            {
                return "Timed out" + (string.IsNullOrWhiteSpace(text) ? "." : ": " + text);
            }
            return "Exit " + result.ExitCode.ToString(CultureInfo.InvariantCulture) + (string.IsNullOrWhiteSpace(text) ? "." : ": " + text);
        }

        /// <summary>
        /// Order of preference: the registered QuietUninstallString, then an msiexec command built
        /// from an MSI product code, then a switch inferred from the normal command. Unlike
        /// GetNormalUninstallCommand, the MSI code is used here without the
        /// IsMsiProductCodeUninstallable check.
        /// </summary>
        private static string GetQuietUninstallCommand(InstalledApplication app)
        {
            if (!string.IsNullOrWhiteSpace(app.QuietUninstallString))
            {
                return app.QuietUninstallString;
            }

            string code = FindMsiProductCode(app);
            if (!string.IsNullOrEmpty(code))
            {
                // /qn runs msiexec with no user interface, and /norestart suppresses a reboot
                // after removal.
                return "msiexec.exe /x " + code + " /qn /norestart";
            }

            return InferQuietUninstallCommand(app);
        }

        private static string InferQuietUninstallCommand(InstalledApplication app)
        {
            // Returns empty when there is no normal command, which makes RunUninstall report that
            // no quiet command is available.
            string normal = GetNormalUninstallCommand(app);
            if (string.IsNullOrWhiteSpace(normal))
            {
                return string.Empty;
            }

            string executable = ExtractExecutablePath(normal);
            // A blank executable path gives an empty file name, which matches neither rule below,
            // so the result is empty.
            string fileName = string.IsNullOrWhiteSpace(executable) ? string.Empty : Path.GetFileName(executable);
            string lowerFile = fileName.ToLowerInvariant();
            string lowerCommand = normal.ToLowerInvariant();

            // uninstall.exe, uninstaller.exe and uninst.exe get /S when the command also mentions
            // nsis or has the file after a backslash. They are tested first, since they also
            // start with "unins".
            if ((lowerFile == "uninstall.exe" || lowerFile == "uninstaller.exe" || lowerFile == "uninst.exe") &&
                (lowerCommand.IndexOf("nsis", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 lowerCommand.IndexOf("\\uninstall.exe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 lowerCommand.IndexOf("\\uninst.exe", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return normal + " /S";
            }

            // Other file names starting with "unins" and ending in ".exe", such as unins000.exe,
            // get the silent switches appended; any other file name gives an empty result.
            if (lowerFile.StartsWith("unins", StringComparison.OrdinalIgnoreCase) && lowerFile.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return normal + " /VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
            }

            return string.Empty;
        }

        /// <summary>
        /// The metadata path returned by the backup is not used here.
        /// </summary>
        private void DisableStartupEntry(InstalledApplication app)
        {
            BackupAndDisableStartupEntry(app, GetStartupBackupDirectory());
        }

        /// <summary>
        /// Handles one startup mechanism per call, chosen by the first non-blank field in this
        /// order: scheduled task name, service name, shortcut path, then registry value. Each
        /// branch writes the XML metadata before it changes the entry and returns the metadata
        /// path. Any failure throws.
        /// </summary>
        private static string BackupAndDisableStartupEntry(InstalledApplication app, string backupDirectory)
        {
            if (app == null)
            {
                throw new InvalidOperationException("Startup entry was not available.");
            }

            Directory.CreateDirectory(backupDirectory);
            string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The eight hex characters from a new GUID keep two backups made in the same second
            // for the same name from sharing a path. Without them, the non-overwriting File.Copy
            // below would throw.
            string uniqueSuffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            // The backup name comes from the display name, then the startup value name, then
            // "startup-entry".
            string safeName = NormalizeFolderName(FirstNonEmpty(app.DisplayName, app.StartupValueName, "startup-entry"));
            string metadataPath = Path.Combine(backupDirectory, timestamp + "-" + uniqueSuffix + "-" + safeName + ".solbevia-startup-backup.xml");

            if (!string.IsNullOrWhiteSpace(app.StartupTaskName))
            {
                // The metadata is written first. If schtasks then fails, the file stays behind and
                // the exception propagates.
                WriteStartupBackupMetadata(metadataPath, "scheduled-task", app, string.Empty, string.Empty, RegistryValueKind.String);
                CommandResult result = RunCommandCapture("schtasks.exe", new[] { "/Change", "/TN", app.StartupTaskName, "/Disable" }, ProbeCommandTimeoutMilliseconds);
                if (result.ExitCode != 0)
                {
                    throw new InvalidOperationException(FirstNonEmpty(result.Error, result.Output, "schtasks.exe disable failed."));
                }
                return metadataPath;
            }

            if (!string.IsNullOrWhiteSpace(app.StartupServiceName))
            {
                // Rejects protected services and any trimmed name that is not 1 to 256 letters,
                // digits, underscores, dots or hyphens. For example, "My Service" fails because of
                // its space.
                if (MainForm.IsProtectedServiceName(app.StartupServiceName) || !Regex.IsMatch(app.StartupServiceName.Trim(), "^[A-Za-z0-9_.-]{1,256}$"))
                {
                    throw new InvalidOperationException("Startup service name was not safe to disable.");
                }
                WriteStartupBackupMetadata(metadataPath, "service", app, string.Empty, string.Empty, RegistryValueKind.String);
                // "start=" and "disabled" are separate arguments, matching sc.exe's "start=
                // disabled" syntax. The trimmed name is used, as in the check above.
                CommandResult result = RunCommandCapture("sc.exe", new[] { "config", app.StartupServiceName.Trim(), "start=", "disabled" }, ProbeCommandTimeoutMilliseconds);
                if (result.ExitCode != 0)
                {
                    throw new InvalidOperationException(FirstNonEmpty(result.Error, result.Output, "sc.exe config failed."));
                }
                return metadataPath;
            }

            if (!string.IsNullOrWhiteSpace(app.StartupShortcutPath))
            {
                if (File.Exists(app.StartupShortcutPath))
                {
                    string extension = Path.GetExtension(app.StartupShortcutPath);
                    string backupFile = Path.Combine(backupDirectory, timestamp + "-" + uniqueSuffix + "-" + safeName + extension);
                    // The copy happens before the delete, so a failed copy leaves the shortcut in
                    // place. Passing false makes an existing file at the backup path cause a throw
                    // instead of being overwritten.
                    File.Copy(app.StartupShortcutPath, backupFile, false);
                    WriteStartupBackupMetadata(metadataPath, "shortcut", app, backupFile, string.Empty, RegistryValueKind.String);
                    File.Delete(app.StartupShortcutPath);
                    return metadataPath;
                }
                // A shortcut path whose file is gone fails here and does not fall through to the
                // registry branch.
                throw new InvalidOperationException("Startup shortcut no longer exists.");
            }

            if (string.IsNullOrWhiteSpace(app.StartupValueName) || string.IsNullOrWhiteSpace(app.RegistrySubKey))
            {
                throw new InvalidOperationException("Startup entry did not include a registry value or shortcut path.");
            }

            // Opens the hive in the entry's recorded registry view, so a 32-bit or 64-bit location
            // is addressed as it was found. The subkey is opened writable so the value can be
            // deleted.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(app.RegistryHive, app.RegistryView))
            using (RegistryKey key = baseKey.OpenSubKey(app.RegistrySubKey, true))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("Could not open startup registry key.");
                }

                // DoNotExpandEnvironmentNames keeps %VAR% references unexpanded, so the backed-up
                // data matches what was stored. A missing value yields string.Empty.
                object value = key.GetValue(app.StartupValueName, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);
                string registryValueData = value == null ? string.Empty : Convert.ToString(value);
                RegistryValueKind kind = RegistryValueKind.String;
                // GetValueKind throws when the value cannot be read, and the kind then falls back
                // to String.
                try { kind = key.GetValueKind(app.StartupValueName); } catch { kind = RegistryValueKind.String; }
                WriteStartupBackupMetadata(metadataPath, "registry", app, string.Empty, registryValueData, kind);
                // Passing false means a value that is already gone does not raise an error.
                key.DeleteValue(app.StartupValueName, false);
            }
            return metadataPath;
        }

        /// <summary>
        /// Writes every element whatever the type, leaving unused ones with empty attributes, so a
        /// reader has to rely on the type attribute. Every value passes through Xml before
        /// insertion. The file is saved as UTF-8 without a byte-order mark, as the declaration
        /// states, and File.WriteAllText overwrites any file already at that path.
        /// </summary>
        private static void WriteStartupBackupMetadata(string metadataPath, string type, InstalledApplication app, string backupFile, string registryValueData, RegistryValueKind registryValueKind)
        {
            StringBuilder metadata = new StringBuilder();
            metadata.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            // The "s" pattern records local time without an offset.
            metadata.AppendLine("<solbeviaStartupBackup version=\"" + Xml(GetCurrentVersionTextForExport()) + "\" disabledAt=\"" + Xml(DateTime.Now.ToString("s")) + "\" type=\"" + Xml(type) + "\">");
            metadata.AppendLine("  <application name=\"" + Xml(app.DisplayName) + "\" source=\"" + Xml(app.Source) + "\" />");
            metadata.AppendLine("  <shortcut sourcePath=\"" + Xml(app.StartupShortcutPath) + "\" backupPath=\"" + Xml(backupFile) + "\" />");
            metadata.AppendLine("  <registry hive=\"" + Xml(app.RegistryHive.ToString()) + "\" view=\"" + Xml(app.RegistryView.ToString()) + "\" subKey=\"" + Xml(app.RegistrySubKey) + "\" valueName=\"" + Xml(app.StartupValueName) + "\" valueKind=\"" + Xml(registryValueKind.ToString()) + "\">" + Xml(registryValueData) + "</registry>");
            metadata.AppendLine("  <scheduledTask name=\"" + Xml(app.StartupTaskName) + "\" />");
            metadata.AppendLine("  <service name=\"" + Xml(app.StartupServiceName) + "\" startMode=\"" + Xml(app.StartupServiceStartMode) + "\" />");
            metadata.AppendLine("</solbeviaStartupBackup>");
            File.WriteAllText(metadataPath, metadata.ToString(), new UTF8Encoding(false));
        }

        private static string GetStartupBackupDirectory()
        {
            // CommonApplicationData is a machine-wide folder, so backups from every user account
            // land in the same directory.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Solbevia Labs\EvteZo\StartupBackups");
        }
    }
}
