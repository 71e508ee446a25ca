/*
 * Implements the form's app-removal, update-policy and service actions, most of which end in
 * registry writes through SetRegistryDword, service changes through DisableServicesIfPresent, or
 * generated PowerShell scripts passed to RunPowerShell. Package removal and match counting build
 * their scripts from pattern arrays quoted by ToPowerShellStringArray and filtered against
 * ProtectedThirdPartyPackagePatterns, so a protected name is skipped even when a pattern matches
 * it. Services disabled here first pass IsProtectedServiceName. The Windows Update disable and
 * restore pair share six value names. The restore path runs off the UI thread and reports back
 * through a continuation on the form's synchronization context.
 */
using System;
using System.Text;

namespace EvteZo
{
internal sealed partial class MainForm : System.Windows.Forms.Form
{
   /// <summary>
   /// The vendor check only decides whether a warning is logged. The four cache folders under the
   /// local application data folder are emptied either way, so leftovers are cleared even without a
   /// matching card.
   /// </summary>
   private void ClearAmdShaderCaches()
   {
      if (!HasGpuVendor(new[] { "AMD", "Radeon", "Advanced Micro Devices" }))
         Log("No AMD/Radeon GPU was detected. AMD cache cleanup will still check for leftover cache folders.", "WARN");

      string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      ClearDirectoryContents(System.IO.Path.Combine(local, @"AMD\DxCache"));
      ClearDirectoryContents(System.IO.Path.Combine(local, @"AMD\GLCache"));
      ClearDirectoryContents(System.IO.Path.Combine(local, @"AMD\VkCache"));
      ClearDirectoryContents(System.IO.Path.Combine(local, @"AMD\D3DSCache"));
      Log("AMD shader cache cleanup finished.", "OK");
   }

   /// <summary>
   /// Same shape as the AMD cleanup: the vendor probe only adds a warning, and the three folders
   /// are passed to ClearDirectoryContents regardless.
   /// </summary>
   private void ClearIntelShaderCaches()
   {
      if (!HasGpuVendor(new[] { "Intel", "Arc", "Iris", "UHD Graphics" }))
         Log("No Intel GPU was detected. Intel cache cleanup will still check for leftover cache folders.", "WARN");

      string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      ClearDirectoryContents(System.IO.Path.Combine(local, @"Intel\ShaderCache"));
      ClearDirectoryContents(System.IO.Path.Combine(local, @"Intel\IGfxCache"));
      ClearDirectoryContents(System.IO.Path.Combine(local, @"Intel\DXCache"));
      Log("Intel shader cache cleanup finished.", "OK");
   }

