/*
 * Exercises the uninstaller's private and static members through reflection (TestSupport.Call and
 * Field), against the real registry, temp files and folders, and the stub process log. Each test
 * creates its own registry keys, files or folders and removes them in a finally block, so a failed
 * assertion still leaves the machine as it was. Form tests run on the test thread and pump
 * messages with WaitFor until private fields show the work is done. Calls to outside programs are
 * checked by reading only the stub log lines written after a length noted before the test acted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EvteZo;
using Microsoft.Win32;
using Xunit;

namespace EvteZo.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one after another, so these form tests never run at the
    /// same time as other "Forms" tests.
    /// </summary>
    [Collection("Forms")]
    public class UninstallQueueTests
    {
        /// <summary>
        /// A relative path: tests pair it with a hive (CurrentUser or LocalMachine) and append
        /// their own subkey name.
        /// </summary>
        private const string UninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>Registry uninstall entries as the scan builds them from one uninstall root.</summary>
        private static List<InstalledApplication> ScanUninstallRoot(RegistryHive hive)
        {
            // Each scan gets a new list and a new case-insensitive set, so the results of one call
            // share no state with another.
            List<InstalledApplication> apps = new List<InstalledApplication>();
            TestSupport.Call(typeof(UninstallerForm), "AddRegistryApplications", apps, new HashSet<string>(StringComparer.OrdinalIgnoreCase), hive, RegistryView.Registry64, UninstallRoot, "Test");
            return apps;
        }

        [Fact]
        public void QueueRunsEachEntryThroughTheStandInsReportsAndRetriesFailures()
        {
            // Taken before the queue runs so the report path can later be checked to lie inside
            // this directory.
            string logDirectory = MainForm.GetUninstallerLogDirectoryForDiagnostics();
            long logStart = TestSupport.StubLogLength();
            // The tool has a quoted unins000.exe uninstall string, which the test expects to be
            // launched through cmd.exe; the headset entry has no uninstall string, and the test
            // expects it to end as "Failed".
            InstalledApplication tool = new InstalledApplication { Id = "QueueTest|tool", DisplayName = "Queue Test Tool", Publisher = "Queue Labs", Type = "Desktop", Source = "Test", UninstallString = "\"C:\\Program Files\\Queue Test Tool\\unins000.exe\"" };
            InstalledApplication headset = new InstalledApplication { Id = "QueueTest|headset", DisplayName = "Queue Test Headset App", Publisher = "Queue Labs", Type = "Oculus", Source = "Test", IsOculusApp = true, OculusAppId = "queue-test" };
            // Every report path is kept so the finally block can delete each text report and its
            // .json twin, even if an assertion fails midway.
            List<string> reports = new List<string>();
            try
            {
                using (MainForm main = new MainForm())
                using (UninstallerForm uninstaller = new UninstallerForm(main))
                {
                    // Reading Handle creates the window handle before private members are called,
                    // since the uninstaller form is never shown.
                    IntPtr handle = uninstaller.Handle;
                    // The apps go straight into the private list, so no machine scan is needed;
                    // ApplyFilters is then called so the list view gets rows, and a later check
                    // finds the tool's row by its Tag.
                    List<InstalledApplication> installed = TestSupport.Field<List<InstalledApplication>>(uninstaller, "installedApps");
                    installed.AddRange(new[] { tool, headset });
                    TestSupport.Call(uninstaller, "ApplyFilters");
                    List<UninstallQueueEntry> entries = (List<UninstallQueueEntry>)TestSupport.Call(uninstaller, "BuildUninstallQueueEntries", new List<InstalledApplication> { tool, headset }, false);
                    // The {name} placeholder in the pre and post commands is expected to be
                    // replaced by the entry's display name, as the log assertions after the forms
                    // close check.
                    using (UninstallQueueForm queue = new UninstallQueueForm(uninstaller, entries, false, true, false, true, "echo pre {name}", "echo post {name}"))
                    {
                        queue.Show();
                        // FindButton uses First, so a missing "Start Queue" caption throws instead
                        // of clicking nothing.
                        TestSupport.FindButton(queue, "Start Queue").PerformClick();
                        // Finished means both private fields agree: isRunning is false and a
                        // report path has been set; after two minutes WaitFor returns false and
                        // the assertion fails.
                        Assert.True(TestSupport.WaitFor(() => !TestSupport.Field<bool>(queue, "isRunning") && TestSupport.Field<string>(queue, "lastReportPath").Length > 0, TimeSpan.FromMinutes(2)), "Timed out waiting for the form.");

                        UninstallQueueEntry toolEntry = entries.Single(e => e.App == tool);
                        UninstallQueueEntry headsetEntry = entries.Single(e => e.App == headset);
                        Assert.Equal("Launched", toolEntry.Status);
                        Assert.Equal("Failed", headsetEntry.Status);
                        // Closing running processes is expected to leave some result text on the
                        // launched entry.
                        Assert.False(string.IsNullOrEmpty(toolEntry.CloseRunningResult));
                        ListView list = TestSupport.FindControls<ListView>(uninstaller).First();
                        // Polled rather than read once, with messages pumped, so the row may
                        // update after the queue itself reports done.
                        Assert.True(TestSupport.WaitFor(() => list.Items.Cast<ListViewItem>().Any(i => i.Tag == tool && i.SubItems.Cast<ListViewItem.ListViewSubItem>().Any(s => s.Text == "Launched")), TimeSpan.FromMinutes(2)), "Timed out waiting for the form.");

                        string report = TestSupport.Field<string>(queue, "lastReportPath");
                        reports.Add(report);
                        Assert.StartsWith(logDirectory, report);
                        // One failure, the headset, must be counted in the text report; the .json
                        // file beside it must carry the tool's "Launched" status as a quoted
                        // value.
                        Assert.Contains("Failed: 1", File.ReadAllText(report));
                        Assert.Contains("\"Launched\"", File.ReadAllText(Path.ChangeExtension(report, ".json")));

                        // Only failed entries rerun: the tool's attempts must stay at 1 while the
                        // headset's reach 2, and its status stays "Failed".
                        TestSupport.FindButton(queue, "Retry Failed").PerformClick();
                        Assert.True(TestSupport.WaitFor(() => headsetEntry.Attempts == 2 && !TestSupport.Field<bool>(queue, "isRunning"), TimeSpan.FromMinutes(2)), "Timed out waiting for the form.");
                        // The retry writes a further report, which is kept for deletion too.
                        reports.Add(TestSupport.Field<string>(queue, "lastReportPath"));
                        Assert.Equal(1, toolEntry.Attempts);
                        Assert.Equal("Failed", headsetEntry.Status);
                    }
                }

                // Read after both forms are disposed; each log line is tab-separated, with the
                // program name first.
                List<string> calls = TestSupport.StubLogLinesSince(logStart);
                // Checkpoint-Computer is the PowerShell cmdlet that creates a system restore
                // point.
                Assert.Contains(calls, c => c.StartsWith("Checkpoint-Computer\t"));
                Assert.Contains(calls, c => c.StartsWith("cmd.exe\t") && c.Contains("unins000.exe"));
                // Mono splits the command line POSIX-style, so the stand-in records "{name}" as
                // separate words.
                Assert.Contains(calls, c => c.StartsWith("cmd.exe\t") && c.Contains("echo pre Queue\tTest\tTool"));
                Assert.Contains(calls, c => c.StartsWith("cmd.exe\t") && c.Contains("echo post Queue\tTest\tTool"));
                // The post command must not run for the headset, whose uninstall failed.
                Assert.DoesNotContain(calls, c => c.Contains("echo post") && c.Contains("Headset"));
            }
            finally
            {
                foreach (string report in reports)
                {
                    File.Delete(report);
                    File.Delete(Path.ChangeExtension(report, ".json"));
                }
            }
        }

        [Fact]
        public void RemoveEntryBacksUpTheUninstallKeyAndRestoreRegBringsItBack()
        {
            // Besides strings, the key gets a DWORD value and an "Extra" child key, so the backup
            // must carry more than one value kind and nested keys; the restore check reads
            // Extra\Note.
            string subKey = UninstallRoot + @"\EvteZoEntryTest";
            string backup = null;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey))
            {
                key.SetValue("DisplayName", "Entry Test Tool");
                key.SetValue("UninstallString", "\"C:\\Entry Test\\uninstall.exe\"");
                key.SetValue("EstimatedSize", 2048, RegistryValueKind.DWord);
                using (RegistryKey child = key.CreateSubKey("Extra"))
                {
                    child.SetValue("Note", "kept");
                }
            }

            try
            {
                // Found through a scan, not built by hand, so the app carries the hive and subkey
                // the scan records.
                InstalledApplication app = ScanUninstallRoot(RegistryHive.CurrentUser).Single(a => a.DisplayName == "Entry Test Tool");
                // Returns the backup file path; removal must leave the key gone from a fresh scan.
                backup = (string)TestSupport.Call(typeof(UninstallerForm), "RemoveUninstallEntry", app, MainForm.GetProgramDataToolPath("UninstallerBackups"));
                Assert.True(File.Exists(backup));
                Assert.DoesNotContain(ScanUninstallRoot(RegistryHive.CurrentUser), a => a.DisplayName == "Entry Test Tool");

                // Importing must bring back both the uninstall string and the nested child key
                // with its value.
                TestSupport.Call(typeof(UninstallerForm), "ImportUninstallEntryBackup", backup);
                InstalledApplication restored = ScanUninstallRoot(RegistryHive.CurrentUser).Single(a => a.DisplayName == "Entry Test Tool");
                Assert.Equal(app.UninstallString, restored.UninstallString);
                using (RegistryKey child = Registry.CurrentUser.OpenSubKey(subKey + @"\Extra"))
                {
                    Assert.Equal("kept", child.GetValue("Note"));
                }
            }
            finally
            {
                // With false, DeleteSubKeyTree does not throw when the key is already gone; backup
                // stays null if removal threw before returning it.
                Registry.CurrentUser.DeleteSubKeyTree(subKey, false);
                if (backup != null) File.Delete(backup);
            }
        }

        [Fact]
        public void DisableStartupBacksUpARunValueAndAStartupFileAndRestoreStartupPutsThemBack()
        {
            const string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            // %ProgramFiles% is stored unexpanded as ExpandString, so the restore must keep both
            // the literal text and the value kind.
            const string command = "\"%ProgramFiles%\\Startup Test\\tray.exe\" /background";
            // A new GUID per run keeps the folder apart from other runs; backups go to a sibling
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "evtezo-startup-" + Guid.NewGuid().ToString("N"));
            string backups = folder + "-backups";
            string startupFile = Path.Combine(folder, "Startup Test.cmd");
            Directory.CreateDirectory(folder);
            File.WriteAllText(startupFile, "@echo startup");
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(runKey))
            {
                run.SetValue("EvteZoStartupTest", command, RegistryValueKind.ExpandString);
            }

            try
            {
                List<InstalledApplication> apps = new List<InstalledApplication>();
                HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Both sources fill one list with one shared id set, as a single scan would.
                TestSupport.Call(typeof(UninstallerForm), "AddStartupRegistryEntries", apps, ids, RegistryHive.CurrentUser, RegistryView.Registry64, runKey, "Startup HKCU");
                TestSupport.Call(typeof(UninstallerForm), "AddStartupFolderEntries", apps, ids, folder, "Startup folder");
                // The Run entry is named by its value name, the folder entry by its file name
                // without extension; each backup returns a metadata file path, one per entry.
                List<string> metadata = apps.Where(a => a.DisplayName == "EvteZoStartupTest" || a.DisplayName == "Startup Test")
                    .Select(a => (string)TestSupport.Call(typeof(UninstallerForm), "BackupAndDisableStartupEntry", a, backups)).ToList();
                Assert.Equal(2, metadata.Count);
                // Disabling removes the startup file and deletes the Run value.
                Assert.False(File.Exists(startupFile));
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(runKey))
                {
                    Assert.Null(run.GetValue("EvteZoStartupTest"));
                }

                // Each metadata file alone is enough to put its entry back.
                metadata.ForEach(file => TestSupport.Call(typeof(UninstallerForm), "RestoreStartupBackupFile", file));
                Assert.Equal("@echo startup", File.ReadAllText(startupFile));
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(runKey))
                {
                    // DoNotExpandEnvironmentNames makes the read return the stored %ProgramFiles%
                    // text, so an expanded or String-typed restore would fail here.
                    Assert.Equal(command, run.GetValue("EvteZoStartupTest", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                    Assert.Equal(RegistryValueKind.ExpandString, run.GetValueKind("EvteZoStartupTest"));
                }
            }
            finally
            {
                // CreateSubKey opens the key writable, which a plain OpenSubKey does not;
                // DeleteValue with false ignores a missing value.
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(runKey))
                {
                    run.DeleteValue("EvteZoStartupTest", false);
                }
                Directory.Delete(folder, true);
                if (Directory.Exists(backups)) Directory.Delete(backups, true);
            }
        }

        [Fact]
        public void SavedListLoadsBackTheSameEntriesAndTextRulesMatchByField()
        {
            // The two apps differ in name and publisher, so a rule from the saved list must accept
            // one and reject the other.
            InstalledApplication kept = new InstalledApplication { Id = "ListTest|kept", DisplayName = "List Kept Tool", Publisher = "List Labs", Type = "Desktop" };
            InstalledApplication other = new InstalledApplication { Id = "ListTest|other", DisplayName = "Other Tool", Publisher = "Elsewhere", Type = "Desktop" };
            // GetTempFileName creates both files empty, so the finally block always has something
            // to delete.
            string xml = Path.GetTempFileName();
            string text = Path.GetTempFileName();
            try
            {
                TestSupport.Call(typeof(UninstallerForm), "SaveSelectedUninstallListXml", xml, new List<InstalledApplication> { kept });
                HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<UninstallListRule> rules = new List<UninstallListRule>();
                // Loading XML fills the id and name sets and the rules list passed in.
                TestSupport.Call(typeof(UninstallerForm), "LoadXmlUninstallList", xml, ids, names, rules);
                Assert.True((bool)TestSupport.Call(typeof(UninstallerForm), "MatchesUninstallListRules", kept, rules));
                Assert.False((bool)TestSupport.Call(typeof(UninstallerForm), "MatchesUninstallListRules", other, rules));

                // A "#" line is skipped as a comment; the rule is lowercase while the publisher is
                // "List Labs", so the "contains" match must ignore case.
                File.WriteAllLines(text, new[] { "# EvteZo uninstall list", "rule:publisher contains list labs" });
                // Only the rules are cleared; the id and name sets keep what the XML load added,
                // and only rules are checked.
                rules.Clear();
                TestSupport.Call(typeof(UninstallerForm), "LoadTextUninstallList", text, ids, names, rules);
                Assert.True((bool)TestSupport.Call(typeof(UninstallerForm), "MatchesUninstallListRules", kept, rules));
                Assert.False((bool)TestSupport.Call(typeof(UninstallerForm), "MatchesUninstallListRules", other, rules));
            }
            finally
            {
                File.Delete(xml);
                File.Delete(text);
            }
        }

        [Fact]
        public void HeadlessExecuteIsRefusedWithoutConfirmAndOtherwiseWritesThePlanThenRunsIt()
        {
            string subKey = UninstallRoot + @"\EvteZoHeadlessTest";
            string plan = Path.Combine(Path.GetTempPath(), "evtezo-plan-" + Guid.NewGuid().ToString("N") + ".csv");
            // Writing under LocalMachine needs rights to create keys in HKLM.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey))
            {
                key.SetValue("DisplayName", "Headless Test Tool");
                key.SetValue("Publisher", "Headless Labs");
                key.SetValue("UninstallString", "HeadlessUninstall.exe /remove");
            }

            try
            {
                string[] args = { "--uninstaller-cli", "--execute", "--query", "Headless Test Tool", "--out", plan };
                long logStart = TestSupport.StubLogLength();
                // Without --confirm-uninstall the command returns 2 and writes no plan file.
                Assert.Equal(2, UninstallerForm.RunAutomationCommand(args));
                Assert.False(File.Exists(plan));

                // With confirmation it returns 0, writes the plan CSV, and runs the uninstall
                // string through cmd.exe /d /s /c as a single argument.
                Assert.Equal(0, UninstallerForm.RunAutomationCommand(args.Concat(new[] { "--confirm-uninstall" }).ToArray()));
                Assert.Contains("Headless Test Tool", File.ReadAllText(plan));
                Assert.Contains(TestSupport.StubLogLinesSince(logStart), c => c == "cmd.exe\t/d\t/s\t/c\tHeadlessUninstall.exe /remove");
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(subKey, false);
                File.Delete(plan);
            }
        }

        /// <summary>
        /// The uninstaller's file name picks the engine: uninst.exe gets " /S", unins000.exe the
        /// Inno Setup switches, each appended after the quoted path.
        /// </summary>
        [Theory]
        [InlineData(@"""C:\Program Files\Litware Notes\uninst.exe""", " /S", "NSIS or vendor EXE")]
        [InlineData(@"""C:\Program Files\Litware Notes\unins000.exe""", " /VERYSILENT /SUPPRESSMSGBOXES /NORESTART", "Inno Setup")]
        public void QuietCommandGivesNsisUninstallersSlashSAndInnoOnesTheirSilentSwitches(string uninstallString, string switches, string engine)
        {
            InstalledApplication app = new InstalledApplication { DisplayName = "Litware Notes", UninstallString = uninstallString };
            Assert.Equal(uninstallString + switches, TestSupport.Call(typeof(UninstallerForm), "GetQuietUninstallCommand", app));
            Assert.Equal(engine, UninstallerForm.AnalyzeCommandForQueue(app, true).Engine);
        }

        [Theory]
        [InlineData("Uninstall root itself", false)]
        [InlineData("Run value", true)]
        public void EntryBackupRefusesEverythingButUninstallKeys(string kind, bool runValue)
        {
            // Neither the uninstall root itself nor a Run key flagged as a startup entry names a
            // single uninstall key, so both must be refused.
            InstalledApplication app = new InstalledApplication { DisplayName = kind, RegistryHive = RegistryHive.CurrentUser, IsStartupEntry = runValue, RegistrySubKey = runValue ? @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run" : UninstallRoot };
            // Call rethrows the inner exception unchanged, and Assert.Throws demands that exact
            // type, not a subclass.
            Assert.Throws<InvalidOperationException>(() => TestSupport.Call(typeof(UninstallerForm), "BackupUninstallEntry", app, Path.GetTempPath()));
        }

        [Fact]
        public void ImportOfABrokenBackupFails()
        {
            string file = Path.GetTempFileName();
            try
            {
                // Plain text that is not a registry export must be rejected with
                // InvalidOperationException.
                File.WriteAllText(file, "not a registry file");
                Assert.Throws<InvalidOperationException>(() => TestSupport.Call(typeof(UninstallerForm), "ImportUninstallEntryBackup", file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Short prefixes such as HKLM and HKCU become full HKEY_ names under "Computer\", a
        /// trailing backslash is dropped, full names are kept, and a non-registry path passes
        /// through unchanged.
        /// </summary>
        [Theory]
        [InlineData(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\App", @"Computer\HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\App")]
        [InlineData(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Run\", @"Computer\HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run")]
        [InlineData(@"HKEY_CLASSES_ROOT\.txt", @"Computer\HKEY_CLASSES_ROOT\.txt")]
        [InlineData("Task Scheduler: \\Vendor\\Task", "Task Scheduler: \\Vendor\\Task")]
        public void RegeditLastKeyUsesTheLongHiveName(string path, string expected)
        {
            // An instance method, so both forms are created.
            using (MainForm main = new MainForm())
            using (UninstallerForm uninstaller = new UninstallerForm(main))
            {
                Assert.Equal(expected, TestSupport.Call(uninstaller, "RegistryPathForRegedit", path));
            }
        }

        /// <summary>
        /// The CN value wins; a quoted CN keeps its comma; without CN the O value is used; plain
        /// text is trimmed, with the tab becoming a space.
        /// </summary>
        [Theory]
        [InlineData("CN=Vendor Widget Inc, O=Vendor Widget Inc, L=Town, C=US", "Vendor Widget Inc")]
        [InlineData("CN=\"Vendor, Inc.\", O=Other", "Vendor, Inc.")]
        [InlineData("O=Only Org, C=DE", "Only Org")]
        [InlineData("  plain\tsigner ", "plain signer")]
        public void SignerIsTheCertificateCommonName(string subject, string expected)
        {
            Assert.Equal(expected, TestSupport.Call(typeof(UninstallerForm), "CleanCertificateSubject", subject));
        }

        [Fact]
        public void SignatureCheckFallsBackToTheInstallFolderWhenTheUninstallerIsTheSystemInstaller()
        {
            string folder = Path.Combine(Path.GetTempPath(), "evtezo-signature-" + Guid.NewGuid().ToString("N"));
            string program = Path.Combine(folder, "widget.exe");
            Directory.CreateDirectory(folder);
            File.WriteAllText(program, "program");
            try
            {
                // The uninstall string runs MsiExec, so the check must look in InstallLocation,
                // where widget.exe is the only program file.
                InstalledApplication app = new InstalledApplication { DisplayName = "Widget", UninstallString = "MsiExec.exe /X{12345678-ABCD-EF01-2345-6789ABCDEF01}", InstallLocation = folder };
                object[] arguments = { app, null, null, null };
                // The last three parameters are out or ref; reflection writes their results back
                // into the arguments array, and Call picks the method by its four parameters.
                TestSupport.Call(typeof(UninstallerForm), "GetAuthenticodeSignatureInfo", arguments);
                // The file checked must be the program in the install folder, and the result must
                // not read "No EXE".
                Assert.Equal(program, arguments[3]);
                Assert.NotEqual("No EXE", arguments[1]);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
