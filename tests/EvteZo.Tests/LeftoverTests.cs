/*
 * Tests the uninstaller's leftover handling against real files, registry keys and a service entry
 * that each test plants and then removes. LeftoverFixture builds one removed app with uniquely
 * named folders, a shortcut, an HKCU key and an HKLM service key. Its Scan runs the candidate
 * search for that app plus any extra apps. The tests hand the found candidates to the quarantine,
 * delete, backup and restore methods, which they call by name through TestSupport.Call, and then
 * check the disk, the registry and the stub command log. Each fixture is disposed at the end of
 * its test, so planted items do not reach the next scan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using EvteZo;
using Microsoft.Win32;
using Xunit;

namespace EvteZo.Tests
{
    /// <summary>
    /// Uninstaller Mode's leftover jobs through the methods beneath their buttons (the buttons
    /// themselves end in modal dialogs): the scan, delete, quarantine and restore.
    /// </summary>
    [Collection("Forms")]
    public class LeftoverTests
    {
        /// <summary>
        /// Quarantine with the flag false, then restore from every metadata file, must put each
        /// file and folder back where it was.
        /// </summary>
        [Fact]
        public void ScanQuarantineRestoreRoundTripPutsEveryLeftoverBack()
        {
            using (LeftoverFixture fixture = new LeftoverFixture())
            using (MainForm mainForm = new MainForm())
            using (UninstallerForm uninstaller = new UninstallerForm(mainForm))
            {
                // With "Medium+" the scan offers the two High folders, the Medium cache folder,
                // the shortcut, the registry key and the service. Dropping the last two leaves the
                // 4 counted next, and the Low folder is never among them.
                List<LeftoverCandidate> found = fixture.Scan("Medium+").Where(candidate => candidate.Kind != "Registry" && candidate.Kind != "Service").ToList();
                Assert.Equal(4, found.Count);

                // The third slot is read back after the call, so the method must write a count
                // into it, which has to stay 0. With false as the second argument, each result
                // line ends in the path of a quarantine metadata file.
                object[] arguments = { found, false, 0 };
                List<string> results = (List<string>)TestSupport.Call(uninstaller, "ApplyLeftoverCandidates", arguments);
                Assert.Equal(0, (int)arguments[2]);
                // Each result line carries its metadata file after " -> ", and the +4 skips that
                // separator: "x -> /q/a.xml" yields "/q/a.xml".
                List<string> metadataFiles = results.Select(line => line.Substring(line.IndexOf(" -> ", StringComparison.Ordinal) + 4)).ToList();
                // Adds the metadata folders to the fixture's list, so Dispose also removes the
                // quarantined copies.
                fixture.Created.AddRange(metadataFiles.Select(Path.GetDirectoryName));
                Assert.All(metadataFiles, file => Assert.StartsWith((string)TestSupport.Call(typeof(UninstallerForm), "GetLeftoverQuarantineDirectory"), file));
                // Quarantine moves the items away, so the install folder and the shortcut are gone
                // before any restore runs.
                Assert.False(Directory.Exists(fixture.InstallFolder));
                Assert.False(File.Exists(fixture.Shortcut));

                foreach (string metadataFile in metadataFiles)
                {
                    // Restores one metadata file at a time, in the order the quarantine returned
                    // them.
                    TestSupport.Call(typeof(UninstallerForm), "RestoreLeftoverQuarantineFile", metadataFile);
                }
                Assert.Equal("payload", File.ReadAllText(Path.Combine(fixture.InstallFolder, "app.dat")));
                Assert.Equal("settings", File.ReadAllText(Path.Combine(fixture.SettingsFolder, "settings.ini")));
                Assert.True(File.Exists(fixture.Shortcut));
                // The cache folder held no files, so only its existence can be checked.
                Assert.True(Directory.Exists(fixture.CacheFolder));
            }
        }

        [Fact]
        public void QuarantineWhoseDeleteFailsPartwayStillLeavesARestorableEntry()
        {
            // Works in its own temp root and passes the quarantine folder in explicitly, so this
            // test never uses the folder GetLeftoverQuarantineDirectory returns.
            string root = Path.Combine(Path.GetTempPath(), "evtezo-quarantine-test-" + Guid.NewGuid().ToString("N"));
            string folder = Path.Combine(root, "Widget");
            string inUse = Path.Combine(folder, "in-use.dat");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "app.dat"), "payload");
            File.WriteAllText(inUse, "in use");
            // An immutable file stands in for a file in use: the recursive delete fails on it.
            Process.Start("chattr", "+i \"" + inUse + "\"").WaitForExit();
            try
            {
                LeftoverCandidate candidate = new LeftoverCandidate { Kind = "Folder", Path = folder, DeleteTarget = folder };
                // The quarantine call must throw once the recursive delete reaches the locked
                // file. It must still leave exactly one metadata file, found at any depth under
                // the quarantine folder.
                Assert.ThrowsAny<Exception>(() => TestSupport.Call(typeof(UninstallerForm), "QuarantineLeftoverCandidate", candidate, Path.Combine(root, "quarantine")));
                string metadata = Assert.Single(Directory.GetFiles(Path.Combine(root, "quarantine"), "*.xml", SearchOption.AllDirectories));

                // Lifts the flag and removes what the failed delete left, so the restore below has
                // to recreate both files from the quarantined copy rather than find them in place.
                Process.Start("chattr", "-i \"" + inUse + "\"").WaitForExit();
                Directory.Delete(folder, true);
                TestSupport.Call(typeof(UninstallerForm), "RestoreLeftoverQuarantineFile", metadata);
                Assert.Equal("payload", File.ReadAllText(Path.Combine(folder, "app.dat")));
                Assert.Equal("in use", File.ReadAllText(inUse));
            }
            finally
            {
                // Lifts the flag again in case an assertion failed before the first clear; while
                // the flag is set, the root folder cannot be deleted.
                Process.Start("chattr", "-i \"" + inUse + "\"").WaitForExit();
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void DeleteBacksUpTheRegistryKeyBeforeDeletingAndRemovesTheServiceWithSc()
        {
            using (LeftoverFixture fixture = new LeftoverFixture())
            using (MainForm mainForm = new MainForm())
            using (UninstallerForm uninstaller = new UninstallerForm(mainForm))
            {
                // "High only" keeps both the registry key and the service, and exactly one of each
                // is expected.
                List<LeftoverCandidate> found = fixture.Scan("High only").Where(candidate => candidate.Kind == "Registry" || candidate.Kind == "Service").ToList();
                Assert.Equal(new[] { "Registry", "Service" }, found.Select(candidate => candidate.Kind).OrderBy(kind => kind));
                string backups = MainForm.GetProgramDataToolPath("LeftoverBackups");
                // Snapshots the backups already present, so the file this delete writes can be
                // picked out as the single new .reg file. Single fails on none or on several.
                HashSet<string> before = new HashSet<string>(Directory.Exists(backups) ? Directory.GetFiles(backups) : new string[0]);

                // True selects deletion here, and the count written back into the third slot must
                // again be 0.
                object[] arguments = { found, true, 0 };
                TestSupport.Call(uninstaller, "ApplyLeftoverCandidates", arguments);

                Assert.Equal(0, (int)arguments[2]);
                string backup = Directory.GetFiles(backups, "*.reg").Single(file => !before.Contains(file));
                fixture.Created.Add(backup);
                // The export is read as UTF-16 and stores each backslash doubled, so C:\A appears
                // as C:\\A. A path with only forward slashes passes through the Replace unchanged.
                Assert.Contains("\"InstallPath\"=\"" + fixture.InstallFolder.Replace("\\", "\\\\") + "\"", File.ReadAllText(backup, Encoding.Unicode));
                Assert.Null(Registry.CurrentUser.OpenSubKey(fixture.RegistryKey));
                // Mono's registry gives key names back in lower case.
                Assert.Contains(("sc.exe\tdelete\t" + fixture.ServiceName).ToLowerInvariant(), TestSupport.StubLogSince(0).ToLowerInvariant());
            }
        }

        [Fact]
        public void RegistryKeyStaysWhenItsBackupFails()
        {
            using (LeftoverFixture fixture = new LeftoverFixture())
            {
                string path = Environment.GetEnvironmentVariable("PATH");
                // Narrowing PATH to the two system folders is how this test makes the key's backup
                // fail. The finally puts the old value back, so later tests see it.
                Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
                try
                {
                    Assert.Throws<InvalidOperationException>(() => TestSupport.Call(typeof(UninstallerForm), "DeleteRegistryLeftover", "HKCU\\" + fixture.RegistryKey));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }
                // Without a backup there must be no delete, so the key is still there.
                Assert.NotNull(Registry.CurrentUser.OpenSubKey(fixture.RegistryKey));
            }
        }

        /// <summary>
        /// Each level adds one tier: "High only" gives five candidates, "Medium+" adds the cache
        /// folder and "Low+" adds the folder named after part of the app name. The expected strings
        /// are already in ordinal order to match the sort in the assert.
        /// </summary>
        [Theory]
        [InlineData("High only", "Folder:High,Folder:High,Registry:High,Service:High,Shortcut:High")]
        [InlineData("Medium+", "Folder:High,Folder:High,Folder:Medium,Registry:High,Service:High,Shortcut:High")]
        [InlineData("Low+", "Folder:High,Folder:High,Folder:Low,Folder:Medium,Registry:High,Service:High,Shortcut:High")]
        public void ScanKeepsWhatMeetsTheComboLevelAndNeverOffersASystemFolder(string level, string expected)
        {
            using (LeftoverFixture fixture = new LeftoverFixture())
            {
                // A second app of the same publisher whose install folder is the roaming AppData
                // root itself.
                InstalledApplication rootApp = new InstalledApplication();
                rootApp.DisplayName = fixture.Name + " Sync";
                rootApp.Publisher = fixture.Publisher;
                rootApp.InstallLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                // The second app joins the scan after the fixture's own app, and its install
                // folder is the roaming root.
                List<LeftoverCandidate> found = fixture.Scan(level, rootApp);

                Assert.Equal(expected, string.Join(",", found.Select(candidate => candidate.Kind + ":" + candidate.Confidence).OrderBy(text => text, StringComparer.Ordinal)));
                // Trimming '/' from both sides keeps a trailing slash from hiding a match with the
                // roaming root.
                Assert.DoesNotContain(found, candidate => candidate.Path.TrimEnd('/') == rootApp.InstallLocation.TrimEnd('/'));
            }
        }

        /// <summary>
        /// DeleteLeftoverCandidate must refuse every row with InvalidOperationException. The rows
        /// cover the filesystem root, the home folder and its config folder, a shared folder, the
        /// temp root, hive-level and system keys, a built-in service, a service name carrying
        /// "&amp;" and a task path climbing with "..".
        /// </summary>
        [Theory]
        [InlineData("Folder", "/")]
        [InlineData("Folder", "~")]
        [InlineData("Folder", "~/.config")]
        [InlineData("Folder", "/usr/share/Solbevia Labs")]
        [InlineData("Folder", "/tmp")]
        [InlineData("Registry", "HKCU\\Software")]
        [InlineData("Registry", "HKLM\\Software\\Microsoft\\Leftover Sample")]
        [InlineData("Registry", "HKLM\\Software\\WOW6432Node")]
        [InlineData("Registry", "HKCR\\Leftover Sample")]
        [InlineData("Service", "bthserv")]
        [InlineData("Service", "bad name & del")]
        [InlineData("Scheduled Task", "\\..\\Leftover Sample")]
        public void DeleteRefusesProtectedTargetsBeforeTouchingAnything(string kind, string target)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // "~" alone becomes the home folder, and "~/x" becomes the home folder followed by
            // "/x". Other targets pass unchanged.
            target = target == "~" ? home : target.Replace("~/", home + "/");
            // The stub log length is taken before the call; an equal length afterwards shows that
            // no stubbed command ran.
            long logLength = TestSupport.StubLogLength();
            LeftoverCandidate candidate = new LeftoverCandidate { Kind = kind, Path = target, DeleteTarget = target, Confidence = "High" };

            Assert.Throws<InvalidOperationException>(() => TestSupport.Call(typeof(UninstallerForm), "DeleteLeftoverCandidate", candidate));

            Assert.Equal(logLength, TestSupport.StubLogLength());
            if (kind == "Folder")
            {
                // Refused folders must still exist, so each folder row needs a path that is
                // present on the test machine.
                Assert.True(Directory.Exists(target));
            }
        }

        /// <summary>
        /// Per the rows, a command inside the install folder gives High. A name starting with the
        /// app name, or a command in another folder named like the app, gives Medium. A name
        /// matching only the first word gives Low, and nothing related gives an empty string.
        /// </summary>
        [Theory]
        [InlineData("Quorvane Widget Service", "/opt/Quorvane Widget/widgetsvc.exe --service", "High")]
        [InlineData("Quorvane Widget Update Task", "/srv/public/widget-updater.exe", "Medium")]
        [InlineData("Updater", "/srv/Quorvane Widget/updater.exe", "Medium")]
        [InlineData("Quorvane", "/srv/public/helper.exe", "Low")]
        [InlineData("Print Spooler", "/srv/public/spool.exe", "")]
        public void ServiceAndTaskConfidenceFollowsInstallFolderThenName(string name, string command, string expected)
        {
            InstalledApplication app = new InstalledApplication();
            app.DisplayName = "Quorvane Widget";
            app.Publisher = "Quorvane Labs";
            app.InstallLocation = "/opt/Quorvane Widget";
            // The tokens come from the same app, so the classifier sees the tokens the scan would
            // build for it.
            List<string> tokens = (List<string>)TestSupport.Call(typeof(UninstallerForm), "BuildLeftoverNameTokens", app);

            Assert.Equal(expected, TestSupport.Call(typeof(UninstallerForm), "ClassifyLeftoverMetadataConfidence", app, tokens, name, command));
        }

        /// <summary>
        /// Leftovers of a removed app with a unique name: its install folder (with a service whose
        /// program lies inside it), a settings folder in a roaming folder and an HKCU key, both
        /// named after its publisher's short name (which are not offered themselves), a cache
        /// folder (Medium), a folder named after a part of its name (Low) and a desktop shortcut.
        /// </summary>
        private sealed class LeftoverFixture : IDisposable
        {
            /// <summary>
            /// These are the paths Dispose deletes, folders recursively. The constructor seeds the
            /// list, and tests add quarantine folders and backup files.
            /// </summary>
            public readonly List<string> Created = new List<string>();
            public readonly string Name;
            public readonly string InstallFolder;
            public readonly string SettingsFolder;
            public readonly string CacheFolder;
            public readonly string Shortcut;
            public readonly string RegistryKey;
            public readonly string ServiceName;
            /// <summary>
            /// This shared start of the name, publisher, key path and service name differs between
            /// fixtures.
            /// </summary>
            private readonly string prefix;
            public readonly string Publisher;
            private readonly string root;
            private readonly InstalledApplication app = new InstalledApplication();

            public LeftoverFixture()
            {
                // Maps each of the GUID's first six hex digits to a letter from 'a' to 'p', so
                // "3f0a19" becomes "dpakbj" and the prefix holds letters only.
                prefix = "Quorvane" + new string(Guid.NewGuid().ToString("N").Take(6).Select(c => (char)('a' + Convert.ToInt32(c.ToString(), 16))).ToArray());
                Name = prefix + " Widget";
                Publisher = prefix + " Labs";
                root = Path.Combine(Path.GetTempPath(), "evtezo-leftover-test-" + Guid.NewGuid().ToString("N"));
                string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                InstallFolder = Path.Combine(root, "Program Files", Name);
                SettingsFolder = Path.Combine(roaming, prefix, Name);
                CacheFolder = Path.Combine(local, Name + " Cache");
                Shortcut = Path.Combine(desktop, Name + ".lnk");
                RegistryKey = "Software\\" + prefix + "\\" + Name;
                ServiceName = prefix + "Svc";
                // Lists the top folders rather than SettingsFolder alone, so the publisher-named
                // roaming folder goes too; the shortcut is the only file.
                Created.AddRange(new[] { root, Path.Combine(roaming, prefix), CacheFolder, Path.Combine(local, prefix + "Widg"), Shortcut });

                Write(Path.Combine(InstallFolder, "app.dat"), "payload");
                Write(Path.Combine(SettingsFolder, "settings.ini"), "settings");
                Directory.CreateDirectory(CacheFolder);
                Directory.CreateDirectory(Path.Combine(local, prefix + "Widg"));
                Write(Shortcut, "shortcut");
                // Dispose removes this key by deleting the whole Software\prefix tree.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKey))
                {
                    key.SetValue("InstallPath", InstallFolder);
                }
                // Service entry whose quoted ImagePath points at a program inside the install
                // folder and is followed by an argument.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\" + ServiceName))
                {
                    key.SetValue("Type", 16, RegistryValueKind.DWord);
                    key.SetValue("ImagePath", "\"" + Path.Combine(InstallFolder, "widgetsvc.exe") + "\" --service");
                    key.SetValue("DisplayName", Name + " Service");
                }

                // The app handed to every scan describes this fixture's leftovers.
                app.DisplayName = Name;
                app.Publisher = Publisher;
                app.InstallLocation = InstallFolder;
            }

            /// <summary>
            /// The fixture's app always comes first, then the extras. The search returns
            /// app-candidate pairs, and only the candidates are kept.
            /// </summary>
            public List<LeftoverCandidate> Scan(string level, params InstalledApplication[] others)
            {
                List<InstalledApplication> apps = new List<InstalledApplication> { app };
                apps.AddRange(others);
                var found = (List<KeyValuePair<InstalledApplication, LeftoverCandidate>>)TestSupport.Call(typeof(UninstallerForm), "FindLeftoverCandidates", apps, level);
                return found.Select(pair => pair.Value).ToList();
            }

            /// <summary>
            /// Missing paths are skipped and both registry deletes pass false, so items a test
            /// already removed do not make cleanup throw.
            /// </summary>
            public void Dispose()
            {
                foreach (string path in Created)
                {
                    if (Directory.Exists(path)) Directory.Delete(path, true);
                    else if (File.Exists(path)) File.Delete(path);
                }
                Registry.CurrentUser.DeleteSubKeyTree("Software\\" + prefix, false);
                Registry.LocalMachine.DeleteSubKeyTree("SYSTEM\\CurrentControlSet\\Services\\" + ServiceName, false);
            }

            /// <summary>
            /// Creates the parent folder first, since File.WriteAllText does not create it.
            /// </summary>
            private static void Write(string file, string text)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, text);
            }
        }
    }
}
