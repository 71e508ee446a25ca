using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Microsoft.Win32;

namespace EvteZo
{
    /// <summary>
    /// One row of the uninstaller inventory. Text members start empty, never null, because the
    /// list, filters and exports read them without null checks.
    /// </summary>
    internal sealed class InstalledApplication
    {
        public string Id = string.Empty;
        public string DisplayName = string.Empty;
        public string RawDisplayName = string.Empty;
        public string Publisher = string.Empty;
        public string RawPublisher = string.Empty;
        public string DisplayVersion = string.Empty;
        public string Type = string.Empty;
        public string Source = string.Empty;
        public string Flags = string.Empty;
        public string InstallLocation = string.Empty;
        public string InstallDate = string.Empty;
        public string EstimatedSize = string.Empty;
        public string DisplayIcon = string.Empty;
        public string UninstallString = string.Empty;
        public string QuietUninstallString = string.Empty;
        public bool HasQuietUninstall;
        public string AppRating = string.Empty;
        public string Recommendation = string.Empty;
        public string RemovalStatus = string.Empty;
        public string DuplicateGroupKey = string.Empty;
        public bool IsDuplicateCandidate;
        public bool IsPackageManagerMirror;
        public bool IsMicrosoft;
        public bool IsSystemComponent;
        public bool IsUpdate;
        public bool IsStale;
        public bool IsOrphanCandidate;
        public bool IsPortableCandidate;
        public bool IsStartupEntry;
        public bool IsStoreApp;
        public bool IsSteamGame;
        public bool IsOculusApp;
        public bool IsPackageManagerEntry;
        public bool IsWindowsFeature;
        public bool IsWindowsUpdate;
        public string PortableExecutablePath = string.Empty;
        public string SignatureStatus = string.Empty;
        public string SignatureSigner = string.Empty;
        public string SignatureTarget = string.Empty;
        public string MsiProductCode = string.Empty;
        public string MsiLocalPackage = string.Empty;
        public int MsiInstalledFileCount;
        public string MsiInstalledFilesSummary = string.Empty;
        public string StorePackageFullName = string.Empty;
        public string SteamAppId = string.Empty;
        public string OculusAppId = string.Empty;
        public string PackageManagerName = string.Empty;
        public string PackageManagerId = string.Empty;
        public string WindowsFeatureName = string.Empty;
        public string WindowsUpdateId = string.Empty;
        public RegistryHive RegistryHive;
        public RegistryView RegistryView;
        public string RegistrySubKey = string.Empty;
        public string RegistryPath = string.Empty;
        public string StartupValueName = string.Empty;
        public string StartupShortcutPath = string.Empty;
        public string StartupTaskName = string.Empty;
        public string StartupServiceName = string.Empty;
        public string StartupServiceStartMode = string.Empty;
    }

    /// <summary>
    /// One planned uninstall in the queue dialog. Status starts "Pending"; the queue sets
    /// "Running", "Launched", "Failed" or "Cancelled".
    /// </summary>
    internal sealed class UninstallQueueEntry
    {
        public int Index;
        public int OriginalSelectionIndex;
        public InstalledApplication App;
        public string Action = string.Empty;
        public int QueueLaneRank;
        public string QueueLane = string.Empty;
        public string CollisionKey = string.Empty;
        public string CollisionLabel = string.Empty;
        public string PreflightNotes = string.Empty;
        public string Status = "Pending";
        public string Message = string.Empty;
        public int Attempts;
        public DateTime? StartedAt;
        public DateTime? FinishedAt;
        public string CloseRunningResult = string.Empty;
        public string PreHookResult = string.Empty;
        public string PostHookResult = string.Empty;

        /// <summary>
        /// Pending entries run, and cancelled ones can be resumed.
        /// </summary>
        public bool CanRun
        {
            get { return Status == "Pending" || Status == "Cancelled"; }
        }

        public bool CanRetry
        {
            get { return Status == "Failed"; }
        }

        public TimeSpan? Duration
        {
            get
            {
                if (StartedAt.HasValue && FinishedAt.HasValue)
                {
                    return FinishedAt.Value - StartedAt.Value;
                }

                return null;
            }
        }
    }

