using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvteZo
{
    /// <summary>
    /// The main window's construction, its fields and the values the rest of MainForm reads.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        private const string EnforcerTaskName = "Solbevia Keep Fixes Enforced";
        private const string DefaultUpdatePublisher = "Solbevia Labs";

        /// <summary>
        /// HTTPS address of the JSON update manifest, from the UpdateManifestUrl setting of the
        /// program's config file.
        /// </summary>
        private static readonly string UpdateManifestUrl = ConfigurationManager.AppSettings["UpdateManifestUrl"] ?? string.Empty;

        private readonly List<CleanupItem> cleanupItems = new List<CleanupItem>();
        private readonly List<string> logLines = new List<string>();
        private string backupRoot;
        private string operatingSystemSummary;

        private Button uninstallerModeButton;
        private Button defaultButton;
        private Button lowButton;
        private Button allButton;
        private Button clearButton;
        private Button scanButton;
        private Button previewButton;
        private Button applyButton;
        private ListView listView;
        private TextBox descriptionBox;
        private CheckBox restorePointCheckBox;
        private Button restoreCenterButton;
        private Button updateButton;
        private Button restoreWindowsUpdateButton;
        private CheckBox keepFixesEnforcedCheckBox;
        private TextBox logBox;
        private Label statusLabel;
        private ProgressBar progressBar;

        public MainForm()
        {
            Text = "Solbevia's Windows Cleanup Tool";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1180, 760);
            var working = Screen.PrimaryScreen.WorkingArea;
            Size = new Size(Math.Min(1400, Math.Max(1180, working.Width - 72)), Math.Min(900, Math.Max(760, working.Height - 72)));
            BackColor = Color.FromArgb(248, 249, 251);
            Font = new Font("Segoe UI", 9F);
            // The list rows are made from cleanupItems, so the items exist before the GUI is
            // built; BuildGui runs last so controls are created with the final font and size.
            BuildCleanupItems();
            BuildGui();
        }

        /// <summary>
        /// Product name, display version, build and bitness from the CurrentVersion key, read
        /// once; builds from 22000 on are Windows 11 even where the product name says 10.
        /// </summary>
        private string GetOperatingSystemSummary()
        {
            if (operatingSystemSummary != null)
            {
                return operatingSystemSummary;
            }

            string product = string.Empty;
            string display = string.Empty;
            string build = string.Empty;
            string revision = string.Empty;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        product = Convert.ToString(key.GetValue("ProductName")) ?? string.Empty;
                        display = FirstNonEmptyText(Convert.ToString(key.GetValue("DisplayVersion")), Convert.ToString(key.GetValue("ReleaseId")), string.Empty);
                        build = FirstNonEmptyText(Convert.ToString(key.GetValue("CurrentBuildNumber")), Convert.ToString(key.GetValue("CurrentBuild")), string.Empty);
                        revision = Convert.ToString(key.GetValue("UBR")) ?? string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!(ex is System.Security.SecurityException) && !(ex is UnauthorizedAccessException) && !(ex is System.IO.IOException)) throw;
            }

            int buildNumber;
            if (int.TryParse(build, out buildNumber) && buildNumber >= 22000)
            {
                product = product.Replace("Windows 10", "Windows 11");
            }

            string version = build.Length > 0 ? "build " + build + (revision.Length > 0 ? "." + revision : string.Empty) : Environment.OSVersion.VersionString;
            string bits = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            operatingSystemSummary = string.Join(" ", new[] { FirstNonEmptyText(product, null, "Windows"), display, version, bits }).Replace("  ", " ").Trim();
            return operatingSystemSummary;
        }
    }
}
