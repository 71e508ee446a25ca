/*
 * Two test classes cover the Uninstaller Mode inventory. InventoryTests writes five Uninstall
 * entries in its constructor, four under HKEY_LOCAL_MACHINE and one under HKEY_CURRENT_USER, plus
 * a scratch uninstaller file, and removes them all in Dispose. xUnit builds a new instance for
 * each test, so every test starts with a fresh set. One test opens UninstallerForm and checks the
 * list it fills; the other calls RunAutomationCommand for a JSON export and a CSV console listing.
 * InventoryRuleTests calls private static members of UninstallerForm by name through
 * TestSupport.Call and checks each rule against hand-built values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using EvteZo;
using Microsoft.Win32;
using Xunit;

namespace EvteZo.Tests
{
    /// <summary>
    /// Uninstaller Mode inventory as a user meets it: the list the form fills from Uninstall
    /// entries written to the registry, and the headless export of the same scan.
    /// </summary>
    [Collection("Forms")]
    public class InventoryTests : IDisposable
    {
        private const string UninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// The same GUID serves as the registry key name and as the MsiExec /X target, and the
        /// export must report it as msiProductCode.
        /// </summary>
        private const string MsiKey = "{0E1D2C3B-4A59-6877-8695-A4B3C2D1E0F9}";
        /// <summary>
        /// Each instance gets its own scratch folder, so tests never share files.
        /// </summary>
        private readonly string scratch = Path.Combine(Path.GetTempPath(), "evtezo-inventory-" + Guid.NewGuid().ToString("N"));

        public InventoryTests()
        {
            Directory.CreateDirectory(Path.Combine(scratch, "Tool"));
            // A small file is written so the uninstaller path in the entries below exists on disk.
            File.WriteAllBytes(Path.Combine(scratch, "Tool", "unins000.exe"), new byte[] { 0x4D, 0x5A });
            // The MSI entry carries WindowsInstaller=1 and 12800 KB; the Tool entry adds a quiet
            // uninstall string; the Microsoft and SystemComponent entries should stay hidden by
            // default; the last entry tests the current-user hive.
            WriteEntry(Registry.LocalMachine, MsiKey, "Inventory Test MSI", "Inventory Labs", "MsiExec.exe /X" + MsiKey, null, 1, 0, 12800);
            WriteEntry(Registry.LocalMachine, "InventoryTestTool_is1", "Inventory Test Tool", "Inventory Labs", "\"" + Path.Combine(scratch, "Tool", "unins000.exe") + "\"", "\"" + Path.Combine(scratch, "Tool", "unins000.exe") + "\" /VERYSILENT", 0, 0, 640);
            WriteEntry(Registry.LocalMachine, "InventoryTestMicrosoft", "Microsoft Inventory Test Runtime", "Microsoft Corporation", "\"" + Path.Combine(scratch, "Tool", "unins000.exe") + "\"", null, 0, 0, 0);
            WriteEntry(Registry.LocalMachine, "InventoryTestSystem", "Inventory Test System Component", "Inventory Labs", "\"" + Path.Combine(scratch, "Tool", "unins000.exe") + "\"", null, 0, 1, 0);
            WriteEntry(Registry.CurrentUser, "InventoryTestUser", "Inventory Test User App", "Inventory Labs", "\"" + Path.Combine(scratch, "Tool", "unins000.exe") + "\"", null, 0, 0, 0);
        }

        public void Dispose()
        {
            // The names match the HKEY_LOCAL_MACHINE entries from the constructor; false keeps a
            // missing key from raising an error.
            foreach (string name in new[] { MsiKey, "InventoryTestTool_is1", "InventoryTestMicrosoft", "InventoryTestSystem" })
            {
                Registry.LocalMachine.DeleteSubKeyTree(UninstallRoot + "\\" + name, false);
            }

            Registry.CurrentUser.DeleteSubKeyTree(UninstallRoot + "\\InventoryTestUser", false);
            Directory.Delete(scratch, true);
        }

        [Fact]
        public void OpeningUninstallerModeListsTheRegistryEntriesAndShowsSystemOnesOnRequest()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (MainForm main = new MainForm())
                using (UninstallerForm form = new UninstallerForm(main))
                {
                    // Shown starts the scan; its result reaches the list through the UI context.
                    form.Show();
                    // The status text lives in the label that fills a cell of a TableLayoutPanel.
                    Label status = TestSupport.FindControls<Label>(form).First(label => label.Dock == DockStyle.Fill && label.Parent is TableLayoutPanel);
                    // The wait's result is not asserted; the StartsWith check below fails anyway
                    // if the scan never finished.
                    TestSupport.WaitFor(() => status.Text.Contains("visible app(s)"), TimeSpan.FromSeconds(120));

                    ListView list = TestSupport.FindControls<ListView>(form).Single();
                    // The count in the status text must match the rows actually in the list.
                    Assert.StartsWith(list.Items.Count + " visible app(s).", status.Text);
                    List<ListViewItem> rows = list.Items.Cast<ListViewItem>().ToList();
                    // A key read through both registry views is one product: exactly one row of
                    // each stays the primary entry, any other copy is flagged Duplicate.
                    foreach (string name in new[] { "Inventory Test MSI", "Inventory Test Tool", "Inventory Test User App" })
                    {
                        // A 64-bit and a 32-bit view can both return the same key, so exactly one
                        // row per name may lack "Duplicate" in column 7, where the flags are
                        // shown.
                        Assert.Single(rows, row => row.Text == name && !row.SubItems[7].Text.Contains("Duplicate"));
                    }

                    ListViewItem msi = rows.First(row => row.Text == "Inventory Test MSI");
                    Assert.Equal("MSI", msi.SubItems[3].Text);
                    // EstimatedSize 12800 KB divided by 1024 gives 12.5 MB.
                    Assert.Equal("12.5 MB", msi.SubItems[4].Text);
                    // InstallDate "20240315" from WriteEntry is shown as an ISO date.
                    Assert.Equal("2024-03-15", msi.SubItems[5].Text);
                    // Only the Tool entry has a QuietUninstallString, which shows up as a Quiet
                    // flag.
                    Assert.Contains("Quiet", rows.First(row => row.Text == "Inventory Test Tool").SubItems[7].Text);
                    // The entry with publisher Microsoft Corporation and the one with
                    // SystemComponent=1 are both filtered out by default.
                    Assert.DoesNotContain(rows, row => row.Text == "Microsoft Inventory Test Runtime" || row.Text == "Inventory Test System Component");

                    // The assertion right after needs no wait, so setting Checked must refill the
                    // list at once.
                    TestSupport.FindControls<CheckBox>(form).First(box => box.Text == "Show system entries").Checked = true;
                    Assert.Contains(list.Items.Cast<ListViewItem>(), row => row.Text == "Inventory Test System Component");
                    form.Close();
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        [Fact]
        public void HeadlessExportWritesJsonToTheFileAndCsvToTheConsole()
        {
            string jsonPath = Path.Combine(scratch, "out", "apps.json");
            // The "out" folder does not exist yet, so the export must create it. The publisher
            // query keeps only the Inventory Labs entries.
            Assert.Equal(0, UninstallerForm.RunAutomationCommand(new[] { "--uninstaller-export", "--format", "json", "--out", jsonPath, "--query", "publisher:\"Inventory Labs\"" }));
            string json = File.ReadAllText(jsonPath);
            Assert.Contains("\"name\": \"Inventory Test MSI\"", json);
            Assert.Contains("\"msiProductCode\": \"" + MsiKey + "\"", json);
            // Without --include-system, the SystemComponent entry stays out even though its
            // publisher matches.
            Assert.DoesNotContain("Inventory Test System Component", json);

            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            // The CLI listing goes to Console.Out, which is swapped for a StringWriter and
            // restored in finally.
            Console.SetOut(captured);
            try
            {
                Assert.Equal(0, UninstallerForm.RunAutomationCommand(new[] { "--uninstaller-cli", "--query", "Inventory Test", "--include-system", "--include-microsoft" }));
            }
            finally
            {
                Console.SetOut(console);
            }

            string[] lines = captured.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // The header is expected on the second non-empty line of output, not the first.
            Assert.StartsWith("Name,Publisher,Version,Type,Rating", lines[1]);
            Assert.Contains(lines, line => line.StartsWith("Inventory Test System Component,"));
            Assert.Contains(lines, line => line.StartsWith("Microsoft Inventory Test Runtime,"));
            // The Tool row has no version, so the third field is empty; its quiet uninstall string
            // with /VERYSILENT must appear in the row.
            Assert.Contains(lines, line => line.StartsWith("Inventory Test Tool,Inventory Labs,,Desktop,") && line.Contains("/VERYSILENT"));
        }

        /// <summary>
        /// Optional values are written only when given, so null or 0 means the value is absent from
        /// the key, not stored as zero. Numbers are written as DWORDs.
        /// </summary>
        private static void WriteEntry(RegistryKey hive, string keyName, string displayName, string publisher, string uninstall, string quietUninstall, int windowsInstaller, int systemComponent, int sizeKb)
        {
            using (RegistryKey key = hive.CreateSubKey(UninstallRoot + "\\" + keyName))
            {
                key.SetValue("DisplayName", displayName);
                key.SetValue("Publisher", publisher);
                key.SetValue("InstallDate", "20240315");
                key.SetValue("UninstallString", uninstall);
                if (quietUninstall != null) key.SetValue("QuietUninstallString", quietUninstall);
                if (windowsInstaller != 0) key.SetValue("WindowsInstaller", windowsInstaller, RegistryValueKind.DWord);
                if (systemComponent != 0) key.SetValue("SystemComponent", systemComponent, RegistryValueKind.DWord);
                if (sizeKb != 0) key.SetValue("EstimatedSize", sizeKb, RegistryValueKind.DWord);
            }
        }
    }

    /// <summary>
    /// The rules the list and export rest on: duplicate and mirror marking, the portable scan,
    /// size and date text and their sorting, task names and manifest values.
    /// </summary>
    [Collection("Forms")]
    public class InventoryRuleTests : IDisposable
    {
        private readonly string scratch = Path.Combine(Path.GetTempPath(), "evtezo-inventory-rules-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
        }

        [Fact]
        public void DuplicatesKeepOnePrimaryAndPackageManagerRowsMirrorTheirProduct()
        {
            // view64 and view32 share name, publisher, version and registry path, so they form one
            // group; only view64 is stale.
            InstalledApplication view64 = App("Shared App", "Vendor", "1.0", app => { app.RegistryPath = @"HKLM\SOFTWARE\X"; app.IsStale = true; });
            InstalledApplication view32 = App("Shared App", "Vendor", "1.0", app => app.RegistryPath = @"HKLM\SOFTWARE\X");
            InstalledApplication otherVersion = App("Shared App", "Vendor", "2.0", app => app.RegistryPath = @"HKLM\SOFTWARE\Y");
            // A startup entry has no registry path and is expected to stay out of any group.
            InstalledApplication startup = App("Shared App", "Vendor", "1.0", app => app.IsStartupEntry = true);
            InstalledApplication git = App("Git", "The Git Development Community", "2.43.0", app => app.RegistryPath = @"HKLM\SOFTWARE\Git_is1");
            // The winget row mirrors Shared App. choco's id git.install ties it to Git, while
            // githubdesktop matches nothing.
            InstalledApplication winget = App("Shared App", "winget", "1.0", app => { app.IsPackageManagerEntry = true; app.PackageManagerName = "winget"; app.PackageManagerId = "Vendor.SharedApp"; });
            InstalledApplication choco = App("git.install", "Chocolatey", "2.43.0", app => { app.IsPackageManagerEntry = true; app.PackageManagerName = "Chocolatey"; app.PackageManagerId = "git.install"; });
            InstalledApplication unrelated = App("githubdesktop", "Chocolatey", "3.3.6", app => { app.IsPackageManagerEntry = true; app.PackageManagerName = "Chocolatey"; app.PackageManagerId = "githubdesktop"; });
            List<InstalledApplication> apps = new List<InstalledApplication> { view64, view32, otherVersion, startup, git, winget, choco, unrelated };

            TestSupport.Call(typeof(UninstallerForm), "MarkDuplicateAndMirroredEntries", apps);

            // The stale copy yields the primary role to the live one; both share the group key.
            Assert.True(view64.IsDuplicateCandidate);
            Assert.False(view32.IsDuplicateCandidate);
            Assert.Equal(view32.DuplicateGroupKey, view64.DuplicateGroupKey);
            Assert.Contains("Duplicate", view64.Flags);
            // Once marked as a duplicate, an entry's rating becomes "Duplicate/mirror".
            Assert.Equal("Duplicate/mirror", TestSupport.Call(typeof(UninstallerForm), "GetApplicationRating", view64));
            Assert.False(otherVersion.IsDuplicateCandidate || startup.IsDuplicateCandidate);
            // The startup entry is left with an empty group key, so it is never grouped.
            Assert.Equal(string.Empty, startup.DuplicateGroupKey);
            Assert.True(winget.IsPackageManagerMirror);
            // A mirror takes the group key of the product it mirrors.
            Assert.Equal(view32.DuplicateGroupKey, winget.DuplicateGroupKey);
            Assert.Equal("Mirror: use primary entry", winget.RemovalStatus);
            Assert.True(choco.IsPackageManagerMirror);
            Assert.Equal(git.DuplicateGroupKey, choco.DuplicateGroupKey);
            Assert.False(unrelated.IsPackageManagerMirror);

            // Marking again starts from clean marks and gives the same result.
            TestSupport.Call(typeof(UninstallerForm), "MarkDuplicateAndMirroredEntries", apps);
            Assert.True(view64.IsDuplicateCandidate && !view32.IsDuplicateCandidate && winget.IsPackageManagerMirror && !unrelated.IsPackageManagerMirror);
        }

        [Fact]
        public void PortableScanPicksOneMainProgramPerFolderBelowTheRoot()
        {
            string root = Path.Combine(scratch, "PortableApps");
            WriteExe(root, "loose.exe");
            WriteExe(root, "ToolPortable", "uninstall.exe");
            WriteExe(root, "ToolPortable", "helper.exe");
            WriteExe(root, "ToolPortable", "ToolPortable.exe");
            WriteExe(root, "Nested", "App", "bin", "nested.exe");
            WriteExe(root, "TooDeep", "a", "b", "c", "deep.exe");
            WriteExe(root, "OnlySetup", "setup.exe");

            Dictionary<string, PortableExecutableChoice> choices = new Dictionary<string, PortableExecutableChoice>(StringComparer.OrdinalIgnoreCase);
            // The arguments sit in an array so the by-reference fifth argument can be read back
            // after the call.
            object[] arguments = { root, root, 0, choices, 0, 500 };
            TestSupport.Call(typeof(UninstallerForm), "CollectPortableExecutableChoices", arguments);

            // The loose file at the root, the folder holding only setup.exe, and the executable
            // four folders below TooDeep give no choice. ToolPortable and Nested each give one.
            Assert.Equal(new[] { Path.Combine(root, "Nested"), Path.Combine(root, "ToolPortable") }, choices.Keys.OrderBy(key => key, StringComparer.Ordinal));
            // ToolPortable.exe wins over uninstall.exe and helper.exe in the same folder.
            Assert.Equal(Path.Combine(root, "ToolPortable", "ToolPortable.exe"), choices[Path.Combine(root, "ToolPortable")].ExecutablePath);
            // Nested's choice lies three folders below it and is still recorded under Nested.
            Assert.Equal(Path.Combine(root, "Nested", "App", "bin", "nested.exe"), choices[Path.Combine(root, "Nested")].ExecutablePath);
            // The fifth argument is written back by the call and reads 5 afterwards.
            Assert.Equal(5, (int)arguments[4]);

            // A folder an installed entry owns is known; shared roots never are, or they would
            // hide every candidate below them.
            InstalledApplication owner = App("Tool", "Vendor", "1.0", app => app.InstallLocation = Path.Combine(root, "ToolPortable"));
            InstalledApplication careless = App("Careless", "Vendor", "1.0", app => app.InstallLocation = Path.GetTempPath());
            HashSet<string> known = (HashSet<string>)TestSupport.Call(typeof(UninstallerForm), "BuildKnownInstalledLocationSet", new List<InstalledApplication> { owner, careless });
            // Only the owner's folder is in the set; the temp root claimed by the careless entry
            // is left out.
            Assert.Equal(new[] { Path.Combine(root, "ToolPortable") }, known);
        }

        [Theory]
        [InlineData(0L, "")]
        [InlineData(640L, "640 KB")]
        [InlineData(1024L, "1.0 MB")]
        [InlineData(12800L, "12.5 MB")]
        [InlineData(2097152L, "2.00 GB")]
        public void EstimatedSizeIsShownInTheLargestFittingUnit(long sizeKb, string expected)
        {
            // 0 gives an empty cell; 640 stays in KB; 1024 KB is 1.0 MB; 12800 KB is 12.5 MB;
            // 2097152 KB is 2048 MB, shown as 2.00 GB with two decimals.
            Assert.Equal(expected, TestSupport.Call(typeof(UninstallerForm), "FormatEstimatedSize", sizeKb));
        }

        [Theory]
        [InlineData("20240315", "2024-03-15")]
        [InlineData(" 2024-03-15 ", "2024-03-15")]
        [InlineData("20241340", "20241340")]
        [InlineData(null, "")]
        public void InstallDateIsShownAsIsoDate(string raw, string expected)
        {
            // The compact form is reformatted and the dashed form only trimmed. "20241340" has
            // month 13, so it is kept as written, and null gives an empty string.
            Assert.Equal(expected, TestSupport.Call(typeof(UninstallerForm), "FormatInstallDate", raw));
        }

        [Theory]
        [InlineData(4, new[] { "1.2 GB", "", "900 KB", "12.5 MB", "100.0 MB" }, new[] { "", "900 KB", "12.5 MB", "100.0 MB", "1.2 GB" })]
        [InlineData(5, new[] { "2024-06-20", "", "2019-07-04", "2023-01-02" }, new[] { "", "2019-07-04", "2023-01-02", "2024-06-20" })]
        [InlineData(1, new[] { "beta", "Alpha", "gamma" }, new[] { "Alpha", "beta", "gamma" })]
        public void ColumnSortOrdersSizesAndDatesByValue(int column, string[] cells, string[] expected)
        {
            // Each row gets five subitems after its text; only the column under test is filled,
            // and the rest stay empty.
            List<ListViewItem> items = cells.Select((cell, index) =>
            {
                ListViewItem item = new ListViewItem("App " + index);
                for (int sub = 1; sub <= 5; sub++) item.SubItems.Add(sub == column ? cell : string.Empty);
                return item;
            }).ToList();

            // Sorting ascending puts empty cells first and orders sizes and dates by value: 900 KB
            // before 12.5 MB, even though the text "1.2 GB" would sort first.
            items.Sort((x, y) => new ListViewItemComparer(column, false).Compare(x, y));
            Assert.Equal(expected, items.Select(item => item.SubItems[column].Text));
            // The comparer's descending flag must give exactly the reverse order.
            items.Sort((x, y) => new ListViewItemComparer(column, true).Compare(x, y));
            Assert.Equal(expected.Reverse(), items.Select(item => item.SubItems[column].Text));
        }

        [Theory]
        [InlineData(@"\Vendor\", "Widget Update", @"\Vendor\Widget Update")]
        [InlineData(@"\", "Widget Update", @"\Widget Update")]
        [InlineData(@"Vendor", @"\Vendor\Widget Update", @"\Vendor\Widget Update")]
        [InlineData(@"\Vendor\", "  ", "")]
        public void ScheduledTaskNameJoinsFolderAndName(string taskPath, string taskName, string expected)
        {
            // A folder with a trailing backslash is joined to the name. The root folder gives
            // "\Widget Update". A name that is already a full path is kept as it is, and a blank
            // name gives an empty string.
            Assert.Equal(expected, TestSupport.Call(typeof(UninstallerForm), "NormalizeScheduledTaskName", taskPath, taskName));
        }

        [Theory]
        [InlineData("{\"displayName\": \"\", \"name\": \"Vendor \\\"VR\\\" \\u00e9\"}", "Vendor \"VR\" \u00e9")]
        [InlineData("{\"appId\": 12345, \"name\": \"x\"}", "12345")]
        [InlineData("{\"other\": \"x\"}", "")]
        public void JsonManifestValuesAreReadInPropertyOrder(string json, string expected)
        {
            // The result comes from the first of appId, displayName and name that holds a
            // non-empty value. The empty displayName falls through to name, whose escapes are
            // decoded. A numeric appId is returned as text, and no match gives an empty string.
            Assert.Equal(expected, TestSupport.Call(typeof(UninstallerForm), "ReadJsonString", json, new[] { "appId", "displayName", "name" }));
        }

        private static InstalledApplication App(string name, string publisher, string version, Action<InstalledApplication> setup)
        {
            // Every test app starts as a Desktop entry with these three fields, and the setup
            // delegate then adds the fields each case needs.
            InstalledApplication app = new InstalledApplication { DisplayName = name, Publisher = publisher, DisplayVersion = version, Type = "Desktop" };
            setup(app);
            return app;
        }

        private static void WriteExe(params string[] parts)
        {
            string path = Path.Combine(parts);
            // Parent folders are created as needed, so one call builds any depth of the tree.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[] { 0x4D, 0x5A, 0x00, 0x00 });
        }
    }
}
