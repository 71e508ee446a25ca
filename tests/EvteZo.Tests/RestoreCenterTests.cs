/*
 * Exercises the main form's restore and support tools: diagnostics reports, support bundles,
 * copying recent files, registry backup import, opening folders, and the update manifest and
 * download checks. Tests plant files in the program's data folders or in fresh temp folders and
 * call methods by name through TestSupport.Call. Each test deletes what it made in a finally
 * block. Explorer starts are checked through the stub log. The update download runs offline
 * through a WebRequest prefix that serves a local file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using EvteZo;
using Microsoft.Win32;
using Xunit;

namespace EvteZo.Tests
{
    /// <summary>
    /// Sharing the "Forms" collection makes xUnit run these tests one after another with the other
    /// form tests, as they share data folders and the stub log.
    /// </summary>
    [Collection("Forms")]
    public class RestoreCenterTests
    {
        /// <summary>
        /// Each call gives a fresh, uniquely named folder under the temp path, which the caller
        /// must delete.
        /// </summary>
        private static string NewTempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "evtezo-restore-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void SupportBundleAndDiagnosticsFindStartupBackupsCrashReportsAndBackupManifests()
        {
            // An 8-character tag from a GUID makes the planted names unique, so the checks find
            // this run's files rather than older ones.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string startupBackup = Path.Combine(DiagnosticsSupport.GetDataSubfolder("StartupBackups"), "20990101-000000-" + tag + "-Tests.solbevia-startup-backup.xml");
            string backupRun = Path.Combine(DiagnosticsSupport.GetDataSubfolder("Backups"), "20990101-000000-" + tag);
            string crashReport = DiagnosticsSupport.WriteCrashReport(new InvalidOperationException("test crash " + tag), "tests");
            // These stay null until set, so the finally deletes them only when the test got that
            // far.
            string bundle = null;
            string diagnostics = null;
            try
            {
                File.WriteAllText(startupBackup, "<startupBackup />");
                Directory.CreateDirectory(backupRun);
                File.WriteAllText(Path.Combine(backupRun, "backup-manifest.txt"), "manifest " + tag);
                File.WriteAllText(Path.Combine(backupRun, "HKLM-Test.reg"), "Windows Registry Editor Version 5.00");

                using (MainForm form = new MainForm())
                {
                    // A button clicks only when it can be selected, so the window is shown first.
                    form.Show();
                    TestSupport.FindButton(form, "Save Diagnostics").PerformClick();
                    // The saved path is read back from the form's log: the last line mentioning
                    // "Saved diagnostics to " gives the text after that phrase.
                    List<string> logLines = TestSupport.Field<List<string>>(form, "logLines");
                    string saved = logLines.Last(line => line.Contains("Saved diagnostics to "));
                    diagnostics = saved.Substring(saved.IndexOf("Saved diagnostics to ") + "Saved diagnostics to ".Length);
                    string report = File.ReadAllText(diagnostics);
                    Assert.Contains(Path.GetFileName(startupBackup), report);
                    // The crash report must appear after the "Recent crash reports:" heading, not
                    // just anywhere in the report.
                    Assert.Contains(Path.GetFileName(crashReport), report.Substring(report.IndexOf("Recent crash reports:")));

                    // SaveSupportBundle returns the bundle folder, which holds manifest.txt and
                    // the copied files.
                    bundle = (string)TestSupport.Call(form, "SaveSupportBundle");
                }

                string manifest = File.ReadAllText(Path.Combine(bundle, "manifest.txt"));
                // Each file must be both listed in manifest.txt and present at that relative path
                // in the bundle. The registry manifest keeps its run folder.
                foreach (string copied in new[]
                {
                    Path.Combine("Startup Backups", Path.GetFileName(startupBackup)),
                    Path.Combine("Crash Reports", Path.GetFileName(crashReport)),
                    Path.Combine("Registry Backup Manifests", Path.GetFileName(backupRun), "backup-manifest.txt"),
                })
                {
                    Assert.Contains(copied, manifest);
                    Assert.True(File.Exists(Path.Combine(bundle, copied)), copied);
                }

                Assert.Equal("manifest " + tag, File.ReadAllText(Path.Combine(bundle, "Registry Backup Manifests", Path.GetFileName(backupRun), "backup-manifest.txt")));
                string restoreCenter = File.ReadAllText(Path.Combine(bundle, "restore-center.txt"));
                // The run folder's single .reg file shows as a count after its name, separated by
                // two spaces.
                Assert.Contains(Path.GetFileName(backupRun) + "  1 .reg file(s)", restoreCenter);
                Assert.Contains(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU\NoAutoUpdate = ", restoreCenter);
            }
            finally
            {
                File.Delete(startupBackup);
                File.Delete(crashReport);
                if (Directory.Exists(backupRun)) Directory.Delete(backupRun, true);
                if (bundle != null) Directory.Delete(bundle, true);
                if (diagnostics != null) File.Delete(diagnostics);
            }
        }

        [Fact]
        public void CopyRecentSupportFilesKeepsSubfoldersCapsTheCountAndSkipsLargeFiles()
        {
            string source = NewTempFolder();
            string bundle = NewTempFolder();
            try
            {
                // Each file is i minutes older than the one before: run-a/m.txt newest, then
                // run-b/m.txt, big.txt and oldest.txt.
                DateTime now = DateTime.UtcNow;
                string[] names = { Path.Combine("run-a", "m.txt"), Path.Combine("run-b", "m.txt"), "big.txt", "oldest.txt" };
                for (int i = 0; i < names.Length; i++)
                {
                    string path = Path.Combine(source, names[i]);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Each file holds its own relative name, so reading a copy back shows which
                    // source it came from. big.txt holds 200 bytes instead.
                    File.WriteAllText(path, names[i] == "big.txt" ? new string('x', 200) : names[i]);
                    File.SetLastWriteTimeUtc(path, now.AddMinutes(-i));
                }

                using (MainForm form = new MainForm())
                {
                    StringBuilder manifest = new StringBuilder();
                    // The cap is 3 files and the limit 100 bytes. The three newest are run-a,
                    // run-b and big.txt; big.txt is skipped for size, and oldest.txt falls past
                    // the cap, so the skipped file still counts toward it.
                    TestSupport.Call(form, "CopyRecentSupportFiles", manifest, bundle, "Label", source, "*.txt", 3, 100L);
                    // A missing source folder adds its heading and a note instead of throwing.
                    TestSupport.Call(form, "CopyRecentSupportFiles", manifest, bundle, "Missing", Path.Combine(source, "missing"), "*.txt", 3, 100L);
                    string text = manifest.ToString();

                    Assert.Equal(Path.Combine("run-a", "m.txt"), File.ReadAllText(Path.Combine(bundle, "Label", "run-a", "m.txt")));
                    Assert.Equal(Path.Combine("run-b", "m.txt"), File.ReadAllText(Path.Combine(bundle, "Label", "run-b", "m.txt")));
                    Assert.False(File.Exists(Path.Combine(bundle, "Label", "big.txt")));
                    Assert.Contains("Skipped big.txt: 200 bytes is over the 100-byte limit.", text);
                    Assert.False(File.Exists(Path.Combine(bundle, "Label", "oldest.txt")));
                    // oldest.txt is not mentioned at all, so files past the cap are dropped
                    // without a note.
                    Assert.DoesNotContain("oldest.txt", text);
                    Assert.Contains("Missing (*.txt from " + Path.Combine(source, "missing") + "):" + Environment.NewLine + "  (Folder does not exist.)", text);
                }
            }
            finally
            {
                Directory.Delete(source, true);
                Directory.Delete(bundle, true);
            }
        }

        [Fact]
        public void ImportRegistryBackupRestoresAnExportedKeyAndRefusesAFileThatIsNoRegistryExport()
        {
            const string keyPath = @"Software\EvteZo.Tests\RegistryRoundTrip";
            string folder = NewTempFolder();
            string export = Path.Combine(folder, "backup.reg");
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    key.SetValue("Mode", "original");
                    key.SetValue("Level", 3, RegistryValueKind.DWord);
                }

                // reg.exe writes the key's current values to backup.reg. A nonzero exit code fails
                // the test before anything is changed.
                using (Process reg = Process.Start(new ProcessStartInfo("reg.exe", "export \"HKCU\\" + keyPath + "\" \"" + export + "\" /y") { UseShellExecute = false }))
                {
                    reg.WaitForExit();
                    Assert.Equal(0, reg.ExitCode);
                }

                // Changes Mode and removes Level, so the import must both overwrite a value and
                // recreate a deleted one.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    key.SetValue("Mode", "changed by apply");
                    key.DeleteValue("Level");
                }

                using (MainForm form = new MainForm())
                {
                    TestSupport.Call(form, "ImportRegistryBackupFile", export);

                    string notRegistry = Path.Combine(folder, "notes.reg");
                    File.WriteAllText(notRegistry, "plain text");
                    // A .reg file holding plain text must be refused, with a message that names
                    // reg.exe import.
                    InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => TestSupport.Call(form, "ImportRegistryBackupFile", notRegistry));
                    Assert.Contains("reg.exe import", refused.Message);
                }

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
                {
                    Assert.Equal("original", key.GetValue("Mode"));
                    Assert.Equal(3, key.GetValue("Level"));
                }
            }
            finally
            {
                // Passing false lets cleanup run even if the key was never created.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\EvteZo.Tests", false);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void OpenFolderStartsExplorerOnTheFolderAndCreatesItWhenMissing()
        {
            // The folder itself is not created beforehand, and its name contains a space.
            string folder = Path.Combine(NewTempFolder(), "Backups with space");
            try
            {
                using (MainForm form = new MainForm())
                {
                    TestSupport.Call(form, "OpenFolderFromRestoreCenter", folder, "registry backups");
                }

                Assert.True(Directory.Exists(folder));
                // Explorer is started, not waited for, so its stand-in records the call a moment later.
                string expected = "explorer.exe\t" + folder.Replace("\\", "\\\\");
                // Polls for up to 60 seconds for the stub line, whose path has each backslash
                // doubled. The assert after it gives a clear failure if the line never came.
                TestSupport.WaitFor(() => TestSupport.StubLogLinesSince(0).Contains(expected), TimeSpan.FromSeconds(60));
                Assert.Contains(expected, TestSupport.StubLogLinesSince(0));
            }
            finally
            {
                // Deletes the temp parent made by NewTempFolder, which holds the folder the form
                // created.
                Directory.Delete(Path.GetDirectoryName(folder), true);
            }
        }

        /// <summary>
        /// Each row breaks one field, and the message must name it. The hash row appends "00" to 64
        /// 'a' characters, giving 66.
        /// </summary>
        [Theory]
        [InlineData("1", "https://example.test/EvteZo.exe", "{0}", "'latestVersion' must use a numeric version")]
        [InlineData("1.2.x", "https://example.test/EvteZo.exe", "{0}", "'latestVersion' must use only numeric version parts")]
        [InlineData("1.2.3", "http://example.test/EvteZo.exe", "{0}", "'downloadUrl' must be an HTTPS URL")]
        [InlineData("1.2.3", "https://example.test/EvteZo.exe", "{0}00", "'sha256' must be a 64-character SHA256 hash")]
        public void UpdateManifestValidationRefusesBadFields(string version, string url, string hashFormat, string expected)
        {
            UpdateManifest manifest = new UpdateManifest { LatestVersion = version, DownloadUrl = url, Sha256 = string.Format(hashFormat, new string('a', 64)) };
            InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => TestSupport.Call(typeof(MainForm), "ValidateUpdateManifest", manifest));
            Assert.Contains(expected, refused.Message);
        }

        /// <summary>
        /// Serves the "https://" download from a local file through a WebRequest prefix, so the
        /// program's own download, hash check and signature check run without a network.
        /// </summary>
        private sealed class LocalFileRequestCreator : IWebRequestCreate
        {
            /// <summary>
            /// FilePath is static and set before the prefix is registered. Every request under the
            /// prefix gets this same file.
            /// </summary>
            public static string FilePath;

            /// <summary>
            /// Ignores the requested URI and builds a request for the local file, so the download
            /// reads that file.
            /// </summary>
            public WebRequest Create(Uri uri)
            {
                return WebRequest.Create(new Uri(FilePath));
            }
        }

        [Fact]
        public void UpdateDownloadRefusesAWrongHashAndAnUnsignedFileAndDeletesTheDownload()
        {
            string folder = NewTempFolder();
            LocalFileRequestCreator.FilePath = Path.Combine(folder, "EvteZo-new.exe");
            // The file starts with "MZ" but carries no signature.
            File.WriteAllBytes(LocalFileRequestCreator.FilePath, Encoding.ASCII.GetBytes("MZ not really a new version"));
            // Routes every URL under the test host prefix to LocalFileRequestCreator.
            WebRequest.RegisterPrefix("https://evtezo-update.test/", new LocalFileRequestCreator());
            // The download path in the update cache is named from the manifest version. The test
            // checks it is gone after each refusal.
            string download = Path.Combine((string)TestSupport.Call(typeof(MainForm), "GetUpdateCacheDirectory"), "EvteZo-99.0.0-tests.exe");
            try
            {
                using (MainForm form = new MainForm())
                {
                    UpdateManifest manifest = new UpdateManifest { LatestVersion = "99.0.0-tests", DownloadUrl = "https://evtezo-update.test/EvteZo.exe", Sha256 = new string('0', 64) };
                    // Validation fills in the publisher, which is checked next.
                    TestSupport.Call(typeof(MainForm), "ValidateUpdateManifest", manifest);
                    Assert.Equal("Solbevia Labs", manifest.Publisher);

                    // An all-zero hash cannot match, so the first download is refused and its file
                    // deleted.
                    InvalidOperationException wrongHash = Assert.Throws<InvalidOperationException>(() => TestSupport.Call(form, "DownloadAndVerifyUpdate", manifest));
                    Assert.StartsWith("Downloaded file hash did not match the published manifest.", wrongHash.Message);
                    Assert.False(File.Exists(download));

                    // With the file's real hash the hash check passes, and the signature check is
                    // the one that refuses. No .verified.txt file may be left behind either.
                    manifest.Sha256 = (string)TestSupport.Call(typeof(MainForm), "ComputeSha256", LocalFileRequestCreator.FilePath);
                    InvalidOperationException unsigned = Assert.Throws<InvalidOperationException>(() => TestSupport.Call(form, "DownloadAndVerifyUpdate", manifest));
                    Assert.Equal("Downloaded update is not trusted by Windows Authenticode: The file carries no signature.", unsigned.Message);
                    Assert.False(File.Exists(download));
                    Assert.False(File.Exists(download + ".verified.txt"));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
