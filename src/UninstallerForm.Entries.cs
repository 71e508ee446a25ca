using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using static EvteZo.MainForm;

namespace EvteZo
{
    /// <summary>
    /// Uninstall-entry backup, removal and restore, the queue's restore point and registry
    /// navigation of Uninstaller Mode.
    /// </summary>
    internal sealed partial class UninstallerForm : Form
    {
        /// <summary>
        /// Registry uninstall entries live under this key in HKLM and HKCU; only entries whose key
        /// is below it can be backed up or removed, so a startup Run key or a service key is never
        /// touched by Remove Entry.
        /// </summary>
        private const string UninstallEntriesRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// Backs up each checked uninstall entry, then deletes its registry key. The application
        /// files stay where they are; only the record in the installed-apps list goes. An entry
        /// whose backup fails is left in place.
        /// </summary>
        private void ForceRemoveSelectedEntries()
        {
            List<InstalledApplication> entries = GetCheckedApps().Where(IsUninstallRegistryEntry).ToList();
            if (entries.Count == 0)
            {
                MessageBox.Show(this, "Select one or more registry uninstall entries first.", "No uninstall entries selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DialogResult confirm = MessageBox.Show(this, "Remove " + entries.Count + " uninstall entry/entries from the installed-apps list?" + Environment.NewLine + Environment.NewLine + "This deletes only the uninstall registry record, not the application files. Solbevia will save a .reg backup of each entry first.", "Confirm entry removal", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            List<InstalledApplication> failed = new List<InstalledApplication>();
            int removed = 0;
            foreach (InstalledApplication app in entries)
            {
                try
                {
                    string backupFile = RemoveUninstallEntry(app, GetUninstallEntryBackupDirectory());
                    installedApps.Remove(app);
                    removed++;
                    Log("Removed uninstall entry " + app.RegistryPath + " for " + app.DisplayName + " (backup: " + backupFile + ").", "OK");
                }
                catch (Exception ex)
                {
                    failed.Add(app);
                    Log("Could not remove uninstall entry for " + app.DisplayName + ": " + ex.Message, "ERROR");
                }
            }

            if (removed > 0)
            {
                ApplyFilters();
            }

            // Rows are rebuilt by ApplyFilters, so failures are marked afterwards.
            foreach (InstalledApplication app in failed)
            {
                SetAppRowStatus(app, "Failed");
            }

            SetStatus("Removed " + removed + " uninstall entry/entries" + (failed.Count > 0 ? ", " + failed.Count + " failed." : ".") + " Backups: " + GetUninstallEntryBackupDirectory());
        }

        private void BackupSelectedUninstallEntries()
        {
            List<InstalledApplication> entries = GetCheckedApps().Where(IsUninstallRegistryEntry).ToList();
            if (entries.Count == 0)
            {
                MessageBox.Show(this, "Select one or more registry uninstall entries first.", "No uninstall entries selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int saved = 0;
            foreach (InstalledApplication app in entries)
            {
                try
                {
                    string backupFile = BackupUninstallEntry(app, GetUninstallEntryBackupDirectory());
                    saved++;
                    SetAppRowStatus(app, "Backed up");
                    Log("Backed up uninstall entry " + app.RegistryPath + " to " + backupFile + ".", "OK");
                }
                catch (Exception ex)
                {
                    SetAppRowStatus(app, "Failed");
                    Log("Could not back up uninstall entry for " + app.DisplayName + ": " + ex.Message, "ERROR");
                }
            }

            SetStatus("Backed up " + saved + " of " + entries.Count + " uninstall entry/entries to " + GetUninstallEntryBackupDirectory());
        }

        private void RestoreUninstallEntryBackup()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Restore uninstall entry backup";
                dialog.Filter = "Registry files (*.reg)|*.reg|All files (*.*)|*.*";
                string backupRoot = GetUninstallEntryBackupDirectory();
                if (Directory.Exists(backupRoot))
                {
                    dialog.InitialDirectory = backupRoot;
                }

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                DialogResult confirm = MessageBox.Show(this, "Import " + Path.GetFileName(dialog.FileName) + " into the registry?" + Environment.NewLine + Environment.NewLine + "Values in the file replace the ones there now.", "Confirm registry restore", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirm != DialogResult.Yes)
                {
                    return;
                }

                try
                {
                    ImportUninstallEntryBackup(dialog.FileName);
                    Log("Restored uninstall entry backup from " + dialog.FileName, "OK");
                    SetStatus("Uninstall entry restored. Refreshing inventory...");
                    RefreshInstalledApps();
                }
                catch (Exception ex)
                {
                    Log("Could not restore uninstall entry backup: " + ex.Message, "ERROR");
                    MessageBox.Show(this, ex.Message, "Restore uninstall entry", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Regedit's LastKey wants the long hive name under "Computer", for example
        /// "Computer\HKEY_LOCAL_MACHINE\SOFTWARE\...". Short hive names are expanded, long ones
        /// kept; a path without a known hive is passed on as it is.
        /// </summary>
        private string RegistryPathForRegedit(string path)
        {
            string text = (path ?? string.Empty).Trim().TrimEnd('\\');
            int slash = text.IndexOf('\\');
            string hive = slash < 0 ? text : text.Substring(0, slash);
            string rest = slash < 0 ? string.Empty : text.Substring(slash);
            string longHive;
            switch (hive.ToUpperInvariant())
            {
                case "HKLM": case "HKEY_LOCAL_MACHINE": case "LOCALMACHINE": longHive = "HKEY_LOCAL_MACHINE"; break;
                case "HKCU": case "HKEY_CURRENT_USER": case "CURRENTUSER": longHive = "HKEY_CURRENT_USER"; break;
                case "HKCR": case "HKEY_CLASSES_ROOT": case "CLASSESROOT": longHive = "HKEY_CLASSES_ROOT"; break;
                case "HKU": case "HKEY_USERS": case "USERS": longHive = "HKEY_USERS"; break;
                case "HKCC": case "HKEY_CURRENT_CONFIG": case "CURRENTCONFIG": longHive = "HKEY_CURRENT_CONFIG"; break;
                default: return text;
            }

            return @"Computer\" + longHive + rest;
        }

        /// <summary>
        /// Runs on the queue's worker thread. Throws when Checkpoint-Computer fails (System Restore
        /// off, no rights); the queue logs that and carries on without a restore point.
        /// </summary>
        private void TryCreateRestorePoint(string description)
        {
            string script = "$ErrorActionPreference='Stop'; Checkpoint-Computer -Description '" + EscapePowerShellSingleQuoted(description) + "' -RestorePointType 'MODIFY_SETTINGS'";
            // A restore point can take minutes, so it gets the hook allowance rather than the
            // 30-second probe limit.
            CommandResult result = RunPowerShellCapture(script, HookCommandTimeoutMilliseconds);
            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException(result.TimedOut ? "Checkpoint-Computer timed out." : FirstNonEmpty(result.Error, result.Output, "Checkpoint-Computer failed."));
            }
        }

        /// <summary>
        /// The signer is the certificate's CN= value, else its O= value; quoted values keep their
        /// commas ("CN=\"Vendor, Inc.\"" gives "Vendor, Inc."). Text without either is returned
        /// on one line as it is.
        /// </summary>
        private static string CleanCertificateSubject(string subject)
        {
            string text = CleanSingleLine(subject);
            foreach (string attribute in new[] { "CN", "O" })
            {
                Match match = Regex.Match(text, @"(?:^|,)\s*" + attribute + @"\s*=\s*(?:""((?:[^""]|"""")*)""|([^,]*))", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    string value = match.Groups[1].Success ? match.Groups[1].Value.Replace("\"\"", "\"") : match.Groups[2].Value;
                    if (value.Trim().Length > 0)
                    {
                        return value.Trim();
                    }
                }
            }

            return text;
        }

        private static string GetUninstallerLogDirectory()
        {
            return MainForm.GetUninstallerLogDirectoryForDiagnostics();
        }

        /// <summary>
        /// The folder the Restore Center opens and the support bundle copies "*.reg" from.
        /// </summary>
        private static string GetUninstallEntryBackupDirectory()
        {
            return GetProgramDataToolPath("UninstallerBackups");
        }

        private static bool IsUninstallRegistryEntry(InstalledApplication app)
        {
            return app != null
                && !app.IsStartupEntry
                && (app.RegistryHive == RegistryHive.LocalMachine || app.RegistryHive == RegistryHive.CurrentUser)
                && (app.RegistrySubKey ?? string.Empty).Length > UninstallEntriesRoot.Length
                && app.RegistrySubKey.StartsWith(UninstallEntriesRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exports the entry's uninstall key with reg.exe and returns the .reg path. The file name
        /// ends in "-32bit.reg" for a key read through the 32-bit view, because reg.exe writes the
        /// key name as given and the import has to use the same view to put it back there.
        /// </summary>
        private static string BackupUninstallEntry(InstalledApplication app, string backupDirectory)
        {
            if (!IsUninstallRegistryEntry(app))
            {
                throw new InvalidOperationException("The entry is not a registry uninstall entry.");
            }

            Directory.CreateDirectory(backupDirectory);
            string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string uniqueSuffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            string safeName = NormalizeFolderName(FirstNonEmpty(app.DisplayName, Path.GetFileName(app.RegistrySubKey), "uninstall-entry"));
            bool view32 = app.RegistryView == RegistryView.Registry32;
            string backupFile = Path.Combine(backupDirectory, timestamp + "-" + uniqueSuffix + "-" + safeName + (view32 ? "-32bit" : string.Empty) + ".reg");
            string keyPath = RegistryHivePrefix(app.RegistryHive) + "\\" + app.RegistrySubKey;
            CommandResult result = RunCommandCapture("reg.exe", new[] { "export", keyPath, backupFile, "/y", view32 ? "/reg:32" : "/reg:64" }, ProbeCommandTimeoutMilliseconds);
            if (result.ExitCode != 0 || !File.Exists(backupFile))
            {
                throw new InvalidOperationException(FirstNonEmpty(result.Error, result.Output, "reg.exe export failed."));
            }

            return backupFile;
        }

        /// <summary>
        /// Deletes the uninstall key only after its backup was written, and returns the backup
        /// path. A key already gone since the scan counts as removed.
        /// </summary>
        private static string RemoveUninstallEntry(InstalledApplication app, string backupDirectory)
        {
            string backupFile = BackupUninstallEntry(app, backupDirectory);
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(app.RegistryHive, app.RegistryView))
            {
                baseKey.DeleteSubKeyTree(app.RegistrySubKey, false);
                baseKey.Flush();
            }

            return backupFile;
        }

        private static void ImportUninstallEntryBackup(string backupFile)
        {
            if (string.IsNullOrWhiteSpace(backupFile) || !File.Exists(backupFile))
            {
                throw new InvalidOperationException("The registry backup file was not found.");
            }

            bool view32 = Path.GetFileNameWithoutExtension(backupFile).EndsWith("-32bit", StringComparison.OrdinalIgnoreCase);
            CommandResult result = RunCommandCapture("reg.exe", new[] { "import", backupFile, view32 ? "/reg:32" : "/reg:64" }, ProbeCommandTimeoutMilliseconds);
            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException(FirstNonEmpty(result.Error, result.Output, "reg.exe import failed."));
            }
        }
    }
}
