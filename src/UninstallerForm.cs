/*
 * Declares the uninstaller window as one part of a partial form class. The constructor keeps the
 * owner, sizes the window to the primary screen's working area and then calls BuildGui. The fields
 * hold the controls, the list of installed applications, the current sort column and direction,
 * and the commands run before and after the uninstall queue. The constants fix column positions,
 * scan limits and command timeouts. Native user32 imports let the form list top-level windows with
 * their titles and the process that owns each one.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.ServiceProcess;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Windows.Forms;
using System.Drawing;
using System.Management;
using System.Collections.Generic;

namespace EvteZo
{
    internal sealed partial class UninstallerForm : Form
    {
        /// <summary>
        /// The five column indices run in a row from 6 to 10.
        /// </summary>
        private const int RatingColumnIndex = 6;
        private const int FlagsColumnIndex = 7;
        private const int SignatureColumnIndex = 8;
        private const int SignerColumnIndex = 9;
        private const int StatusColumnIndex = 10;
        /// <summary>
        /// The scan goes at most 3 levels deep and counts at most 500 executables.
        /// </summary>
        private const int PortableScanMaxDepth = 3;
        private const int PortableScanMaxExecutables = 500;
        /// <summary>
        /// Timeouts in milliseconds: probe 30 s, hook 5 min, close wait 7 s, uninstall 45 min.
        /// </summary>
        private const int ProbeCommandTimeoutMilliseconds = 30000;
        private const int HookCommandTimeoutMilliseconds = 300000;
        private const int CloseRunningWaitMilliseconds = 7000;
        private const int UninstallCommandTimeoutMilliseconds = 2700000;
        private const int MsiComponentInventoryLimit = 20000;
        private const int MsiComponentRootLimit = 8;
        private readonly MainForm owner;
        /// <summary>
        /// Because this field is static, every instance of the form shares it, and it stays null
        /// until something assigns it.
        /// </summary>
        private static Dictionary<string, MsiComponentInventory> msiComponentInventoryCache = null;
        private FlowLayoutPanel uninstallerButtonFlow;
        private FlowLayoutPanel uninstallerFilterFlow;
        private SplitContainer uninstallerSplit;
        private ListView appsListView;
        private TextBox searchBox;
        private TextBox detailsBox;
        private Label statusLabel;
        private ProgressBar progressBar;
        private ComboBox typeFilterComboBox;
        private ComboBox ratingFilterComboBox;
        private ComboBox leftoverConfidenceComboBox;
        private CheckBox showSystemCheckBox;
        private CheckBox showMicrosoftCheckBox;
        private CheckBox showPackageManagerMirrorsCheckBox;
        private CheckBox staleOnlyCheckBox;
        private CheckBox quietOnlyCheckBox;
        private CheckBox createRestorePointCheckBox;
        private CheckBox scanLeftoversAfterUninstallCheckBox;
        private CheckBox closeRunningBeforeUninstallCheckBox;
        private Button refreshButton;
        private Button uninstallButton;
        private Button quietUninstallButton;
        private Button forceRemoveButton;
        private Button leftoverScanButton;
        private Button quarantineLeftoversButton;
        private Button restoreQuarantineButton;
        private Button deleteLeftoversButton;
        private Button exportButton;
        private Button saveListButton;
        private Button loadListButton;
        private Button snapshotsButton;
        private Button openLocationButton;
        private Button openRegistryButton;
        private Button copyDetailsButton;
        private Button disableStartupButton;
        private Button restoreStartupButton;
        private Button webSearchButton;
        private Button hunterButton;
        private Button backupEntriesButton;
        private Button restoreEntryButton;
        private Button checkVisibleButton;
        private Button checkRecommendedButton;
        private Button selectionPresetsButton;
        private Button clearVisibleButton;
        private Button invertCheckedButton;
        private Button verifySignaturesButton;
        private Button orphanScanButton;
        private Button previewPlanButton;
        private Button hooksButton;
        private Button exportScriptButton;
        private Button analyzeCommandsButton;
        /// <summary>
        /// Sorting starts ascending on column 0.
        /// </summary>
        private int sortColumn = 0;
        private bool sortDescending = false;
        /// <summary>
        /// readonly stops the list reference from being replaced, but items can still be added to
        /// or cleared from the list.
        /// </summary>
        private readonly List<InstalledApplication> installedApps = new List<InstalledApplication>();
        /// <summary>
        /// Both queue commands start empty, so nothing runs until a value is set.
        /// </summary>
        private string queuePreUninstallCommand = string.Empty;
        private string queuePostUninstallCommand = string.Empty;

        public UninstallerForm(MainForm owner)
        {
            this.owner = owner;
            Text = "Solbevia's Windows Cleanup Tool - Uninstaller Mode";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(1360, 820);
            var working = Screen.PrimaryScreen.WorkingArea;
            // Width is clamped to 1440–1760 and height to 860–980. A 1920×1080 working area gives
            // 1760×980. A 1366×768 area gives 1440×860, which the next check then maximizes.
            Size = new Size(Math.Min(1760, Math.Max(1440, working.Width - 72)), Math.Min(980, Math.Max(860, working.Height - 72)));
            // The window is maximized when either working-area dimension falls below 1500×900, so
            // it never overflows a small screen.
            if (working.Width < 1500 || working.Height < 900)
            {
                WindowState = FormWindowState.Maximized;
            }
            BackColor = Color.FromArgb(248, 249, 251);
            Font = new Font("Segoe UI", 9F);
            BuildGui();
        }

        /// <summary>
        /// EnumWindows calls the callback once per top-level window. GetWindowTextLength returns
        /// the length without the terminator, so a StringBuilder passed to GetWindowText needs
        /// length plus one. GetWindowThreadProcessId returns the thread id and writes the owning
        /// process id to its out parameter.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam); [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd); [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount); [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLength(IntPtr hWnd); [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);
    }
}
