/*
 * Plans an uninstall run for the checked applications and shows it in a modal queue form.
 * UninstallSelected asks for confirmation, then BuildUninstallQueueEntries turns each app into an
 * entry with a lane rank, a collision key and preflight notes. ApplyQueueLaneOrdering then sorts
 * the entries so each collision group stays together and runs at the lane of its most cautious
 * member. Preflight notes draw on AnalyzeUninstallCommand, which names the command's installer
 * engine and gathers warnings, and on process matching with a ScoreHunterMatch threshold of 64;
 * CloseRunningProcessesForApp uses the same matching to ask windows to close. Internal
 * pass-throughs expose commands and analysis to the queue, and WriteUninstallRunReport saves a
 * timestamped report.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace EvteZo
{
    internal sealed partial class UninstallerForm : Form
    {
        /// <summary>
        /// Works on the selected row, not the checked ones, and returns null when no row is
        /// selected.
        /// </summary>
        private InstalledApplication GetFocusedApp()
        {
            if (appsListView.SelectedItems.Count == 0)
            {
                return null;
            }

            // The row's Tag must hold an InstalledApplication, or this cast throws; a null Tag
            // yields null.
            return (InstalledApplication)appsListView.SelectedItems[0].Tag;
        }

        /// <summary>
        /// Shared by normal and quiet uninstall. It works on the checked apps, adds an extra
        /// warning when any are Microsoft, system or update entries, and builds the queue only
        /// after a Yes answer. The option checkboxes are read when the queue is created, so the
        /// queue form gets a snapshot of them.
        /// </summary>
        private void UninstallSelected(bool quiet)
        {
            List<InstalledApplication> selected = GetCheckedApps();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "Pick one or more applications first.", "Nothing selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // An app with several of these flags still counts once, because Count tests each app
            // against the whole condition.
            int critical = selected.Count(delegate(InstalledApplication app)
            {
                return app.IsMicrosoft || app.IsSystemComponent || app.IsUpdate || app.IsWindowsFeature || app.IsWindowsUpdate;
            });

            string mode = quiet ? "quiet uninstall" : "uninstall";
            string prompt = "Run " + mode + " for " + selected.Count + " selected app(s)?";
            if (critical > 0)
            {
                prompt += Environment.NewLine + Environment.NewLine + critical + " selected entry/entries are Microsoft, system, or update related. Be very sure before continuing.";
            }

            prompt += Environment.NewLine + Environment.NewLine + "Close apps you care about first. Some uninstallers may still show prompts.";

            DialogResult confirm = MessageBox.Show(this, prompt, "Confirm uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // Any answer other than Yes is logged as a cancellation, and no queue is built.
            if (confirm != DialogResult.Yes)
            {
                Log("Uninstall cancelled by user.", "WARN");
                return;
            }

            bool createRestorePoint = createRestorePointCheckBox.Checked;
            bool scanLeftovers = scanLeftoversAfterUninstallCheckBox.Checked;
            // Entries come back already sorted by lane, so the queue form receives them in run
            // order.
            List<UninstallQueueEntry> queueEntries = BuildUninstallQueueEntries(selected, quiet);
            // The form is disposed as soon as its modal dialog returns.
            using (UninstallQueueForm queue = new UninstallQueueForm(this, queueEntries, quiet, createRestorePoint, scanLeftovers, closeRunningBeforeUninstallCheckBox.Checked, queuePreUninstallCommand, queuePostUninstallCommand))
            {
                queue.ShowDialog(this);
            }
        }

        /// <summary>
        /// Makes two passes over the selection. The first pass counts how many selected apps share
        /// each collision key, compared case-insensitively. The second pass uses that group size
        /// for the label and notes of each entry. For example, two apps keyed "Msi:{X}" and one
        /// keyed "Path:c:\app" give counts 2 and 1, so the first two are labelled "Shared Msi (2)"
        /// and the third "Unique". Index and OriginalSelectionIndex both start as the 1-based
        /// selection order. The sort later renumbers Index but keeps OriginalSelectionIndex.
        /// </summary>
        private List<UninstallQueueEntry> BuildUninstallQueueEntries(List<InstalledApplication> selected, bool quiet)
        {
            List<UninstallQueueEntry> entries = new List<UninstallQueueEntry>();
            // Each key is computed once and cached per app, so the second pass reuses it instead
            // of calling BuildUninstallCollisionKey again.
            Dictionary<InstalledApplication, string> keyLookup = new Dictionary<InstalledApplication, string>();
            Dictionary<string, int> collisionCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (InstalledApplication app in selected)
            {
                string collisionKey = BuildUninstallCollisionKey(app);
                keyLookup[app] = collisionKey;
                int count;
                collisionCounts.TryGetValue(collisionKey, out count);
                collisionCounts[collisionKey] = count + 1;
            }

            int index = 1;
            foreach (InstalledApplication app in selected)
            {
                string collisionKey = keyLookup[app];
                int collisionCount = collisionCounts[collisionKey];
                UninstallQueueEntry entry = new UninstallQueueEntry();
                entry.Index = index;
                entry.OriginalSelectionIndex = index;
                entry.App = app;
                entry.Action = DescribeUninstallAction(app, quiet);
                entry.QueueLaneRank = BuildQueueLaneRank(app, quiet);
                entry.QueueLane = BuildQueueLaneLabel(entry.QueueLaneRank);
                entry.CollisionKey = collisionKey;
                entry.CollisionLabel = BuildCollisionLabel(collisionKey, collisionCount);
                entry.PreflightNotes = BuildUninstallPreflightNotes(app, quiet, collisionCount);
                entries.Add(entry);
                index++;
            }

            // Sorting comes last because it needs every entry's rank and collision key.
            ApplyQueueLaneOrdering(entries);
            return entries;
        }

        /// <summary>
        /// Each collision group gets the highest lane rank among its members and the earliest
        /// selection index among them. Entries sort by group rank, then by the group's first
        /// selection, then by their own selection index, so the members of a group stay next to
        /// each other. For example, take A (rank 10, key K, selected 1), B (rank 35, key L,
        /// selected 2) and C (rank 80, key K, selected 3). Group K gets rank 80 and group L gets
        /// 35, so the order becomes B, A, C.
        /// </summary>
        private static void ApplyQueueLaneOrdering(List<UninstallQueueEntry> entries)
        {
            // Null or single-entry lists need no sorting, and a single entry already has Index 1.
            if (entries == null || entries.Count <= 1)
            {
                return;
            }

            Dictionary<string, int> groupRanks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> groupFirstSelection = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (UninstallQueueEntry entry in entries)
            {
                // An entry without a collision key becomes its own one-member group, keyed by its
                // selection index, so it cannot join any other entry's group.
                string key = string.IsNullOrWhiteSpace(entry.CollisionKey) ? "Entry:" + entry.OriginalSelectionIndex.ToString(CultureInfo.InvariantCulture) : entry.CollisionKey;
                int rank;
                // Keeping the maximum rank means one risky member moves its whole group into the
                // later, more cautious lane.
                if (!groupRanks.TryGetValue(key, out rank) || entry.QueueLaneRank > rank)
                {
                    groupRanks[key] = entry.QueueLaneRank;
                }

                int firstSelection;
                // Keeping the minimum selection index places a group where its first-picked member
                // was selected.
                if (!groupFirstSelection.TryGetValue(key, out firstSelection) || entry.OriginalSelectionIndex < firstSelection)
                {
                    groupFirstSelection[key] = entry.OriginalSelectionIndex;
                }
            }

            // The comparer must rebuild exactly the same fallback key as the loop above, or the
            // dictionary lookups would not find it. List.Sort is not stable, so the last tie-break
            // on OriginalSelectionIndex is what keeps a deterministic selection order within a
            // group.
            entries.Sort(delegate(UninstallQueueEntry left, UninstallQueueEntry right)
            {
                string leftKey = string.IsNullOrWhiteSpace(left.CollisionKey) ? "Entry:" + left.OriginalSelectionIndex.ToString(CultureInfo.InvariantCulture) : left.CollisionKey;
                string rightKey = string.IsNullOrWhiteSpace(right.CollisionKey) ? "Entry:" + right.OriginalSelectionIndex.ToString(CultureInfo.InvariantCulture) : right.CollisionKey;

                int compare = groupRanks[leftKey].CompareTo(groupRanks[rightKey]);
                if (compare != 0)
                {
                    return compare;
                }

                compare = groupFirstSelection[leftKey].CompareTo(groupFirstSelection[rightKey]);
                if (compare != 0)
                {
                    return compare;
                }

                return left.OriginalSelectionIndex.CompareTo(right.OriginalSelectionIndex);
            });

            // Index is renumbered 1-based in run order; OriginalSelectionIndex is left as it was.
            for (int i = 0; i < entries.Count; i++)
            {
                entries[i].Index = i + 1;
            }
        }

        /// <summary>
        /// A lower rank runs earlier. Null gives 90, and Microsoft, system, update and feature
        /// entries give 80. Oculus, portable and orphan entries, and apps with no usable action for
        /// this mode, give 70. Otherwise a quiet run gives 10 for low-touch apps and 45 for the
        /// rest, and a normal run gives 20 and 35. For example, a normal run of an ordinary EXE
        /// without a quiet path ranks 35, "Standard".
        /// </summary>
        private static int BuildQueueLaneRank(InstalledApplication app, bool quiet)
        {
            if (app == null)
            {
                return 90;
            }

            // This check comes before the usable-action test, so a Microsoft entry with no command
            // still ranks 80, not 70.
            if (app.IsSystemComponent || app.IsMicrosoft || app.IsUpdate || app.IsWindowsUpdate || app.IsWindowsFeature)
            {
                return 80;
            }

            if (app.IsOculusApp || app.IsPortableCandidate || app.IsOrphanCandidate || !HasUsableUninstallAction(app, quiet))
            {
                return 70;
            }

            // In quiet mode a low-touch app leads the queue at 10. Any other app drops to 45,
            // "Prompted fallback", behind normal-mode standard entries.
            if (quiet)
            {
                return IsLowTouchQueueAction(app) ? 10 : 45;
            }

            return IsLowTouchQueueAction(app) ? 20 : 35;
        }

        /// <summary>
        /// Startup, Store and package-manager entries count as low-touch before any other flag is
        /// checked. A Store app also flagged as Steam therefore stays low-touch. Otherwise an app
        /// qualifies when it publishes a quiet-uninstall flag or GetQuietUninstallCommand yields a
        /// command for it.
        /// </summary>
        private static bool IsLowTouchQueueAction(InstalledApplication app)
        {
            if (app == null)
            {
                return false;
            }

            if (app.IsStartupEntry || app.IsStoreApp || app.IsPackageManagerEntry)
            {
                return true;
            }

            if (app.IsSteamGame || app.IsWindowsFeature || app.IsWindowsUpdate || app.IsOculusApp || app.IsPortableCandidate)
            {
                return false;
            }

            return app.HasQuietUninstall || !string.IsNullOrWhiteSpace(GetQuietUninstallCommand(app));
        }

        /// <summary>
        /// Each bucket is inclusive of its upper bound, so a rank BuildQueueLaneRank does not
        /// return, such as 50, still falls into the next bucket, "Manual follow-up". Anything above
        /// 80, including the 90 used for null apps, is "Review".
        /// </summary>
        private static string BuildQueueLaneLabel(int rank)
        {
            if (rank <= 10)
            {
                return "Low-touch first";
            }
            if (rank <= 20)
            {
                return "Quiet option";
            }
            if (rank <= 35)
            {
                return "Standard";
            }
            if (rank <= 45)
            {
                return "Prompted fallback";
            }
            if (rank <= 70)
            {
                return "Manual follow-up";
            }
            if (rank <= 80)
            {
                return "Caution";
            }

            return "Review";
        }

        /// <summary>
        /// Builds a key that should be the same for selected entries that act on the same installed
        /// thing. Sources are tried from strongest to weakest: duplicate group, MSI product code,
        /// package id, platform ids, startup path, install folder, an executable's folder, entry
        /// locator, then display name. The first non-empty source wins, so two apps with the same
        /// product code collide even when their folders differ. The "Prefix:" part keeps sources
        /// apart and is what BuildCollisionLabel shows.
        /// </summary>
        private static string BuildUninstallCollisionKey(InstalledApplication app)
        {
            if (app == null)
            {
                return "Entry:unknown";
            }

            if (!string.IsNullOrWhiteSpace(app.DuplicateGroupKey))
            {
                return "Duplicate:" + app.DuplicateGroupKey.Trim();
            }

            string productCode = FindMsiProductCode(app);
            if (!string.IsNullOrWhiteSpace(productCode))
            {
                // Upper-casing only normalizes the stored text; the dictionaries that group keys
                // already ignore case.
                return "Msi:" + productCode.ToUpperInvariant();
            }

            if (app.IsPackageManagerEntry && !string.IsNullOrWhiteSpace(app.PackageManagerId))
            {
                // A package entry without a manager name falls back to the literal "manager", so
                // ids from unnamed managers share one namespace.
                return "Package:" + FirstNonEmpty(app.PackageManagerName, "manager", "manager") + ":" + app.PackageManagerId.Trim();
            }

            if (app.IsStoreApp)
            {
                return "Store:" + FirstNonEmpty(app.StorePackageFullName, app.DisplayName, app.Id);
            }

            if (app.IsSteamGame)
            {
                return "Steam:" + FirstNonEmpty(app.SteamAppId, app.DisplayName, app.Id);
            }

            if (app.IsOculusApp)
            {
                return "Oculus:" + FirstNonEmpty(app.OculusAppId, app.DisplayName, app.Id);
            }

            if (app.IsWindowsFeature)
            {
                return "Feature:" + FirstNonEmpty(app.WindowsFeatureName, app.DisplayName, app.Id);
            }

            if (app.IsWindowsUpdate)
            {
                return "Update:" + FirstNonEmpty(app.WindowsUpdateId, app.DisplayName, app.Id);
            }

            if (app.IsStartupEntry)
            {
                return "Startup:" + FirstNonEmpty(app.StartupShortcutPath, app.RegistryPath, app.DisplayName);
            }

            // A normalized, lower-cased install folder lets the same folder written in different
            // ways or cases form one group.
            string installPath = NormalizeDirectoryPath(app.InstallLocation);
            if (!string.IsNullOrWhiteSpace(installPath))
            {
                return "Path:" + installPath.ToLowerInvariant();
            }

            // The portable path is tried first, then the executable named in the uninstall string,
            // then the display-icon path. A path SafeGetDirectoryName cannot split gives empty
            // text and moves on to the locator.
            string executable = FirstNonEmpty(app.PortableExecutablePath, ExtractExecutablePath(app.UninstallString), ExtractExecutablePath(app.DisplayIcon));
            string executableParent = SafeGetDirectoryName(executable);
            if (!string.IsNullOrWhiteSpace(executableParent))
            {
                return "Path:" + NormalizeDirectoryPath(executableParent).ToLowerInvariant();
            }

            string locator = EntryLocator(app);
            if (!string.IsNullOrWhiteSpace(locator))
            {
                return "Entry:" + locator.Trim();
            }

            // This is the last resort when nothing else identifies the entry; entries with equal
            // display names collide here.
            return "App:" + FirstNonEmpty(app.DisplayName, app.RawDisplayName, app.Id);
        }

        /// <summary>
        /// Example: key "Msi:ABC" with count 3 gives "Shared Msi (3)". A key with no colon after
        /// its first character uses "Shared" as the prefix.
        /// </summary>
        private static string BuildCollisionLabel(string collisionKey, int collisionCount)
        {
            if (collisionCount <= 1)
            {
                return "Unique";
            }

            string value = collisionKey ?? string.Empty;
            int colon = value.IndexOf(':');
            string prefix = colon > 0 ? value.Substring(0, colon) : "Shared";
            return "Shared " + prefix + " (" + collisionCount + ")";
        }

        /// <summary>
        /// Builds one line of space-separated sentences. It starts with the lane label, then adds
        /// cautions by flag, a missing-action notice for the chosen mode, the command analysis
        /// warning, running processes and the group size. A null app gets a fixed message instead.
        /// </summary>
        private static string BuildUninstallPreflightNotes(InstalledApplication app, bool quiet, int collisionCount)
        {
            List<string> notes = new List<string>();
            if (app == null)
            {
                return "No application metadata was available.";
            }

            notes.Add("Queue lane: " + BuildQueueLaneLabel(BuildQueueLaneRank(app, quiet)) + ".");

            if (app.IsSystemComponent)
            {
                notes.Add("Caution: system component.");
            }
            if (app.IsWindowsUpdate)
            {
                notes.Add("Caution: Windows update removal can require a restart or be blocked by Windows.");
            }
            if (app.IsWindowsFeature)
            {
                notes.Add("Caution: Windows feature removal can affect dependent features.");
            }
            // The general Microsoft caution is added only when no more specific system, update or
            // feature caution was added above, so one entry does not get two overlapping cautions.
            if (app.IsMicrosoft && !app.IsSystemComponent && !app.IsWindowsUpdate && !app.IsWindowsFeature)
            {
                notes.Add("Caution: Microsoft entry.");
            }
            if (app.IsPackageManagerMirror)
            {
                notes.Add("Package-manager mirror; prefer the primary registered entry.");
            }
            if (app.IsDuplicateCandidate)
            {
                notes.Add("Duplicate metadata; confirm the intended entry.");
            }
            if (app.IsStale)
            {
                notes.Add("Stale entry; removal may only clean the list record.");
            }
            if (app.IsOrphanCandidate)
            {
                notes.Add("Orphan folder candidate; scan leftovers before deleting files.");
            }
            if (app.IsPortableCandidate)
            {
                notes.Add("Portable target has no registered uninstaller.");
            }
            if (app.IsOculusApp)
            {
                notes.Add("Oculus library entry has no reliable Windows uninstall command.");
            }
            if (app.IsSteamGame)
            {
                notes.Add("Steam uninstall opens Steam and may still need confirmation.");
            }
            // Only the mode in use is checked: quiet runs test the quiet action, and normal runs
            // test the normal one.
            if (quiet && !HasUsableUninstallAction(app, true))
            {
                notes.Add("No quiet uninstall action is available.");
            }
            else if (!quiet && !HasUsableUninstallAction(app, false))
            {
                notes.Add("No normal uninstall action is available.");
            }

            // For ordinary commands the analysis also checks the uninstaller file on disk, so
            // building notes touches the file system once per entry.
            string commandWarning = AnalyzeUninstallCommand(app, quiet).Warning;
            if (!string.IsNullOrWhiteSpace(commandWarning))
            {
                notes.Add(commandWarning);
            }

            // This enumerates every running process for each entry, so preflight work grows with
            // selection size times process count.
            string running = DescribeRunningProcessesForApp(app);
            if (!string.IsNullOrWhiteSpace(running))
            {
                notes.Add("Running now: " + running + ". Close before uninstalling if possible.");
            }

            if (collisionCount > 1)
            {
                notes.Add("Collision group has " + collisionCount + " selected entries; the queue runs them sequentially.");
            }

            if (notes.Count == 0)
            {
                notes.Add("Ready.");
            }

            return string.Join(" ", notes.ToArray());
        }

        /// <summary>
        /// Lists at most four matching processes, joined with commas, or returns empty text when
        /// none match.
        /// </summary>
        private static string DescribeRunningProcessesForApp(InstalledApplication app)
        {
            List<string> names = FindRunningProcessesForApp(app, 4);
            return names.Count == 0 ? string.Empty : string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Scores each running process against the app and keeps those scoring 64 or more, stopping
        /// at maxMatches. The process name is passed as both the name and title arguments because
        /// no window title is read here. Labels look like "name (1234) via X", or "PID 1234" when
        /// the name is blank. A process that throws while being read, for example one that has
        /// exited or denies access, is skipped. Each visited Process object is disposed in the
        /// finally block.
        /// </summary>
        private static List<string> FindRunningProcessesForApp(InstalledApplication app, int maxMatches)
        {
            List<string> matches = new List<string>();
            if (app == null)
            {
                return matches;
            }

            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    string name = process.ProcessName;
                    string executable = GetProcessExecutablePath(process);
                    string matchedName;
                    // 64 is the match threshold; CloseRunningProcessesForApp uses the same value
                    // so both report the same processes.
                    int score = ScoreHunterMatch(app, executable, name, name, out matchedName);
                    if (score < 64)
                    {
                        continue;
                    }

                    string label = string.IsNullOrWhiteSpace(name) ? "PID " + process.Id.ToString(CultureInfo.InvariantCulture) : name + " (" + process.Id.ToString(CultureInfo.InvariantCulture) + ")";
                    if (!string.IsNullOrWhiteSpace(matchedName))
                    {
                        label += " via " + matchedName;
                    }
                    matches.Add(label);
                    if (matches.Count >= maxMatches)
                    {
                        break;
                    }
                }
                catch
                {
                }
                finally
                {
                    process.Dispose();
                }
            }

            return matches;
        }

        /// <summary>
        /// Asks matching processes to close and reports what happened. Each visited process except
        /// this program's own is scored by name, executable and main window title. For each match
        /// that has a main window, it sends a close request and waits CloseRunningWaitMilliseconds
        /// for the process to exit. Windowless processes and failed requests are only listed, and
        /// no process is forcibly ended here. It stops after 8 matches. A result reads like
        /// "matched 2; requested close 2; exited 1; still running: app (42).", with at most four
        /// names per list.
        /// </summary>
        internal string CloseRunningProcessesForApp(InstalledApplication app)
        {
            if (app == null)
            {
                return "No application metadata was available.";
            }

            int currentProcessId = Process.GetCurrentProcess().Id;
            int matched = 0;
            int requested = 0;
            int exited = 0;
            List<string> stillRunning = new List<string>();
            List<string> noVisibleWindow = new List<string>();
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    // Skipping this program's own process keeps it from asking its own window to
                    // close.
                    if (process.Id == currentProcessId)
                    {
                        continue;
                    }

                    string name = process.ProcessName;
                    string executable = GetProcessExecutablePath(process);
                    string title = string.Empty;
                    // The title is read in its own try block so that a failure leaves the title
                    // empty instead of dropping the process from matching.
                    try
                    {
                        title = process.MainWindowTitle;
                    }
                    catch
                    {
                    }

                    string matchedName;
                    int score = ScoreHunterMatch(app, executable, name, title, out matchedName);
                    if (score < 64)
                    {
                        continue;
                    }

                    matched++;
                    string label = string.IsNullOrWhiteSpace(name) ? "PID " + process.Id.ToString(CultureInfo.InvariantCulture) : name + " (" + process.Id.ToString(CultureInfo.InvariantCulture) + ")";
                    // A zero handle means there is no main window to send a close message to, so
                    // the process is listed as having no visible window.
                    if (process.MainWindowHandle == IntPtr.Zero)
                    {
                        noVisibleWindow.Add(label);
                    }
                    else if (process.CloseMainWindow())
                    {
                        requested++;
                        // This wait blocks the caller for up to CloseRunningWaitMilliseconds per
                        // matched window, and a process that times out is reported as still
                        // running.
                        if (process.WaitForExit(CloseRunningWaitMilliseconds))
                        {
                            exited++;
                        }
                        else
                        {
                            stillRunning.Add(label);
                        }
                    }
                    else
                    {
                        noVisibleWindow.Add(label);
                    }

                    // The cap counts every match, including windowless ones, so at most 8
                    // processes are handled per call.
                    if (matched >= 8)
                    {
                        break;
                    }
                }
                catch
                {
                }
                finally
                {
                    process.Dispose();
                }
            }

            if (matched == 0)
            {
                return "No matching running processes.";
            }

            List<string> parts = new List<string>();
            parts.Add("matched " + matched.ToString(CultureInfo.InvariantCulture));
            parts.Add("requested close " + requested.ToString(CultureInfo.InvariantCulture));
            parts.Add("exited " + exited.ToString(CultureInfo.InvariantCulture));
            if (stillRunning.Count > 0)
            {
                parts.Add("still running: " + string.Join(", ", stillRunning.Take(4).ToArray()));
            }
            if (noVisibleWindow.Count > 0)
            {
                parts.Add("no visible window: " + string.Join(", ", noVisibleWindow.Take(4).ToArray()));
            }

            return string.Join("; ", parts.ToArray()) + ".";
        }

        /// <summary>
        /// Decides whether the chosen mode has anything to run. Startup, feature, update, Steam and
        /// Store entries have dedicated actions and always count as usable, while Oculus and
        /// portable entries never do. The first matching check wins, so a Store app also flagged
        /// portable still counts as usable. Package-manager entries need their own published string
        /// for the mode, with no inference. Other apps rely on the quiet or normal command getters.
        /// </summary>
        private static bool HasUsableUninstallAction(InstalledApplication app, bool quiet)
        {
            if (app == null)
            {
                return false;
            }

            if (app.IsStartupEntry || app.IsWindowsFeature || app.IsWindowsUpdate || app.IsSteamGame || app.IsStoreApp)
            {
                return true;
            }

            if (app.IsOculusApp || app.IsPortableCandidate)
            {
                return false;
            }

            if (app.IsPackageManagerEntry)
            {
                string packageCommand = quiet ? app.QuietUninstallString : app.UninstallString;
                return !string.IsNullOrWhiteSpace(packageCommand);
            }

            string command = quiet ? GetQuietUninstallCommand(app) : GetNormalUninstallCommand(app);
            return !string.IsNullOrWhiteSpace(command);
        }

        /// <summary>
        /// Special entry kinds return early with a fixed engine name and, where one exists, a fixed
        /// command, and their files are never checked. Ordinary commands record the product code,
        /// whether it was derived, and whether the command looks like repair or modify. They then
        /// collect warnings: an MSI maintenance command replaced by a product-code uninstall, an
        /// MSI entry without a code, a repair command without a code, a missing command (which
        /// returns early), and a missing executable.
        /// </summary>
        private static UninstallCommandAnalysis AnalyzeUninstallCommand(InstalledApplication app, bool quiet)
        {
            UninstallCommandAnalysis analysis = new UninstallCommandAnalysis();
            if (app == null)
            {
                analysis.Engine = "Unknown";
                analysis.Warning = "No application metadata was available.";
                return analysis;
            }

            if (app.IsStartupEntry)
            {
                analysis.Engine = "Startup entry disable";
                return analysis;
            }
            if (app.IsWindowsFeature)
            {
                analysis.Engine = "Windows optional feature";
                return analysis;
            }
            if (app.IsWindowsUpdate)
            {
                analysis.Engine = "Windows Update Standalone Installer";
                analysis.Command = "wusa.exe";
                return analysis;
            }
            if (app.IsStoreApp)
            {
                analysis.Engine = "Appx package removal";
                analysis.Command = "Remove-AppxPackage";
                return analysis;
            }
            if (app.IsSteamGame)
            {
                analysis.Engine = "Steam URI";
                analysis.Command = "steam://uninstall/" + app.SteamAppId;
                return analysis;
            }
            if (app.IsOculusApp)
            {
                analysis.Engine = "Oculus library entry";
                analysis.Warning = "No reliable Windows uninstall command is exposed.";
                return analysis;
            }
            if (app.IsPortableCandidate)
            {
                analysis.Engine = "Portable target";
                analysis.Warning = "Portable targets do not expose a registered uninstaller.";
                return analysis;
            }

            string command = quiet ? GetQuietUninstallCommand(app) : GetNormalUninstallCommand(app);
            analysis.Command = command ?? string.Empty;
            analysis.Engine = DescribeUninstallCommandEngine(command);
            // Quiet is "inferred" when a quiet command exists even though the app published no
            // quiet string, so the command came from GetQuietUninstallCommand.
            analysis.QuietInferred = quiet && string.IsNullOrWhiteSpace(app.QuietUninstallString) && !string.IsNullOrWhiteSpace(command);
            analysis.ProductCode = FindMsiProductCode(app);
            // For example, a product code found by FindMsiProductCode that appears in neither
            // published string is marked as derived.
            analysis.ProductCodeDerived = !string.IsNullOrWhiteSpace(analysis.ProductCode) && !ContainsIgnoreCase(app.UninstallString, analysis.ProductCode) && !ContainsIgnoreCase(app.QuietUninstallString, analysis.ProductCode);
            analysis.RepairOrModifyCommand = LooksLikeRepairOrModifyCommand(app.UninstallString) || LooksLikeRepairOrModifyCommand(command);
            if (!string.IsNullOrWhiteSpace(analysis.ProductCode) && LooksLikeMsiCommand(command))
            {
                analysis.Details = "MSI product code: " + analysis.ProductCode;
                if (LooksLikeMsiMaintenanceCommand(app.UninstallString))
                {
                    AddAnalysisWarning(analysis, "Published MSI command opens maintenance/repair; using product-code uninstall instead.");
                }
            }
            else if (app.Type.Equals("MSI", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(analysis.ProductCode))
            {
                AddAnalysisWarning(analysis, "MSI entry did not expose a product code; review before queueing.");
            }
            // A repair-like command is only flagged when no product code exists, because with a
            // code the product-code uninstall path is taken instead.
            if (analysis.RepairOrModifyCommand && string.IsNullOrWhiteSpace(analysis.ProductCode))
            {
                AddAnalysisWarning(analysis, "Published command appears to modify or repair, not uninstall.");
            }

            if (string.IsNullOrWhiteSpace(command))
            {
                AddAnalysisWarning(analysis, quiet ? "No quiet uninstall command is available." : "No uninstall command is available.");
                return analysis;
            }

            string executable = ExtractExecutablePath(command);
            analysis.ExecutablePath = executable;
            // Only rooted paths to non-system tools are checked on disk. In every other case
            // ExecutableExists is set to true so callers see no missing-file condition.
            if (ShouldCheckUninstallerExecutable(command, executable))
            {
                analysis.ChecksExecutablePath = true;
                analysis.ExecutableExists = File.Exists(executable);
                if (!analysis.ExecutableExists)
                {
                    AddAnalysisWarning(analysis, "Uninstaller executable appears missing: " + executable + ".");
                }
            }
            else
            {
                analysis.ExecutableExists = true;
            }

            // The inferred-quiet notice is added only when no other warning was raised, so it
            // appears only for commands with no other concern.
            if (analysis.Warning.Length == 0 && analysis.QuietInferred)
            {
                AddAnalysisWarning(analysis, "Quiet command is inferred from installer type; it was not explicitly published by the app.");
            }

            return analysis;
        }

        /// <summary>
        /// Appends trimmed text with a space separator. Empty warnings and text already contained
        /// in the current warning (ignoring case) are dropped, so repeated calls with the same
        /// message add it once.
        /// </summary>
        private static void AddAnalysisWarning(UninstallCommandAnalysis analysis, string warning)
        {
            if (analysis == null || string.IsNullOrWhiteSpace(warning))
            {
                return;
            }

            string text = warning.Trim();
            if (analysis.Warning.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return;
            }

            analysis.Warning = string.IsNullOrWhiteSpace(analysis.Warning) ? text : analysis.Warning + " " + text;
        }

        /// <summary>
        /// The order of the checks matters. MSI is recognized before any file-name pattern, and
        /// the generic uninstall.exe names are checked before unins*.exe is taken as Inno Setup.
        /// </summary>
        private static string DescribeUninstallCommandEngine(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return "No command";
            }

            // "lower" is used for substring tests over the whole command, while "file" holds only
            // the lower-cased file name of the extracted executable.
            string lower = command.ToLowerInvariant();
            string executable = ExtractExecutablePath(command);
            string file = Path.GetFileName(executable).ToLowerInvariant();
            if (LooksLikeMsiCommand(command) || file == "msiexec.exe")
            {
                return "MSI / Windows Installer";
            }
            if (file == "uninstall.exe" || file == "uninstaller.exe" || file == "uninst.exe")
            {
                // The "/s" test is a plain substring match, so switches such as "/silent" also
                // satisfy it. A generic name that passes none of these tests falls through to the
                // later patterns.
                if (lower.IndexOf("/s", StringComparison.OrdinalIgnoreCase) >= 0 || lower.IndexOf("\\uninstall.exe", StringComparison.OrdinalIgnoreCase) >= 0 || lower.IndexOf("\\uninst.exe", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "NSIS or vendor EXE";
                }
            }
            if (file.StartsWith("unins", StringComparison.OrdinalIgnoreCase) && file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return "Inno Setup";
            }
            // "setup.exe" is matched anywhere in the command, including inside arguments or folder
            // names.
            if (lower.IndexOf("installshield", StringComparison.OrdinalIgnoreCase) >= 0 || lower.IndexOf("setup.exe", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "InstallShield/vendor setup";
            }
            // Both parts are required, so an update.exe without "--uninstall" falls through to the
            // later checks.
            if (lower.IndexOf("update.exe", StringComparison.OrdinalIgnoreCase) >= 0 && lower.IndexOf("--uninstall", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Squirrel updater";
            }
            if (file == "rundll32.exe")
            {
                return "Windows DLL uninstall wrapper";
            }
            if (file == "cmd.exe" || file == "powershell.exe" || file == "pwsh.exe")
            {
                return "Shell wrapper";
            }
            // URI forms are checked last, after every file-name pattern.
            if (command.TrimStart().StartsWith("http:", StringComparison.OrdinalIgnoreCase)
                || command.TrimStart().StartsWith("https:", StringComparison.OrdinalIgnoreCase)
                || command.TrimStart().StartsWith("steam:", StringComparison.OrdinalIgnoreCase))
            {
                return "URI handler";
            }

            return "Vendor uninstall command";
        }

        /// <summary>
        /// Decides whether the uninstaller file should be checked for existence. It returns false
        /// for empty input, http, https and steam URIs, and well-known system tools found by file
        /// name: msiexec, wusa, rundll32, cmd and the PowerShell hosts. Relative paths such as a
        /// bare "uninstall.exe" also return false, because File.Exists would resolve them against
        /// the current directory.
        /// </summary>
        private static bool ShouldCheckUninstallerExecutable(string command, string executable)
        {
            if (string.IsNullOrWhiteSpace(command) || string.IsNullOrWhiteSpace(executable))
            {
                return false;
            }

            string trimmed = command.TrimStart();
            if (trimmed.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("https:", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("steam:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string file = Path.GetFileName(executable).ToLowerInvariant();
            if (file == "msiexec.exe" || file == "wusa.exe" || file == "rundll32.exe" || file == "cmd.exe" || file == "powershell.exe" || file == "pwsh.exe")
            {
                return false;
            }

            if (!IsRootedPath(executable))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns empty text for empty input, for a root such as "C:\" where GetDirectoryName
        /// gives null, and for any path that GetDirectoryName rejects with an exception.
        /// </summary>
        private static string SafeGetDirectoryName(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return string.Empty;
                }

                return Path.GetDirectoryName(path) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// These internal pass-throughs let the queue form reuse the private static helpers and get
        /// the same results the planner used.
        /// </summary>
        internal static string GetEntryLocatorForQueue(InstalledApplication app)
        {
            return EntryLocator(app);
        }

        internal static string GetNormalCommandForQueue(InstalledApplication app)
        {
            return GetNormalUninstallCommand(app);
        }

        internal static string GetQuietCommandForQueue(InstalledApplication app)
        {
            return GetQuietUninstallCommand(app);
        }

        internal static UninstallCommandAnalysis AnalyzeCommandForQueue(InstalledApplication app, bool quiet)
        {
            return AnalyzeUninstallCommand(app, quiet);
        }

        /// <summary>
        /// Builds the text stored as an entry's Action. Entries handled by dedicated mechanisms get
        /// a fixed phrase; others get the raw command for the mode, which may be empty. The first
        /// matching flag decides the wording. The app must not be null, since its members are read
        /// without a check.
        /// </summary>
        private static string DescribeUninstallAction(InstalledApplication app, bool quiet)
        {
            if (app.IsStartupEntry)
            {
                return "Disable startup entry";
            }
            if (app.IsWindowsFeature)
            {
                return "Disable Windows feature: " + app.WindowsFeatureName;
            }
            if (app.IsWindowsUpdate)
            {
                return "Uninstall Windows update: " + app.WindowsUpdateId + (quiet ? " quietly" : string.Empty);
            }
            if (app.IsSteamGame)
            {
                return "Open Steam uninstall URI: steam://uninstall/" + app.SteamAppId;
            }
            if (app.IsOculusApp)
            {
                return "No reliable Windows uninstall command; use Oculus app first";
            }
            if (app.IsPortableCandidate)
            {
                return "No registered uninstaller; use leftover scan/delete for portable folder";
            }
            if (app.IsPackageManagerEntry)
            {
                return quiet ? app.QuietUninstallString : app.UninstallString;
            }
            if (app.IsStoreApp)
            {
                return "Remove Appx package: " + app.StorePackageFullName;
            }

            return quiet ? GetQuietUninstallCommand(app) : GetNormalUninstallCommand(app);
        }

        /// <summary>
        /// Writes the run report as UTF-8 text without a byte-order mark into the uninstaller log
        /// folder. When JSON is supplied, it also writes a sibling .json file with the same base
        /// name. It returns the .txt path. File names follow "uninstall-run-yyyyMMdd-HHmmss" in
        /// local time, so two runs within the same second write to the same files.
        /// </summary>
        private static string WriteUninstallRunReport(List<string> lines, string json)
        {
            string folder = GetUninstallerLogDirectory();
            // CreateDirectory does nothing when the folder already exists, so it is safe to call
            // before every report.
            Directory.CreateDirectory(folder);
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string basePath = Path.Combine(folder, "uninstall-run-" + stamp);
            string txtPath = basePath + ".txt";
            string jsonPath = basePath + ".json";
            File.WriteAllLines(txtPath, lines.ToArray(), new UTF8Encoding(false));
            if (!string.IsNullOrWhiteSpace(json))
            {
                File.WriteAllText(jsonPath, json, new UTF8Encoding(false));
            }

            return txtPath;
        }
    }
}