    internal sealed class InventorySnapshotEntry
    {
        public string Key = string.Empty;
        public string Name = string.Empty;
        public string Publisher = string.Empty;
        public string Version = string.Empty;
        public string Type = string.Empty;
        public string Rating = string.Empty;
        public string Status = string.Empty;
        public string Source = string.Empty;
        public string Entry = string.Empty;
    }

    /// <summary>
    /// Kind is "Folder", "File", "Shortcut", "Registry", "Service" or "Scheduled Task"; Path is
    /// what the user sees and DeleteTarget the file path, service or task name acted on.
    /// Confidence is "High", "Medium" or "Low".
    /// </summary>
    internal sealed class LeftoverCandidate
    {
        public string Kind = string.Empty;
        public string Path = string.Empty;
        public string DeleteTarget = string.Empty;
        public string Confidence = string.Empty;
    }

    internal sealed class HunterWindowCandidate
    {
        public IntPtr WindowHandle;
        public string WindowTitle = string.Empty;
        public int ProcessId;
        public string ProcessName = string.Empty;
        public string ProcessPath = string.Empty;
        public InstalledApplication MatchedApp;
        public string MatchReason = string.Empty;
    }

    /// <summary>
    /// The JSON update manifest that Check Updates downloads.
    /// </summary>
    [DataContract]
    internal sealed class UpdateManifest
    {
        [DataMember(Name = "latestVersion", IsRequired = false)]
        public string LatestVersion { get; set; }

        [DataMember(Name = "downloadUrl", IsRequired = false)]
        public string DownloadUrl { get; set; }

        [DataMember(Name = "sha256", IsRequired = false)]
        public string Sha256 { get; set; }

        [DataMember(Name = "publisher", IsRequired = false)]
        public string Publisher { get; set; }

        [DataMember(Name = "publishedAt", IsRequired = false)]
        public string PublishedAt { get; set; }

        [DataMember(Name = "releaseNotes", IsRequired = false)]
        public string ReleaseNotes { get; set; }
    }

    internal sealed class UninstallListRule
    {
        public string Field = string.Empty;
        public string Operator = string.Empty;
        public string Value = string.Empty;
        public bool Negate;
    }

    internal sealed class MsiComponentInventory
    {
        public int FileCount;
        public readonly List<string> Roots = new List<string>();
    }

    internal sealed class UninstallCommandAnalysis
    {
        public string Engine = string.Empty;
        public string Command = string.Empty;
        public string Details = string.Empty;
        public string Warning = string.Empty;
        public string ExecutablePath = string.Empty;
        public bool ExecutableExists;
        public bool ChecksExecutablePath;
        public string ProductCode = string.Empty;
        public bool ProductCodeDerived;
        public bool QuietInferred;
        public bool RepairOrModifyCommand;
    }

    internal sealed class CommandResult
    {
        public int ExitCode;
        public string Output = string.Empty;
        public string Error = string.Empty;
        public bool TimedOut;
    }

    /// <summary>
    /// One tweak of the main list; see MainForm.BuildCleanupItems for the argument order.
    /// </summary>
    internal sealed class CleanupItem
    {
        private readonly Action<MainForm> action;

        public CleanupItem(string id, string category, string name, string risk, bool defaultChecked, string description, Action<MainForm> action, params string[] packagePatterns)
        {
            Id = id;
            Category = category;
            Name = name;
            Risk = risk;
            DefaultChecked = defaultChecked;
            Description = description;
            this.action = action;
            PackagePatterns = packagePatterns ?? new string[0];
        }

        public string Id { get; private set; }
        public string Category { get; private set; }
        public string Name { get; private set; }
        public string Risk { get; private set; }
        public bool DefaultChecked { get; private set; }
        public string Description { get; private set; }
        public string[] PackagePatterns { get; private set; }

        public void Execute(MainForm form)
        {
            action(form);
        }
    }

    /// <summary>
    /// The executable picked for one candidate folder of the portable-program scan.
    /// </summary>
    internal sealed class PortableExecutableChoice
    {
        public string CandidateRoot = string.Empty;
        public string ExecutablePath = string.Empty;
        public int Score;
    }

    internal delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
}