   /// <summary>
   /// Policy values and the per-user Run entry are handled first, so they are in place even when no
   /// setup program is found later. The method then stops running processes and runs whichever
   /// executable is found. Last, it writes System.IsPinnedToNameSpaceTree = 0 under the same CLSID
   /// in both the native and Wow6432Node registry views.
   /// </summary>
   private void RemoveOneDrive()
   {
      SetRegistryDword(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\OneDrive", "PreventNetworkTrafficPreUserSignIn", 1);
      SetRegistryDword(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\OneDrive", "DisablePersonalSync", 1);
      RemoveRegistryValueIfPresent(Microsoft.Win32.RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "OneDrive");

      System.Diagnostics.Process[] procs = System.Diagnostics.Process.GetProcessesByName("OneDrive");
      // Each process is killed on its own. A failure is logged as a warning and the loop moves on
      // to the next process.
      foreach (System.Diagnostics.Process p in procs)
      {
         try
         {
            p.Kill();
            Log("Stopped OneDrive process.", "OK");
         }
         catch (Exception ex)
         {
            Log("Could not stop OneDrive process: " + ex.Message, "WARN");
         }
      }

      string exe64 = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SysWOW64", "OneDriveSetup.exe");
      string exe32 = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "OneDriveSetup.exe");
      string exeUser = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\OneDrive\OneDrive.exe");
      // FirstOrDefault returns the first path, in the listed order, for which File.Exists is true,
      // or null when none exists. For example, with only the per-user OneDrive.exe present, exe is
      // that path and the /shutdown branch runs.
      string exe = System.Linq.Enumerable.FirstOrDefault(new[] { exe64, exe32, exeUser }, System.IO.File.Exists);
      if (!string.IsNullOrEmpty(exe))
      {
         // The per-user OneDrive.exe is not an uninstaller, so it only gets /shutdown, and the
         // method warns that just the policy and startup changes applied.
         if (System.IO.Path.GetFileName(exe).Equals("OneDrive.exe", StringComparison.OrdinalIgnoreCase))
         {
            RunCommand(exe, new[] { "/shutdown" }, true, true, true);
            Log("OneDrive.exe found but setup uninstaller was not present; policy and startup removal were applied.", "WARN");
         }
         else
         {
            RunCommand(exe, new[] { "/uninstall" }, true, true, true);
            Log("OneDrive uninstaller launched.", "OK");
         }
      }
      else
      {
         Log("OneDrive setup executable was not found. Policy and startup cleanup still ran.", "WARN");
      }

      SetRegistryDword(Microsoft.Win32.RegistryHive.ClassesRoot, @"CLSID\{018D5C66-4533-4307-9B53-224DE2ED1FE6}", "System.IsPinnedToNameSpaceTree", 0);
      SetRegistryDword(Microsoft.Win32.RegistryHive.ClassesRoot, @"Wow6432Node\CLSID\{018D5C66-4533-4307-9B53-224DE2ED1FE6}", "System.IsPinnedToNameSpaceTree", 0);
   }

   /// <summary>
   /// Stops running OneDrive.App processes, then hands file and shortcut cleanup to one PowerShell
   /// script, so every profile under the system drive's Users folder is walked in a single run.
   /// </summary>
   private void RemoveOneDrivePhotosCompanion()
   {
      System.Diagnostics.Process[] procs = System.Diagnostics.Process.GetProcessesByName("OneDrive.App");
      foreach (System.Diagnostics.Process p in procs)
      {
         try
         {
            p.Kill();
            Log("Stopped OneDrive Photos process.", "OK");
         }
         catch (Exception ex)
         {
            Log("Could not stop OneDrive Photos process: " + ex.Message, "WARN");
         }
      }

      // The script collects the machine-wide executable plus one per-profile path for each Users
      // subfolder other than Public, Default, Default User and All Users, and deletes those that
      // exist. It then scans .lnk files recursively under the common Start Menu and each profile's
      // roaming Start Menu. A shortcut is removed when its resolved target ends in
      // OneDrive.App.exe or its name starts with 'OneDrive Photos'. $removed counts files and
      // shortcuts together. Any failed removal makes the script exit 1, though it keeps going
      // through the rest.
      string ps = "$ErrorActionPreference='Continue';" +
         "$relativeExe='AppData\\Local\\Microsoft\\OneDrive\\OneDrive.App.exe';" +
         "$machineExe=Join-Path $env:ProgramFiles 'Microsoft OneDrive\\OneDrive.App.exe';" +
         "$startMenuRelative='AppData\\Roaming\\Microsoft\\Windows\\Start Menu\\Programs';" +
         "$commonStartMenu=Join-Path $env:ProgramData 'Microsoft\\Windows\\Start Menu\\Programs';" +
         "$excluded=@('Public','Default','Default User','All Users');" +
         "$profiles=Get-ChildItem -LiteralPath (Join-Path $env:SystemDrive 'Users') -Directory -ErrorAction SilentlyContinue | Where-Object { $excluded -notcontains $_.Name };" +
         "$targets=New-Object System.Collections.Generic.List[string];$targets.Add($machineExe);foreach($profile in $profiles){ $targets.Add((Join-Path $profile.FullName $relativeExe)) };" +
         "$removed=0;$failed=$false;" +
         "foreach($target in $targets){" +
         "  if(Test-Path -LiteralPath $target -PathType Leaf){" +
         "    try{ Remove-Item -LiteralPath $target -Force -ErrorAction Stop; Write-Output ('Removed OneDrive Photos executable: ' + $target); $removed++ }" +
         "    catch{ Write-Output ('WARN: Could not remove OneDrive Photos executable ' + $target + ': ' + $_.Exception.Message); $failed=$true }" +
         "  }" +
         "}" +
         "$roots=New-Object System.Collections.Generic.List[string];$roots.Add($commonStartMenu);foreach($profile in $profiles){ $roots.Add((Join-Path $profile.FullName $startMenuRelative)) };" +
         "$shell=New-Object -ComObject WScript.Shell;" +
         "foreach($root in $roots){" +
         "  if(-not (Test-Path -LiteralPath $root -PathType Container)){ continue }" +
         "  $links=Get-ChildItem -LiteralPath $root -Filter '*.lnk' -Recurse -ErrorAction SilentlyContinue;" +
         "  foreach($shortcut in $links){" +
         "    try{" +
         "      $link=$shell.CreateShortcut($shortcut.FullName);" +
         "      if(($link.TargetPath -and $link.TargetPath -like '*OneDrive.App.exe') -or $shortcut.BaseName -like 'OneDrive Photos*'){" +
         "        Remove-Item -LiteralPath $shortcut.FullName -Force -ErrorAction Stop; Write-Output ('Removed OneDrive Photos shortcut: ' + $shortcut.FullName); $removed++" +
         "      }" +
         "    } catch { Write-Output ('WARN: Could not inspect/remove shortcut ' + $shortcut.FullName + ': ' + $_.Exception.Message); $failed=$true }" +
         "  }" +
         "}" +
         "if($removed -eq 0){ Write-Output 'No OneDrive Photos executable or Start Menu shortcut was found.' }" +
         "Write-Output 'If OneDrive restores OneDrive Photos later, rerun this item or use the full OneDrive removal item.';" +
         "if($failed){ exit 1 } else { exit 0 }";
      RunPowerShell(ps, true, true, true);
   }

   private void BlockDeviceMetadataAppDownloads()
   {
      SetRegistryDword(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\Device Metadata", "PreventDeviceMetadataFromNetwork", 1);
      SetRegistryDword(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Device Metadata", "PreventDeviceMetadataFromNetwork", 1);
      Log("Device metadata app downloads are blocked. This does not uninstall existing hardware companion apps.", "OK");
   }

   /// <summary>
   /// The taskbar value is written for the current user only, while the package script targets all
   /// users.
   /// </summary>
   private void RemoveTeamsChat()
   {
      RemoveAppxPackagesByPattern("Teams personal and Windows Chat", new[] { "*MSTeams*", "*MicrosoftTeams*" });
      TrySetRegistryDword(Microsoft.Win32.RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarMn", 0);
   }

   /// <summary>
   /// Package removal is followed by DisableXboxServices, so the four services still get the
   /// protected-name check and the not-installed handling of DisableServicesIfPresent.
   /// </summary>
   private void RemoveXboxApps()
   {
      RemoveAppxPackagesByPattern("Xbox apps and Gaming app", new[] { "*Microsoft.GamingApp*", "*Microsoft.XboxApp*", "*Microsoft.XboxGamingOverlay*", "*Microsoft.XboxGameOverlay*", "*Microsoft.Xbox.TCUI*", "*Microsoft.XboxSpeechToTextOverlay*", "*Microsoft.XboxIdentityProvider*", "*Microsoft.XboxGameCallableUI*" });
      DisableXboxServices();
   }

   /// <summary>
   /// The label only feeds logging and the script's first output line; the patterns alone decide
   /// what is removed, so adding an app means adding a pattern here.
   /// </summary>
   private void RemoveClipchampOfficeHubAndSolitaire()
   {
      RemoveAppxPackagesByPattern("Clipchamp, Office hub, Solitaire, To Do, and Journal", new[] { "*Clipchamp.Clipchamp*", "*Microsoft.MicrosoftOfficeHub*", "*Microsoft.Office.OneNote*", "*Microsoft.MicrosoftSolitaireCollection*", "*Microsoft.Todos*", "*Microsoft.MicrosoftJournal*", "*Microsoft.Whiteboard*" });
   }

   /// <summary>
   /// Each pattern is a PowerShell -like wildcard, matched case-insensitively, so
   /// '*Microsoft.People*' matches any package name containing that text.
   /// </summary>
   private void RemoveCommunicationsApps()
   {
      RemoveAppxPackagesByPattern("Communications apps", new[] { "*Microsoft.YourPhone*", "*Microsoft.WindowsCommunicationsApps*", "*Microsoft.OutlookForWindows*", "*Microsoft.People*", "*Microsoft.SkypeApp*", "*Microsoft.Messaging*" });
   }

   private void RemoveMapsFeedbackTipsHelp3D()
   {
      RemoveAppxPackagesByPattern("Maps, Feedback Hub, Tips, Get Help, Mixed Reality, and 3D apps", new[] { "*Microsoft.WindowsMaps*", "*Microsoft.WindowsFeedbackHub*", "*Microsoft.GetHelp*", "*Microsoft.Getstarted*", "*Microsoft.MixedReality.Portal*", "*Microsoft.Microsoft3DViewer*", "*Microsoft.Print3D*", "*Microsoft.3DBuilder*" });
   }

   private void RemoveNewsWeatherMediaExtras()
   {
      RemoveAppxPackagesByPattern("News, Weather, and extra media apps", new[] { "*Microsoft.BingNews*", "*Microsoft.BingWeather*", "*Microsoft.ZuneMusic*", "*Microsoft.ZuneVideo*", "*Microsoft.WindowsSoundRecorder*", "*Microsoft.WindowsCamera*" });
   }

   private void RemoveDeveloperAndAutomationExtras()
   {
      RemoveAppxPackagesByPattern("Dev Home and Power Automate Desktop", new[] { "*Microsoft.DevHome*", "*Microsoft.PowerAutomateDesktop*" });
   }

   /// <summary>
   /// Only provisioned packages are touched here, so copies already installed for existing users
   /// remain.
   /// </summary>
   private void RemoveThirdPartyStoreTrials()
   {
      RemoveProvisionedAppxPackagesByPattern("OEM provisioned Store trialware", OemTrialPackagePatterns);
   }

   private void DisableStoreAutoDownloads()
   {
      SetRegistryDword(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\WindowsStore", "AutoDownload", 2);
      SetRegistryDword(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\WindowsStore", "DisableStoreApps", 0);
      SetRegistryDword(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\CloudContent", "DisableWindowsConsumerFeatures", 1);
   }

   /// <summary>
   /// Sets four AU policy values and deletes the two WindowsUpdate values that block access,
   /// leaving manual update checks possible. RestoreWindowsUpdatePolicyValues deletes exactly these
   /// six names. A throw from any SetRegistryDword stops the sequence, leaving the earlier values
   /// written.
   /// </summary>
   private void DisableAutomaticWindowsUpdateReversibly()
   {
      string wuPolicy = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
      string auPolicy = wuPolicy + @"\AU";

      SetRegistryDword(Microsoft.Win32.RegistryHive.LocalMachine, auPolicy, "NoAutoUpdate", 1);
      SetRegistryDword(Microsoft.Win32.RegistryHive.LocalMachine, auPolicy, "AUOptions", 2);
      SetRegistryDword(Microsoft.Win32.RegistryHive.LocalMachine, auPolicy, "NoAutoRebootWithLoggedOnUsers", 1);
      SetRegistryDword(Microsoft.Win32.RegistryHive.LocalMachine, auPolicy, "AUPowerManagement", 0);
      RemoveRegistryValueIfPresent(Microsoft.Win32.RegistryHive.LocalMachine, wuPolicy, "DisableWindowsUpdateAccess");
      RemoveRegistryValueIfPresent(Microsoft.Win32.RegistryHive.LocalMachine, wuPolicy, "DoNotConnectToWindowsUpdateInternetLocations");
      Log("Automatic Windows Update is disabled by local policy. Windows Update services were not disabled or deleted, and manual Settings access is left available.", "OK");
      Log("Use Restore Windows Update in this app to remove these policy values later. A restart may be needed before Windows fully refreshes policy state.", "INFO");
   }

   /// <summary>
   /// Asks for confirmation on the UI thread, then runs RestoreWindowsUpdatePolicyValues on a pool
   /// task. The continuation uses the scheduler from FromCurrentSynchronizationContext, captured
   /// here on the UI thread, so it can touch controls and show message boxes directly.
   /// </summary>
   private void RestoreWindowsUpdateWithConfirmation()
   {
      System.Windows.Forms.DialogResult answer = System.Windows.Forms.MessageBox.Show(this, "Restore Windows Update policy values managed by this tool?" + Environment.NewLine + Environment.NewLine + "This removes the local policy values used to block automatic updates and leaves Windows Update services intact.", "Restore Windows Update", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
      if (answer != System.Windows.Forms.DialogResult.Yes)
      {
         Log("Windows Update restore cancelled by user.", "WARN");
         return;
      }

      // Controls are disabled before the task starts and re-enabled first in the continuation, on
      // both the success and failure paths, so a failed restore does not leave the form locked.
      SetActionControlsEnabled(false);
      SetStatus("Restoring Windows Update policy...");
      System.Threading.Tasks.Task.Factory.StartNew(() => RestoreWindowsUpdatePolicyValues()).ContinueWith(task =>
      {
         this.SetActionControlsEnabled(true);
         SetProgress(0);
         // A throw inside the restore surfaces as task.Exception, an AggregateException.
         // GetBaseException unwraps it to the original error for the log and the dialog.
         if (task.Exception != null)
         {
            string failMessage = task.Exception.GetBaseException().Message;
            Log("Windows Update restore failed: " + failMessage, "ERROR");
            SetStatus("Windows Update restore failed.");
            System.Windows.Forms.MessageBox.Show(this, failMessage, "Restore Windows Update failed", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
         }

         SetStatus("Windows Update policy restored. Restart recommended.");
         System.Windows.Forms.MessageBox.Show(this, "Windows Update policy values were removed. Restart Windows, then open Settings > Windows Update if you want to check for updates manually.", "Windows Update restored", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
      }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
   }

   /// <summary>
   /// Removing these six values also clears the two written by DisableAutoRestartForUpdates,
   /// because they share the key and names. ExcludeWUDriversInQualityUpdate from
   /// DisableDriverUpdatesThroughWindowsUpdate is not removed here.
   /// </summary>
   private void RestoreWindowsUpdatePolicyValues()
   {
      string wuPolicy = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
      string auPolicy = wuPolicy + @"\AU";

      RemoveRegistryValueIfPresent(Microsoft.Win32.RegistryHive.LocalMachine, auPolicy, "NoAutoUpdate");
      RemoveRegistryValueIfPresent(Microsoft.Win32.RegistryHive.LocalMachine, auPolicy, "AUOptions");
      RemoveRegistryValueIfPresent(Microsoft.Win32.RegistryHive.LocalMachine, auPolicy, "NoAutoRebootWithLoggedOnUsers");
      RemoveRegistryValueIfPresent(Microsoft.Win32.RegistryHive.LocalMachine, auPolicy, "AUPowerManagement");
      RemoveRegistryValueIfPresent(Microsoft.Win32.RegistryHive.LocalMachine, wuPolicy, "DisableWindowsUpdateAccess");
      RemoveRegistryValueIfPresent(Microsoft.Win32.RegistryHive.LocalMachine, wuPolicy, "DoNotConnectToWindowsUpdateInternetLocations");
      Log("Windows Update local policy values were removed. Windows Update services were left unchanged.", "OK");
      Log("A restart or policy refresh may be needed before Settings reflects the restored state.", "INFO");
   }

   private void DisableDriverUpdatesThroughWindowsUpdate()
   {
      SetRegistryDword(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "ExcludeWUDriversInQualityUpdate", 1);
      SetRegistryDword(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "ExcludeWUDriversInQualityUpdate", 1);
   }

   /// <summary>
   /// DisableAutomaticWindowsUpdateReversibly writes these same two values, so running both gives
   /// the same result.
   /// </summary>
   private void DisableAutoRestartForUpdates()
   {
      SetRegistryDword(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoRebootWithLoggedOnUsers", 1);
      SetRegistryDword(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "AUPowerManagement", 0);
   }

   /// <summary>
   /// A service missing on this machine is logged as not found and skipped rather than failing the
   /// action.
   /// </summary>
   private void DisableUnneededServices()
   {
      DisableServicesIfPresent(new[] { "MapsBroker", "RetailDemo", "Fax", "WMPNetworkSvc" });
   }

   private void DisableXboxServices()
   {
      DisableServicesIfPresent(new[] { "XblAuthManager", "XblGameSave", "XboxGipSvc", "XboxNetApiSvc" });
   }

   /// <summary>
   /// Each name is handled independently. Protected names are skipped; a running or paused service
   /// is stopped with a 10-second wait; then sc.exe sets the start type to disabled. A missing
   /// service ends its iteration before sc.exe, but a service that could not be stopped still has
   /// its start type changed.
   /// </summary>
   private void DisableServicesIfPresent(string[] names)
   {
      foreach (string name in names)
      {
         if (IsProtectedServiceName(name))
         {
            Log("Skipped protected service " + name + ".", "WARN");
            continue;
         }

         bool found = false;
         try
         {
            // Reading Status on a service that does not exist throws InvalidOperationException,
            // which is treated here as "not installed". The same exception from Stop, once the
            // service was found, means it could not be stopped.
            using (var sc = new System.ServiceProcess.ServiceController(name))
            {
               var status = sc.Status;
               found = true;
               // Only Running and Paused are stopped. A service already Stopped, or in a pending
               // state, goes straight to sc.exe.
               if (status == System.ServiceProcess.ServiceControllerStatus.Running || status == System.ServiceProcess.ServiceControllerStatus.Paused)
               {
                  sc.Stop();
                  // WaitForStatus throws if the service is not Stopped within 10 seconds. The
                  // general catch logs that as a warning, and the disable step still runs.
                  sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                  Log("Stopped service " + name, "OK");
               }
            }
         }
         catch (System.InvalidOperationException) when (!found)
         {
            Log("Service not found: " + name, "INFO");
            continue;
         }
         catch (Exception ex)
         {
            Log("Could not stop service " + name + ": " + ex.Message, "WARN");
         }

         // start= and disabled are separate arguments because sc.exe expects a space after start=.
         // Only exit code 0 is logged as success.
         CommandResult r = RunCommand("sc.exe", new[] { "config", name, "start=", "disabled" }, true, true, true);
         if (r.ExitCode == 0) Log("Disabled service " + name, "OK");
         else Log("Could not disable service " + name, "WARN");
      }
   }

   /// <summary>
   /// Compares case-insensitively against ProtectedServiceNames and also accepts any name beginning
   /// with BluetoothUserService. Null, empty or whitespace returns false. For example, if the list
   /// held 'Foo', then 'foo' would match but 'Foo2' would not, while 'BluetoothUserService_1a2b'
   /// matches by prefix.
   /// </summary>
   internal static bool IsProtectedServiceName(string name)
   {
      if (string.IsNullOrWhiteSpace(name))
         return false;

      if (name.StartsWith("BluetoothUserService", StringComparison.OrdinalIgnoreCase))
         return true;

      foreach (string protectedName in ProtectedServiceNames)
      {
         if (name.Equals(protectedName, StringComparison.OrdinalIgnoreCase))
            return true;
      }

      return false;
   }

   /// <summary>
   /// The two cells of each row are concatenated into the task name, so a row of \Folder\ and Task
   /// gives \Folder\Task. Any non-zero exit from schtasks.exe is logged as INFO, because a missing
   /// task and a refused change are not told apart.
   /// </summary>
   private void DisableScheduledTasksIfPresent(string[,] tasks)
   {
      for (int i = 0; i < tasks.GetLength(0); i++)
      {
         string taskName = tasks[i, 0] + tasks[i, 1];
         CommandResult r = RunCommand("schtasks.exe", new[] { "/Change", "/TN", taskName, "/Disable" }, true, true, false);
         if (r.ExitCode == 0) Log("Disabled scheduled task " + taskName, "OK");
         else Log("Scheduled task not found or could not be disabled: " + taskName, "INFO");
      }
   }

   /// <summary>
   /// Stops the service only if it is Running, then starts it and waits up to 10 seconds for
   /// Running. Any exception, including a missing service or a timeout, is logged as a warning
   /// instead of propagating. No protected-name check applies here.
   /// </summary>
   private void TryRestartService(string name)
   {
      try
      {
         using (var sc = new System.ServiceProcess.ServiceController(name))
         {
            if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
            {
               sc.Stop();
               sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
            }
            sc.Start();
            sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
            Log("Restarted service " + name + ".", "OK");
         }
      }
      catch (Exception ex)
      {
         Log("Service " + name + " was not restarted: " + ex.Message, "WARN");
      }
   }

   /// <summary>
   /// Installed packages that match any pattern and no protected pattern are removed for all users,
   /// with a fallback to the current user on failure. Provisioned packages get the same treatment,
   /// first with -AllUsers and then without. The $seen and $pseen tables make each package name
   /// handled once per list, and the 'none found' line prints only when both are empty.
   /// </summary>
   private void RemoveAppxPackagesByPattern(string label, string[] patterns)
   {
      Log("Removing Appx packages for: " + label, "INFO");
      string ps = "$ErrorActionPreference='Continue';" +
         "$patterns=@(" + ToPowerShellStringArray(patterns) + ");" +
         "$protected=@(" + ToPowerShellStringArray(ProtectedThirdPartyPackagePatterns) + ");" +
         "function Test-SolbeviaProtectedPackage([string]$name){ return (@($protected | Where-Object { $name -like $_ }).Count -gt 0) };" +
         "Write-Output 'Scanning packages for " + EscapePowerShellSingleQuoted(label) + "';" +
         "$installed=Get-AppxPackage -AllUsers -ErrorAction SilentlyContinue | Where-Object { $n=$_.Name; (@($patterns | Where-Object { $n -like $_ }).Count -gt 0) -and -not (Test-SolbeviaProtectedPackage $n) };" +
         "$seen=@{};foreach($pkg in $installed){ if($seen.ContainsKey($pkg.PackageFullName)){ continue }; $seen[$pkg.PackageFullName]=$true; try { Remove-AppxPackage -Package $pkg.PackageFullName -AllUsers -ErrorAction Stop; Write-Output ('Removed installed package ' + $pkg.Name) } catch { try { Remove-AppxPackage -Package $pkg.PackageFullName -ErrorAction Stop; Write-Output ('Removed current-user package ' + $pkg.Name) } catch { Write-Output ('WARN: Could not remove installed package ' + $pkg.Name + ': ' + $_.Exception.Message) } } };" +
         "$provisioned=Get-AppxProvisionedPackage -Online -ErrorAction SilentlyContinue | Where-Object { $n=$_.DisplayName; (@($patterns | Where-Object { $n -like $_ }).Count -gt 0) -and -not (Test-SolbeviaProtectedPackage $n) };" +
         "$pseen=@{};foreach($pkg in $provisioned){ if($pseen.ContainsKey($pkg.PackageName)){ continue }; $pseen[$pkg.PackageName]=$true; try { Remove-AppxProvisionedPackage -Online -PackageName $pkg.PackageName -AllUsers -ErrorAction Stop | Out-Null; Write-Output ('Removed provisioned package ' + $pkg.DisplayName) } catch { try { Remove-AppxProvisionedPackage -Online -PackageName $pkg.PackageName -ErrorAction Stop | Out-Null; Write-Output ('Removed provisioned package ' + $pkg.DisplayName) } catch { Write-Output ('WARN: Could not remove provisioned package ' + $pkg.DisplayName + ': ' + $_.Exception.Message) } } };" +
         "if(($seen.Count + $pseen.Count) -eq 0){ Write-Output 'No matching Appx packages were found.' }";
      RunPowerShell(ps, true, true, true);
   }

   /// <summary>
   /// Provisioned-only variant with no -AllUsers retry; installed copies for existing users are
   /// left alone.
   /// </summary>
   private void RemoveProvisionedAppxPackagesByPattern(string label, string[] patterns)
   {
      Log("Removing provisioned Appx packages for: " + label, "INFO");
      string ps = "$ErrorActionPreference='Continue';" +
         "$patterns=@(" + ToPowerShellStringArray(patterns) + ");" +
         "$protected=@(" + ToPowerShellStringArray(ProtectedThirdPartyPackagePatterns) + ");" +
         "function Test-SolbeviaProtectedPackage([string]$name){ return (@($protected | Where-Object { $name -like $_ }).Count -gt 0) };" +
         "Write-Output 'Scanning provisioned packages for " + EscapePowerShellSingleQuoted(label) + "';" +
         "$provisioned=Get-AppxProvisionedPackage -Online -ErrorAction SilentlyContinue | Where-Object { $n=$_.DisplayName; (@($patterns | Where-Object { $n -like $_ }).Count -gt 0) -and -not (Test-SolbeviaProtectedPackage $n) };" +
         "$pseen=@{};foreach($pkg in $provisioned){ if($pseen.ContainsKey($pkg.PackageName)){ continue }; $pseen[$pkg.PackageName]=$true; try { Remove-AppxProvisionedPackage -Online -PackageName $pkg.PackageName -ErrorAction Stop | Out-Null; Write-Output ('Removed provisioned package ' + $pkg.DisplayName) } catch { Write-Output ('WARN: Could not remove provisioned package ' + $pkg.DisplayName + ': ' + $_.Exception.Message) } };" +
         "if($pseen.Count -eq 0){ Write-Output 'No matching provisioned Appx packages were found.' }";
      RunPowerShell(ps, true, true, true);
   }

   /// <summary>
   /// Runs a read-only version of the removal filter. Installed full names and provisioned package
   /// names share one $seen table, and the count of its keys is returned as, for example, '3
   /// match(es)'. The first run of digits in the output is taken as the count. An exception, or
   /// output without digits, yields 'Scan failed'.
   /// </summary>
   private string GetAppxMatchCount(string[] patterns)
   {
      try
      {
         string ps = "$patterns=@(" + ToPowerShellStringArray(patterns) + ");" +
            "$protected=@(" + ToPowerShellStringArray(ProtectedThirdPartyPackagePatterns) + ");" +
            "function Test-SolbeviaProtectedPackage([string]$name){ return (@($protected | Where-Object { $name -like $_ }).Count -gt 0) };" +
            "$seen=@{};$installed=Get-AppxPackage -AllUsers -ErrorAction SilentlyContinue;" +
            "foreach($pkg in $installed){ $n=$pkg.Name; if((@($patterns | Where-Object { $n -like $_ }).Count -gt 0) -and -not (Test-SolbeviaProtectedPackage $n)){ $seen[$pkg.PackageFullName]=$true } }" +
            "$provisioned=Get-AppxProvisionedPackage -Online -ErrorAction SilentlyContinue;" +
            "foreach($pkg in $provisioned){ $n=$pkg.DisplayName; if((@($patterns | Where-Object { $n -like $_ }).Count -gt 0) -and -not (Test-SolbeviaProtectedPackage $n)){ $seen[$pkg.PackageName]=$true } }" +
            "Write-Output $seen.Count";
         CommandResult r = RunPowerShell(ps, true, false, false);
         // Null output is replaced with an empty string before matching; with output "7" plus a
         // line break, the regex takes '7'.
         System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(r.Output ?? string.Empty, @"\d+");
         if (match.Success)
            return match.Value + " match(es)";
      }
      catch
      {
      }
      return "Scan failed";
   }

   /// <summary>
   /// Counts only provisioned packages, matching the scope of
   /// RemoveProvisionedAppxPackagesByPattern.
   /// </summary>
   private string GetProvisionedAppxMatchCount(string[] patterns)
   {
      try
      {
         string ps = "$patterns=@(" + ToPowerShellStringArray(patterns) + ");" +
            "$protected=@(" + ToPowerShellStringArray(ProtectedThirdPartyPackagePatterns) + ");" +
            "function Test-SolbeviaProtectedPackage([string]$name){ return (@($protected | Where-Object { $name -like $_ }).Count -gt 0) };" +
            "$seen=@{};$provisioned=Get-AppxProvisionedPackage -Online -ErrorAction SilentlyContinue;" +
            "foreach($pkg in $provisioned){ $n=$pkg.DisplayName; if((@($patterns | Where-Object { $n -like $_ }).Count -gt 0) -and -not (Test-SolbeviaProtectedPackage $n)){ $seen[$pkg.PackageName]=$true } }" +
            "Write-Output $seen.Count";
         CommandResult r = RunPowerShell(ps, true, false, false);
         System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(r.Output ?? string.Empty, @"\d+");
         if (match.Success)
            return match.Value + " match(es)";
      }
      catch
      {
      }
      return "Scan failed";
   }

   /// <summary>
   /// Produces a comma-separated list of single-quoted PowerShell literals for use inside @(...).
   /// For example, *A* and b'c become '*A*','b''c'. An empty array yields an empty string, so the
   /// script gets @(), an empty array.
   /// </summary>
   private static string ToPowerShellStringArray(string[] values)
   {
      System.Collections.Generic.List<string> quoted = new System.Collections.Generic.List<string>();
      foreach (string value in values)
         quoted.Add("'" + EscapePowerShellSingleQuoted(value) + "'");
      return string.Join(",", quoted.ToArray());
   }

   /// <summary>
   /// Doubles every single quote, which is how a quote is written inside a PowerShell single-quoted
   /// string, and maps null to an empty string.
   /// </summary>
   internal static string EscapePowerShellSingleQuoted(string value)
   {
      return (value ?? string.Empty).Replace("'", "''");
   }

   /// <summary>
   /// CreateSubKey opens the subkey or creates it along with any missing parents. A null result
   /// becomes an InvalidOperationException naming the key. The log line is written only after the
   /// value is set and both keys are disposed.
   /// </summary>
   private void SetRegistryDword(Microsoft.Win32.RegistryHive hive, string subKey, string name, int value)
   {
      using (var baseKey = OpenWritableBaseKey(hive))
      using (Microsoft.Win32.RegistryKey key = baseKey.CreateSubKey(subKey))
      {
         if (key == null) throw new InvalidOperationException("Could not open registry key " + hive + "\\" + subKey);
         key.SetValue(name, value, Microsoft.Win32.RegistryValueKind.DWord);
      }
      Log("Set " + RegistryHivePrefix(hive) + "\\" + subKey + "\\" + name + " = " + value, "OK");
   }

   private void SetRegistryString(Microsoft.Win32.RegistryHive hive, string subKey, string name, string value)
   {
      using (var baseKey = OpenWritableBaseKey(hive))
      using (Microsoft.Win32.RegistryKey key = baseKey.CreateSubKey(subKey))
      {
         if (key == null) throw new InvalidOperationException("Could not open registry key " + hive + "\\" + subKey);
         key.SetValue(name, value, Microsoft.Win32.RegistryValueKind.String);
      }
      Log("Set " + RegistryHivePrefix(hive) + "\\" + subKey + "\\" + name + " = " + value, "OK");
   }

   /// <summary>
   /// Returns null when the subkey or the value is missing. Any other value kind goes through
   /// Convert.ToString, so a DWORD 1 comes back as "1".
   /// </summary>
   private string GetRegistryString(Microsoft.Win32.RegistryHive hive, string subKey, string name)
   {
      using (var baseKey = OpenWritableBaseKey(hive))
      using (Microsoft.Win32.RegistryKey key = baseKey.OpenSubKey(subKey, false))
      {
         if (key == null) return null;
         object value = key.GetValue(name);
         return value == null ? null : Convert.ToString(value);
      }
   }

   /// <summary>
   /// Parses the semicolon-separated name=value list, replaces or appends settingName, and writes
   /// the list back with each entry ending in ';'. Names compare case-insensitively: a name keeps
   /// its first position, and later duplicates overwrite its value. For example, current 'A=1;
   /// B=2;;C' with settingName b and value 5 is written back as 'A=1;B=5;'.
   /// </summary>
   private void SetDirectXGlobalSetting(string settingName, string settingValue)
   {
      const Microsoft.Win32.RegistryHive hive = Microsoft.Win32.RegistryHive.CurrentUser;
      const string subKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
      // A missing key or value gives an empty string, so the loop runs zero times and the result
      // is just settingName=settingValue;.
      string current = GetRegistryString(hive, subKey, "DirectXUserGlobalSettings") ?? string.Empty;
      System.Collections.Generic.Dictionary<string, string> values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      System.Collections.Generic.List<string> order = new System.Collections.Generic.List<string>();

      foreach (string part in current.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
      {
         string trimmed = part.Trim();
         int equals = trimmed.IndexOf('=');
         // equals <= 0 drops entries with no '=' (such as C) and entries like '=x' that have an
         // empty name. Only the first '=' splits, so a value may itself contain '='.
         if (equals <= 0) continue;
         string name = trimmed.Substring(0, equals).Trim();
         string value = trimmed.Substring(equals + 1).Trim();
         if (!values.ContainsKey(name))
            order.Add(name);
         values[name] = value;
      }

      if (!values.ContainsKey(settingName))
         order.Add(settingName);

      values[settingName] = settingValue;

      StringBuilder built = new StringBuilder();
      foreach (string name in order)
      {
         built.Append(name);
         built.Append('=');
         built.Append(values[name]);
         built.Append(';');
      }

      SetRegistryString(hive, subKey, "DirectXUserGlobalSettings", built.ToString());
   }
}
}
