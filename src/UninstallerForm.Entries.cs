using System;
using System.Windows.Forms;

namespace EvteZo
{
    /// <summary>
    /// Uninstall-entry backup, removal and restore, the queue's restore point and registry
    /// navigation of Uninstaller Mode.
    /// </summary>
    internal sealed partial class UninstallerForm : Form
    {
        private void ForceRemoveSelectedEntries() { throw new NotImplementedException("Issue 7: ForceRemoveSelectedEntries"); }

        private void BackupSelectedUninstallEntries() { throw new NotImplementedException("Issue 7: BackupSelectedUninstallEntries"); }

        private void RestoreUninstallEntryBackup() { throw new NotImplementedException("Issue 7: RestoreUninstallEntryBackup"); }

        private string RegistryPathForRegedit(string path) { throw new NotImplementedException("Issue 7: RegistryPathForRegedit"); }

        private void TryCreateRestorePoint(string description) { throw new NotImplementedException("Issue 7: TryCreateRestorePoint"); }

        private static string CleanCertificateSubject(string subject) { throw new NotImplementedException("Issue 7: CleanCertificateSubject"); }

        private static string GetUninstallerLogDirectory()
        {
            return MainForm.GetUninstallerLogDirectoryForDiagnostics();
        }
    }
}
