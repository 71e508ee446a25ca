/*
 * Each test builds its own MainForm and finds its one ListView, whose row Tags carry the
 * CleanupItem objects the tests look up by Id and execute. The constructor records every key path
 * down to three levels under HKLM, HKCU and HKCR, and Dispose deletes any path that was not there
 * before. Results are checked in three places: the registry, through RegistryValue, which also
 * asserts the value's kind; the form's own logLines; and the stub call log, read from a position
 * taken before the action. Two helpers start powershell.exe, one to probe a generated script and
 * one for the form's commands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using EvteZo;
using Microsoft.Win32;
using Xunit;

namespace EvteZo.Tests
{
    /// <summary>
    /// The main window's Apply path, its enforcer, Restore Windows Update and Scan Apps, run with
    /// the stand-ins of stubs/ and the temporary Mono registry that tests/run.sh sets up.
    /// </summary>
    [Collection("Forms")]
    public class CleanupTests : IDisposable
    {
        /// <summary>
        /// Key paths present before the test, one case-insensitive set per hive; HKEY_USERS is not
        /// recorded, so Dispose leaves keys under it alone.
        /// </summary>
        private readonly Dictionary<RegistryKey, HashSet<string>> registryBefore = new Dictionary<RegistryKey, HashSet<string>>();
        private readonly MainForm form;
        private readonly ListView list;

        public CleanupTests()
        {
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser, Registry.ClassesRoot })
            {
                // Depth 3 records paths such as "SOFTWARE\Policies\Microsoft" but nothing deeper,
                // so only new keys within the first three levels are compared.
                registryBefore[hive] = KeyPaths(hive, string.Empty, 3);
            }
            form = new MainForm();
            // Single throws unless the form holds exactly one ListView.
            list = TestSupport.FindControls<ListView>(form).Single();
        }

        public void Dispose()
        {
            form.Dispose();
            // Every key the test created (up to three levels down) goes again, top-most first.
            foreach (KeyValuePair<RegistryKey, HashSet<string>> pair in registryBefore)
            {
                // Ordering by length puts a new parent ahead of its new children; once the parent
                // tree is gone, DeleteSubKeyTree with false ignores the children that no longer
                // exist.
                foreach (string path in KeyPaths(pair.Key, string.Empty, 3).Where(p => !pair.Value.Contains(p)).OrderBy(p => p.Length))
                {
                    pair.Key.DeleteSubKeyTree(path, false);
                }
            }
        }

        [Fact]
        public void ApplyBacksUpKeysRequestsARestorePointAndWritesTheItemsValues()
        {
            // DODownloadMode is seeded with 3 so the backup has a value to export and the final
            // assert shows the item overwrote it with 0.
            using (RegistryKey old = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization"))
            {
                old.SetValue("DODownloadMode", 3, RegistryValueKind.DWord);
            }
            // Only stub calls logged after this position are searched, so calls from earlier tests
            // cannot satisfy the asserts.
            long logStart = TestSupport.StubLogLength();

            TestSupport.Call(form, "BackupRegistryKeys");
            TestSupport.Call(form, "TryCreateRestorePoint");
            foreach (string id in new[] { "delivery_optimization_p2p", "mouse_acceleration", "gaming_mmcss", "explorer_gallery" })
            {
                Item(id).Execute(form);
            }

            string backupRoot = TestSupport.Field<string>(form, "backupRoot");
            try
            {
                string manifest = File.ReadAllText(Path.Combine(backupRoot, "backup-manifest.txt"));
                Assert.Contains(@"Exported: HKLM\SOFTWARE\Policies\Microsoft -> ", manifest);
                Assert.Contains(@"Not present (nothing to back up): HKCU\Control Panel\Mouse", manifest);
                // reg export writes UTF-16LE, hence Encoding.Unicode; Single also requires exactly
                // one .reg file, because the mouse key was absent and gave no export.
                string export = File.ReadAllText(Directory.GetFiles(backupRoot, "*.reg").Single(), Encoding.Unicode);
                // Lower-cased because the case of the exported name need not match the seeded
                // "DODownloadMode".
                Assert.Contains("\"dodownloadmode\"=dword:00000003", export.ToLowerInvariant());
            }
            finally
            {
                // In finally so the backup folder is removed even when an assert above fails.
                Directory.Delete(backupRoot, true);
            }

            // The stub log separates the command and its arguments with tabs.
            Assert.Contains("Checkpoint-Computer\t-Description\tSolbevia Cleanup Tool before cleanup\t-RestorePointType\tMODIFY_SETTINGS", TestSupport.StubLogSince(logStart));
            Assert.Equal(0, RegistryValue(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode", RegistryValueKind.DWord));
            Assert.Equal("0", RegistryValue(Registry.CurrentUser, @"Control Panel\Mouse", "MouseThreshold2", RegistryValueKind.String));
            // The DWORD 0xFFFFFFFF comes back from GetValue as the signed int -1.
            Assert.Equal(-1, RegistryValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", RegistryValueKind.DWord));
            Assert.Equal("High", RegistryValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Scheduling Category", RegistryValueKind.String));
            Assert.Equal(0, RegistryValue(Registry.CurrentUser, @"Software\Classes\CLSID\{e88865ea-0e1c-4e20-9aa6-edcd0212c87c}", "System.IsPinnedToNameSpaceTree", RegistryValueKind.DWord));
        }

        [Fact]
        public void EveryActionWritesExactlyTheValuesOfItsEnforcerBlock()
        {
            // Groups: 1 is "User" for the HKCU helpers that take -SubKey, 2 is Dword or String, 3
            // the path, 4 the name and 5 the value, with optional quotes left out by the lazy
            // match. "Set-Dword -Path 'HKLM:\SOFTWARE\X' -Name 'N' -Value 1" becomes
            // "hklm\software\x\n = 1".
            Regex step = new Regex(@"^Set-(User)?(Dword|String) -(?:Path|SubKey) '([^']*)' -Name '([^']*)' -Value '?([^']*?)'?$");
            List<string> mismatches = new List<string>();
            foreach (ListViewItem row in list.Items)
            {
                CleanupItem item = (CleanupItem)row.Tag;
                // The script is built for this one item, so its Set- lines are exactly the writes
                // the item is expected to make.
                string script = (string)TestSupport.Call(form, "BuildKeepFixesEnforcerScript", new List<CleanupItem> { item });
                HashSet<string> expected = new HashSet<string>();
                foreach (string line in script.Split('\n').Select(l => l.Trim()))
                {
                    Match match = step.Match(line);
                    if (!match.Success)
                    {
                        continue;
                    }
                    // PowerShell provider paths are turned into the short hive prefixes the log
                    // uses: "HKLM:\..." becomes "HKLM\..." and "Registry::HKEY_CLASSES_ROOT\..."
                    // becomes "HKCR\...".
                    string key = match.Groups[1].Success ? @"HKCU\" + match.Groups[3].Value : match.Groups[3].Value.Replace(@"HKLM:\", @"HKLM\").Replace(@"Registry::HKEY_CLASSES_ROOT\", @"HKCR\");
                    expected.Add((key + @"\" + match.Groups[4].Value + " = " + match.Groups[5].Value).ToLowerInvariant());
                    // A key starting with neither HKLM nor HKCU is taken as HKCR.
                    RegistryKey hive = key.StartsWith("HKLM") ? Registry.LocalMachine : (key.StartsWith("HKCU") ? Registry.CurrentUser : Registry.ClassesRoot);
                    // The check of the stored value and its type runs after the action below.
                    expected.Add("#" + hive.Name + "|" + key.Substring(5) + "|" + match.Groups[4].Value + "|" + match.Groups[2].Value + "|" + match.Groups[5].Value);
                }
                // Items whose script has no matching Set- line are neither executed nor checked.
                if (expected.Count == 0)
                {
                    continue;
                }

                // The log position is taken before Execute, so only the lines this action adds are
                // compared.
                List<string> log = TestSupport.Field<List<string>>(form, "logLines");
                int logStart = log.Count;
                item.Execute(form);
                // The text after "] Set " is lower-cased into the same "key\name = value" form as
                // the expected entries.
                HashSet<string> written = new HashSet<string>(log.Skip(logStart).Where(l => l.Contains("] Set ")).Select(l => l.Substring(l.IndexOf("] Set ") + 6).ToLowerInvariant()));
                HashSet<string> wanted = new HashSet<string>(expected.Where(e => !e.StartsWith("#")));
                // SetEquals ignores order and duplicates; mismatches are collected so one run
                // reports every item instead of stopping at the first.
                if (!written.SetEquals(wanted))
                {
                    mismatches.Add(item.Id + ": missing [" + string.Join("; ", wanted.Except(written)) + "] extra [" + string.Join("; ", written.Except(wanted)) + "]");
                }
                // The fields are hive name, sub path (Substring(5) drops the four letters of the
                // hive and the backslash), value name, type and value.
                foreach (string[] check in expected.Where(e => e.StartsWith("#")).Select(e => e.Substring(1).Split('|')))
                {
                    RegistryKey hive = check[0] == Registry.LocalMachine.Name ? Registry.LocalMachine : (check[0] == Registry.CurrentUser.Name ? Registry.CurrentUser : Registry.ClassesRoot);
                    bool dword = check[3] == "Dword";
                    object stored = RegistryValue(hive, check[1], check[2], dword ? RegistryValueKind.DWord : RegistryValueKind.String);
                    // A Dword is compared as a boxed int parsed from the script text; a String is
                    // compared as text.
                    if (!Equals(stored, dword ? (object)int.Parse(check[4]) : check[4]))
                    {
                        mismatches.Add(item.Id + ": " + check[1] + "\\" + check[2] + " is " + stored);
                    }
                }
            }

            Assert.Empty(mismatches);
        }

        [Fact]
        public void KeepFixesEnforcedRegistersAParsableScriptAndUntickingRemovesIt()
        {
            string scriptPath = Path.Combine(MainForm.GetProgramDataToolPath("Enforcer"), "KeepFixesEnforced.ps1");
            List<CleanupItem> selection = new[] { "windows_update_pause", "mouse_acceleration", "telemetry_services" }.Select(Item).ToList();
            long logStart = TestSupport.StubLogLength();

            TestSupport.Call(form, "ConfigureKeepFixesEnforced", true, selection);
            string script = File.ReadAllText(scriptPath);
            string calls = TestSupport.StubLogSince(logStart);
            Assert.Contains("Register-ScheduledTask\t-TaskName\tSolbevia Keep Fixes Enforced", calls);
            // Multiline anchors each log line, so exactly two trigger calls must have been logged
            // since logStart.
            Assert.Equal(2, Regex.Matches(calls, "^New-ScheduledTaskTrigger\t", RegexOptions.Multiline).Count);

            // Set-Dword must leave an existing key alone (New-Item -Force would empty it) and
            // create a missing one; New-Item and Test-Path are replaced by recording functions.
            string setDword = script.Split('\n').Single(l => l.StartsWith("function Set-Dword "));
            // The log and property cmdlets become no-ops and New-Item counts its calls; Test-Path
            // is redefined before each Set-Dword call so the first sees an existing key and the
            // second a missing one. The file path uses forward slashes and doubled single quotes
            // so it stays valid inside a PowerShell single-quoted string.
            string probe = "$global:created=0; function Write-SolbeviaLog {}; function New-ItemProperty {}; function New-Item { $global:created++ };" + setDword + ";" +
                "function Test-Path { $true }; Set-Dword -Path 'HKLM:\\A' -Name 'N' -Value 1; Write-Output ('EXISTING=' + $global:created);" +
                "function Test-Path { $false }; Set-Dword -Path 'HKLM:\\B' -Name 'N' -Value 1; Write-Output ('MISSING=' + $global:created);" +
                "$tokens=$null;$errors=$null;$null=[System.Management.Automation.Language.Parser]::ParseFile('" + scriptPath.Replace('\\', '/').Replace("'", "''") + "',[ref]$tokens,[ref]$errors); Write-Output ('PARSE-ERRORS=' + $errors.Count); $errors | ForEach-Object { Write-Output $_.Message }";
            // An exact match means any parse error message lines, printed after the count, would
            // also fail the test.
            Assert.Equal(new[] { "EXISTING=0", "MISSING=1", "PARSE-ERRORS=0" }, RunPowerShell(probe));

            TestSupport.Call(form, "ConfigureKeepFixesEnforced", false, selection);
            Assert.False(File.Exists(scriptPath));
            // The log is still read from logStart, so it holds the calls of both the enable and
            // the disable step.
            Assert.Contains("Get-ScheduledTask\t-TaskName\tSolbevia Keep Fixes Enforced", TestSupport.StubLogSince(logStart));
        }

        [Fact]
        public void RestoreWindowsUpdateRemovesThePolicyValuesAndKeepsTheKeysOtherValues()
        {
            // Both items write below the WindowsUpdate policy key: the first into AU, the second
            // into its parent.
            Item("windows_update_pause").Execute(form);
            Item("driver_updates").Execute(form);
            Assert.Equal(1, RegistryValue(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoUpdate", RegistryValueKind.DWord));

            TestSupport.Call(form, "RestoreWindowsUpdatePolicyValues");

            using (RegistryKey au = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU"))
            {
                // The AU key itself must remain (a missing key would make au null here), just
                // without values.
                Assert.Empty(au.GetValueNames());
            }
            // The driver value written by the second item is outside the restored set and must
            // survive.
            Assert.Equal(1, RegistryValue(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "ExcludeWUDriversInQualityUpdate", RegistryValueKind.DWord));
        }

        [Fact]
        public void ScanAppsGivesEachPackageRowItsCount()
        {
            form.Show();
            TestSupport.Call(form, "ScanSelectedPackages");
            List<ListViewItem> packageRows = list.Items.Cast<ListViewItem>().Where(row => ((CleanupItem)row.Tag).PackagePatterns.Length > 0).ToList();
            // The scan finishes in the background; the test polls up to four minutes until Scan
            // Apps is enabled again and no package row still shows "Ready" in its fourth column.
            Assert.True(TestSupport.WaitFor(() => TestSupport.FindButton(form, "Scan Apps").Enabled && !packageRows.Any(row => row.SubItems[3].Text == "Ready"), TimeSpan.FromMinutes(4)), "Scan Apps did not finish.");

            Assert.Equal(10, packageRows.Count);
            Assert.All(packageRows, row => Assert.Equal("0 match(es)", row.SubItems[3].Text));
            Assert.Equal("Ready", list.Items.Cast<ListViewItem>().First(row => ((CleanupItem)row.Tag).Id == "ultimate_power").SubItems[3].Text);
        }

        [Fact]
        public void WindowedGameOptimizationsKeepOtherDirectXSettings()
        {
            const string subKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey))
            {
                // Starting from "SwapEffectUpgradeEnable=0;AutoHDREnable=1;", the item must flip
                // the first setting, keep AutoHDREnable and append VRROptimizeEnable.
                key.SetValue("DirectXUserGlobalSettings", "SwapEffectUpgradeEnable=0;AutoHDREnable=1;", RegistryValueKind.String);
            }

            Item("windowed_game_optimizations").Execute(form);

            Assert.Equal("SwapEffectUpgradeEnable=1;AutoHDREnable=1;VRROptimizeEnable=1;", RegistryValue(Registry.CurrentUser, subKey, "DirectXUserGlobalSettings", RegistryValueKind.String));
        }

        [Fact]
        public void TempCleanupDeletesOnlyFilesOlderThanADay()
        {
            // A GUID folder name keeps runs from sharing or deleting each other's files.
            string temp = Path.Combine(Path.GetTempPath(), "evtezo-temp-" + Guid.NewGuid().ToString("N"));
            string previous = Environment.GetEnvironmentVariable("TEMP");
            Directory.CreateDirectory(Path.Combine(temp, "old-folder"));
            string oldFile = Path.Combine(temp, "old-folder", "old.tmp");
            string newFile = Path.Combine(temp, "new.tmp");
            File.WriteAllText(oldFile, "old");
            File.WriteAllText(newFile, "new");
            // Both the file and its folder are dated two days back, past the one-day limit; the
            // new file keeps the current time.
            File.SetLastWriteTime(oldFile, DateTime.Now.AddDays(-2));
            Directory.SetLastWriteTime(Path.Combine(temp, "old-folder"), DateTime.Now.AddDays(-2));
            try
            {
                // TEMP is pointed at the test folder only for the call and restored in finally
                // before the folder is deleted.
                Environment.SetEnvironmentVariable("TEMP", temp);
                Item("temp_cleanup").Execute(form);

                Assert.False(File.Exists(oldFile));
                Assert.True(File.Exists(newFile));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TEMP", previous);
                Directory.Delete(temp, true);
            }
        }

        private CleanupItem Item(string id)
        {
            // Single throws when no row, or more than one row, has this Id.
            return list.Items.Cast<ListViewItem>().Select(row => (CleanupItem)row.Tag).Single(item => item.Id == id);
        }

        /// <summary>
        /// Asserts that the key exists and that the value has the expected kind before returning
        /// it, so a caller's equality check also checks the type; a DWORD comes back as an int.
        /// </summary>
        private static object RegistryValue(RegistryKey hive, string subKey, string name, RegistryValueKind kind)
        {
            using (RegistryKey key = hive.OpenSubKey(subKey))
            {
                Assert.True(key != null, "Missing key " + subKey);
                Assert.Equal(kind, key.GetValueKind(name));
                return key.GetValue(name);
            }
        }

        /// <summary>
        /// An empty path stands for the hive itself: key stays null and the hive's own subkeys are
        /// listed; each level adds full paths joined with backslashes.
        /// </summary>
        private static HashSet<string> KeyPaths(RegistryKey hive, string path, int depth)
        {
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (RegistryKey key = path.Length == 0 ? null : hive.OpenSubKey(path))
            {
                foreach (string name in (key ?? hive).GetSubKeyNames())
                {
                    string child = path.Length == 0 ? name : path + @"\" + name;
                    paths.Add(child);
                    if (depth > 1)
                    {
                        paths.UnionWith(KeyPaths(hive, child, depth - 1));
                    }
                }
            }
            return paths;
        }

        private static string[] RunPowerShell(string script)
        {
            // -EncodedCommand takes Base64 of UTF-16LE text, which is why Encoding.Unicode is
            // used.
            ProcessStartInfo start = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full output pipe
                // cannot leave the child blocked; blank lines are then dropped.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
