using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvteZo
{
    /// <summary>
    /// Inventory helpers of Uninstaller Mode: registry and JSON reads, path and size formatting,
    /// the portable-folder scan and duplicate marking.
    /// </summary>
    internal sealed partial class UninstallerForm : Form
    {
        private static readonly object MsiComponentInventoryLock = new object();

        private static string ExpandEnvironmentPath(string value) { throw new NotImplementedException("Issue 3: ExpandEnvironmentPath"); }

        private static string FormatInstallDate(string raw) { throw new NotImplementedException("Issue 3: FormatInstallDate"); }

        private static string FormatEstimatedSize(long sizeKb) { throw new NotImplementedException("Issue 3: FormatEstimatedSize"); }

        private static string ReadRegistryString(RegistryHive hive, RegistryView view, string subKey, string valueName) { throw new NotImplementedException("Issue 3: ReadRegistryString"); }

        private static string ReadJsonString(string json, string[] propertyNames) { throw new NotImplementedException("Issue 3: ReadJsonString"); }

        private static void AddRoot(List<string> roots, string path) { throw new NotImplementedException("Issue 3: AddRoot"); }

        private static string FindPrimaryExecutableInFolder(string folder) { throw new NotImplementedException("Issue 3: FindPrimaryExecutableInFolder"); }

        private static FileVersionInfo GetFileVersionInfo(string path) { throw new NotImplementedException("Issue 3: GetFileVersionInfo"); }

        private static long EstimateDirectorySizeKb(string path, int maxFiles) { throw new NotImplementedException("Issue 3: EstimateDirectorySizeKb"); }

        private static List<string> GetPortableApplicationRoots() { throw new NotImplementedException("Issue 3: GetPortableApplicationRoots"); }

        private static void CollectPortableExecutableChoices(string root, string current, int depth, Dictionary<string, PortableExecutableChoice> choices, ref int scanned, int maxExecutables) { throw new NotImplementedException("Issue 3: CollectPortableExecutableChoices"); }

        private static HashSet<string> BuildKnownInstalledLocationSet(List<InstalledApplication> apps) { throw new NotImplementedException("Issue 3: BuildKnownInstalledLocationSet"); }

        private static string NormalizeScheduledTaskName(string taskPath, string taskName) { throw new NotImplementedException("Issue 3: NormalizeScheduledTaskName"); }

        private static void MarkDuplicateAndMirroredEntries(List<InstalledApplication> apps) { throw new NotImplementedException("Issue 3: MarkDuplicateAndMirroredEntries"); }
    }

    /// <summary>
    /// Sorts the app list by one column; the Size and Installed columns sort by value.
    /// </summary>
    internal sealed class ListViewItemComparer : IComparer
    {
        private readonly int column;
        private readonly bool descending;

        public ListViewItemComparer(int column, bool descending)
        {
            this.column = column;
            this.descending = descending;
        }

        public int Compare(object x, object y) { throw new NotImplementedException("Issue 3: ListViewItemComparer.Compare"); }
    }
}
