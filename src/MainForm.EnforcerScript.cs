/*
 * Turns a list of selected cleanup items into the text of one PowerShell script that re-applies
 * their settings and logs each change to a daily file. The single method gathers the item IDs into
 * a case-insensitive set. It then writes a fixed preamble of log setup, 30-day log pruning, and
 * registry, service and task helpers. After that it appends one block for each recognised ID in a
 * fixed order. Most blocks only call the preamble's helpers, while the photo-app block deletes
 * files and shortcuts directly. A counter records how many blocks were added; when it stays at
 * zero, the built text is dropped and an empty string is returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

namespace EvteZo
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds the PowerShell script that re-applies only the selected cleanup items, logging every change.
        /// Returns an empty string when none of the selected items has enforcement steps.
        /// </summary>
        private string BuildKeepFixesEnforcerScript(List<CleanupItem> selectedCleanupItems)
        {
            // Collect the selected cleanup IDs so every block can check them by exact ID.
            HashSet<string> selectedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Duplicate IDs collapse into one entry. Because the comparer ignores case, an item
            // whose Id is "OneDrive" still matches the lower-case check for "onedrive". A null
            // list throws here. An empty list leaves the set empty, so no block below runs and the
            // method returns an empty string.
            foreach (CleanupItem item in selectedCleanupItems)
            {
                // Only the Id is read from each item. The order of the list has no effect, because
                // the blocks below are emitted in their own fixed order.
                selectedIds.Add(item.Id);
            }

            // The script is built line by line. Each doubled backslash in these C# literals
            // becomes a single backslash in the script. The dollar signs are plain characters
            // because the literals are not interpolated, so names such as $Path reach PowerShell
            // unchanged.
            StringBuilder sb = new StringBuilder();
            // Continue lets non-terminating errors print and move on, so one failed command does
            // not end the run. The helpers below also wrap their work in try/catch and log
            // failures as WARN lines.
            sb.AppendLine("$ErrorActionPreference = 'Continue'");
            // Silencing progress output stops cmdlets from writing progress records while the
            // script runs.
            sb.AppendLine("$ProgressPreference = 'SilentlyContinue'");
            // Log files live in a fixed folder under the ProgramData folder, shared by every run
            // of the script.
            sb.AppendLine("$LogRoot = Join-Path $env:ProgramData 'Solbevia Labs\\EvteZo\\Enforcer\\Logs'");
            // -Force lets New-Item succeed when the folder already exists, so reruns do not fail
            // here and later Add-Content calls have a directory to write into.
            sb.AppendLine("New-Item -ItemType Directory -Path $LogRoot -Force | Out-Null");
            // The yyyyMMdd pattern gives one file per calendar day, so several runs on the same
            // day append to the same file.
            sb.AppendLine("$LogFile = Join-Path $LogRoot ('enforcer-{0:yyyyMMdd}.log' -f (Get-Date))");
            // The helpers below log through this function. Each entry starts with the sortable 's'
            // date-time format followed by the message, and Add-Content creates the day's file on
            // its first write.
            sb.AppendLine("function Write-SolbeviaLog { param([string]$Message) Add-Content -LiteralPath $LogFile -Value ('{0:s} {1}' -f (Get-Date), $Message) }");
            // Retention step: log files matching enforcer-*.log whose last write is more than 30
            // days before now are deleted. Errors while listing or deleting are silenced, so
            // pruning does not stop the run.
            sb.AppendLine("Get-ChildItem -LiteralPath $LogRoot -Filter 'enforcer-*.log' -File -ErrorAction SilentlyContinue | Where-Object { $_.LastWriteTime -lt (Get-Date).AddDays(-30) } | Remove-Item -Force -ErrorAction SilentlyContinue");
            // New-Item creates the key path only when Test-Path finds it missing (on an existing
            // key it would recreate the key empty), so New-ItemProperty has a target, and -Force
            // overwrites an existing value of that name. Any failure is caught and logged as WARN,
            // so the script continues with the next step.
            sb.AppendLine("function Set-Dword { param([string]$Path,[string]$Name,[int]$Value) try { if(-not (Test-Path -LiteralPath $Path)){ New-Item -Path $Path -Force | Out-Null }; New-ItemProperty -Path $Path -Name $Name -PropertyType DWord -Value $Value -Force | Out-Null; Write-SolbeviaLog ('Set ' + $Path + '\\' + $Name + '=' + $Value) } catch { Write-SolbeviaLog ('WARN set dword failed ' + $Path + '\\' + $Name + ': ' + $_.Exception.Message) } }");
            // Same flow as Set-Dword but writes a string value. It is used where the stored value
            // must be text, such as '0' or 'Deny'.
            sb.AppendLine("function Set-String { param([string]$Path,[string]$Name,[string]$Value) try { if(-not (Test-Path -LiteralPath $Path)){ New-Item -Path $Path -Force | Out-Null }; New-ItemProperty -Path $Path -Name $Name -PropertyType String -Value $Value -Force | Out-Null; Write-SolbeviaLog ('Set ' + $Path + '\\' + $Name + '=' + $Value) } catch { Write-SolbeviaLog ('WARN set string failed ' + $Path + '\\' + $Name + ': ' + $_.Exception.Message) } }");
            // Does nothing when the key is missing. Errors from Remove-ItemProperty are silenced
            // by SilentlyContinue rather than raised, so only other failures reach the catch and
            // its WARN line.
            sb.AppendLine("function Remove-Value { param([string]$Path,[string]$Name) try { if(Test-Path -LiteralPath $Path){ Remove-ItemProperty -LiteralPath $Path -Name $Name -ErrorAction SilentlyContinue; Write-SolbeviaLog ('Removed value ' + $Path + '\\' + $Name) } } catch { Write-SolbeviaLog ('WARN remove value failed ' + $Path + '\\' + $Name + ': ' + $_.Exception.Message) } }");
            // Lists the loaded hives under HKEY_USERS and keeps names starting with S-1-5-21-, the
            // prefix of local and domain account SIDs, while dropping their _Classes companions.
            // For example, S-1-5-21-…-1001 is kept, while S-1-5-21-…-1001_Classes and S-1-5-18 are
            // dropped. Users whose hives are not loaded at run time are not reached.
            sb.AppendLine("function Get-UserHives { Get-ChildItem -Path 'Registry::HKEY_USERS' -ErrorAction SilentlyContinue | Where-Object { $_.PSChildName -match '^S-1-5-21-' -and $_.PSChildName -notmatch '_Classes$' } }");
            // Runs Set-Dword once per hive from Get-UserHives, joining SubKey onto
            // Registry::HKEY_USERS\<SID>\. With no matching hive the loop runs zero times, and
            // nothing is written or logged.
            sb.AppendLine("function Set-UserDword { param([string]$SubKey,[string]$Name,[int]$Value) foreach($hive in Get-UserHives){ Set-Dword -Path ('Registry::HKEY_USERS\\' + $hive.PSChildName + '\\' + $SubKey) -Name $Name -Value $Value } }");
            // String counterpart of Set-UserDword, with the same per-hive loop and the same
            // zero-hive behaviour.
            sb.AppendLine("function Set-UserString { param([string]$SubKey,[string]$Name,[string]$Value) foreach($hive in Get-UserHives){ Set-String -Path ('Registry::HKEY_USERS\\' + $hive.PSChildName + '\\' + $SubKey) -Name $Name -Value $Value } }");
            // Removes the named value from SubKey in each matching user hive. Each hive goes
            // through Remove-Value's own key-exists check.
            sb.AppendLine("function Remove-UserValue { param([string]$SubKey,[string]$Name) foreach($hive in Get-UserHives){ Remove-Value -Path ('Registry::HKEY_USERS\\' + $hive.PSChildName + '\\' + $SubKey) -Name $Name } }");
            // The protected names are spliced between @( and ) as the array's elements, so the
            // helper's output has to be valid PowerShell array element text.
            sb.AppendLine("$ProtectedServiceNames=@(" + ToPowerShellStringArray(ProtectedServiceNames) + ")");
            // Returns true for any name beginning with BluetoothUserService, which also covers
            // suffixed instances. It also returns true for a case-insensitive exact match (-ieq)
            // against the protected list. Wrapping the filter in @() guarantees an array whose
            // Count can be compared with zero.
            sb.AppendLine("function Test-SolbeviaProtectedService { param([string]$Name) if($Name -like 'BluetoothUserService*'){ return $true } return (@($ProtectedServiceNames | Where-Object { $Name -ieq $_ }).Count -gt 0) }");
            // The protection check comes first, so a listed service is logged as skipped and left
            // untouched. A missing service makes Get-Service return nothing, and the function
            // exits without a log line. Otherwise it stops the running instance and then sets the
            // startup type to Disabled, since changing the startup type alone leaves a running
            // service running.
            sb.AppendLine("function Disable-ServiceIfPresent { param([string]$Name) try { if(Test-SolbeviaProtectedService -Name $Name){ Write-SolbeviaLog ('Skipped protected service ' + $Name); return } $svc=Get-Service -Name $Name -ErrorAction SilentlyContinue; if($svc){ Stop-Service -Name $Name -Force -ErrorAction SilentlyContinue; Set-Service -Name $Name -StartupType Disabled -ErrorAction SilentlyContinue; Write-SolbeviaLog ('Disabled service ' + $Name) } } catch { Write-SolbeviaLog ('WARN service disable failed ' + $Name + ': ' + $_.Exception.Message) } }");
            // TaskPath must begin and end with a backslash, as every call below passes it. That
            // trailing backslash also separates folder and name in the log text, which is built by
            // plain concatenation. Missing tasks are skipped without a log line.
            sb.AppendLine("function Disable-TaskIfPresent { param([string]$Path,[string]$Name) try { $task=Get-ScheduledTask -TaskPath $Path -TaskName $Name -ErrorAction SilentlyContinue; if($task){ Disable-ScheduledTask -TaskPath $Path -TaskName $Name -ErrorAction SilentlyContinue | Out-Null; Write-SolbeviaLog ('Disabled task ' + $Path + $Name) } } catch { Write-SolbeviaLog ('WARN task disable failed ' + $Path + $Name + ': ' + $_.Exception.Message) } }");
            // Start marker for this run in the daily log. The per-item blocks below follow in a
            // fixed order, whatever the order of the selected items.
            sb.AppendLine("Write-SolbeviaLog 'Starting selected cleanup enforcement.'");

            // Counts the selected items that added enforcement steps.
            int selectedEnforcedCount = 0;

            // Each block follows one pattern: increment the counter, write a log line naming the
            // item, then append its steps. Here the download mode is set to 0 under both the
            // policy key and the non-policy configuration key.
            if (selectedIds.Contains("delivery_optimization_p2p"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing Delivery Optimization peer upload block.'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\DeliveryOptimization' -Name 'DODownloadMode' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\DeliveryOptimization\\Config' -Name 'DODownloadMode' -Value 0");
            }

            // Writes four values under the AU policy key and removes two values from its parent
            // key rather than setting them, so those two policies end up unset instead of holding
            // a value.
            if (selectedIds.Contains("windows_update_pause"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing reversible automatic Windows Update disable policy.'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU' -Name 'NoAutoUpdate' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU' -Name 'AUOptions' -Value 2");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU' -Name 'NoAutoRebootWithLoggedOnUsers' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU' -Name 'AUPowerManagement' -Value 0");
                sb.AppendLine("Remove-Value -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate' -Name 'DisableWindowsUpdateAccess'");
                sb.AppendLine("Remove-Value -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate' -Name 'DoNotConnectToWindowsUpdateInternetLocations'");
            }

            // Combines two machine policy values, removal of the per-user Run entry in every
            // loaded user hive, and a namespace-pin value. The pin value is written under the same
            // CLSID in both the native and Wow6432Node views of HKEY_CLASSES_ROOT, so 64-bit and
            // 32-bit readers both see it.
            if (selectedIds.Contains("onedrive"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing OneDrive startup and sync prompt block.'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\OneDrive' -Name 'PreventNetworkTrafficPreUserSignIn' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\OneDrive' -Name 'DisablePersonalSync' -Value 1");
                sb.AppendLine("Remove-UserValue -SubKey 'SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run' -Name 'OneDrive'");
                sb.AppendLine("Set-Dword -Path 'Registry::HKEY_CLASSES_ROOT\\CLSID\\{018D5C66-4533-4307-9B53-224DE2ED1FE6}' -Name 'System.IsPinnedToNameSpaceTree' -Value 0");
                sb.AppendLine("Set-Dword -Path 'Registry::HKEY_CLASSES_ROOT\\Wow6432Node\\CLSID\\{018D5C66-4533-4307-9B53-224DE2ED1FE6}' -Name 'System.IsPinnedToNameSpaceTree' -Value 0");
            }

            // This block works on files rather than the registry. It ends the running process,
            // deletes the executables, then deletes matching Start Menu shortcuts.
            if (selectedIds.Contains("onedrive_photos"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing OneDrive Photos companion cleanup.'");
                // Stopping the process first keeps its executable from being held open, which
                // would make the Remove-Item below fail.
                sb.AppendLine("Get-Process -Name 'OneDrive.App' -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue");
                sb.AppendLine("$relativeExe='AppData\\Local\\Microsoft\\OneDrive\\OneDrive.App.exe'");
                sb.AppendLine("$machineExe=Join-Path $env:ProgramFiles 'Microsoft OneDrive\\OneDrive.App.exe'");
                sb.AppendLine("$startMenuRelative='AppData\\Roaming\\Microsoft\\Windows\\Start Menu\\Programs'");
                sb.AppendLine("$commonStartMenu=Join-Path $env:ProgramData 'Microsoft\\Windows\\Start Menu\\Programs'");
                // Shared and template profile folders under Users are skipped, so only real
                // account folders get per-profile paths.
                sb.AppendLine("$excluded=@('Public','Default','Default User','All Users')");
                sb.AppendLine("$profiles=Get-ChildItem -LiteralPath (Join-Path $env:SystemDrive 'Users') -Directory -ErrorAction SilentlyContinue | Where-Object { $excluded -notcontains $_.Name }");
                // Wrapping both parts in @() makes + join arrays even with one profile (a single
                // object) or none. The list is the machine-wide path plus one path per profile, so
                // two profiles give three paths.
                sb.AppendLine("$targets=@($machineExe) + @($profiles | ForEach-Object { Join-Path $_.FullName $relativeExe })");
                // -PathType Leaf skips missing paths and folders. -ErrorAction Stop turns a failed
                // delete into a terminating error, so the catch logs a WARN line and the loop
                // moves on to the next path.
                sb.AppendLine("foreach($target in $targets){ if(Test-Path -LiteralPath $target -PathType Leaf){ try{ Remove-Item -LiteralPath $target -Force -ErrorAction Stop; Write-SolbeviaLog ('Removed OneDrive Photos executable: ' + $target) } catch { Write-SolbeviaLog ('WARN could not remove OneDrive Photos executable ' + $target + ': ' + $_.Exception.Message) } } }");
                // Same array join as the executable targets: the shared Start Menu Programs folder
                // plus each profile's own Programs folder.
                sb.AppendLine("$roots=@($commonStartMenu) + @($profiles | ForEach-Object { Join-Path $_.FullName $startMenuRelative })");
                // The shell COM object is used to read shortcut targets. If it cannot be created,
                // $shell stays null and shortcuts are matched by name alone.
                sb.AppendLine("try { $shell=New-Object -ComObject WScript.Shell } catch { $shell=$null; Write-SolbeviaLog ('WARN could not create WScript.Shell: ' + $_.Exception.Message) }");
                // Roots that are not existing folders are skipped. Each .lnk found recursively is
                // removed when its target path ends in OneDrive.App.exe or its base name starts
                // with 'OneDrive Photos'. A shortcut that cannot be read or deleted is logged as
                // WARN, and the remaining shortcuts are still checked.
                sb.AppendLine("foreach($root in $roots){ if(-not (Test-Path -LiteralPath $root -PathType Container)){ continue } $links=Get-ChildItem -LiteralPath $root -Filter '*.lnk' -Recurse -ErrorAction SilentlyContinue; foreach($shortcut in $links){ try{ $targetPath=''; if($shell){ $targetPath=$shell.CreateShortcut($shortcut.FullName).TargetPath } if(($targetPath -and $targetPath -like '*OneDrive.App.exe') -or $shortcut.BaseName -like 'OneDrive Photos*'){ Remove-Item -LiteralPath $shortcut.FullName -Force -ErrorAction Stop; Write-SolbeviaLog ('Removed OneDrive Photos shortcut: ' + $shortcut.FullName) } } catch { Write-SolbeviaLog ('WARN could not inspect/remove shortcut ' + $shortcut.FullName + ': ' + $_.Exception.Message) } } }");
            }

            // Sets the same metadata value to 1 under both the policy key and the non-policy key.
            if (selectedIds.Contains("device_metadata_apps"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing device-linked vendor app auto-install block.'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\Device Metadata' -Name 'PreventDeviceMetadataFromNetwork' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Device Metadata' -Name 'PreventDeviceMetadataFromNetwork' -Value 1");
            }

            // Machine-wide policies go through Set-Dword under HKLM. The copies under the per-user
            // policy path go through Set-UserDword, so each loaded user hive gets them too.
            if (selectedIds.Contains("copilot"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing Copilot and Recall policy block.'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsCopilot' -Name 'TurnOffWindowsCopilot' -Value 1");
                sb.AppendLine("Set-UserDword -SubKey 'SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsCopilot' -Name 'TurnOffWindowsCopilot' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsAI' -Name 'AllowRecallEnablement' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsAI' -Name 'DisableAIDataAnalysis' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsAI' -Name 'DisableClickToDo' -Value 1");
                sb.AppendLine("Set-UserDword -SubKey 'SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsAI' -Name 'DisableClickToDo' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Paint' -Name 'DisableCocreator' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Paint' -Name 'DisableGenerativeFill' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Paint' -Name 'DisableImageCreator' -Value 1");
            }

            // Four machine-wide policies under two keys, plus one per-user taskbar view value
            // written as 2 into every loaded user hive.
            if (selectedIds.Contains("widgets"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing Widgets, News, and feeds policy block.'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Dsh' -Name 'AllowNewsAndInterests' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Dsh' -Name 'DisableWidgetsBoard' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Dsh' -Name 'DisableWidgetsOnLockScreen' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Feeds' -Name 'EnableFeeds' -Value 0");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\CurrentVersion\\Feeds' -Name 'ShellFeedsTaskbarViewMode' -Value 2");
            }

            // Writes the machine-wide CloudContent policies, then their per-user copies, then a
            // generated list of per-user zeros.
            if (selectedIds.Contains("consumer_spotlight"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing consumer experiences and Spotlight blocks.'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\CloudContent' -Name 'DisableWindowsConsumerFeatures' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\CloudContent' -Name 'DisableWindowsSpotlightFeatures' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\CloudContent' -Name 'DisableCloudOptimizedContent' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\CloudContent' -Name 'DisableWindowsSpotlightWindowsWelcomeExperience' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\CloudContent' -Name 'DisableThirdPartySuggestions' -Value 1");
                sb.AppendLine("Set-UserDword -SubKey 'SOFTWARE\\Policies\\Microsoft\\Windows\\CloudContent' -Name 'DisableWindowsSpotlightFeatures' -Value 1");
                sb.AppendLine("Set-UserDword -SubKey 'SOFTWARE\\Policies\\Microsoft\\Windows\\CloudContent' -Name 'DisableCloudOptimizedContent' -Value 1");
                // Seventeen value names, each turned into its own Set-UserDword line that writes 0
                // under ContentDeliveryManager. Names are pasted inside single quotes, so a name
                // containing a single quote would break the script line.
                string[] contentDeliveryValues = new string[] { "ContentDeliveryAllowed", "FeatureManagementEnabled", "OemPreInstalledAppsEnabled", "PreInstalledAppsEnabled", "PreInstalledAppsEverEnabled", "SilentInstalledAppsEnabled", "SoftLandingEnabled", "SystemPaneSuggestionsEnabled", "RotatingLockScreenEnabled", "RotatingLockScreenOverlayEnabled", "SubscribedContent-310093Enabled", "SubscribedContent-338387Enabled", "SubscribedContent-338388Enabled", "SubscribedContent-338389Enabled", "SubscribedContent-338393Enabled", "SubscribedContent-353694Enabled", "SubscribedContent-353696Enabled" };
                foreach (string value in contentDeliveryValues)
                {
                    // With the full list this emits 17 lines. At run time each line writes to
                    // every loaded user hive, so three hives mean 51 writes.
                    sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager' -Name '" + value + "' -Value 0");
                }
            }

            // Mixes a per-user Explorer value, four SettingSync machine policies and a loop that
            // turns off each sync group per user.
            if (selectedIds.Contains("explorer_cloud_noise"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing settings sync and Explorer cloud upsell blocks.'");
                sb.AppendLine("Set-UserDword -SubKey 'SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced' -Name 'ShowSyncProviderNotifications' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\SettingSync' -Name 'DisableSettingSync' -Value 2");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\SettingSync' -Name 'DisableSettingSyncUserOverride' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\SettingSync' -Name 'DisableSyncOnPaidNetwork' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\SettingSync' -Name 'DisableWindowsSettingSync' -Value 2");
                // Five group names, each used as a subkey under SettingSync\Groups.
                string[] settingSyncGroups = new string[] { "Personalization", "BrowserSettings", "Credentials", "Accessibility", "Windows" };
                for (int groupIndex = 0; groupIndex < settingSyncGroups.Length; groupIndex++)
                {
                    string group = settingSyncGroups[groupIndex];
                    // Each group name is appended to the key path, so 'Credentials' yields
                    // ...\SettingSync\Groups\Credentials with Enabled set to 0 in every loaded
                    // user hive.
                    sb.AppendLine("Set-UserDword -SubKey 'SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\SettingSync\\Groups\\" + group + "' -Name 'Enabled' -Value 0");
                }
                // SyncPolicy is written after the group loop, once per loaded user hive, with the
                // value 5 as given.
                sb.AppendLine("Set-UserDword -SubKey 'SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\SettingSync' -Name 'SyncPolicy' -Value 5");
            }

            // A single per-user value under Software\Classes\CLSID. The change lands in each
            // loaded user's own class overrides rather than in HKEY_CLASSES_ROOT directly.
            if (selectedIds.Contains("explorer_gallery"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing File Explorer Gallery hide.'");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Classes\\CLSID\\{e88865ea-0e1c-4e20-9aa6-edcd0212c87c}' -Name 'System.IsPinnedToNameSpaceTree' -Value 0");
            }

            // One machine policy plus two per-user values, all written whatever their current
            // state.
            if (selectedIds.Contains("advertising_id"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing Advertising ID and tailored experiences block.'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\AdvertisingInfo' -Name 'DisabledByGroupPolicy' -Value 1");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\CurrentVersion\\AdvertisingInfo' -Name 'Enabled' -Value 0");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\CurrentVersion\\Privacy' -Name 'TailoredExperiencesWithDiagnosticDataEnabled' -Value 0");
            }

            // AllowTelemetry is set to 1 together with two limit values, and the two feedback-rule
            // values are zeroed in each loaded user hive.
            if (selectedIds.Contains("diagnostic_required"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing required diagnostic data policy.'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection' -Name 'AllowTelemetry' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection' -Name 'LimitDumpCollection' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection' -Name 'LimitDiagnosticLogCollection' -Value 1");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Siuf\\Rules' -Name 'NumberOfSIUFInPeriod' -Value 0");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Siuf\\Rules' -Name 'PeriodInNanoSeconds' -Value 0");
            }

            // A loop gives five AppPrivacy names the value 2, then consent-store entries are
            // written as the string 'Deny' both machine-wide and per user. The
            // activity_clipboard_cdp block writes AllowClipboardHistory with the same 0, so
            // selecting both items simply repeats that write.
            if (selectedIds.Contains("app_privacy_baseline"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing app privacy and AI access baseline.'");
                string[] appPrivacyValues = new string[] { "LetAppsAccessSystemAIModels", "LetAppsAccessGenerativeAI", "LetAppsAccessHumanPresence", "LetAppsAccessAccountInfo", "LetAppsGetDiagnosticInfo" };
                foreach (string value in appPrivacyValues)
                {
                    // Each name is pasted between single quotes in the generated line, so this
                    // loop emits five lines, all writing 2.
                    sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\AppPrivacy' -Name '" + value + "' -Value 2");
                }
                // ConsentStore entries hold a string named Value, which is why Set-String is used
                // here rather than Set-Dword.
                sb.AppendLine("Set-String -Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\systemAIModels' -Name 'Value' -Value 'Deny'");
                sb.AppendLine("Set-String -Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\generativeAI' -Name 'Value' -Value 'Deny'");
                sb.AppendLine("Set-UserString -SubKey 'SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\systemAIModels' -Name 'Value' -Value 'Deny'");
                sb.AppendLine("Set-UserString -SubKey 'SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\generativeAI' -Name 'Value' -Value 'Deny'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\System' -Name 'AllowClipboardHistory' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\OOBE' -Name 'DisablePrivacyExperience' -Value 1");
                // Start_TrackProgs and Start_TrackDocs are per-user Explorer values, so they go
                // through the hive loop.
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced' -Name 'Start_TrackProgs' -Value 0");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced' -Name 'Start_TrackDocs' -Value 0");
            }

            // Fifteen permission names, each emitted as its own Set-Dword line writing 2 under the
            // same AppPrivacy key that the baseline block uses. The names differ from the baseline
            // list, so the two blocks do not overwrite each other.
            if (selectedIds.Contains("sensitive_app_permissions"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing sensitive Windows app permission denies.'");
                string[] appPermissionValues = new string[] { "LetAppsAccessLocation", "LetAppsAccessCamera", "LetAppsAccessMicrophone", "LetAppsActivateWithVoice", "LetAppsActivateWithVoiceAboveLock", "LetAppsAccessNotifications", "LetAppsAccessMotion", "LetAppsAccessContacts", "LetAppsAccessEmail", "LetAppsAccessMessaging", "LetAppsAccessCallHistory", "LetAppsAccessTasks", "LetAppsAccessRadios", "LetAppsAccessTrustedDevices", "LetAppsSyncWithDevices" };
                foreach (string value in appPermissionValues)
                {
                    sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\AppPrivacy' -Name '" + value + "' -Value 2");
                }
            }

            // Two services go through Disable-ServiceIfPresent, so the protected-name check still
            // applies to them. Nine scheduled tasks go through Disable-TaskIfPresent. Absent
            // services and tasks are skipped.
            if (selectedIds.Contains("telemetry_services"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing telemetry service and CEIP task disables.'");
                sb.AppendLine("Disable-ServiceIfPresent -Name 'DiagTrack'");
                sb.AppendLine("Disable-ServiceIfPresent -Name 'dmwappushservice'");
                sb.AppendLine("Disable-TaskIfPresent -Path '\\Microsoft\\Windows\\Application Experience\\' -Name 'Microsoft Compatibility Appraiser'");
                sb.AppendLine("Disable-TaskIfPresent -Path '\\Microsoft\\Windows\\Application Experience\\' -Name 'ProgramDataUpdater'");
                sb.AppendLine("Disable-TaskIfPresent -Path '\\Microsoft\\Windows\\Application Experience\\' -Name 'StartupAppTask'");
                sb.AppendLine("Disable-TaskIfPresent -Path '\\Microsoft\\Windows\\Autochk\\' -Name 'Proxy'");
                sb.AppendLine("Disable-TaskIfPresent -Path '\\Microsoft\\Windows\\Customer Experience Improvement Program\\' -Name 'Consolidator'");
                sb.AppendLine("Disable-TaskIfPresent -Path '\\Microsoft\\Windows\\Customer Experience Improvement Program\\' -Name 'UsbCeip'");
                sb.AppendLine("Disable-TaskIfPresent -Path '\\Microsoft\\Windows\\DiskDiagnostic\\' -Name 'Microsoft-Windows-DiskDiagnosticDataCollector'");
                sb.AppendLine("Disable-TaskIfPresent -Path '\\Microsoft\\Windows\\Feedback\\Siuf\\' -Name 'DmClient'");
                sb.AppendLine("Disable-TaskIfPresent -Path '\\Microsoft\\Windows\\Feedback\\Siuf\\' -Name 'DmClientOnScenarioDownload'");
            }

            // Mixes per-user search values with machine-wide search policies. The per-user policy
            // path under SOFTWARE\Policies is written into each loaded user hive.
            if (selectedIds.Contains("search_web"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing local-only Windows Search settings.'");
                sb.AppendLine("Set-UserDword -SubKey 'SOFTWARE\\Policies\\Microsoft\\Windows\\Explorer' -Name 'DisableSearchBoxSuggestions' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Search' -Name 'DisableWebSearch' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Search' -Name 'ConnectedSearchUseWeb' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Search' -Name 'AllowSearchToUseLocation' -Value 0");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\CurrentVersion\\Search' -Name 'BingSearchEnabled' -Value 0");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\CurrentVersion\\SearchSettings' -Name 'IsDynamicSearchBoxEnabled' -Value 0");
            }

            // Six System policies are set to 0 machine-wide, and the two CDP values are set per
            // user. AllowClipboardHistory repeats the write made by the app_privacy_baseline
            // block.
            if (selectedIds.Contains("activity_clipboard_cdp"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing activity, clipboard, and cross-device blocks.'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\System' -Name 'EnableActivityFeed' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\System' -Name 'PublishUserActivities' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\System' -Name 'UploadUserActivities' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\System' -Name 'AllowClipboardHistory' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\System' -Name 'AllowCrossDeviceClipboard' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\System' -Name 'EnableCdp' -Value 0");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\CurrentVersion\\CDP' -Name 'CdpSessionUserAuthzPolicy' -Value 0");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\CurrentVersion\\CDP' -Name 'NearShareChannelUserAuthzPolicy' -Value 0");
            }

            // One machine-wide personalization policy, then per-user collection,
            // contact-harvesting and online speech values.
            if (selectedIds.Contains("speech_inking"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing speech, inking, and typing personalization blocks.'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\InputPersonalization' -Name 'AllowInputPersonalization' -Value 0");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\InputPersonalization' -Name 'RestrictImplicitTextCollection' -Value 1");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\InputPersonalization' -Name 'RestrictImplicitInkCollection' -Value 1");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\InputPersonalization\\TrainedDataStore' -Name 'HarvestContacts' -Value 0");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Speech_OneCore\\Settings\\OnlineSpeechPrivacy' -Name 'HasAccepted' -Value 0");
            }

            // Eight machine-wide browser policy values under two keys. HideFirstRunExperience is
            // the only one set to 1.
            if (selectedIds.Contains("edge_extras"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing Edge background extras block.'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Edge' -Name 'StartupBoostEnabled' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Edge' -Name 'BackgroundModeEnabled' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Edge' -Name 'HubsSidebarEnabled' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Edge' -Name 'ShowRecommendationsEnabled' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Edge' -Name 'PersonalizationReportingEnabled' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Edge' -Name 'EdgeShoppingAssistantEnabled' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Edge' -Name 'HideFirstRunExperience' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\EdgeUpdate' -Name 'CreateDesktopShortcutDefault' -Value 0");
            }

            // The consumer_spotlight block also writes DisableWindowsConsumerFeatures with the
            // same 1, so selecting both repeats a write without conflict. DisableStoreApps is set
            // to 0 explicitly rather than removed.
            if (selectedIds.Contains("store_autodownloads"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing Store sponsored app auto-download block.'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\WindowsStore' -Name 'AutoDownload' -Value 2");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\WindowsStore' -Name 'DisableStoreApps' -Value 0");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\CloudContent' -Name 'DisableWindowsConsumerFeatures' -Value 1");
            }

            // One machine policy plus two per-user values, one of which lives under
            // System\GameConfigStore rather than Software.
            if (selectedIds.Contains("game_dvr"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing Game DVR block.'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\GameDVR' -Name 'AllowGameDVR' -Value 0");
                sb.AppendLine("Set-UserDword -SubKey 'System\\GameConfigStore' -Name 'GameDVR_Enabled' -Value 0");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR' -Name 'AppCaptureEnabled' -Value 0");
            }

            // Both values are written as 1, which enables the feature rather than blocking it, in
            // each loaded user hive.
            if (selectedIds.Contains("game_mode"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing Game Mode enable.'");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\GameBar' -Name 'AutoGameModeEnabled' -Value 1");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\GameBar' -Name 'AllowAutoGameMode' -Value 1");
            }

            // These mouse values are stored as strings, so all three are written with
            // Set-UserString as the text '0' rather than as DWORDs.
            if (selectedIds.Contains("mouse_acceleration"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing mouse acceleration disable.'");
                sb.AppendLine("Set-UserString -SubKey 'Control Panel\\Mouse' -Name 'MouseSpeed' -Value '0'");
                sb.AppendLine("Set-UserString -SubKey 'Control Panel\\Mouse' -Name 'MouseThreshold1' -Value '0'");
                sb.AppendLine("Set-UserString -SubKey 'Control Panel\\Mouse' -Name 'MouseThreshold2' -Value '0'");
            }

            // Per-user background access switch plus the machine-wide AppPrivacy policy. The
            // policy is written as 2, like the other AppPrivacy names.
            if (selectedIds.Contains("background_apps"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing background Store app activity block.'");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\CurrentVersion\\BackgroundAccessApplications' -Name 'GlobalUserDisabled' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\AppPrivacy' -Name 'LetAppsRunInBackground' -Value 2");
            }

            // Three DWORD values and one string value. MinAnimate under WindowMetrics is stored as
            // text, so it goes through Set-UserString.
            if (selectedIds.Contains("desktop_visual_effects"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing desktop visual-effect reductions.'");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize' -Name 'EnableTransparency' -Value 0");
                sb.AppendLine("Set-UserString -SubKey 'Control Panel\\Desktop\\WindowMetrics' -Name 'MinAnimate' -Value '0'");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\DWM' -Name 'EnableAeroPeek' -Value 0");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\VisualEffects' -Name 'VisualFXSetting' -Value 2");
            }

            // StartupDelayInMSec is set to 0 in each loaded user hive. Set-Dword creates the
            // Serialize key first in any hive that lacks it.
            if (selectedIds.Contains("startup_delay"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing startup app launch delay removal.'");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Serialize' -Name 'StartupDelayInMSec' -Value 0");
            }

            // Single service, still subject to the protected-name check inside
            // Disable-ServiceIfPresent.
            if (selectedIds.Contains("sysmain_service"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing SysMain service disable.'");
                sb.AppendLine("Disable-ServiceIfPresent -Name 'SysMain'");
            }

            // Same single-service pattern as the SysMain block, with the same protected-name and
            // missing-service handling.
            if (selectedIds.Contains("search_indexing_service"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing Windows Search indexing service disable.'");
                sb.AppendLine("Disable-ServiceIfPresent -Name 'WSearch'");
            }

            // Four services are disabled one after another. Each call handles its own errors, so a
            // missing or protected service does not stop the rest.
            if (selectedIds.Contains("xbox_apps"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing Xbox service disables.'");
                sb.AppendLine("Disable-ServiceIfPresent -Name 'XblAuthManager'");
                sb.AppendLine("Disable-ServiceIfPresent -Name 'XblGameSave'");
                sb.AppendLine("Disable-ServiceIfPresent -Name 'XboxGipSvc'");
                sb.AppendLine("Disable-ServiceIfPresent -Name 'XboxNetApiSvc'");
            }

            // One per-user Explorer value hides the taskbar button. No machine-wide policy is
            // written for this item.
            if (selectedIds.Contains("teams_chat"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing Windows Chat taskbar hide.'");
                sb.AppendLine("Set-UserDword -SubKey 'Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced' -Name 'TaskbarMn' -Value 0");
            }

            // Four more services through the same helper. Any that are absent on a given machine
            // are skipped without a log line.
            if (selectedIds.Contains("unused_services"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing unused service disables.'");
                sb.AppendLine("Disable-ServiceIfPresent -Name 'MapsBroker'");
                sb.AppendLine("Disable-ServiceIfPresent -Name 'RetailDemo'");
                sb.AppendLine("Disable-ServiceIfPresent -Name 'Fax'");
                sb.AppendLine("Disable-ServiceIfPresent -Name 'WMPNetworkSvc'");
            }

            // The driver exclusion is written under both the update policy key and the UX settings
            // key.
            if (selectedIds.Contains("driver_updates"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing Windows Update driver exclusion.'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate' -Name 'ExcludeWUDriversInQualityUpdate' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Microsoft\\WindowsUpdate\\UX\\Settings' -Name 'ExcludeWUDriversInQualityUpdate' -Value 1");
            }

            // The windows_update_pause block writes these same two values with the same numbers,
            // so selecting both items just repeats the writes.
            if (selectedIds.Contains("auto_restart_updates"))
            {
                selectedEnforcedCount++;
                sb.AppendLine("Write-SolbeviaLog 'Enforcing automatic update reboot block.'");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU' -Name 'NoAutoRebootWithLoggedOnUsers' -Value 1");
                sb.AppendLine("Set-Dword -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU' -Name 'AUPowerManagement' -Value 0");
            }

            // The closing marker is appended before the count check, so it is part of any script
            // that is returned.
            sb.AppendLine("Write-SolbeviaLog 'Selected cleanup enforcement finished.'");
            // No script when none of the selected items has enforcement steps.
            if (selectedEnforcedCount == 0)
            {
                // The preamble and markers already in the builder are discarded here. A selection
                // made only of IDs without a block, such as a single unknown ID, ends the same way
                // as an empty list.
                return string.Empty;
            }

            // The returned text is the preamble, then one block per matched ID in the order of the
            // checks above, then the closing log line.
            return sb.ToString();
        }
    }
}
