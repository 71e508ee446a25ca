using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvteZo
{
    /// <summary>
    /// Restore Center text, folder opening, registry-backup import and support-bundle copies.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Text of the Restore Center box, of saved snapshots and of a support bundle's
        /// restore-center.txt: what this tool changed or kept that can be undone. It runs on the UI
        /// thread after every Restore Center action, so it only reads folders and registry values
        /// (plus the schtasks query BuildGui runs too), and a section that cannot be read says so
        /// instead of throwing, so the box always opens.
        /// </summary>
        private string BuildRestoreCenterSnapshotText()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Solbevia's Windows Cleanup Tool Restore Center");
            builder.AppendLine("Generated local: " + DateTime.Now.ToString("O"));
            builder.AppendLine("Version: " + GetCurrentVersionText());
            builder.AppendLine("Data root: " + GetProgramDataToolPath(string.Empty));
            builder.AppendLine();

            // Apply exports each run's keys into its own timestamped folder under Backups, so the
            // folders are listed newest first; Import Registry Backup opens in this folder.
            string backupDir = GetProgramDataToolPath("Backups");
            builder.AppendLine("Registry backups (exported before every Apply run; Import Registry Backup restores one .reg file):");
            builder.AppendLine("Folder: " + backupDir);
            try
            {
                DirectoryInfo[] runs = Directory.Exists(backupDir)
                    ? new DirectoryInfo(backupDir).GetDirectories().OrderByDescending(run => run.LastWriteTimeUtc).ToArray()
                    : new DirectoryInfo[0];
                builder.AppendLine("  Backup runs: " + runs.Length);
                foreach (DirectoryInfo run in runs.Take(8))
                {
                    int regFiles = run.GetFiles("*.reg", SearchOption.AllDirectories).Length;
                    bool hasManifest = File.Exists(Path.Combine(run.FullName, "backup-manifest.txt"));
                    builder.AppendLine("  " + run.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") + "  " + run.Name + "  " + regFiles + " .reg file(s)" + (hasManifest ? string.Empty : "  (no backup-manifest.txt)"));
                }
            }
            catch (Exception ex)
            {
                builder.AppendLine("  Could not inspect registry backups: " + ex.Message);
            }
            builder.AppendLine();

            // The same values DisableAutomaticWindowsUpdateReversibly writes or removes and
            // RestoreWindowsUpdatePolicyValues removes, so the list shows whether a restore has
            // anything left to do.
            string wuPolicy = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
            string auPolicy = wuPolicy + @"\AU";
            string[,] policyValues =
            {
                { auPolicy, "NoAutoUpdate" },
                { auPolicy, "AUOptions" },
                { auPolicy, "NoAutoRebootWithLoggedOnUsers" },
                { auPolicy, "AUPowerManagement" },
                { wuPolicy, "DisableWindowsUpdateAccess" },
                { wuPolicy, "DoNotConnectToWindowsUpdateInternetLocations" },
            };
            builder.AppendLine("Windows Update policy values (Restore Windows Update removes them):");
            int policyValuesSet = 0;
            for (int i = 0; i < policyValues.GetLength(0); i++)
            {
                string valuePath = "HKLM\\" + policyValues[i, 0] + "\\" + policyValues[i, 1];
                try
                {
                    string value = GetRegistryString(RegistryHive.LocalMachine, policyValues[i, 0], policyValues[i, 1]);
                    if (value != null)
                    {
                        policyValuesSet++;
                    }

                    builder.AppendLine("  " + valuePath + " = " + (value ?? "(not set)"));
                }
                catch (Exception ex)
                {
                    builder.AppendLine("  " + valuePath + ": could not read (" + ex.Message + ")");
                }
            }
            builder.AppendLine(policyValuesSet == 0 ? "  No Windows Update policy values are set." : "  Policy values set: " + policyValuesSet + ". Restore Windows Update removes them; Windows Update services are never disabled.");
            builder.AppendLine();

            builder.AppendLine("Keep selected fixes enforced:");
            builder.AppendLine("  Task name: " + EnforcerTaskName);
            builder.AppendLine("  Installed: " + IsEnforcerTaskInstalled());
            builder.AppendLine("  Script path: " + Path.Combine(GetProgramDataToolPath("Enforcer"), "KeepFixesEnforced.ps1"));
            builder.AppendLine();

            // The launcher is a named desktop entry; the older nameless folder carries only the
            // Control Panel CLSID. Both are matched so Repair God Mode can be judged from here.
            builder.AppendLine("God Mode desktop launcher (Repair God Mode recreates it):");
            List<string> desktops = new List<string>();
            desktops.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            desktops.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
            int godModeEntries = 0;
            foreach (string desktop in desktops.Where(folder => !string.IsNullOrWhiteSpace(folder)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (!Directory.Exists(desktop))
                    {
                        continue;
                    }

                    foreach (FileSystemInfo entry in new DirectoryInfo(desktop).GetFileSystemInfos())
                    {
                        if (entry.Name.IndexOf("God Mode", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            entry.Name.IndexOf("GodMode", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            entry.Name.IndexOf("ED7BA470-8E54-465E-825C-99712043E01C", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            godModeEntries++;
                            builder.AppendLine("  Found: " + entry.FullName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    builder.AppendLine("  Could not inspect " + desktop + ": " + ex.Message);
                }
            }
            if (godModeEntries == 0)
            {
                builder.AppendLine("  (No God Mode launcher found on the desktop.)");
            }
            builder.AppendLine();

            builder.AppendLine("Uninstaller and leftover backups:");
            AppendFolderDiagnostics(builder, "Startup backups", GetProgramDataToolPath("StartupBackups"), "*.solbevia-startup-backup.xml", false);
            AppendFolderDiagnostics(builder, "Uninstaller entry backups", GetProgramDataToolPath("UninstallerBackups"), "*.reg", false);
            AppendFolderDiagnostics(builder, "Leftover registry backups", GetProgramDataToolPath("LeftoverBackups"), "*.reg", false);
            AppendFolderDiagnostics(builder, "Leftover quarantine", GetProgramDataToolPath("LeftoverQuarantine"), "quarantine.solbevia-leftover.xml", false);
            builder.AppendLine();

            builder.AppendLine("Logs and support files:");
            AppendFolderDiagnostics(builder, "Saved logs", GetProgramDataToolPath("Logs"), "*.txt", true);
            AppendFolderDiagnostics(builder, "Crash reports", GetProgramDataToolPath("Crash Reports"), "crash-report-*.txt", false);
            AppendFolderDiagnostics(builder, "Support bundles", GetProgramDataToolPath("SupportBundles"), "manifest.txt", false);
            return builder.ToString();
        }

        /// <summary>
        /// The Restore Center's buttons call this without a try/catch, so it handles its own
        /// errors: a folder not made yet (no backup has run) is created rather than refused, and a
        /// failure to start Explorer is logged and shown over the active dialog.
        /// </summary>
        private void OpenFolderFromRestoreCenter(string path, string label)
        {
            try
            {
                Directory.CreateDirectory(path);
                // Explorer is started by name with the folder as its argument; opening the folder
                // itself through the shell would depend on the folder's file association.
                Process.Start(new ProcessStartInfo("explorer.exe", QuoteArgument(path)) { UseShellExecute = false });
                Log("Opened " + label + ": " + path, "INFO");
            }
            catch (Exception ex)
            {
                Log("Could not open " + label + " (" + path + "): " + ex.Message, "ERROR");
                // No owner is passed, so the message box belongs to the active window, which is
                // the Restore Center while it is open.
                MessageBox.Show("Could not open " + label + ":" + Environment.NewLine + path + Environment.NewLine + Environment.NewLine + ex.Message, "Open folder failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// "Import Registry Backup": the user picks a .reg file (starting in Backups), confirms,
        /// and reg.exe imports it. Cancelling and failures are logged and shown here, because the
        /// Restore Center rebuilds its snapshot after this call whatever happened.
        /// </summary>
        private void RestoreRegistryBackupFromDialog(IWin32Window owner)
        {
            string path;
            try
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Title = "Import registry backup";
                    dialog.Filter = "Registry files (*.reg)|*.reg|All files (*.*)|*.*";
                    string backupDir = GetProgramDataToolPath("Backups");
                    // Start in the backup folder only when it exists, so the dialog opens in a
                    // valid directory.
                    if (Directory.Exists(backupDir))
                    {
                        dialog.InitialDirectory = backupDir;
                    }

                    if (dialog.ShowDialog(owner) != DialogResult.OK)
                    {
                        Log("Registry backup import cancelled.", "INFO");
                        return;
                    }

                    path = dialog.FileName;
                }

                DialogResult answer = MessageBox.Show(owner, "Import this registry backup?" + Environment.NewLine + path + Environment.NewLine + Environment.NewLine + "Every key and value in the file is written back to the registry, replacing the current values. A restart or sign-out may be needed before Windows uses them.", "Import Registry Backup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (answer != DialogResult.Yes)
                {
                    Log("Registry backup import cancelled by user.", "WARN");
                    return;
                }

                ImportRegistryBackupFile(path);
                SetStatus("Registry backup imported.");
                MessageBox.Show(owner, "Registry backup imported:" + Environment.NewLine + path, "Registry backup imported", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log("Registry backup import failed: " + ex.Message, "ERROR");
                SetStatus("Registry backup import failed.");
                MessageBox.Show(owner, ex.Message, "Registry backup import failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Imports a .reg file with reg.exe, the counterpart of the reg.exe export that writes the
        /// backups; a non-zero exit throws with reg.exe's message.
        /// </summary>
        private void ImportRegistryBackupFile(string path)
        {
            RunCommand("reg.exe", new[] { "import", path }, false, true, true);
            Log("Imported registry backup " + path, "OK");
        }

        /// <summary>
        /// Copies the newest maxFiles files matching searchPattern anywhere under sourceDir into
        /// bundleDir\label, keeping their subfolders (each Apply run's backup-manifest.txt lives in
        /// its own folder, so names repeat). A file over maxBytesPerFile is skipped whole, since a
        /// cut .reg or XML file is of no use. Every copy, skip and failure is written under the
        /// label's heading in manifest, and nothing throws, so one bad source does not lose the
        /// bundle.
        /// </summary>
        private void CopyRecentSupportFiles(StringBuilder manifest, string bundleDir, string label, string sourceDir, string searchPattern, int maxFiles, long maxBytesPerFile)
        {
            manifest.AppendLine(label + " (" + searchPattern + " from " + sourceDir + "):");
            try
            {
                if (!Directory.Exists(sourceDir))
                {
                    manifest.AppendLine("  (Folder does not exist.)");
                    return;
                }

                DirectoryInfo source = new DirectoryInfo(sourceDir);
                FileInfo[] files = source.EnumerateFiles(searchPattern, SearchOption.AllDirectories)
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .Take(maxFiles)
                    .ToArray();
                if (files.Length == 0)
                {
                    manifest.AppendLine("  (No matching files.)");
                    return;
                }

                string targetDir = Path.Combine(bundleDir, label);
                string sourceRoot = source.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (FileInfo file in files)
                {
                    // Enumerated files sit below the source folder, so cutting its full path off
                    // leaves the path relative to it.
                    string relativePath = file.FullName.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase) ? file.FullName.Substring(sourceRoot.Length) : file.Name;
                    string bundleRelativePath = Path.Combine(label, relativePath);
                    if (file.Length > maxBytesPerFile)
                    {
                        manifest.AppendLine("  Skipped " + relativePath + ": " + file.Length.ToString(CultureInfo.InvariantCulture) + " bytes is over the " + maxBytesPerFile.ToString(CultureInfo.InvariantCulture) + "-byte limit.");
                        continue;
                    }

                    try
                    {
                        string targetPath = Path.Combine(targetDir, relativePath);
                        Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                        file.CopyTo(targetPath, true);
                        manifest.AppendLine("  " + bundleRelativePath + "  " + file.Length.ToString(CultureInfo.InvariantCulture) + " bytes  " + file.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    catch (Exception ex)
                    {
                        manifest.AppendLine("  Could not copy " + relativePath + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                manifest.AppendLine("  Could not read folder: " + ex.Message);
            }
        }
    }
}
