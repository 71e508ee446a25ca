/*
 * Collects removable or disableable entries from sources other than the uninstall registry:
 * scheduled tasks with logon, startup or boot triggers, auto-start services, enabled optional
 * features, hotfixes, Chocolatey and winget packages, Steam and Oculus manifests, and portable
 * executables. Every Add method takes the same result list and id set. It builds an id of the form
 * "Source|key", skips any id already in the set, and otherwise records the id and appends an
 * InstalledApplication that carries the command used to remove or disable it. PowerShell and
 * package-manager output reaches the parsers as plain text lines, which are split on tabs, pipes
 * or column spacing. The portable scan builds its exclusion list from the apps already in the
 * list, so it only sees entries added before it runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using static EvteZo.MainForm;

namespace EvteZo
{
    internal sealed partial class UninstallerForm : Form
    {
        /// <summary>
        /// Turns each scheduled task reported by the script below into a startup entry. Its
        /// uninstall command disables the task with schtasks rather than deleting it.
        /// </summary>
        private static void AddStartupScheduledTaskEntries(List<InstalledApplication> apps, HashSet<string> ids)
        {
            // An exception thrown anywhere in the scan ends it without a message. Entries already
            // added to apps and ids stay.
            try
            {
                // Each field is Base64 of its UTF-8 bytes, so tabs or line breaks inside names,
                // arguments or trigger text cannot break the one-line, tab-separated row. E turns
                // null into an empty string first. Tasks under \Microsoft\Windows\ and tasks with
                // empty action text are dropped. The startup test is a lowercase substring search
                // of the joined trigger strings.
                string script = "$ErrorActionPreference='SilentlyContinue';function E($v){ if($null -eq $v){$v=''}; [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes([string]$v)) };Get-ScheduledTask | Where-Object { $_.State -ne 'Disabled' } | ForEach-Object {$task=$_;$path=[string]$task.TaskPath;if($path -like '\\Microsoft\\Windows\\*'){ return };$actions=@($task.Actions | ForEach-Object { (($($_.Execute) + ' ' + $($_.Arguments))).Trim() }) -join '; ';if([string]::IsNullOrWhiteSpace($actions)){ return };$triggers=@($task.Triggers | ForEach-Object { [string]$_ }) -join '; ';$triggerText=$triggers.ToLowerInvariant();$isStartup=$triggerText.Contains('logon') -or $triggerText.Contains('startup') -or $triggerText.Contains('boot');if(-not $isStartup){ return };[string]::Join(\"`t\", @((E $path),(E $task.TaskName),(E $task.Author),(E $actions),(E $triggers)))}";
                CommandResult probe = RunPowerShellCapture(script, ProbeCommandTimeoutMilliseconds);
                // A nonzero exit code or blank output leaves nothing to parse, so nothing is
                // added.
                if (probe.ExitCode != 0 || string.IsNullOrWhiteSpace(probe.Output))
                {
                    return;
                }

                // CRLF and lone CR are both turned into LF before splitting, so each line-ending
                // style yields one row per task.
                foreach (string line in probe.Output.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                {
                    string row = line.Trim();
                    if (string.IsNullOrWhiteSpace(row))
                    {
                        continue;
                    }

                    // Fields arrive as path, name, author, actions, triggers in that order. Rows
                    // with fewer than five fields are skipped, and any extra fields are ignored.
                    string[] parts = row.Split('\t');
                    if (parts.Length < 5)
                    {
                        continue;
                    }

                    // A field that is blank or not valid Base64 becomes an empty string instead of
                    // throwing.
                    string taskPath = DecodePowerShellBase64Field(parts[0]);
                    string rawName = DecodePowerShellBase64Field(parts[1]);
                    string author = DecodePowerShellBase64Field(parts[2]);
                    string action = DecodePowerShellBase64Field(parts[3]);
                    string triggers = DecodePowerShellBase64Field(parts[4]);
                    // This normalized name is the key for the id, the /TN argument, the display
                    // name and the Microsoft check. A blank result skips the row before any id is
                    // recorded.
                    string taskName = NormalizeScheduledTaskName(taskPath, rawName);
                    if (string.IsNullOrWhiteSpace(taskName))
                    {
                        continue;
                    }

                    // The prefix keeps task ids apart from the other sources that share the same
                    // id set.
                    string id = "StartupTask|" + taskName;
                    if (ids.Contains(id))
                    {
                        continue;
                    }

                    ids.Add(id);
                    // The executable taken from the action text supplies both the install folder
                    // and the icon path.
                    string path = ExtractExecutablePath(action);
                    InstalledApplication app = new InstalledApplication();
                    app.Id = id;
                    app.DisplayName = CleanScheduledTaskDisplayName(taskName);
                    app.Publisher = FirstNonEmpty(author, "Scheduled task", "Scheduled task");
                    app.InstallLocation = SafeGetDirectoryName(path);
                    app.DisplayIcon = path;
                    // The task name is wrapped in double quotes so a name containing spaces stays
                    // one argument. /Disable leaves the task defined, so the change can be undone.
                    app.UninstallString = "schtasks.exe /Change /TN \"" + taskName + "\" /Disable";
                    app.QuietUninstallString = app.UninstallString;
                    app.Source = "Startup scheduled tasks";
                    app.Type = "Startup Task";
                    app.RegistryPath = "Task Scheduler: " + taskName;
                    app.StartupTaskName = taskName;
                    // StartupValueName keeps the task name as PowerShell reported it, while
                    // StartupTaskName holds the normalized full name.
                    app.StartupValueName = rawName;
                    app.IsStartupEntry = true;
                    // The script only excludes \Microsoft\Windows\, so tasks in other folders
                    // under \Microsoft\ can reach this line and are flagged here by their path.
                    app.IsMicrosoft = IsMicrosoftPublisher(author) || taskName.StartsWith("\\Microsoft\\", StringComparison.OrdinalIgnoreCase);
                    app.HasQuietUninstall = true;
                    // These builders are given the app after the fields above are set, so they see
                    // its final source, type and flags.
                    app.RemovalStatus = BuildRemovalStatus(app);
                    app.AppRating = BuildApplicationRating(app);
                    app.Recommendation = BuildApplicationRecommendation(app);
                    app.Flags = BuildFlags(app);
                    // RawDisplayName carries the trigger description for task entries. It is left
                    // unset when there are no triggers.
                    if (!string.IsNullOrWhiteSpace(triggers))
                    {
                        app.RawDisplayName = triggers;
                    }

                    apps.Add(app);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lists automatic-start services through WMI and drops protected names and likely core
        /// Windows services. Each remaining service becomes an entry whose uninstall command sets
        /// its start type to disabled.
        /// </summary>
        private static void AddStartupServiceEntries(List<InstalledApplication> apps, HashSet<string> ids)
        {
            try
            {
                // The WQL filter returns only StartMode 'Auto', so manual, disabled and boot- or
                // system-start services never appear.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name,DisplayName,StartName,StartMode,PathName,State FROM Win32_Service WHERE StartMode='Auto'"))
                using (ManagementObjectCollection services = searcher.Get())
                {
                    foreach (ManagementObject item in services)
                    {
                        // The finally disposes each ManagementObject even when a continue skips
                        // it. The inner block has no catch, so an exception from one service
                        // reaches the outer catch and ends the whole enumeration.
                        try
                        {
                            string name = ManagementString(item, "Name");
                            // Skipped services never enter ids.
                            if (string.IsNullOrWhiteSpace(name) || MainForm.IsProtectedServiceName(name))
                            {
                                continue;
                            }

                            // The service name is passed as the fallback when WMI returns no
                            // DisplayName.
                            string displayName = FirstNonEmpty(ManagementString(item, "DisplayName"), name, name);
                            string pathName = ManagementString(item, "PathName");
                            // This runs before the id is recorded, so filtered services leave no
                            // trace in ids.
                            if (LooksLikeWindowsCoreService(name, displayName, pathName))
                            {
                                continue;
                            }

                            string id = "StartupService|" + name;
                            if (ids.Contains(id))
                            {
                                continue;
                            }

                            ids.Add(id);
                            string executable = ExtractExecutablePath(pathName);
                            InstalledApplication app = new InstalledApplication();
                            app.Id = id;
                            app.DisplayName = displayName;
                            // StartName is the account the service runs as. It stands in for a
                            // publisher because WMI gives none.
                            app.Publisher = FirstNonEmpty(ManagementString(item, "StartName"), "Automatic service", "Automatic service");
                            app.InstallLocation = SafeGetDirectoryName(executable);
                            app.DisplayIcon = executable;
                            // sc.exe needs the space after "start=", which is why the command
                            // reads "start= disabled". The service name is quoted.
                            app.UninstallString = "sc.exe config \"" + name + "\" start= disabled";
                            app.QuietUninstallString = app.UninstallString;
                            app.Source = "Startup services";
                            app.Type = "Startup Service";
                            // RegistryPath is the readable form with the HKLM prefix.
                            // RegistrySubKey, RegistryHive and RegistryView together locate the
                            // same key in code.
                            app.RegistryPath = "HKLM\\SYSTEM\\CurrentControlSet\\Services\\" + name;
                            app.RegistrySubKey = "SYSTEM\\CurrentControlSet\\Services\\" + name;
                            app.RegistryHive = RegistryHive.LocalMachine;
                            app.RegistryView = RegistryView.Default;
                            app.StartupServiceName = name;
                            app.StartupServiceStartMode = ManagementString(item, "StartMode");
                            app.StartupValueName = name;
                            app.IsStartupEntry = true;
                            // Without a publisher field, the Microsoft test looks at the display
                            // name and the image path instead.
                            app.IsMicrosoft = IsMicrosoftPublisher(displayName) || IsMicrosoftPublisher(pathName);
                            app.HasQuietUninstall = true;
                            app.RemovalStatus = BuildRemovalStatus(app);
                            app.AppRating = BuildApplicationRating(app);
                            app.Recommendation = BuildApplicationRecommendation(app);
                            app.Flags = BuildFlags(app);
                            apps.Add(app);
                        }
                        finally
                        {
                            if (item != null)
                            {
                                item.Dispose();
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Example: "QUI=" decodes to "AB". Blank input, malformed Base64 and any other decode
        /// failure all return an empty string, so one bad field never aborts a row.
        /// </summary>
        private static string DecodePowerShellBase64Field(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return string.Empty;
                }

                return Encoding.UTF8.GetString(Convert.FromBase64String(value.Trim()));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Example: "\Vendor\Updater" is trimmed to "Vendor\Updater" and shown as "Vendor /
        /// Updater". Null input or a string of only backslashes gives "Scheduled task".
        /// </summary>
        private static string CleanScheduledTaskDisplayName(string fullTaskName)
        {
            string value = (fullTaskName ?? string.Empty).Trim().Trim('\\');
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Scheduled task";
            }

            value = value.Replace("\\", " / ");
            return value;
        }

        /// <summary>
        /// Reading a property that the object lacks throws. That case, a null item and a null value
        /// all produce an empty string.
        /// </summary>
        private static string ManagementString(ManagementBaseObject item, string propertyName)
        {
            try
            {
                object value = item == null ? null : item[propertyName];
                return value == null ? string.Empty : Convert.ToString(value);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Applies three checks in order: an image path under the Windows folder, a name prefix, or
        /// "Windows"/"Microsoft" in the display name. The first that matches returns true.
        /// </summary>
        private static bool LooksLikeWindowsCoreService(string name, string displayName, string pathName)
        {
            string serviceName = name ?? string.Empty;
            string serviceDisplayName = displayName ?? string.Empty;
            // Environment variables are expanded, then whitespace and surrounding quotes are
            // trimmed. For example, "%SystemRoot%\System32\svchost.exe -k x" becomes a path
            // starting with the Windows folder. Arguments after the executable do not affect the
            // prefix test.
            string path = Environment.ExpandEnvironmentVariables(pathName ?? string.Empty).Trim().Trim('"');
            // Appending one separator makes the test match whole folders: C:\Windows\ matches
            // C:\Windows\System32 but not C:\WindowsApps.
            string windowsRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!string.IsNullOrWhiteSpace(path) && path.StartsWith(windowsRoot, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The checks are case-insensitive prefix tests, so any service whose name begins with
            // Win, Wpn or CDP counts as core whatever its vendor. Examples are WinDefend and
            // CDPSvc.
            if (serviceName.StartsWith("Win", StringComparison.OrdinalIgnoreCase) ||
                serviceName.StartsWith("Wpn", StringComparison.OrdinalIgnoreCase) ||
                serviceName.StartsWith("CDP", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A display name with either word anywhere in it, in any case, also counts as core.
            return serviceDisplayName.IndexOf("Windows", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   serviceDisplayName.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Adds each enabled optional feature as a Microsoft system component. Its uninstall string
        /// is a PowerShell Disable-WindowsOptionalFeature command. Unlike the startup scans, this
        /// method has no catch of its own.
        /// </summary>
        private static void AddWindowsFeatures(List<InstalledApplication> apps, HashSet<string> ids)
        {
            // Tabs inside values are replaced with spaces before the fields are joined, so each
            // line splits cleanly into feature name and state. Output is sorted by feature name.
            string script = "$ErrorActionPreference='SilentlyContinue';Get-WindowsOptionalFeature -Online | Where-Object { $_.State -eq 'Enabled' } | Sort-Object FeatureName | ForEach-Object { (@($_.FeatureName,([string]$_.State)) | ForEach-Object { ([string]$_).Replace(\"`t\", ' ') }) -join \"`t\" }";
            CommandResult probe = RunPowerShellCapture(script);
            if (probe.ExitCode != 0 || string.IsNullOrWhiteSpace(probe.Output))
            {
                return;
            }

            // Blank lines are dropped. A lone CR is not normalized here, but the Trim on each
            // field removes any CR left at the end of a line.
            foreach (string line in probe.Output.Replace("\r\n", "\n").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split('\t');
                string name = parts.Length > 0 ? parts[0].Trim() : string.Empty;
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                string id = "WindowsFeature|" + name;
                if (ids.Contains(id))
                {
                    continue;
                }

                ids.Add(id);
                InstalledApplication app = new InstalledApplication();
                app.Id = id;
                app.DisplayName = name;
                app.Publisher = "Microsoft Windows";
                // This holds the state text, which is normally "Enabled" because the script keeps
                // only enabled features.
                app.DisplayVersion = parts.Length > 1 ? parts[1].Trim() : "Enabled";
                app.Type = "Windows Feature";
                app.Source = "Optional Features";
                app.IsWindowsFeature = true;
                app.WindowsFeatureName = name;
                app.IsMicrosoft = true;
                app.IsSystemComponent = true;
                app.HasQuietUninstall = true;
                // Single quotes in the name are doubled to escape them inside a PowerShell
                // single-quoted string, so O'Name becomes 'O''Name'. -NoRestart leaves any
                // required reboot to the user.
                app.UninstallString = "Disable-WindowsOptionalFeature -Online -FeatureName '" + name.Replace("'", "''") + "' -NoRestart";
                app.QuietUninstallString = app.UninstallString;
                app.Flags = BuildFlags(app);
                apps.Add(app);
            }
        }

        /// <summary>
        /// Adds each hotfix from Get-HotFix as a Windows update entry. Its uninstall command calls
        /// wusa.exe with the KB number.
        /// </summary>
        private static void AddWindowsUpdates(List<InstalledApplication> apps, HashSet<string> ids)
        {
            // The fields are HotFixID, Description and install date. The date is formatted inside
            // a try, so a missing or unformattable InstalledOn leaves the third field empty
            // instead of failing the row.
            string script = "$ErrorActionPreference='SilentlyContinue';Get-HotFix | Sort-Object HotFixID | ForEach-Object { $installed=''; try { $installed=('{0:yyyy-MM-dd}' -f $_.InstalledOn) } catch {};(@($_.HotFixID,$_.Description,$installed) | ForEach-Object { ([string]$_).Replace(\"`t\", ' ') }) -join \"`t\" }";
            CommandResult probe = RunPowerShellCapture(script);
            if (probe.ExitCode != 0 || string.IsNullOrWhiteSpace(probe.Output))
            {
                return;
            }

            foreach (string line in probe.Output.Replace("\r\n", "\n").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split('\t');
                string kb = parts.Length > 0 ? parts[0].Trim() : string.Empty;
                if (string.IsNullOrWhiteSpace(kb))
                {
                    continue;
                }

                string id = "WindowsUpdate|" + kb;
                if (ids.Contains(id))
                {
                    continue;
                }

                ids.Add(id);
                InstalledApplication app = new InstalledApplication();
                app.Id = id;
                app.DisplayName = kb;
                app.Publisher = "Microsoft Windows";
                // The hotfix description, for example its update category, is stored as the
                // version text.
                app.DisplayVersion = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                app.InstallDate = parts.Length > 2 ? parts[2].Trim() : string.Empty;
                app.Type = "Windows Update";
                app.Source = "Get-HotFix";
                app.IsWindowsUpdate = true;
                app.WindowsUpdateId = kb;
                app.IsUpdate = true;
                app.IsMicrosoft = true;
                app.IsSystemComponent = true;
                app.HasQuietUninstall = true;
                // wusa's /kb switch takes the number alone, so "KB1234567" becomes "/kb:1234567
                // /norestart". The quiet form appends " /quiet".
                app.UninstallString = "wusa.exe /uninstall /kb:" + kb.Replace("KB", string.Empty).Replace("kb", string.Empty) + " /norestart";
                app.QuietUninstallString = app.UninstallString + " /quiet";
                app.Flags = BuildFlags(app);
                apps.Add(app);
            }
        }

        /// <summary>
        /// Adds locally installed Chocolatey packages. It first asks `where` whether choco is on
        /// the PATH and returns without running anything else if it is not.
        /// </summary>
        private static void AddChocolateyApplications(List<InstalledApplication> apps, HashSet<string> ids)
        {
            if (RunCommandCapture("cmd.exe", new string[] { "/c", "where choco" }, ProbeCommandTimeoutMilliseconds).ExitCode != 0)
            {
                return;
            }

            // --limit-output prints one "id|version" pair per line with no header, which the pipe
            // split below relies on.
            CommandResult probe = RunCommandCapture("choco.exe", new string[] { "list", "--local-only", "--limit-output" }, ProbeCommandTimeoutMilliseconds);
            if (probe.ExitCode != 0 || string.IsNullOrWhiteSpace(probe.Output))
            {
                return;
            }

            foreach (string line in probe.Output.Replace("\r\n", "\n").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split('|');
                // Lines whose first pipe field is blank are skipped.
                if (parts.Length < 1 || string.IsNullOrWhiteSpace(parts[0]))
                {
                    continue;
                }

                string packageId = parts[0].Trim();
                string id = "Chocolatey|" + packageId;
                if (ids.Contains(id))
                {
                    continue;
                }

                ids.Add(id);
                InstalledApplication app = new InstalledApplication();
                app.Id = id;
                app.DisplayName = packageId;
                app.Publisher = "Chocolatey";
                // The version is the second pipe field when present, and empty otherwise.
                app.DisplayVersion = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                app.Type = "Chocolatey";
                app.Source = "Chocolatey";
                app.IsPackageManagerEntry = true;
                app.PackageManagerName = "Chocolatey";
                app.PackageManagerId = packageId;
                app.HasQuietUninstall = true;
                // -y answers Chocolatey's confirmation prompt, so the normal and quiet commands
                // are the same string.
                app.UninstallString = "choco uninstall " + QuoteArgument(packageId) + " -y";
                app.QuietUninstallString = app.UninstallString;
                app.Flags = BuildFlags(app);
                apps.Add(app);
            }
        }

        /// <summary>
        /// Adds packages listed by winget by parsing its column-aligned text table. The scan runs
        /// only when `where` finds winget on the PATH.
        /// </summary>
        private static void AddWingetApplications(List<InstalledApplication> apps, HashSet<string> ids)
        {
            if (RunCommandCapture("cmd.exe", new string[] { "/c", "where winget" }, ProbeCommandTimeoutMilliseconds).ExitCode != 0)
            {
                return;
            }

            // These switches stop winget from waiting on source-agreement or other prompts during
            // the probe.
            CommandResult probe = RunCommandCapture("winget.exe", new string[] { "list", "--accept-source-agreements", "--disable-interactivity" }, ProbeCommandTimeoutMilliseconds);
            if (probe.ExitCode != 0 || string.IsNullOrWhiteSpace(probe.Output))
            {
                return;
            }

            foreach (string rawLine in probe.Output.Replace("\r\n", "\n").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = rawLine.TrimEnd();
                // The header row starting with "Name " and the dashed separator row are skipped.
                // Blank lines are skipped as well.
                if (line.Length == 0 || line.StartsWith("Name ", StringComparison.OrdinalIgnoreCase) || line.StartsWith("---", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The name is taken lazily up to the first run of two or more spaces, followed by
                // a space-free id and a space-free version. For example, "Some App   Vendor.App
                // 1.2.3   winget" gives name "Some App", id "Vendor.App" and version "1.2.3". Rows
                // that do not fit this shape are skipped.
                Match match = Regex.Match(line, "^(?<name>.+?)\\s{2,}(?<id>[^\\s]+)\\s{2,}(?<version>[^\\s]+)");
                if (!match.Success)
                {
                    continue;
                }

                string name = match.Groups["name"].Value.Trim();
                string packageId = match.Groups["id"].Value.Trim();
                // This also drops any header row that slipped through, recognized by an id column
                // that reads "Id".
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(packageId) || packageId.Equals("Id", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string id = "Winget|" + packageId;
                if (ids.Contains(id))
                {
                    continue;
                }

                ids.Add(id);
                InstalledApplication app = new InstalledApplication();
                app.Id = id;
                app.DisplayName = name;
                app.Publisher = "winget";
                app.DisplayVersion = match.Groups["version"].Value.Trim();
                app.Type = "winget";
                app.Source = "winget";
                app.IsPackageManagerEntry = true;
                app.PackageManagerName = "winget";
                app.PackageManagerId = packageId;
                app.HasQuietUninstall = true;
                app.UninstallString = "winget uninstall --id " + QuoteArgument(packageId) + " --accept-source-agreements --disable-interactivity";
                // The quiet form adds --silent to the same command.
                app.QuietUninstallString = app.UninstallString + " --silent";
                app.Flags = BuildFlags(app);
                apps.Add(app);
            }
        }

        private static void AddSteamApplications(List<InstalledApplication> apps, HashSet<string> ids)
        {
            foreach (string root in GetSteamLibraryRoots())
            {
                string steamApps = Path.Combine(root, "steamapps");
                if (!Directory.Exists(steamApps))
                {
                    continue;
                }

                string[] manifests;
                try
                {
                    // Only manifest files directly in steamapps are read. An unreadable folder
                    // skips that library instead of ending the scan.
                    manifests = Directory.GetFiles(steamApps, "appmanifest_*.acf", SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    continue;
                }

                foreach (string manifest in manifests)
                {
                    string text;
                    try
                    {
                        text = File.ReadAllText(manifest);
                    }
                    catch
                    {
                        continue;
                    }

                    // appid and name must both be present. installdir is optional and only affects
                    // the install location.
                    string appId = ReadVdfValue(text, "appid");
                    string name = ReadVdfValue(text, "name");
                    string installDir = ReadVdfValue(text, "installdir");
                    if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    string id = "Steam|" + appId;
                    if (ids.Contains(id))
                    {
                        continue;
                    }

                    ids.Add(id);
                    InstalledApplication app = new InstalledApplication();
                    app.Id = id;
                    app.DisplayName = name;
                    app.Publisher = "Steam";
                    // The Steam app id is shown in the version column, because the manifest's
                    // version is not read.
                    app.DisplayVersion = appId;
                    // The usual layout is steamapps\common\<installdir>. When installdir is
                    // missing, the library root is used instead.
                    app.InstallLocation = string.IsNullOrWhiteSpace(installDir) ? root : Path.Combine(Path.Combine(steamApps, "common"), installDir);
                    app.Type = "Steam";
                    app.Source = "Steam";
                    app.IsSteamGame = true;
                    app.SteamAppId = appId;
                    app.HasQuietUninstall = false;
                    // This is a URI for the Steam client, not an executable command line, which is
                    // why HasQuietUninstall is false.
                    app.UninstallString = "steam://uninstall/" + appId;
                    app.Flags = BuildFlags(app);
                    apps.Add(app);
                }
            }
        }

        /// <summary>
        /// Returns the Steam folder from the registry plus every library path listed in its
        /// libraryfolders.vdf.
        /// </summary>
        private static List<string> GetSteamLibraryRoots()
        {
            List<string> roots = new List<string>();
            // The 64-bit registry view is tried first, and the 32-bit view only when that gives
            // nothing.
            string steamPath = ReadRegistryString(RegistryHive.CurrentUser, RegistryView.Registry64, "Software\\Valve\\Steam", "SteamPath");
            if (string.IsNullOrWhiteSpace(steamPath))
            {
                steamPath = ReadRegistryString(RegistryHive.CurrentUser, RegistryView.Registry32, "Software\\Valve\\Steam", "SteamPath");
            }
            AddRoot(roots, ExpandEnvironmentPath(steamPath));

            // Looping over a snapshot lets AddRoot grow the list during the loop. Libraries found
            // in the file are not themselves searched for further libraryfolders.vdf files.
            foreach (string root in roots.ToArray())
            {
                string libraryFile = Path.Combine(Path.Combine(root, "steamapps"), "libraryfolders.vdf");
                if (!File.Exists(libraryFile))
                {
                    continue;
                }

                try
                {
                    string text = File.ReadAllText(libraryFile);
                    // VDF escapes backslashes, so a stored value "D:\\Games\\Steam" is unescaped
                    // to "D:\Games\Steam".
                    foreach (Match match in Regex.Matches(text, "\"path\"\\s+\"(?<path>[^\"]+)\"", RegexOptions.IgnoreCase))
                    {
                        AddRoot(roots, match.Groups["path"].Value.Replace("\\\\", "\\"));
                    }
                }
                catch
                {
                }
            }

            return roots;
        }

        /// <summary>
        /// Returns the first quoted value that follows the quoted key, matched without regard to
        /// case. For example, text containing "name"  "Some Game" gives "Some Game" for "name". The
        /// key is escaped and must be quoted, so "name" does not match inside "installdir". A value
        /// may be empty.
        /// </summary>
        private static string ReadVdfValue(string text, string name)
        {
            Match match = Regex.Match(text ?? string.Empty, "\"" + Regex.Escape(name) + "\"\\s+\"(?<value>[^\"]*)\"", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return string.Empty;
            }

            return match.Groups["value"].Value.Trim();
        }

        /// <summary>
        /// Adds Oculus apps described by JSON manifests in the manifest folders. The install folder
        /// is resolved from each manifest. There is no uninstall command, so HasQuietUninstall is
        /// false and UninstallString is empty.
        /// </summary>
        private static void AddOculusApplications(List<InstalledApplication> apps, HashSet<string> ids)
        {
            foreach (string folder in GetOculusManifestFolders())
            {
                string[] files;
                try
                {
                    files = Directory.GetFiles(folder, "*.json", SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    continue;
                }

                foreach (string manifest in files)
                {
                    string text;
                    try
                    {
                        // A manifest that cannot be read is skipped without affecting the others.
                        text = File.ReadAllText(manifest);
                    }
                    catch
                    {
                        continue;
                    }

                    string canonicalName = ReadJsonString(text, new string[] { "canonicalName", "canonical_name", "packageName" });
                    // The app id uses the canonical name first, then an id-like key, then the
                    // manifest file name. In practice it is blank only when all three are.
                    string appId = FirstNonEmpty(canonicalName, ReadJsonString(text, new string[] { "appId", "id", "sku" }), Path.GetFileNameWithoutExtension(manifest));
                    if (string.IsNullOrWhiteSpace(appId))
                    {
                        continue;
                    }

                    string id = "Oculus|" + appId;
                    if (ids.Contains(id))
                    {
                        continue;
                    }

                    ids.Add(id);
                    // The app id, not only the canonical name, is passed as the folder name to
                    // try. So a manifest without a canonical name still gets folder candidates.
                    string installPath = ResolveOculusInstallLocation(manifest, text, appId);
                    string iconPath = FindPrimaryExecutableInFolder(installPath);
                    InstalledApplication app = new InstalledApplication();
                    app.Id = id;
                    app.DisplayName = FirstNonEmpty(ReadJsonString(text, new string[] { "displayName", "display_name", "name" }), HumanizeIdentifier(appId), Path.GetFileNameWithoutExtension(manifest));
                    app.Publisher = FirstNonEmpty(ReadJsonString(text, new string[] { "publisher", "developer", "developerName" }), "Oculus", string.Empty);
                    app.DisplayVersion = ReadJsonString(text, new string[] { "version", "versionName", "version_name" });
                    app.InstallLocation = installPath;
                    app.DisplayIcon = iconPath;
                    app.Type = "Oculus";
                    app.Source = "Oculus manifest";
                    app.IsOculusApp = true;
                    app.OculusAppId = appId;
                    // An entry is stale only when a path is known and that folder is missing. An
                    // empty path is not counted as stale.
                    app.IsStale = !string.IsNullOrWhiteSpace(installPath) && !Directory.Exists(installPath);
                    app.HasQuietUninstall = false;
                    app.UninstallString = string.Empty;
                    app.Flags = BuildFlags(app);
                    apps.Add(app);
                }
            }
        }

        /// <summary>
        /// Collects candidate Oculus library roots from both registry hives and both views, plus
        /// the Program Files folders. It then derives two manifest folders from each root. Whether
        /// those folders exist is not checked here; a failing GetFiles call is skipped by the
        /// caller.
        /// </summary>
        private static List<string> GetOculusManifestFolders()
        {
            List<string> roots = new List<string>();
            AddOculusRegistryRoots(roots, RegistryHive.LocalMachine, RegistryView.Registry64, "SOFTWARE\\Oculus VR, LLC\\Oculus\\Config");
            AddOculusRegistryRoots(roots, RegistryHive.LocalMachine, RegistryView.Registry32, "SOFTWARE\\Oculus VR, LLC\\Oculus\\Config");
            AddOculusRegistryRoots(roots, RegistryHive.CurrentUser, RegistryView.Registry64, "SOFTWARE\\Oculus VR, LLC\\Oculus\\Config");
            AddOculusRegistryRoots(roots, RegistryHive.CurrentUser, RegistryView.Registry32, "SOFTWARE\\Oculus VR, LLC\\Oculus\\Config");
            AddRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Oculus\\Software"));
            AddRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Oculus\\Software"));

            List<string> manifests = new List<string>();
            foreach (string root in roots)
            {
                // A root already ending in Manifests is kept as it is. Otherwise "D:\Oculus"
                // yields both "D:\Oculus\Manifests" and "D:\Oculus\Software\Manifests".
                AddRoot(manifests, root.EndsWith("Manifests", StringComparison.OrdinalIgnoreCase) ? root : Path.Combine(root, "Manifests"));
                AddRoot(manifests, Path.Combine(root, "Software\\Manifests"));
            }

            return manifests;
        }

        private static void AddOculusRegistryRoots(List<string> roots, RegistryHive hive, RegistryView view, string subKey)
        {
            // Each registry value found is added both as given and with \Software appended,
            // because libraries may keep their manifests one level down.
            foreach (string valueName in new string[] { "Base", "InitialAppLibrary", "LibraryPath", "Library", "SoftwarePath" })
            {
                string value = ReadRegistryString(hive, view, subKey, valueName);
                AddRoot(roots, value);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    AddRoot(roots, Path.Combine(value, "Software"));
                }
            }
        }

        /// <summary>
        /// Returns an absolute install path from the manifest when it has one. Otherwise it tries
        /// folders next to the manifest's library and returns the first one that exists.
        /// </summary>
        private static string ResolveOculusInstallLocation(string manifest, string text, string canonicalName)
        {
            string installPath = ExpandEnvironmentPath(ReadJsonString(text, new string[] { "installPath", "install_path", "installedPath", "path" }));
            // An absolute path is returned without checking that it exists. The caller's stale
            // test covers a missing folder.
            if (!string.IsNullOrWhiteSpace(installPath) && Path.IsPathRooted(installPath))
            {
                return installPath;
            }

            // The owner is the parent of the manifest's folder. For example,
            // D:\Oculus\Manifests\x.json gives D:\Oculus.
            string manifestFolder = Path.GetDirectoryName(manifest);
            string owner = string.Empty;
            if (!string.IsNullOrWhiteSpace(manifestFolder))
            {
                DirectoryInfo parent = Directory.GetParent(manifestFolder);
                owner = parent == null ? manifestFolder : parent.FullName;
            }

            // Candidates are tried in order: owner\path, owner\Software\path, owner\Software\name,
            // owner\name. Relative install paths come before the name-based guesses.
            List<string> candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(owner))
            {
                if (!string.IsNullOrWhiteSpace(installPath))
                {
                    candidates.Add(Path.Combine(owner, installPath));
                    candidates.Add(Path.Combine(Path.Combine(owner, "Software"), installPath));
                }
                if (!string.IsNullOrWhiteSpace(canonicalName))
                {
                    candidates.Add(Path.Combine(Path.Combine(owner, "Software"), canonicalName));
                    candidates.Add(Path.Combine(owner, canonicalName));
                }
            }

            foreach (string candidate in candidates)
            {
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }

            // When no candidate exists, the first is still returned so the caller can mark the
            // entry stale. With no candidates at all, the result is an empty string.
            return candidates.Count > 0 ? candidates[0] : string.Empty;
        }

        /// <summary>
        /// The known-location set comes from the apps already collected, so folders of entries
        /// added earlier are excluded from portable results.
        /// </summary>
        private static void AddPortableApplications(List<InstalledApplication> apps, HashSet<string> ids)
        {
            HashSet<string> knownLocations = BuildKnownInstalledLocationSet(apps);
            AddPortableApplicationsFromRoots(apps, ids, GetPortableApplicationRoots(), knownLocations, PortableScanMaxExecutables);
        }

        /// <summary>
        /// Works in two phases. It first gathers executable choices from the roots up to
        /// maxExecutables, then sorts them and turns each unknown folder into a portable entry.
        /// </summary>
        private static void AddPortableApplicationsFromRoots(List<InstalledApplication> apps, HashSet<string> ids, List<string> roots, HashSet<string> knownLocations, int maxExecutables)
        {
            // Keys are compared case-insensitively, so paths that differ only in letter case share
            // one choice.
            Dictionary<string, PortableExecutableChoice> choices = new Dictionary<string, PortableExecutableChoice>(StringComparer.OrdinalIgnoreCase);
            int scanned = 0;
            foreach (string root in roots)
            {
                // The scanned count is passed by reference across roots, so the cap applies to all
                // roots together. Once it is reached, the remaining roots are skipped.
                CollectPortableExecutableChoices(root, root, 0, choices, ref scanned, maxExecutables);
                if (scanned >= maxExecutables)
                {
                    break;
                }
            }

            List<PortableExecutableChoice> selected = new List<PortableExecutableChoice>(choices.Values);
            // Sorting by candidate folder, case-insensitively in the current culture, gives a
            // stable order for the added entries.
            selected.Sort(delegate (PortableExecutableChoice left, PortableExecutableChoice right)
            {
                return string.Compare(left.CandidateRoot, right.CandidateRoot, StringComparison.CurrentCultureIgnoreCase);
            });

            foreach (PortableExecutableChoice choice in selected)
            {
                // Folders that are blank or match an already known install location are not
                // reported as portable.
                if (string.IsNullOrWhiteSpace(choice.CandidateRoot) || IsKnownInstalledFolder(choice.CandidateRoot, knownLocations))
                {
                    continue;
                }

                string id = "Portable|" + choice.CandidateRoot;
                if (ids.Contains(id))
                {
                    continue;
                }

                ids.Add(id);
                // Version info can be null, and every read below guards against that.
                FileVersionInfo info = GetFileVersionInfo(choice.ExecutablePath);
                string folderName = Path.GetFileName(choice.CandidateRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                InstalledApplication app = new InstalledApplication();
                app.Id = id;
                // The display name uses the product name first, then a readable form of the folder
                // name, then the executable's file name.
                app.DisplayName = FirstNonEmpty(info == null ? string.Empty : info.ProductName, HumanizeIdentifier(folderName), Path.GetFileNameWithoutExtension(choice.ExecutablePath));
                app.Publisher = info == null ? string.Empty : info.CompanyName;
                app.DisplayVersion = FirstNonEmpty(info == null ? string.Empty : info.ProductVersion, info == null ? string.Empty : info.FileVersion, string.Empty);
                app.InstallLocation = choice.CandidateRoot;
                app.DisplayIcon = choice.ExecutablePath;
                app.Type = "Portable";
                app.Source = "Portable scan";
                app.IsPortableCandidate = true;
                app.PortableExecutablePath = choice.ExecutablePath;
                // The size comes from the candidate folder, estimated and then formatted for
                // display.
                app.EstimatedSize = FormatEstimatedSize(EstimateDirectorySizeKb(choice.CandidateRoot, 2000));
                app.HasQuietUninstall = false;
                app.Flags = BuildFlags(app);
                apps.Add(app);
            }
        }
    }
}
