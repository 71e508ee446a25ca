/*
 * Builds the list of system tweaks this form works with. One method appends a CleanupItem for each
 * tweak to the shared cleanupItems collection, in a fixed order. Each entry pairs display data
 * with a lambda that calls the matching action on an object passed in later. The display data is
 * an id, a category, a title, a Low/Medium/High rating, a boolean flag and a longer explanation.
 * Entries that also deal with Appx packages add a list of wildcard package-name patterns. Building
 * the list changes nothing on the machine; work happens only when something invokes a stored
 * lambda.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;

namespace EvteZo
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Only appends to cleanupItems and never clears it, so it relies on starting from an empty
        /// collection; a second call would add every entry again, with each id repeated. The order
        /// of the Add calls is the order of items in the collection, so moving a block moves that
        /// tweak's position. Each id string appears once in this method; a new entry needs a new id
        /// to keep that true.
        /// </summary>
        private void BuildCleanupItems()
        {
            // Every call below uses the same argument order: id, category, title, risk rating, a
            // boolean flag, explanation text, then the action lambda. The lambda only captures a
            // method call and runs when invoked with the object bound to app, not while the list
            // is built. This entry's explanation text depends on it staying first, so moving it
            // makes that text wrong.
            cleanupItems.Add(new CleanupItem(
                "ultimate_power",
                "Performance",
                "Enable and apply Ultimate Performance power mode",
                "Low",
                true,
                "Creates the hidden Ultimate Performance power plan if needed, then makes it active. This is first because you asked for it at the top.",
                app => app.EnableUltimatePerformancePlan()));

            // The flag is true here, as on most Low-rated entries. Across the whole method, all
            // three High-rated entries pass false, and most other false values sit on Medium
            // entries whose explanations warn about side effects.
            cleanupItems.Add(new CleanupItem(
                "delivery_optimization_p2p",
                "Windows Update",
                "Stop Windows Update Delivery Optimization peer uploading",
                "Low",
                true,
                "Sets Delivery Optimization to HTTP-only mode so Windows can still download updates but does not use your PC as a peer upload source.",
                app => app.DisableDeliveryOptimizationPeerToPeer()));

            // Shares the Windows Update category with several entries further down the method,
            // including the last two. The category is a plain string and entries are not sorted by
            // it, so entries of one category are not contiguous in the collection; any grouping
            // has to be done by whatever reads it.
            cleanupItems.Add(new CleanupItem(
                "delivery_cache",
                "Windows Update",
                "Clear Delivery Optimization cache",
                "Low",
                true,
                "Clears cached Delivery Optimization files using the built-in cmdlet when available.",
                app => app.ClearDeliveryOptimizationCache()));

            // The first entry rated Medium with the flag false. Its explanation mentions a
            // separate restore control, but that reversal is not an entry here. Each CleanupItem
            // stores just one action lambda, so undoing a tweak is never part of this list.
            cleanupItems.Add(new CleanupItem(
                "windows_update_pause",
                "Windows Update",
                "Disable automatic Windows Update (reversible)",
                "Medium",
                false,
                "Uses local Windows Update policy values to stop automatic update checks/downloads without deleting services, blocking manual Settings access, or pointing Windows at fake update servers. Use Restore Windows Update on the right side to remove these policy values later.",
                app => app.DisableAutomaticWindowsUpdateReversibly()));

            // OneDrive removal and the Photos companion entry that follows are separate items with
            // separate actions. Selecting only the companion entry therefore runs only
            // RemoveOneDrivePhotosCompanion and leaves the OneDrive action uncalled.
            cleanupItems.Add(new CleanupItem(
                "onedrive",
                "Cloud Sync",
                "Uninstall and block OneDrive startup/sync prompts",
                "Medium",
                true,
                "Stops OneDrive, launches the official OneDrive setup uninstaller if present, removes its startup entry, hides its Explorer namespace, and blocks pre-sign-in traffic.",
                app => app.RemoveOneDrive()));

            cleanupItems.Add(new CleanupItem(
                "onedrive_photos",
                "Cloud Sync",
                "Remove OneDrive Photos companion app and shortcuts",
                "Medium",
                true,
                "Removes the OneDrive Photos companion executable (OneDrive.App.exe) from per-user and machine-wide OneDrive locations when present, and removes Start Menu shortcuts that point to it. If Microsoft restores it through a OneDrive update, run this item again or remove OneDrive entirely.",
                app => app.RemoveOneDrivePhotosCompanion()));

            // Rated Medium but passing true, like the OneDrive, Copilot and Widgets entries around
            // it. The rating alone does not decide the flag; each entry sets both values on its
            // own.
            cleanupItems.Add(new CleanupItem(
                "device_metadata_apps",
                "Windows Update",
                "Block device-linked vendor app auto-installs",
                "Medium",
                true,
                "Prevents Windows from automatically downloading apps associated with device metadata. This targets hardware companion-app bloat such as monitor utilities pushed through Windows Update while keeping normal driver installation separate.",
                app => app.BlockDeviceMetadataAppDownloads()));

            // The first entry with trailing package patterns: the strings after the lambda are
            // name patterns wrapped in asterisks. The lambda does not receive them, so the pattern
            // list and the action reach CleanupItem as two independent inputs. Adding a pattern
            // here does not change what DisableCopilotAndRecall itself does.
            cleanupItems.Add(new CleanupItem(
                "copilot",
                "AI",
                "Disable Copilot and Recall policy surfaces",
                "Medium",
                true,
                "Sets Copilot off policies, sets Recall unavailable, disables AI data analysis for Recall snapshots, and removes matching Copilot Appx packages when present.",
                app => app.DisableCopilotAndRecall(),
                "*Microsoft.Copilot*", "*Microsoft.Windows.Copilot*", "*Microsoft.Windows.Ai.Copilot.Provider*"));

            // "*Microsoft.BingNews*" appears here and again in the news_weather_media entry, so
            // two items carry the same pattern. This entry has the flag true and the other has it
            // false. Removing the pattern from one entry leaves it on the other.
            cleanupItems.Add(new CleanupItem(
                "widgets",
                "Feeds",
                "Remove/disable Widgets, News, and Web Experience feeds",
                "Medium",
                true,
                "Disables the Widgets board and News and Interests policies, hides the taskbar feed, and removes Widget/Web Experience feed packages where removable.",
                app => app.DisableWidgetsNewsAndFeeds(),
                "*MicrosoftWindows.Client.WebExperience*", "*Microsoft.WidgetsPlatformRuntime*", "*Microsoft.BingNews*"));

            // Same seven-argument form as the first entries, with no patterns. This entry's
            // explanation covers both policy surfaces and suggested-app switches, but the action
            // is still the single call below.
            cleanupItems.Add(new CleanupItem(
                "consumer_spotlight",
                "Suggestions",
                "Disable consumer experiences, Spotlight, tips, and suggested apps",
                "Low",
                true,
                "Turns off Microsoft consumer experiences, Windows Spotlight extras, welcome/suggestion surfaces, and Content Delivery Manager suggested-app switches.",
                app => app.DisableWindowsConsumerAndSpotlightContent()));

            // Matches the OneDrive entries' category only by exact string equality. "Cloud Sync"
            // must be spelled identically for these entries to share a category, because no
            // constant or enum ties them together.
            cleanupItems.Add(new CleanupItem(
                "explorer_cloud_noise",
                "Cloud Sync",
                "Disable Windows Backup/settings sync and Explorer cloud ads",
                "Low",
                true,
                "Disables Windows settings sync/Windows Backup policy switches and turns off File Explorer sync-provider notifications that are commonly used for OneDrive or cloud upsells.",
                app => app.DisableSettingsSyncAndExplorerCloudAds()));

            // Its own Explorer category is shared only with the God Mode entry that follows. Both
            // entries rely on string equality of "Explorer" in the same way as other categories.
            cleanupItems.Add(new CleanupItem(
                "explorer_gallery",
                "Explorer",
                "Hide File Explorer Gallery",
                "Low",
                true,
                "Hides the Windows 11 File Explorer Gallery navigation entry. This does not delete local photos; it only removes another cloud/photo surface from Explorer.",
                app => app.HideExplorerGallery()));

            // One of the few Low-rated entries with the flag false. The others are
            // desktop_visual_effects, temp_cleanup and the four shader-cache entries further down,
            // so a Low rating does not imply a true flag.
            cleanupItems.Add(new CleanupItem(
                "god_mode_desktop_folder",
                "Explorer",
                "Enable God Mode desktop launcher",
                "Low",
                false,
                "Creates a named God Mode desktop launcher that opens Windows' full Control Panel tasks view and uses a custom Solbevia Labs lightning icon. It also repairs the older nameless CLSID folder if a previous build created it.",
                app => app.EnableGodModeDesktopFolder()));

            cleanupItems.Add(new CleanupItem(
                "advertising_id",
                "Privacy",
                "Disable Advertising ID and tailored experiences",
                "Low",
                true,
                "Turns off the Windows Advertising ID and tailored experiences based on diagnostic data.",
                app => app.DisableAdvertisingIdAndTailoredExperiences()));

            // The explanation speaks of a lowest setting, but no level is passed from here. The
            // action method decides the value, so changing the level means editing
            // SetDiagnosticDataToRequired, not this entry.
            cleanupItems.Add(new CleanupItem(
                "diagnostic_required",
                "Privacy",
                "Set diagnostic data to Required and reduce feedback prompts",
                "Low",
                true,
                "Sets diagnostic data policy to the lowest broadly supported client setting and limits diagnostic dump/log collection.",
                app => app.SetDiagnosticDataToRequired()));

            // Category strings such as "Privacy/AI" and "Privacy/App Permissions" contain a slash
            // as plain text. Nothing in this method splits them, so as far as this list goes
            // "Privacy/AI", "Privacy/App Permissions" and "Privacy" are three different
            // categories.
            cleanupItems.Add(new CleanupItem(
                "app_privacy_baseline",
                "Privacy/AI",
                "Deny AI, account, diagnostics, clipboard history, and app-launch tracking",
                "Low",
                true,
                "Applies app privacy hardening using Windows policy keys: blocks Windows app access to system AI models, legacy generative-AI access, account info, diagnostic info, presence sensing, clipboard history, and app launch tracking.",
                app => app.ApplyAppPrivacyBaseline()));

            // Marked optional both by the word Optional at the start of its title and by the false
            // flag. The third_party_trials entry below uses the same combination.
            cleanupItems.Add(new CleanupItem(
                "sensitive_app_permissions",
                "Privacy/App Permissions",
                "Optional: deny camera, microphone, location, contacts, notifications, and voice activation",
                "Medium",
                false,
                "Force-denies broad Windows app access to sensitive permissions. Leave unchecked if you use Store apps for calls, maps, camera, microphone, contacts, mail, notifications, radio/Bluetooth controls, or voice activation.",
                app => app.DenySensitiveWindowsAppPermissions()));

            // Rated Medium and false like the next unselected block. Its explanation names the
            // kinds of users who should leave it off; that guidance exists only as text, and no
            // condition here enforces it.
            cleanupItems.Add(new CleanupItem(
                "telemetry_services",
                "Privacy",
                "Disable telemetry services and CEIP scheduled tasks",
                "Medium",
                false,
                "Disables Connected User Experiences telemetry services and common customer-experience/compatibility scheduled tasks. Leave unchecked if you rely on Microsoft diagnostics or Insider features.",
                app => app.DisableTelemetryServicesAndTasks()));

            cleanupItems.Add(new CleanupItem(
                "search_web",
                "Search",
                "Disable Bing/web results and Search Highlights in Start/Search",
                "Low",
                true,
                "Keeps Windows Search local by disabling web suggestions, location-aware search, and dynamic Search Highlights.",
                app => app.DisableSearchWebResults()));

            // "cdp" in the id is used as it stands; the id is never shown in text here, and the
            // title and explanation carry the user-facing wording.
            cleanupItems.Add(new CleanupItem(
                "activity_clipboard_cdp",
                "Privacy",
                "Disable Activity History, cloud clipboard, nearby/cross-device features",
                "Low",
                true,
                "Stops Activity History publishing/upload, cloud clipboard sync, and cross-device continuation features.",
                app => app.DisableActivityClipboardAndCrossDeviceFeatures()));

            cleanupItems.Add(new CleanupItem(
                "speech_inking",
                "Privacy",
                "Disable online speech, inking, and typing personalization collection",
                "Low",
                true,
                "Disables cloud speech recognition choice, implicit text/ink collection, and contact harvesting for personalization.",
                app => app.DisableSpeechInkingAndTypingCollection()));

            // Category "Browser" is used by this entry alone. A single-member category is allowed,
            // since categories are just strings.
            cleanupItems.Add(new CleanupItem(
                "edge_extras",
                "Browser",
                "Disable Edge background mode, startup boost, sidebar, shopping, first-run noise",
                "Low",
                true,
                "Keeps Edge installed but disables background/startup extras and recommendation/shopping surfaces.",
                app => app.DisableEdgeBackgroundExtras()));

            cleanupItems.Add(new CleanupItem(
                "store_autodownloads",
                "Store",
                "Block Store automatic sponsored app downloads",
                "Low",
                true,
                "Prevents Store auto-download behavior while leaving Microsoft Store itself enabled.",
                app => app.DisableStoreAutoDownloads()));

            // Disabling Game DVR and enabling Game Mode in the next entry are distinct items with
            // distinct actions, so either can be selected without the other. Both start with the
            // flag true.
            cleanupItems.Add(new CleanupItem(
                "game_dvr",
                "Gaming",
                "Disable Game DVR/background capture",
                "Low",
                true,
                "Turns off Game DVR and background app capture. Game launching still works.",
                app => app.DisableGameDvr()));

            cleanupItems.Add(new CleanupItem(
                "game_mode",
                "Gaming",
                "Enable Windows Game Mode",
                "Low",
                true,
                "Turns on Windows Game Mode so Windows prioritizes game workloads and reduces background update/driver activity while games are running.",
                app => app.EnableGameMode()));

            // "Gaming/Input" is another slash category, distinct from plain "Gaming" for the
            // reason given at the Privacy/AI entry.
            cleanupItems.Add(new CleanupItem(
                "mouse_acceleration",
                "Gaming/Input",
                "Disable mouse acceleration for consistent aim",
                "Low",
                true,
                "Turns off the classic Windows Enhance Pointer Precision registry values for the current user. This makes desktop pointer movement more consistent for mouse-aim games.",
                app => app.DisableMouseAcceleration()));

            // The explanation asks users to restart affected games; nothing in the entry tracks or
            // enforces that. Only the stored lambda runs when the item is applied.
            cleanupItems.Add(new CleanupItem(
                "windowed_game_optimizations",
                "Gaming/Graphics",
                "Enable windowed-game optimizations and VRR defaults",
                "Low",
                true,
                "Enables DirectX flip-model optimizations for compatible windowed/borderless games and enables the Windows variable refresh rate default when supported. Restart affected games after applying.",
                app => app.EnableWindowedGameOptimizations()));

            // Rated Medium and false; its explanation says a reboot is needed. The entry carries
            // no reboot flag, so any reboot prompt has to come from the action or from other code
            // reading this text.
            cleanupItems.Add(new CleanupItem(
                "hags",
                "Gaming/Graphics",
                "Enable hardware-accelerated GPU scheduling",
                "Medium",
                false,
                "Requests Windows hardware-accelerated GPU scheduling for supported GPUs and drivers. This can help latency on some systems, but a reboot is required and a few setups behave better with it off.",
                app => app.EnableHardwareAcceleratedGpuScheduling()));

            // The last entry before the power and background block that the comment below
            // describes. Its flag is false, like every entry in that block except startup_delay.
            cleanupItems.Add(new CleanupItem(
                "gaming_mmcss",
                "Gaming/Latency",
                "Apply gaming multimedia/network latency profile",
                "Medium",
                false,
                "Tunes the documented Windows multimedia scheduler gaming profile: removes multimedia network throttling, sets low system responsiveness reserve, and raises the Games task priority profile.",
                app => app.ApplyGamingMultimediaProfile()));

            // This item and the ones down to search_indexing_service trade power use, background
            // features or search quality for gaming performance. Most of them start unselected and
            // rated Medium.
            cleanupItems.Add(new CleanupItem(
                "power_throttling",
                "Gaming/Power",
                "Disable Windows power throttling",
                "Medium",
                false,
                "Disables Windows power throttling so background and game-adjacent processes are less likely to be downclocked. Useful on plugged-in systems; uses more power.",
                app => app.DisablePowerThrottling()));

            // Acts on the active power plan according to its explanation. The first entry can
            // switch the active plan, so whether both take effect on the same plan can depend on
            // the order the actions are invoked.
            cleanupItems.Add(new CleanupItem(
                "plugged_in_power",
                "Gaming/Power",
                "Disable plugged-in PCIe and USB power saving",
                "Medium",
                false,
                "For the active power plan, disables PCIe Link State Power Management and USB selective suspend on AC power. Useful for desktops and plugged-in gaming laptops; uses more power.",
                app => app.ApplyPluggedInGamingPowerSettings()));

            // Medium and false. The explanation lists features that may stop working, which is the
            // kind of warning that goes with a false flag on Medium entries throughout this
            // method.
            cleanupItems.Add(new CleanupItem(
                "background_apps",
                "Gaming/Background",
                "Disable background Store app activity",
                "Medium",
                false,
                "Blocks most Store apps from running in the background. This can reduce idle load, but may affect notifications, widgets, mail, chat, and background sync.",
                app => app.DisableBackgroundStoreApps()));

            cleanupItems.Add(new CleanupItem(
                "desktop_visual_effects",
                "Gaming/Desktop UI",
                "Reduce desktop transparency and animation effects",
                "Low",
                false,
                "Turns off transparency, minimize/maximize animations, Aero Peek, and asks Windows to prefer performance visual effects. Sign out or restart Explorer for every visual change to appear.",
                app => app.ReduceDesktopVisualEffects()));

            // Low and true even though it sits inside the block the comment above describes as
            // mostly unselected. It and desktop_visual_effects (Low, false) are the only entries
            // in that block not rated Medium.
            cleanupItems.Add(new CleanupItem(
                "startup_delay",
                "Startup",
                "Remove Windows startup app launch delay",
                "Low",
                true,
                "Sets the Explorer startup delay to zero so approved startup apps begin sooner after sign-in.",
                app => app.RemoveStartupAppDelay()));

            cleanupItems.Add(new CleanupItem(
                "sysmain_service",
                "Gaming/Storage",
                "Disable SysMain prefetch service",
                "Medium",
                false,
                "Disables SysMain/Superfetch. This can reduce disk churn or stutter on some systems, especially older drives, but may make app launches less predictive on others.",
                app => app.DisableSysMainForGaming()));

            cleanupItems.Add(new CleanupItem(
                "search_indexing_service",
                "Gaming/Storage",
                "Disable Windows Search indexing service",
                "Medium",
                false,
                "Disables Windows Search indexing to reduce background disk and CPU work. File contents and Start search may become slower or less complete.",
                app => app.DisableSearchIndexingForGaming()));

            // The one-day age appears only in the title. No value from here reaches
            // CleanTemporaryFiles, so changing the cutoff inside that method also needs this title
            // and explanation updated by hand.
            cleanupItems.Add(new CleanupItem(
                "temp_cleanup",
                "Cleanup",
                "Clean temporary files older than one day",
                "Low",
                false,
                "Deletes old files from user and Windows temp folders while skipping locked files. It avoids prefetch and game install folders.",
                app => app.CleanTemporaryFiles()));

            // The first of three High-rated entries, all with the flag false. "Experimental" is
            // part of the title text only; the rating string is what marks it High.
            cleanupItems.Add(new CleanupItem(
                "network_low_latency",
                "Gaming/Network",
                "Experimental: apply low-latency TCP ACK tweaks to active adapters",
                "High",
                false,
                "Applies TCPNoDelay, TcpAckFrequency, and TcpDelAckTicks to active network interfaces with a gateway. This may help some latency-sensitive games but can hurt throughput or do nothing on modern networks.",
                app => app.ApplyLowLatencyNetworkAdapterTweaks()));

            // Shares the "Gaming/Security Tradeoff" category with the next entry. Both are High
            // and false, and both explanations say a reboot or re-enabling step is needed to
            // return to the previous state.
            cleanupItems.Add(new CleanupItem(
                "disable_memory_integrity",
                "Gaming/Security Tradeoff",
                "Disable Memory Integrity for maximum FPS",
                "High",
                false,
                "Turns off Hypervisor-protected Code Integrity. Microsoft documents this as a possible gaming-performance tradeoff, but it lowers device security and requires a reboot.",
                app => app.DisableMemoryIntegrityForGaming()));

            cleanupItems.Add(new CleanupItem(
                "disable_virtualization_stack",
                "Gaming/Security Tradeoff",
                "Disable VMP/Hyper-V hypervisor stack for maximum FPS",
                "High",
                false,
                "Disables Virtual Machine Platform, Windows Hypervisor Platform, Hyper-V, and hypervisor launch. This may improve some gaming workloads, but breaks WSL2, Docker, Android emulators, VMs, and some security features until re-enabled.",
                app => app.DisableVirtualizationStackForGaming()));

            // The DirectX cache entry has no vendor check in its explanation, unlike the three
            // vendor entries below. It stays Low and false like them.
            cleanupItems.Add(new CleanupItem(
                "directx_shader_cache",
                "Graphics/Shader Cache",
                "Clear DirectX shader cache",
                "Low",
                false,
                "Clears Windows DirectX shader cache files. This can fix stutter caused by stale cache files; first launches after clearing may spend time rebuilding shaders.",
                app => app.ClearDirectXShaderCache()));

            // Each vendor shader-cache entry has its own category and action. Per their
            // explanations, each acts only when its vendor's GPU or cache is found, so selecting
            // all three on a single-vendor machine is expected to do useful work only once.
            cleanupItems.Add(new CleanupItem(
                "nvidia_shader_cache",
                "Graphics/NVIDIA",
                "NVIDIA: clear shader caches",
                "Low",
                false,
                "Clears NVIDIA DXCache, GLCache, and NV_Cache folders when an NVIDIA GPU/cache is detected. Rebuilds automatically during later game launches.",
                app => app.ClearNvidiaShaderCaches()));

            cleanupItems.Add(new CleanupItem(
                "amd_shader_cache",
                "Graphics/AMD",
                "AMD: clear shader caches",
                "Low",
                false,
                "Clears AMD shader cache folders when an AMD Radeon GPU/cache is detected. Rebuilds automatically during later game launches.",
                app => app.ClearAmdShaderCaches()));

            cleanupItems.Add(new CleanupItem(
                "intel_shader_cache",
                "Graphics/Intel",
                "Intel: clear shader caches",
                "Low",
                false,
                "Clears Intel graphics shader cache folders when an Intel GPU/cache is detected. Rebuilds automatically during later game launches.",
                app => app.ClearIntelShaderCaches()));

            // Eight patterns over two source lines. The false flag matches the explanation's
            // statement that this item is unchecked by default, which supports reading the flag as
            // the initial check state.
            cleanupItems.Add(new CleanupItem(
                "xbox_apps",
                "Gaming",
                "Remove Xbox apps and disable Xbox services",
                "Medium",
                false,
                "Removes Xbox/Gaming App packages and disables Xbox network/save/auth services. Kept unchecked by default because this tool is gaming-focused; leave it alone if you use Xbox Game Pass, Microsoft Store games, or Xbox controllers/features.",
                app => app.RemoveXboxApps(),
                "*Microsoft.GamingApp*", "*Microsoft.XboxApp*", "*Microsoft.XboxGamingOverlay*", "*Microsoft.XboxGameOverlay*",
                "*Microsoft.Xbox.TCUI*", "*Microsoft.XboxSpeechToTextOverlay*", "*Microsoft.XboxIdentityProvider*", "*Microsoft.XboxGameCallableUI*"));

            // Two patterns cover two spellings of the Teams package name. Dropping either one
            // would leave packages with the other spelling unmatched by this entry's list.
            cleanupItems.Add(new CleanupItem(
                "teams_chat",
                "Apps",
                "Remove Teams personal and Windows Chat",
                "Low",
                true,
                "Removes consumer Teams/Chat packages and hides the Windows 11 chat taskbar entry.",
                app => app.RemoveTeamsChat(),
                "*MSTeams*", "*MicrosoftTeams*"));

            // Besides the apps named in the title, the pattern list also carries
            // "*Microsoft.Office.OneNote*". The list, not the title, determines which package
            // names this entry holds.
            cleanupItems.Add(new CleanupItem(
                "clipchamp_office_solitaire",
                "Apps",
                "Remove Clipchamp, Office hub, Solitaire, To Do, Journal, Whiteboard",
                "Low",
                true,
                "Removes common preinstalled consumer/productivity promo apps that Windows itself does not need to boot or update.",
                app => app.RemoveClipchampOfficeHubAndSolitaire(),
                "*Clipchamp.Clipchamp*", "*Microsoft.MicrosoftOfficeHub*", "*Microsoft.Office.OneNote*", "*Microsoft.MicrosoftSolitaireCollection*",
                "*Microsoft.Todos*", "*Microsoft.MicrosoftJournal*", "*Microsoft.Whiteboard*"));

            // Another eight-pattern list. The title and the patterns do not line up one-to-one, so
            // check the strings, not the title, when adding or removing an app here.
            cleanupItems.Add(new CleanupItem(
                "maps_feedback_3d",
                "Apps",
                "Remove Maps, Feedback Hub, Tips, Get Help, Mixed Reality, 3D apps",
                "Low",
                true,
                "Removes built-in help, feedback, maps, mixed reality, and 3D viewer/printing apps.",
                app => app.RemoveMapsFeedbackTipsHelp3D(),
                "*Microsoft.WindowsMaps*", "*Microsoft.WindowsFeedbackHub*", "*Microsoft.GetHelp*", "*Microsoft.Getstarted*",
                "*Microsoft.MixedReality.Portal*", "*Microsoft.Microsoft3DViewer*", "*Microsoft.Print3D*", "*Microsoft.3DBuilder*"));

            // The pattern list includes "*Microsoft.Messaging*", which the title does not name.
            // The flag is false, matching the explanation's advice for users of these apps.
            cleanupItems.Add(new CleanupItem(
                "communications",
                "Apps",
                "Remove Phone Link, Mail/Calendar, People, Skype, new Outlook",
                "Medium",
                false,
                "Removes communications apps. Leave unchecked if you use Phone Link, built-in Mail/Calendar, People contacts, Skype, or new Outlook.",
                app => app.RemoveCommunicationsApps(),
                "*Microsoft.YourPhone*", "*Microsoft.WindowsCommunicationsApps*", "*Microsoft.OutlookForWindows*",
                "*Microsoft.People*", "*Microsoft.SkypeApp*", "*Microsoft.Messaging*"));

            // Carries "*Microsoft.BingNews*" again (see the Widgets entry). With this entry false
            // and that one true, the default state still holds the pattern through the Widgets
            // entry.
            cleanupItems.Add(new CleanupItem(
                "news_weather_media",
                "Apps",
                "Remove News, Weather, Movies/TV, Media Player/Groove, Camera, Recorder",
                "Medium",
                false,
                "Removes extra Microsoft media and Bing content apps. Leave unchecked if you use the built-in Camera, Recorder, Weather, or media apps.",
                app => app.RemoveNewsWeatherMediaExtras(),
                "*Microsoft.BingNews*", "*Microsoft.BingWeather*", "*Microsoft.ZuneMusic*", "*Microsoft.ZuneVideo*",
                "*Microsoft.WindowsSoundRecorder*", "*Microsoft.WindowsCamera*"));

            cleanupItems.Add(new CleanupItem(
                "dev_automation",
                "Apps",
                "Remove Dev Home and Power Automate Desktop",
                "Low",
                true,
                "Removes developer/automation extras included on some Windows 11 installs.",
                app => app.RemoveDeveloperAndAutomationExtras(),
                "*Microsoft.DevHome*", "*Microsoft.PowerAutomateDesktop*"));

            // Passes OemTrialPackagePatterns where other entries list literal patterns. The
            // exclusions named in the explanation are not enforced in this method; they depend on
            // what that collection holds and on RemoveThirdPartyStoreTrials.
            cleanupItems.Add(new CleanupItem(
                "third_party_trials",
                "OEM/Trials",
                "Optional: remove OEM provisioned Store trialware",
                "Medium",
                false,
                "Removes selected OEM/vendor trial Appx packages from Windows provisioning where possible. It intentionally skips common user-installed consumer apps such as Spotify, Netflix, TikTok, Facebook, Instagram, and Dropbox.",
                app => app.RemoveThirdPartyStoreTrials(),
                OemTrialPackagePatterns));

            // Medium and false. The explanation names fax, offline maps and media sharing as
            // reasons to leave it unselected; only the text tells users this.
            cleanupItems.Add(new CleanupItem(
                "unused_services",
                "Services",
                "Disable MapsBroker, Retail Demo, Fax, and WMP sharing services",
                "Medium",
                false,
                "Disables services most home/desktop users do not need. Leave unchecked if you use faxing, downloaded offline maps, or Windows Media Player network sharing.",
                app => app.DisableUnneededServices()));

            // One of the two Windows Update entries with the flag false; the other is
            // windows_update_pause. The other four Windows Update entries pass true.
            cleanupItems.Add(new CleanupItem(
                "driver_updates",
                "Windows Update",
                "Exclude driver updates from Windows Update",
                "Medium",
                false,
                "Stops Windows Update from installing driver updates. Useful if you prefer OEM/GPU vendor drivers; leave unchecked if Windows manages your drivers well.",
                app => app.DisableDriverUpdatesThroughWindowsUpdate()));

            // The final entry; nothing follows it, so items added after it would be appended to
            // the end of cleanupItems.
            cleanupItems.Add(new CleanupItem(
                "auto_restart_updates",
                "Windows Update",
                "Block automatic update reboots while a user is logged on",
                "Low",
                true,
                "Prevents Windows Update from automatically rebooting the PC while someone is signed in.",
                app => app.DisableAutoRestartForUpdates()));
        }
    }
}
