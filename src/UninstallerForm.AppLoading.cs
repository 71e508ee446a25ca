/*
 * Builds the uninstaller's application list and runs uninstall plans in automation mode.
 * LoadInstalledApplications fills one list from the uninstall registry keys, Appx packages,
 * startup locations and further sources. All sources share one case-insensitive id set, so an
 * entry already seen is skipped. The list is then normalized, checked for duplicates and sorted by
 * name. MSI entries are enriched from the installer's UserData keys through a packed product code
 * and a component inventory that is built once and cached under a lock.
 * ExecuteAutomationUninstallPlan walks a plan in order and throws on the first entry it cannot
 * uninstall.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using static EvteZo.MainForm;

namespace EvteZo {
    internal sealed partial class UninstallerForm : Form
    {
        /// <summary>
        /// Apps are processed in list order. An exception stops the loop, so apps earlier in the
        /// list are already removed when a later one fails. The quiet flag picks which command is
        /// read, and it is passed to the usability check.
        /// </summary>
        private static void ExecuteAutomationUninstallPlan(List<InstalledApplication> apps, bool quiet)
        {
            for (int index = 0; index < apps.Count; index++)
            {
                InstalledApplication app = apps[index];
                // The check runs before anything is executed for this app, so an entry without an
                // action stops the plan without touching it.
                if (!HasUsableUninstallAction(app, quiet))
                    throw new InvalidOperationException("No usable uninstall action for " + app.DisplayName + ".");

                // The command is chosen before the type branches, but only the desktop branch uses
                // it. The Store branch overwrites it, the feature branch runs UninstallString, and
                // the Steam branch ignores it.
                string command = quiet ? GetQuietUninstallCommand(app) : GetNormalUninstallCommand(app);
                if (app.IsStoreApp)
                {
                    // The package is matched by exact PackageFullName across all users. The name
                    // is escaped so it stays inside the single-quoted PowerShell literal.
                    // -ErrorAction Stop turns a removal error into a terminating error instead of
                    // letting the pipeline continue.
                    command = "Get-AppxPackage -AllUsers | Where-Object { $_.PackageFullName -eq '" + EscapePowerShellSingleQuoted(app.StorePackageFullName) + "' } | Remove-AppxPackage -ErrorAction Stop";
                    CommandResult storeResult = RunPowerShellCapture(command, UninstallCommandTimeoutMilliseconds);
                    // The failure text is built by FirstNonEmpty from the error stream, then the
                    // output, then the exit-code text. For example, exit code 5 with empty error
                    // and output yields "exit 5".
                    if (storeResult.ExitCode != 0)
                        throw new InvalidOperationException("Store uninstall failed for " + app.DisplayName + ": " + FirstNonEmpty(storeResult.Error, storeResult.Output, "exit " + storeResult.ExitCode.ToString(CultureInfo.InvariantCulture)));
                }
                else if (app.IsWindowsFeature)
                {
                    // For Windows features, UninstallString already holds a complete PowerShell
                    // command, so it is run as-is.
                    CommandResult featureResult = RunPowerShellCapture(app.UninstallString, UninstallCommandTimeoutMilliseconds);
                    if (featureResult.ExitCode != 0)
                        throw new InvalidOperationException("Feature disable failed for " + app.DisplayName + ": " + FirstNonEmpty(featureResult.Error, featureResult.Output, "exit " + featureResult.ExitCode.ToString(CultureInfo.InvariantCulture)));
                }
                else if (app.IsSteamGame && !string.IsNullOrWhiteSpace(app.SteamAppId))
                {
                    Process.Start(new ProcessStartInfo("steam://uninstall/" + app.SteamAppId) { UseShellExecute = true });
                }
                else
                {
                    // Desktop, MSI and startup entries all need a non-empty command here,
                    // whichever of the quiet or normal strings was chosen.
                    if (string.IsNullOrWhiteSpace(command)) throw new InvalidOperationException("No command for " + app.DisplayName + ".");
                    CommandResult commandResult = RunShellCommand(command, UninstallCommandTimeoutMilliseconds);
                    if (commandResult.ExitCode != 0)
                        throw new InvalidOperationException("Uninstall command failed for " + app.DisplayName + ": " + FirstNonEmpty(commandResult.Error, commandResult.Output, "exit " + commandResult.ExitCode.ToString(CultureInfo.InvariantCulture)));
                }
            }
        }

        /// <summary>
        /// Returns two synthetic entries for a smoke run: a stale desktop entry with an MSI product
        /// code and quiet uninstall, and an entry marked IsMicrosoft. On each, the raw properties
        /// are assigned first, then the flag, removal status, rating and recommendation builders
        /// are called in that order.
        /// </summary>
        private static List<InstalledApplication> BuildAutomationSmokeApplications()
        {
            InstalledApplication sampleBloat = new InstalledApplication();
            sampleBloat.DisplayName = "Automation Bloat Sample";
            sampleBloat.Publisher = "Solbevia Labs";
            sampleBloat.Type = "Desktop";
            sampleBloat.UninstallString = "MsiExec.exe /I{AAAAAAAA-AAAA-AAAA-AAAA-AAAAAAAAAAAA}";
            sampleBloat.MsiProductCode = "{AAAAAAAA-AAAA-AAAA-AAAA-AAAAAAAAAAAA}";
            sampleBloat.HasQuietUninstall = true;
            sampleBloat.IsStale = true;
            sampleBloat.Flags = BuildFlags(sampleBloat);
            sampleBloat.RemovalStatus = BuildRemovalStatus(sampleBloat);
            sampleBloat.AppRating = BuildApplicationRating(sampleBloat);
            sampleBloat.Recommendation = BuildApplicationRecommendation(sampleBloat);

            InstalledApplication sampleProtected = new InstalledApplication();
            sampleProtected.DisplayName = "Microsoft Protected Sample";
            sampleProtected.Publisher = "Microsoft Corporation";
            sampleProtected.Type = "Desktop";
            sampleProtected.IsMicrosoft = true;
            sampleProtected.Flags = BuildFlags(sampleProtected);
            sampleProtected.RemovalStatus = BuildRemovalStatus(sampleProtected);
            sampleProtected.AppRating = BuildApplicationRating(sampleProtected);
            sampleProtected.Recommendation = BuildApplicationRecommendation(sampleProtected);

            return new List<InstalledApplication>(new InstalledApplication[] { sampleBloat, sampleProtected });
        }

        /// <summary>
        /// Matches whole arguments only, ignoring case, so "/Quiet" matches "/quiet" but "/quiet=1"
        /// does not. A null array gives false.
        /// </summary>
        private static bool HasAutomationSwitch(string[] args, string name)
        {
            return args != null && args.Any(delegate (string arg) { return arg.Equals(name, StringComparison.OrdinalIgnoreCase); });
        }

        /// <summary>
        /// Accepts both "name value" and "name=value" forms, and the first match wins. For example,
        /// {"--out", "a.json"} and {"--out=a.json"} both return "a.json". A name given as the last
        /// argument with nothing after it is skipped, and the search continues.
        /// </summary>
        private static string FirstAutomationOption(string[] args, string name, string fallback)
        {
            if (args == null) return fallback;
            for (int index = 0; index < args.Length; index++)
            {
                // Null elements are treated as empty so the comparisons below cannot fail on them.
                string current = args[index] ?? string.Empty;
                if (current.Equals(name, StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
                    return args[index + 1] ?? fallback;
                if (current.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                    return current.Substring(name.Length + 1);
            }
            return fallback;
        }

        private static void TryWriteConsoleLine(string message)
        {
            try { Console.WriteLine(message); }
            catch { /* GUI-hosted runs may not have a console handle. */ }
        }

        private static string Json(string value)
        {
            StringBuilder builder = new StringBuilder();
            string safe = value ?? string.Empty;
            for (int index = 0; index < safe.Length; index++)
            {
                char c = safe[index];
                if (c == '\\') builder.Append("\\\\");
                else if (c == '"') builder.Append("\\\"");
                else if (c == '\r') builder.Append("\\r");
                else if (c == '\n') builder.Append("\\n");
                else if (c == '\t') builder.Append("\\t");
                else if (char.IsControl(c)) builder.Append("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Source order matters: a source that produces an id already in the set adds nothing, so
        /// earlier sources win. Normalization runs on every entry before duplicate marking, and
        /// sorting comes last.
        /// </summary>
        private static List<InstalledApplication> LoadInstalledApplications()
        {
            List<InstalledApplication> apps = new List<InstalledApplication>();
            // Ids are compared ignoring case, so registry paths differing only in case count as
            // one entry.
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddRegistryApplications(apps, ids, RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "Registry 64-bit");
            AddRegistryApplications(apps, ids, RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "Registry 32-bit");
            AddRegistryApplications(apps, ids, RegistryHive.CurrentUser, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "Current user");
            AddRegistryApplications(apps, ids, RegistryHive.CurrentUser, RegistryView.Registry32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "Current user 32-bit");
            AddStoreApplications(apps, ids);
            AddStartupEntries(apps, ids);
            AddSteamApplications(apps, ids);
            AddOculusApplications(apps, ids);
            AddChocolateyApplications(apps, ids);
            AddWingetApplications(apps, ids);
            AddWindowsFeatures(apps, ids);
            AddWindowsUpdates(apps, ids);
            AddPortableApplications(apps, ids);
            foreach (InstalledApplication application in apps) NormalizeApplicationMetadata(application);
            MarkDuplicateAndMirroredEntries(apps);
            // The sort compares display names with current-culture, case-insensitive rules.
            // List.Sort is not stable, so entries with equal names may appear in any order.
            apps.Sort(delegate(InstalledApplication left, InstalledApplication right)
            {
                return string.Compare(left.DisplayName, right.DisplayName, StringComparison.CurrentCultureIgnoreCase);
            });
            return apps;
        }

        /// <summary>
        /// Turns each uninstall subkey with a DisplayName into an entry. A failure on one subkey is
        /// caught inside the loop and skips only that subkey. A failure opening the root skips the
        /// whole source.
        /// </summary>
        private static void AddRegistryApplications(List<InstalledApplication> apps, HashSet<string> ids, RegistryHive hive, RegistryView view, string uninstallRoot, string source)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey uninstallKey = baseKey.OpenSubKey(uninstallRoot, false))
                {
                    if (uninstallKey == null) return;
                    foreach (string subKeyName in uninstallKey.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey subKey = uninstallKey.OpenSubKey(subKeyName, false))
                            {
                                if (subKey == null) continue;
                                string displayName = ReadString(subKey, "DisplayName");
                                // Subkeys without a display name, such as component or patch
                                // records, are not listed.
                                if (string.IsNullOrWhiteSpace(displayName)) continue;
                                // The id combines hive, view and full subkey path, for example
                                // "LocalMachine|Registry64|SOFTWARE\...\Uninstall\AppKey".
                                string idPath = hive.ToString() + "|" + view.ToString() + "|" + uninstallRoot + "\\" + subKeyName;
                                if (ids.Contains(idPath)) continue;
                                ids.Add(idPath);
                                InstalledApplication app = new InstalledApplication();
                                app.Id = idPath;
                                app.DisplayName = displayName.Trim();
                                app.Publisher = ReadString(subKey, "Publisher");
                                app.DisplayVersion = ReadString(subKey, "DisplayVersion");
                                app.InstallDate = FormatInstallDate(ReadString(subKey, "InstallDate"));
                                app.InstallLocation = ExpandEnvironmentPath(ReadString(subKey, "InstallLocation"));
                                app.DisplayIcon = ExpandEnvironmentPath(ReadString(subKey, "DisplayIcon"));
                                app.UninstallString = ReadString(subKey, "UninstallString");
                                app.QuietUninstallString = ReadString(subKey, "QuietUninstallString");
                                app.Source = source;
                                // The WindowsInstaller value is passed alongside the key name and
                                // uninstall string to decide between MSI and Desktop.
                                app.Type = IsMsiEntry(subKeyName, app.UninstallString, ReadInt(subKey, "WindowsInstaller")) ? "MSI" : "Desktop";
                                app.EstimatedSize = FormatEstimatedSize(ReadLong(subKey, "EstimatedSize"));
                                app.RegistryHive = hive;
                                app.RegistryView = view;
                                app.RegistrySubKey = uninstallRoot + "\\" + subKeyName;
                                app.RegistryPath = RegistryHivePrefix(hive) + "\\" + app.RegistrySubKey;
                                // An entry counts as a system component when either
                                // SystemComponent or NoRemove equals 1.
                                app.IsSystemComponent = ReadInt(subKey, "SystemComponent") == 1 || ReadInt(subKey, "NoRemove") == 1;
                                app.IsUpdate = IsUpdateEntry(subKey);
                                // Besides the publisher check, names starting with "Microsoft " or
                                // "Windows " (with the trailing space) mark the entry as
                                // Microsoft.
                                app.IsMicrosoft = IsMicrosoftPublisher(app.Publisher) || app.DisplayName.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase) || app.DisplayName.StartsWith("Windows ", StringComparison.OrdinalIgnoreCase);
                                // An inferred quiet command is used only when the registry gives
                                // none.
                                if (string.IsNullOrWhiteSpace(app.QuietUninstallString)) app.QuietUninstallString = InferQuietUninstallCommand(app);
                                // MSI metadata is loaded before the quiet and stale checks. This
                                // way a product code, and an install location found through
                                // installer data, are in place when those checks run.
                                if (app.Type.Equals("MSI", StringComparison.OrdinalIgnoreCase)) HydrateMsiInstallMetadata(app);
                                // Quiet uninstall is available if a quiet string exists or an MSI
                                // product code can be found for the entry.
                                app.HasQuietUninstall = !string.IsNullOrWhiteSpace(app.QuietUninstallString) || FindMsiProductCode(app) != string.Empty;
                                app.IsStale = IsRegistryEntryStale(app);
                                app.Flags = BuildFlags(app);
                                apps.Add(app);
                            }
                        }
                        catch { /* Ignore odd uninstall keys. */ }
                    }
                }
            }
            catch { /* Ignore missing registry roots. */ }
        }

        /// <summary>
        /// Fills MSI-specific fields in two steps. It uses the product code in packed form, which
        /// the installer's UserData keys use as subkey names. Each step returns early when the code
        /// is missing or cannot be packed.
        /// </summary>
        private static void HydrateMsiInstallMetadata(InstalledApplication app)
        {
            string productCode = FindMsiProductCode(app);
            if (string.IsNullOrWhiteSpace(productCode)) return;
            app.MsiProductCode = productCode;
            string packedProductCode = PackMsiProductCode(productCode);
            if (string.IsNullOrWhiteSpace(packedProductCode)) return;

            HydrateMsiInstallProperties(app, packedProductCode);

            // The component inventory is shared by all MSI entries and is built only on first use.
            Dictionary<string, MsiComponentInventory> components = GetMsiComponentInventory();
            MsiComponentInventory inventory;
            if (components.TryGetValue(packedProductCode, out inventory))
            {
                app.MsiInstalledFileCount = inventory.FileCount;
                app.MsiInstalledFilesSummary = string.Join("; ", inventory.Roots.ToArray());
                // When the registry gave no install location, the first recorded component root is
                // used instead.
                if (string.IsNullOrWhiteSpace(app.InstallLocation) && inventory.Roots.Count > 0) app.InstallLocation = inventory.Roots[0];
            }
        }

        /// <summary>
        /// Searches the 64-bit view, then the 32-bit view, and every SID under UserData. Only the
        /// first matching InstallProperties key is used. It fills only fields that are still empty,
        /// so values from the uninstall key take precedence.
        /// </summary>
        private static void HydrateMsiInstallProperties(InstalledApplication app, string packedProductCode)
        {
            RegistryView[] views = new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryView view in views)
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey userDataKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData", false))
                    {
                        if (userDataKey == null) continue;
                        foreach (string sid in userDataKey.GetSubKeyNames())
                        {
                            using (RegistryKey productKey = userDataKey.OpenSubKey(sid + "\\Products\\" + packedProductCode + "\\InstallProperties", false))
                            {
                                if (productKey == null) continue;
                                string location = ExpandEnvironmentPath(ReadString(productKey, "InstallLocation"));
                                string package = ExpandEnvironmentPath(ReadString(productKey, "LocalPackage"));
                                string source = ExpandEnvironmentPath(ReadString(productKey, "InstallSource"));
                                // Only reached while InstallLocation is empty. An existing
                                // directory is preferred, otherwise the first non-empty value. For
                                // example, a missing "D:\Old" with an existing "C:\Setup" gives
                                // "C:\Setup".
                                if (string.IsNullOrWhiteSpace(app.InstallLocation)) app.InstallLocation = FirstExistingDirectory(location, source, app.InstallLocation);
                                if (string.IsNullOrWhiteSpace(app.MsiLocalPackage)) app.MsiLocalPackage = package;
                                if (string.IsNullOrWhiteSpace(app.DisplayIcon)) app.DisplayIcon = ExpandEnvironmentPath(ReadString(productKey, "DisplayIcon"));
                                if (string.IsNullOrWhiteSpace(app.EstimatedSize)) app.EstimatedSize = FormatEstimatedSize(ReadLong(productKey, "EstimatedSize"));
                                // Returning here ends both loops, so later SIDs and the 32-bit
                                // view are not read once a match is found.
                                return;
                            }
                        }
                    }
                }
                catch { /* Best-effort metadata only. */ }
            }
        }

        /// <summary>
        /// The lock ensures only one thread builds the inventory; later callers get the same cached
        /// dictionary.
        /// </summary>
        private static Dictionary<string, MsiComponentInventory> GetMsiComponentInventory()
        {
            lock (MsiComponentInventoryLock)
            {
                if (msiComponentInventoryCache == null) msiComponentInventoryCache = BuildMsiComponentInventory();
                return msiComponentInventoryCache;
            }
        }

        /// <summary>
        /// Maps each packed product code to the number of component paths it claims and a short
        /// list of their directories. The map is built by reading every SID's Components key in
        /// both registry views. Within a component key, each value name is a packed product code
        /// and each value's data is a path.
        /// </summary>
        private static Dictionary<string, MsiComponentInventory> BuildMsiComponentInventory()
        {
            Dictionary<string, MsiComponentInventory> inventory = new Dictionary<string, MsiComponentInventory>(StringComparer.OrdinalIgnoreCase);
            int entriesRead = 0;
            RegistryView[] views = new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryView view in views)
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey userDataKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData", false))
                    {
                        if (userDataKey == null) continue;
                        foreach (string sid in userDataKey.GetSubKeyNames())
                        {
                            using (RegistryKey componentsKey = userDataKey.OpenSubKey(sid + "\\Components", false))
                            {
                                if (componentsKey == null) continue;
                                foreach (string componentId in componentsKey.GetSubKeyNames())
                                {
                                    entriesRead++;
                                    // The count spans both views and all SIDs. Once the limit is
                                    // passed, the partial map is returned at once, and the
                                    // remaining components are never read.
                                    if (entriesRead > MsiComponentInventoryLimit) return inventory;
                                    using (RegistryKey componentKey = componentsKey.OpenSubKey(componentId, false))
                                    {
                                        if (componentKey == null) continue;
                                        foreach (string valueName in componentKey.GetValueNames())
                                        {
                                            // The value name, trimmed, becomes the product key, so
                                            // claims by the same product across many components
                                            // are collected together.
                                            AddMsiComponentPath(inventory, valueName.Trim(), Convert.ToString(componentKey.GetValue(valueName)));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { /* Component claims are optional installer metadata. */ }
            }
            return inventory;
        }

        /// <summary>
        /// Every claim whose path normalizes counts toward FileCount, including directory claims
        /// and repeats of the same path. Roots keep distinct directories, ignoring case, up to
        /// MsiComponentRootLimit.
        /// </summary>
        private static void AddMsiComponentPath(Dictionary<string, MsiComponentInventory> inventory, string packedProductCode, string rawPath)
        {
            if (string.IsNullOrWhiteSpace(packedProductCode)) return;
            string normalizedPath = NormalizeMsiComponentPath(rawPath);
            if (string.IsNullOrWhiteSpace(normalizedPath)) return;

            MsiComponentInventory current;
            if (!inventory.TryGetValue(packedProductCode, out current))
            {
                current = new MsiComponentInventory();
                inventory[packedProductCode] = current;
            }
            current.FileCount++;
            // A path that exists as a directory is kept; any other path is reduced to its parent
            // directory.
            string directory = Directory.Exists(normalizedPath) ? normalizedPath : SafeGetDirectoryName(normalizedPath);
            directory = NormalizeDirectoryPath(directory);
            if (!string.IsNullOrWhiteSpace(directory) && current.Roots.Count < MsiComponentRootLimit && !current.Roots.Contains(directory, StringComparer.OrdinalIgnoreCase))
                current.Roots.Add(directory);
        }

        private static string NormalizeMsiComponentPath(string value)
        {
            string path = (value ?? string.Empty).Trim().Trim('"');
            // A leading '?' or '!' before a drive letter is dropped, so "?C:\App\a.dll" becomes
            // "C:\App\a.dll". The Length > 2 check keeps a bare "?C" untouched.
            if (path.Length > 2 && path[2] == ':' && (path[0] == '?' || path[0] == '!')) path = path.Substring(1);
            // Drops the NT object prefix, so "\??\C:\App\a.dll" becomes "C:\App\a.dll"; the next
            // line does the same for the "\\?\" form.
            if (path.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase)) path = path.Substring(4);
            if (path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase)) path = path.Substring(4);
            try
            {
                path = Environment.ExpandEnvironmentVariables(path);
                // Only rooted paths are returned, made full for the host. Relative values, and any
                // value that throws while expanding or resolving, give an empty string, which the
                // caller discards.
                if (IsRootedPath(path)) return GetFullPathOnHost(path);
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Converts a product code to its packed registry form. The first three groups are reversed
        /// whole, and the last two groups are swapped pair by pair. For example,
        /// {12345678-9ABC-DEF0-1234-56789ABCDEF0} becomes 87654321CBA90FED21436587A9CBED0F.
        /// </summary>
        private static string PackMsiProductCode(string productCode)
        {
            // Braces and dashes are stripped and letters upper-cased before the length check.
            string hex = Regex.Replace(productCode ?? string.Empty, "[^0-9A-Fa-f]", string.Empty).ToUpperInvariant();
            // Anything other than 32 hex digits yields empty, which makes callers stop.
            if (hex.Length != 32) return string.Empty;
            return ReverseString(hex.Substring(0, 8)) + ReverseString(hex.Substring(8, 4)) + ReverseString(hex.Substring(12, 4)) + ReversePairs(hex.Substring(16, 4)) + ReversePairs(hex.Substring(20, 12));
        }

        private static string ReverseString(string value)
        {
            char[] chars = (value ?? string.Empty).ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }

        /// <summary>
        /// Swaps each adjacent pair: "1234" gives "2143". With an odd length the last character is
        /// dropped, so "ABC" gives "BA".
        /// </summary>
        private static string ReversePairs(string value)
        {
            StringBuilder builder = new StringBuilder();
            string safe = value ?? string.Empty;
            for (int index = 0; index + 1 < safe.Length; index += 2)
            {
                builder.Append(safe[index + 1]);
                builder.Append(safe[index]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// The first pass returns the first path that exists on disk. The second pass returns the
        /// first non-blank path. Empty is returned when all are blank.
        /// </summary>
        private static string FirstExistingDirectory(params string[] paths)
        {
            foreach (string path in paths ?? new string[0]) if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)) return path;
            foreach (string path in paths ?? new string[0]) if (!string.IsNullOrWhiteSpace(path)) return path;
            return string.Empty;
        }

        /// <summary>
        /// The script emits one tab-joined line per package, in the order Name, Publisher, Version,
        /// PackageFullName, InstallLocation and NonRemovable. Tabs inside values are replaced with
        /// spaces so the split below stays aligned. Packages are listed with Get-AppxPackage
        /// without -AllUsers.
        /// </summary>
        private static void AddStoreApplications(List<InstalledApplication> apps, HashSet<string> ids)
        {
            const string script = "$ErrorActionPreference='SilentlyContinue';Get-AppxPackage | Sort-Object Name | ForEach-Object { $non=$false; try { $non=[bool]$_.NonRemovable } catch {};(@($_.Name,$_.Publisher,([string]$_.Version),$_.PackageFullName,$_.InstallLocation,$non) | ForEach-Object { ([string]$_).Replace(\"`t\", ' ') }) -join \"`t\" }";
            CommandResult result = RunPowerShellCapture(script);
            // A failed or empty PowerShell run adds no Store entries and leaves the other sources
            // unaffected.
            if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.Output)) return;
            string[] lines = result.Output.Replace("\r\n", "\n").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string[] parts = line.Split(new char[] { '\t' });
                // A line must reach at least PackageFullName; the later columns are read only when
                // present.
                if (parts.Length < 4) continue;
                string packageFullName = parts[3].Trim();
                if (string.IsNullOrWhiteSpace(packageFullName)) continue;
                string storeId = "Store|" + packageFullName;
                if (ids.Contains(storeId)) continue;
                ids.Add(storeId);
                InstalledApplication app = new InstalledApplication();
                app.Id = storeId;
                app.DisplayName = parts[0].Trim();
                app.Publisher = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                app.DisplayVersion = parts.Length > 2 ? parts[2].Trim() : string.Empty;
                app.StorePackageFullName = packageFullName;
                app.InstallLocation = parts.Length > 4 ? ExpandEnvironmentPath(parts[4].Trim()) : string.Empty;
                // A NonRemovable value of True marks the package as a system component.
                app.IsSystemComponent = parts.Length > 5 && parts[5].Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
                app.IsMicrosoft = IsMicrosoftPublisher(app.Publisher) || app.DisplayName.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase) || app.DisplayName.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase);
                app.IsStoreApp = true;
                app.Type = "Store";
                app.Source = "Appx";
                // Single quotes are doubled for the PowerShell literal. The automation plan builds
                // its own removal command from StorePackageFullName rather than using this string.
                app.UninstallString = "Remove-AppxPackage -Package '" + packageFullName.Replace("'", "''") + "'";
                app.HasQuietUninstall = true;
                app.Flags = BuildFlags(app);
                apps.Add(app);
            }
        }

        /// <summary>
        /// Run keys are read for both hives and views, then the per-user and common startup
        /// folders, then scheduled tasks and services. All of these share the same id set.
        /// </summary>
        private static void AddStartupEntries(List<InstalledApplication> apps, HashSet<string> ids)
        {
            AddStartupRegistryEntries(apps, ids, RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Startup HKLM");
            AddStartupRegistryEntries(apps, ids, RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Startup HKLM 32-bit");
            AddStartupRegistryEntries(apps, ids, RegistryHive.CurrentUser, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Startup HKCU");
            AddStartupRegistryEntries(apps, ids, RegistryHive.CurrentUser, RegistryView.Registry32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Startup HKCU 32-bit");
            AddStartupFolderEntries(apps, ids, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Startup folder");
            AddStartupFolderEntries(apps, ids, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Common startup folder");
            AddStartupScheduledTaskEntries(apps, ids);
            AddStartupServiceEntries(apps, ids);
        }

        /// <summary>
        /// Each non-empty value under a Run key becomes one startup entry named after the value.
        /// The id includes hive, view, key and value name, so the same name in different locations
        /// gives separate entries.
        /// </summary>
        private static void AddStartupRegistryEntries(List<InstalledApplication> apps, HashSet<string> ids, RegistryHive hive, RegistryView view, string runKey, string source)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = baseKey.OpenSubKey(runKey, false))
                {
                    if (key == null) return;
                    foreach (string valueName in key.GetValueNames())
                    {
                        string command = Convert.ToString(key.GetValue(valueName));
                        if (string.IsNullOrWhiteSpace(command)) continue;
                        string id = "Startup|" + hive + "|" + view + "|" + runKey + "|" + valueName;
                        if (ids.Contains(id)) continue;
                        ids.Add(id);
                        InstalledApplication app = new InstalledApplication();
                        app.Id = id;
                        app.DisplayName = valueName;
                        app.Publisher = "Startup entry";
                        app.DisplayVersion = string.Empty;
                        // The install location is the directory of the executable extracted from
                        // the command line.
                        app.InstallLocation = System.IO.Path.GetDirectoryName(ExtractExecutablePath(command));
                        // The startup command itself is stored as both uninstall strings, and the
                        // value name is kept so the entry can be located later.
                        app.UninstallString = command;
                        app.QuietUninstallString = command;
                        app.Source = source;
                        app.Type = "Startup";
                        app.RegistryHive = hive;
                        app.RegistryView = view;
                        app.RegistrySubKey = runKey;
                        app.RegistryPath = RegistryHivePrefix(hive) + "\\" + runKey + "\\" + valueName;
                        app.StartupValueName = valueName;
                        app.IsStartupEntry = true;
                        app.HasQuietUninstall = true;
                        app.Flags = BuildFlags(app);
                        apps.Add(app);
                    }
                }
            }
            catch { /* Ignore startup keys that cannot be read. */ }
        }

        /// <summary>
        /// Lists only top-level files of the folder; a missing or blank folder path adds nothing.
        /// </summary>
        private static void AddStartupFolderEntries(List<InstalledApplication> apps, HashSet<string> ids, string folder, string source)
        {
            if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder)) return;
            try
            {
                foreach (string file in System.IO.Directory.GetFiles(folder, "*.*", System.IO.SearchOption.TopDirectoryOnly))
                {
                    string extension = System.IO.Path.GetExtension(file);
                    // Only .lnk, .url, .cmd and .bat files are treated as startup items; any other
                    // file in the folder is skipped.
                    if (!extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".url", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".cmd", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".bat", StringComparison.OrdinalIgnoreCase)) continue;
                    string id = "StartupFile|" + file;
                    if (ids.Contains(id)) continue;
                    ids.Add(id);
                    InstalledApplication app = new InstalledApplication();
                    app.Id = id;
                    app.DisplayName = System.IO.Path.GetFileNameWithoutExtension(file);
                    app.Publisher = "Startup shortcut";
                    app.DisplayVersion = string.Empty;
                    app.InstallLocation = System.IO.Path.GetDirectoryName(file);
                    app.UninstallString = file;
                    app.QuietUninstallString = file;
                    app.Source = source;
                    app.Type = "Startup";
                    // The file path is kept both as the shortcut path and as the uninstall
                    // strings, with its folder as the install location.
                    app.StartupShortcutPath = file;
                    app.IsStartupEntry = true;
                    app.HasQuietUninstall = true;
                    app.Flags = BuildFlags(app);
                    apps.Add(app);
                }
            }
            catch { /* Ignore startup folders that cannot be read. */ }
        }
    }
}
