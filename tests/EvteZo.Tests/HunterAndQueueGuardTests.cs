/*
 * Three xUnit tests drive the EvteZo program as a user would. The first writes a temporary
 * Uninstall entry whose InstallLocation holds a copy of xmessage and starts that copy. It then
 * uses a Forms timer to work the Hunter dialog while the click that opened it is still running.
 * The second runs a one-item uninstall queue and checks the order of the restart guard lines in
 * the main form's log. The third launches the built assembly under mono with --smoke-test. Each
 * test puts back the previous synchronization context and removes its temporary keys, folders,
 * processes and reports in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    /// Tests in the "Forms" collection run one after another, never in parallel, so their forms and
    /// synchronization contexts do not overlap.
    /// </summary>
    [Collection("Forms")]
    public class HunterAndQueueGuardTests
    {
        private const string UninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Lists an uninstall entry whose InstallLocation holds a copy of xmessage, starts that copy
        /// so it opens a window, then drives the Hunter dialog: the window's row must name the
        /// process and match the entry by its folder, Open Path must reveal the executable, and
        /// Check Match must select and check the entry in the app list.
        /// </summary>
        [Fact]
        public void HunterMatchesAWindowToTheEntryWhoseFolderHoldsItsProgram()
        {
            // GUID-based names keep this run's folder and registry key apart from any left by
            // another run.
            string folder = Path.Combine(Path.GetTempPath(), "EvteZoHunterTest-" + Guid.NewGuid().ToString("N"));
            string program = Path.Combine(folder, "HunterViewer");
            string keyName = "EvteZoHunterTest-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(folder);
            // Copying the program into the folder puts the running process's executable under
            // InstallLocation, which the folder match depends on.
            File.Copy("/usr/bin/xmessage", program);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallRoot + "\\" + keyName))
            {
                key.SetValue("DisplayName", "Hunter Test Viewer");
                key.SetValue("Publisher", "Hunter Test Labs");
                key.SetValue("InstallLocation", folder);
                key.SetValue("UninstallString", "\"" + Path.Combine(folder, "unins000.exe") + "\"");
            }

            // The program is started directly, not through the shell, so viewer.Id is the xmessage
            // process itself, the id the dialog rows are matched against.
            Process viewer = Process.Start(new ProcessStartInfo(program, "-title \"Hunter test window\" hello") { UseShellExecute = false });
            SynchronizationContext previous = SynchronizationContext.Current;
            // Scan results come back through the current synchronization context, so without a
            // Forms context they would not reach the list on this thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (MainForm main = new MainForm())
                using (UninstallerForm uninstaller = new UninstallerForm(main))
                {
                    // Showing the window starts its own scan of installed entries.
                    uninstaller.Show();
                    ListView apps = TestSupport.FindControls<ListView>(uninstaller).Single();
                    // The entry shows up only after the form's own background scan, which is given
                    // up to a minute.
                    Assert.True(TestSupport.WaitFor(() => apps.Items.Cast<ListViewItem>().Any(item => item.Text == "Hunter Test Viewer"), TimeSpan.FromSeconds(60)));
                    HunterWindowCandidate seen = null;
                    int ticks = 0;
                    // Clicking Hunter below does not return until its dialog closes, so this
                    // timer, ticking every 250 ms inside the dialog's message loop, does the work
                    // there.
                    System.Windows.Forms.Timer driver = new System.Windows.Forms.Timer { Interval = 250 };
                    driver.Tick += delegate
                    {
                        // Ticks that fire before the dialog has opened do nothing and wait for the
                        // next one.
                        Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Hunter");
                        if (dialog == null)
                        {
                            return;
                        }

                        ListView rows = TestSupport.FindControls<ListView>(dialog).Single();
                        // Each row's Tag holds its HunterWindowCandidate, so the viewer's row is
                        // found by process id.
                        ListViewItem row = rows.Items.Cast<ListViewItem>().FirstOrDefault(item => ((HunterWindowCandidate)item.Tag).ProcessId == viewer.Id);
                        // The window may take a moment to appear: the dialog's own Refresh scans again.
                        if (row == null && ++ticks < 60)
                        {
                            TestSupport.FindButton(dialog, "Refresh").PerformClick();
                            return;
                        }

                        // Stopping first keeps later ticks from re-entering while the buttons
                        // below run.
                        driver.Stop();
                        if (row == null)
                        {
                            // Closing the dialog when no row was found lets the Hunter click
                            // return, so the test fails on Assert.NotNull instead of hanging.
                            dialog.Close();
                            return;
                        }

                        // The candidate is kept so its fields can still be checked after the
                        // dialog is gone.
                        seen = (HunterWindowCandidate)row.Tag;
                        row.Selected = true;
                        TestSupport.FindButton(dialog, "Open Path").PerformClick();
                        TestSupport.FindButton(dialog, "Check Match").PerformClick();
                    };
                    driver.Start();
                    TestSupport.FindButton(uninstaller, "Hunter").PerformClick();
                    driver.Dispose();

                    Assert.NotNull(seen);
                    Assert.Equal("Hunter test window", seen.WindowTitle);
                    Assert.Equal("HunterViewer", seen.ProcessName);
                    Assert.Equal(program, seen.ProcessPath);
                    Assert.Equal("Executable under install folder", seen.MatchReason);
                    Assert.Equal("Hunter Test Viewer", seen.MatchedApp.DisplayName);

                    // Check Match must leave exactly one row selected in the uninstaller's list.
                    ListViewItem picked = apps.SelectedItems.Cast<ListViewItem>().Single();
                    // Same, not Equal: the match must be the very object tagged on the list row.
                    Assert.Same(seen.MatchedApp, picked.Tag);
                    Assert.True(picked.Checked);
                    // Open Path shows up in the stub log as explorer.exe, a tab, then /select, and
                    // the copied program's path; reading from 0 searches the whole log.
                    Assert.True(TestSupport.WaitFor(() => TestSupport.StubLogLinesSince(0).Any(line => line == "explorer.exe\t/select," + program), TimeSpan.FromSeconds(60)));
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
                // The viewer is stopped and waited for before its folder is deleted.
                viewer.Kill();
                viewer.WaitForExit();
                viewer.Dispose();
                // Passing false lets the deletion go through without an error when the key is
                // already gone.
                Registry.LocalMachine.DeleteSubKeyTree(UninstallRoot + "\\" + keyName, false);
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// A queue run raises the restart guard before its worker starts and releases it when the
        /// run ends, as the log shows.
        /// </summary>
        [Fact]
        public void QueueRunHoldsTheRestartGuardForTheRun()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            string reportPath = null;
            try
            {
                using (MainForm main = new MainForm())
                using (UninstallerForm uninstaller = new UninstallerForm(main))
                {
                    InstalledApplication app = new InstalledApplication
                    {
                        DisplayName = "Guard Test Tool",
                        Publisher = "Guard Test Labs",
                        Type = "Desktop",
                        UninstallString = "guardtest-uninstall.exe /remove",
                    };
                    // Index 1 is the number that the "Queue item 1" log line below refers to.
                    UninstallQueueEntry entry = new UninstallQueueEntry { Index = 1, App = app, Action = "Normal uninstall" };
                    using (UninstallQueueForm queue = new UninstallQueueForm(uninstaller, new List<UninstallQueueEntry> { entry }, false, false, false, false, string.Empty, string.Empty))
                    {
                        queue.Show();
                        TestSupport.FindButton(queue, "Start Queue").PerformClick();
                        // The Close button becomes enabled once the run has finished, so waiting
                        // for it waits for the worker.
                        Assert.True(TestSupport.WaitFor(() => TestSupport.FindButton(queue, "Close").Enabled, TimeSpan.FromSeconds(60)));
                        queue.Close();
                    }

                    // On failure the message shows the entry's status and its message.
                    Assert.True(entry.Status == "Launched", entry.Status + ": " + entry.Message);
                    // The main form's log is the single text box whose text contains
                    // "[Uninstaller]".
                    string[] log = TestSupport.FindControls<TextBox>(main).Single(box => box.Text.Contains("[Uninstaller]")).Lines;
                    int enabled = Array.FindIndex(log, line => line.Contains("Temporary restart guard enabled for uninstall queue."));
                    int ran = Array.FindIndex(log, line => line.Contains("Queue item 1 launched/completed: Guard Test Tool."));
                    int released = Array.FindIndex(log, line => line.Contains("Temporary restart guard released."));
                    // FindIndex gives -1 for a missing line. enabled >= 0 together with the strict
                    // order enabled < ran < released also proves the other two lines were found,
                    // since ran is then at least 1 and released at least 2.
                    Assert.True(enabled >= 0 && enabled < ran && ran < released, string.Join(Environment.NewLine, log));
                    string saved = log.FirstOrDefault(line => line.Contains("Saved uninstall queue report to "));
                    // 32 is the length of "Saved uninstall queue report to ", so the substring is
                    // the path that follows it.
                    reportPath = saved == null ? null : saved.Substring(saved.IndexOf("Saved uninstall queue report to ", StringComparison.Ordinal) + 32).Trim();
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
                // reportPath stays null when the test stopped before reading the log, and then
                // nothing is deleted.
                if (!string.IsNullOrEmpty(reportPath))
                {
                    File.Delete(reportPath);
                    // The report's .json sibling is removed too.
                    File.Delete(Path.ChangeExtension(reportPath, ".json"));
                }
            }
        }

        /// <summary>
        /// The whole --smoke-test of the built program, run as a user runs it: every check the
        /// program holds must pass.
        /// </summary>
        [Fact]
        public void SmokeTestPassesEveryCheck()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" --smoke-test")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process smoke = Process.Start(start))
            {
                // Standard error is read in the background while standard output is read here, so
                // neither redirected pipe can fill up and stall the child.
                System.Threading.Tasks.Task<string> error = smoke.StandardError.ReadToEndAsync();
                string output = smoke.StandardOutput.ReadToEnd();
                // 900000 ms is 15 minutes; a run that takes longer is killed and fails the assert
                // below.
                bool exited = smoke.WaitForExit(900000);
                if (!exited)
                {
                    smoke.Kill();
                }

                // Both streams go into the failure message.
                Assert.True(exited && smoke.ExitCode == 0, output + error.Result);
                Assert.Contains("Smoke test passed.", output);
            }
        }
    }
}
