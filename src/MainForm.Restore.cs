using System;
using System.Text;
using System.Windows.Forms;

namespace EvteZo
{
    /// <summary>
    /// Restore Center text, folder opening, registry-backup import and support-bundle copies.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        private string BuildRestoreCenterSnapshotText() { throw new NotImplementedException("Issue 5: BuildRestoreCenterSnapshotText"); }

        private void OpenFolderFromRestoreCenter(string path, string label) { throw new NotImplementedException("Issue 5: OpenFolderFromRestoreCenter"); }

        private void RestoreRegistryBackupFromDialog(IWin32Window owner) { throw new NotImplementedException("Issue 5: RestoreRegistryBackupFromDialog"); }

        private void CopyRecentSupportFiles(StringBuilder manifest, string bundleDir, string label, string sourceDir, string searchPattern, int maxFiles, long maxBytesPerFile) { throw new NotImplementedException("Issue 5: CopyRecentSupportFiles"); }
    }
}
