/*
 * Turns raw installed-application records into a filtered, searchable list view and a detail pane.
 * ApplyFilters rebuilds the list from installedApps: it runs each record through the checkbox,
 * type, rating and search tests, and stores the record in the row's Tag. GetCheckedApps,
 * UpdateSelectedCount and UpdateDetailsFromSelection later read that Tag back. Search has three
 * modes: a plain substring mode, a whole-query regex mode, and a token mode in which field:value
 * terms must all match and a leading ! or - negates a term. A separate set of static helpers turns
 * package identifiers into display names by stripping version and architecture suffixes, then
 * looking them up in a fixed table or humanizing them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Windows.Forms;

namespace EvteZo
{
    internal sealed partial class UninstallerForm : Form
    {
        /// <summary>
        /// Maps an identifier to a display name using a table keyed by lowercase package and
        /// feature ids, usually listed both with and without the publisher prefix. The table is
        /// rebuilt on every call and compared case-insensitively. The key first goes through
        /// NormalizeKnownNameKey, so surrounding whitespace and a trailing package
        /// version/architecture suffix do not stop a match. Unknown keys return an empty string,
        /// never null.
        /// </summary>
        private static string KnownFriendlyName(string value)
        {
            string key = NormalizeKnownNameKey(value);
            Dictionary<string, string> knownNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            knownNames["microsoft.windowscalculator"] = "Calculator";
            knownNames["windowscalculator"] = "Calculator";
            knownNames["microsoft.windowscamera"] = "Camera";
            knownNames["windowscamera"] = "Camera";
            knownNames["microsoft.windowsnotepad"] = "Notepad";
            knownNames["windowsnotepad"] = "Notepad";
            knownNames["microsoft.paint"] = "Paint";
            knownNames["mspaint"] = "Paint";
            knownNames["microsoft.mspaint"] = "Paint";
            knownNames["microsoft.windows.photos"] = "Photos";
            knownNames["windows.photos"] = "Photos";
            knownNames["microsoft.photos"] = "Photos";
            knownNames["microsoft.windowsstore"] = "Microsoft Store";
            knownNames["windowsstore"] = "Microsoft Store";
            knownNames["microsoft.desktopappinstaller"] = "App Installer";
            knownNames["desktopappinstaller"] = "App Installer";
            // This key has a capital letter, but the OrdinalIgnoreCase comparer means the
            // lowercased lookup key still finds it.
            knownNames["microsoft.screenSketch"] = "Snipping Tool";
            knownNames["screensketch"] = "Snipping Tool";
            knownNames["microsoft.gethelp"] = "Get Help";
            knownNames["gethelp"] = "Get Help";
            knownNames["microsoft.getstarted"] = "Tips";
            knownNames["getstarted"] = "Tips";
            knownNames["microsoft.yourphone"] = "Phone Link";
            knownNames["yourphone"] = "Phone Link";
            knownNames["microsoft.windowscommunicationsapps"] = "Mail and Calendar";
            knownNames["windowscommunicationsapps"] = "Mail and Calendar";
            knownNames["microsoft.bingweather"] = "Weather";
            knownNames["bingweather"] = "Weather";
            knownNames["microsoft.microsoftsolitairecollection"] = "Microsoft Solitaire Collection";
            knownNames["microsoftsolitairecollection"] = "Microsoft Solitaire Collection";
            knownNames["microsoft.windowsalarms"] = "Clock";
            knownNames["windowsalarms"] = "Clock";
            knownNames["microsoft.windowsmaps"] = "Maps";
            knownNames["windowsmaps"] = "Maps";
            knownNames["microsoft.windowsfeedbackhub"] = "Feedback Hub";
            knownNames["windowsfeedbackhub"] = "Feedback Hub";
            knownNames["microsoft.gamingapp"] = "Xbox";
            knownNames["gamingapp"] = "Xbox";
            knownNames["microsoft.xboxapp"] = "Xbox Console Companion";
            knownNames["xboxapp"] = "Xbox Console Companion";
            knownNames["microsoft.xboxgamingoverlay"] = "Xbox Game Bar";
            knownNames["xboxgamingoverlay"] = "Xbox Game Bar";
            knownNames["microsoft.windowsdefender"] = "Windows Security";
            knownNames["microsoft.sechealthui"] = "Windows Security";
            knownNames["sechealthui"] = "Windows Security";
            knownNames["microsoft.windowsbackup"] = "Windows Backup";
            knownNames["windowsbackup"] = "Windows Backup";
            knownNames["microsoft.windowswebexperiencepack"] = "Windows Web Experience Pack";
            knownNames["windowswebexperiencepack"] = "Windows Web Experience Pack";
            knownNames["microsoft.windowsclient.webexperience"] = "Windows Web Experience Pack";
            knownNames["microsoftwindows.client.webexperience"] = "Windows Web Experience Pack";
            knownNames["microsoft.windows.client.webexperience"] = "Windows Web Experience Pack";
            knownNames["microsoftwindows.client.cbs"] = "Windows Shell Experience";
            knownNames["microsoft.windows.client.cbs"] = "Windows Shell Experience";
            knownNames["microsoftwindows.client.core"] = "Windows Client Core";
            knownNames["microsoft.windows.client.core"] = "Windows Client Core";
            knownNames["microsoftwindows.client.fileexp"] = "File Explorer";
            knownNames["microsoft.windows.client.fileexp"] = "File Explorer";
            knownNames["microsoft.windowsmediaplayer"] = "Windows Media Player";
            knownNames["windowsmediaplayer"] = "Windows Media Player";
            knownNames["microsoft.windowssoundrecorder"] = "Sound Recorder";
            knownNames["windowssoundrecorder"] = "Sound Recorder";
            knownNames["microsoft.soundrecorder"] = "Sound Recorder";
            knownNames["microsoft.stickynotes"] = "Sticky Notes";
            knownNames["microsoft.microsoftstickynotes"] = "Sticky Notes";
            knownNames["microsoft.todos"] = "Microsoft To Do";
            knownNames["microsoft.todo"] = "Microsoft To Do";
            knownNames["microsoft.people"] = "People";
            knownNames["microsoft.officehub"] = "Microsoft 365";
            knownNames["microsoft.microsoftofficehub"] = "Microsoft 365";
            knownNames["microsoft.zunevideo"] = "Movies and TV";
            knownNames["microsoft.zunemusic"] = "Media Player";
            knownNames["microsoft.copilot"] = "Microsoft Copilot";
            knownNames["microsoft.bingnews"] = "News";
            knownNames["microsoft.bingsearch"] = "Bing Search";
            knownNames["microsoft.cortana"] = "Cortana";
            knownNames["microsoft.onedrive"] = "OneDrive";
            knownNames["microsoft.onedrivesync"] = "OneDrive";
            knownNames["microsoft.onedrivephotos"] = "OneDrive Photos";
            knownNames["onedrivephotos"] = "OneDrive Photos";
            knownNames["microsoft.microsoftedge"] = "Microsoft Edge";
            knownNames["microsoft.edge"] = "Microsoft Edge";
            knownNames["microsoft.edge.stable"] = "Microsoft Edge";
            knownNames["microsoft.microsoftedge.stable"] = "Microsoft Edge";
            knownNames["microsoft.edgewebview2runtime"] = "Microsoft Edge WebView2 Runtime";
            knownNames["microsoft.ui.xaml.2.8"] = "Microsoft UI XAML";
            knownNames["microsoft.ui.xaml.2.7"] = "Microsoft UI XAML";
            knownNames["microsoft.vclibs.140.00.uwpdesktop"] = "Microsoft Visual C++ UWP Desktop Runtime";
            knownNames["microsoft.vclibs.140.00"] = "Microsoft Visual C++ Runtime";
            knownNames["microsoft.net.native.framework.2.2"] = ".NET Native Framework";
            knownNames["microsoft.net.native.runtime.2.2"] = ".NET Native Runtime";
            knownNames["microsoft.quickassist"] = "Quick Assist";
            knownNames["microsoftcorporationii.quickassist"] = "Quick Assist";
            knownNames["quickassist"] = "Quick Assist";
            knownNames["microsoft.teams"] = "Microsoft Teams";
            knownNames["msteams"] = "Microsoft Teams";
            knownNames["microsoftteams"] = "Microsoft Teams";
            knownNames["google.chrome"] = "Google Chrome";
            knownNames["googlechrome"] = "Google Chrome";
            knownNames["mozilla.firefox"] = "Mozilla Firefox";
            knownNames["brave.brave"] = "Brave";
            knownNames["discord.discord"] = "Discord";
            knownNames["notepad++.notepad++"] = "Notepad++";
            knownNames["notepadplusplus"] = "Notepad++";
            knownNames["7zip.7zip"] = "7-Zip";
            knownNames["videolan.vlc"] = "VLC media player";
            knownNames["valve.steam"] = "Steam";
            knownNames["valvesoftware.steam"] = "Steam";
            knownNames["git.git"] = "Git";
            knownNames["github.gitlfs"] = "Git LFS";
            knownNames["microsoft.visualstudiocode"] = "Visual Studio Code";
            knownNames["microsoft.vscode"] = "Visual Studio Code";
            knownNames["docker.dockerdesktop"] = "Docker Desktop";
            knownNames["openjs.nodejs"] = "Node.js";
            knownNames["zoom.zoom"] = "Zoom";
            knownNames["slacktechnologies.slack"] = "Slack";
            knownNames["obsproject.obsstudio"] = "OBS Studio";
            knownNames["adobe.acrobat.reader.64-bit"] = "Adobe Acrobat Reader";
            knownNames["adobe.acrobat.reader"] = "Adobe Acrobat Reader";
            knownNames["clipchamp.clipchamp"] = "Clipchamp";
            knownNames["clipchamp"] = "Clipchamp";
            knownNames["netfx3"] = ".NET Framework 3.5";
            knownNames["microsoft-hyper-v-all"] = "Hyper-V";
            knownNames["microsoft-hyper-v"] = "Hyper-V";
            knownNames["windows-subsystem-linux"] = "Windows Subsystem for Linux";
            knownNames["virtualmachineplatform"] = "Virtual Machine Platform";
            knownNames["containers"] = "Containers";
            knownNames["printing-printtopdfservices-features"] = "Microsoft Print to PDF";
            knownNames["printing-xpsservices-features"] = "Microsoft XPS Document Writer";

            // Versioned keys are built rather than listed. For example, "python.python.3.12"
            // becomes "Python 3.12". The suffix comes from the lowercased key, so any letters in
            // it come out lowercase.
            if (key.StartsWith("python.python.", StringComparison.OrdinalIgnoreCase))
            {
                return "Python " + key.Substring("python.python.".Length);
            }

            string friendlyName;
            // An empty result tells the caller there is no table entry.
            return knownNames.TryGetValue(key, out friendlyName) ? friendlyName : string.Empty;
        }

        /// <summary>
        /// Produces the lookup key for KnownFriendlyName in three steps: trim, strip the package
        /// suffix, then lowercase invariantly. A null value becomes an empty key, which matches no
        /// table entry.
        /// </summary>
        private static string NormalizeKnownNameKey(string value)
        {
            string text = (value ?? string.Empty).Trim();
            text = StripPackageIdentitySuffix(text);
            return text.ToLowerInvariant();
        }

        /// <summary>
        /// Builds a readable label from a raw identifier when no table entry exists. The steps are:
        /// strip the package suffix, turn dots, underscores and hyphens into spaces, split
        /// camelCase, collapse repeated spaces, and fix casing. For example, "my_tool-ui" becomes
        /// "my tool ui", then title case gives "My Tool Ui", and the acronym pass gives "My Tool
        /// UI".
        /// </summary>
        private static string HumanizeIdentifier(string value)
        {
            string text = StripPackageIdentitySuffix(value ?? string.Empty);
            text = text.Replace('.', ' ').Replace('_', ' ').Replace('-', ' ');
            // Inserts a space only where a lowercase letter or digit is followed by an uppercase
            // letter. "MyToolApi" becomes "My Tool Api", but a run of capitals such as "ABCTool"
            // is not split inside the run.
            text = Regex.Replace(text, "([a-z0-9])([A-Z])", "$1 $2");
            text = Regex.Replace(text, @"\s{2,}", " ").Trim();

            // If stripping and cleanup leave nothing, the original input is returned unchanged
            // rather than a blank label.
            if (text.Length == 0)
            {
                return value ?? string.Empty;
            }

            // Title case is applied only to text that is entirely lower or entirely upper case, so
            // mixed-case names keep their casing. ToTitleCase follows the current UI culture.
            if (text.Equals(text.ToLowerInvariant(), StringComparison.Ordinal) ||
                text.Equals(text.ToUpperInvariant(), StringComparison.Ordinal))
            {
                text = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.ToLowerInvariant());
            }

            // Common product/technology acronyms should stay readable in a
            // title-cased UI label rather than display as Title Case words.
            text = Regex.Replace(text, @"\bUwp\b", "UWP");
            // These replacements are case-sensitive and match whole words, so they only touch the
            // exact title-cased form. A lowercase "api" left in mixed-case text stays as it is.
            text = Regex.Replace(text, @"\bApi\b", "API");
            text = Regex.Replace(text, @"\bUi\b", "UI");
            text = Regex.Replace(text, @"\bUsb\b", "USB");
            text = Regex.Replace(text, @"\bCpu\b", "CPU");
            text = Regex.Replace(text, @"\bGpu\b", "GPU");
            text = Regex.Replace(text, @"\bMsi\b", "MSI");
            text = Regex.Replace(text, @"\bMsu\b", "MSU");
            return text;
        }


        private static string StripPackageIdentitySuffix(string value)
        {
            string text = (value ?? string.Empty).Trim();
            // Matches an underscore, a dotted version of two to six numeric parts, a known
            // architecture, one or two underscores, then everything to the end of the string.
            text = Regex.Replace(text, @"_\d+(?:\.\d+){1,5}_(?:x86|x64|arm|arm64|neutral)(?:__|_)[A-Za-z0-9]+.*$", string.Empty, RegexOptions.IgnoreCase);
            // Second pass for suffixes where the token after the version is not one of the listed
            // architectures. It still needs a version and a following underscore to match.
            text = Regex.Replace(text, @"_\d+(?:\.\d+){1,5}_[A-Za-z0-9]+(?:__|_).*$", string.Empty, RegexOptions.IgnoreCase);
            // Removes a final underscore segment of eight or more letters or digits, whatever it
            // is. So "tool_helpers12" also becomes "tool".
            text = Regex.Replace(text, @"_[0-9A-Za-z]{8,}$", string.Empty);
            return text.TrimEnd('_');
        }

        /// <summary>
        /// Collapses every run of whitespace, including tabs and newlines, into a single space and
        /// trims the ends. Null becomes an empty string.
        /// </summary>
        private static string CleanWhitespace(string value)
        {
            return Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Rebuilds the visible rows from scratch on every call. Rows are newly created, so check
        /// marks and selection from before the call do not carry over. A record is skipped as soon
        /// as any test rejects it, and the rating and search tests run last.
        /// </summary>
        private void ApplyFilters()
        {
            if (appsListView == null)
            {
                // Makes the method a no-op while the list view field is still null.
                return;
            }

            string query = NormalizeSearch(searchBox.Text);
            // An empty combo selection is treated as the "All" / "All ratings" option, which the
            // match helpers accept without testing.
            string typeFilter = typeFilterComboBox.SelectedItem == null ? "All" : typeFilterComboBox.SelectedItem.ToString();
            string ratingFilter = ratingFilterComboBox.SelectedItem == null ? "All ratings" : ratingFilterComboBox.SelectedItem.ToString();

            // BeginUpdate/EndUpdate stop the control from repainting once per added row.
            appsListView.BeginUpdate();
            appsListView.Items.Clear();

            foreach (InstalledApplication app in installedApps)
            {
                if (!MatchesTypeFilter(app, typeFilter))
                {
                    continue;
                }

                if (!showPackageManagerMirrorsCheckBox.Checked && app.IsPackageManagerMirror)
                {
                    continue;
                }

                if (!showSystemCheckBox.Checked && app.IsSystemComponent)
                {
                    continue;
                }

                // A hidden Microsoft app can still appear when the rating filter asks for a
                // cleanup rating and the app has one. For example, with the filter "Likely bloat",
                // an app rated "Optional consumer" passes this test, but MatchesRatingFilter below
                // still rejects it.
                if (!showMicrosoftCheckBox.Checked && app.IsMicrosoft && !RatingFilterAllowsMicrosoftCleanupCandidate(app, ratingFilter))
                {
                    continue;
                }

                if (staleOnlyCheckBox.Checked && !app.IsStale)
                {
                    continue;
                }

                if (quietOnlyCheckBox.Checked && !app.HasQuietUninstall)
                {
                    continue;
                }

                if (!MatchesRatingFilter(app, ratingFilter))
                {
                    continue;
                }

                if (!MatchesSearchQuery(app, query))
                {
                    continue;
                }

                // The order of the sub-items decides which column each value appears in, starting
                // after the name column.
                ListViewItem item = new ListViewItem(app.DisplayName);
                item.SubItems.Add(app.Publisher);
                item.SubItems.Add(app.DisplayVersion);
                item.SubItems.Add(app.Type);
                item.SubItems.Add(app.EstimatedSize);
                item.SubItems.Add(app.InstallDate);
                item.SubItems.Add(GetApplicationRating(app));
                item.SubItems.Add(app.Flags);
                item.SubItems.Add(app.SignatureStatus);
                item.SubItems.Add(app.SignatureSigner);
                item.SubItems.Add(app.RemovalStatus);
                // The record is kept in Tag so that selection, check and detail code can cast the
                // row back to its InstalledApplication.
                item.Tag = app;

                // Only one tint is applied. Stale wins over system/Microsoft, which wins over
                // "Likely bloat".
                if (app.IsStale)
                {
                    item.BackColor = Color.FromArgb(255, 249, 230);
                }
                else if (app.IsSystemComponent || app.IsMicrosoft)
                {
                    item.BackColor = Color.FromArgb(238, 244, 252);
                }
                else if (GetApplicationRating(app).Equals("Likely bloat", StringComparison.OrdinalIgnoreCase))
                {
                    item.BackColor = Color.FromArgb(239, 248, 241);
                }

                appsListView.Items.Add(item);
            }

            appsListView.EndUpdate();

            // Selects the first row after a rebuild, if any row survived the filters.
            if (appsListView.Items.Count > 0)
            {
                appsListView.Items[0].Selected = true;
            }

            // The status text is refreshed here because the visible count has just changed.
            UpdateSelectedCount();
        }

        /// <summary>
        /// "All" or blank accepts everything. "Desktop/MSI" accepts either type. "Duplicate" tests
        /// the duplicate flag instead of Type. Any other value must equal Type, ignoring case.
        /// </summary>
        private static bool MatchesTypeFilter(InstalledApplication app, string typeFilter)
        {
            if (string.IsNullOrWhiteSpace(typeFilter) || typeFilter == "All")
            {
                return true;
            }

            if (typeFilter == "Desktop/MSI")
            {
                return app.Type == "Desktop" || app.Type == "MSI";
            }

            if (typeFilter == "Duplicate")
            {
                return app.IsDuplicateCandidate;
            }

            return app.Type.Equals(typeFilter, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the app's computed rating against the chosen rating filter. "All ratings" or
        /// blank accepts everything. The two group options each accept a fixed set of ratings, and
        /// any other value accepts a rating that equals or contains it.
        /// </summary>
        private static bool MatchesRatingFilter(InstalledApplication app, string ratingFilter)
        {
            if (string.IsNullOrWhiteSpace(ratingFilter) || ratingFilter == "All ratings")
            {
                return true;
            }

            string rating = GetApplicationRating(app);

            if (ratingFilter == "Warnings only")
            {
                // The warning group also looks at the removal status text, so an app whose rating
                // is outside the group is still included when its status mentions "Caution" or
                // "Mirror".
                return rating.Equals("Protected/system", StringComparison.OrdinalIgnoreCase)
                    || rating.Equals("Microsoft/review", StringComparison.OrdinalIgnoreCase)
                    || rating.Equals("Duplicate/mirror", StringComparison.OrdinalIgnoreCase)
                    || rating.Equals("Manual review", StringComparison.OrdinalIgnoreCase)
                    || ContainsIgnoreCase(app.RemovalStatus, "Caution")
                    || ContainsIgnoreCase(app.RemovalStatus, "Mirror");
            }

            if (ratingFilter == "Safe cleanup")
            {
                // "Safe cleanup" is a group option here, covering "Likely bloat" and "Optional
                // consumer" as well as the rating of the same name.
                return rating.Equals("Safe cleanup", StringComparison.OrdinalIgnoreCase)
                    || rating.Equals("Likely bloat", StringComparison.OrdinalIgnoreCase)
                    || rating.Equals("Optional consumer", StringComparison.OrdinalIgnoreCase);
            }

            // Because of the substring test, a value that is part of several ratings matches all
            // of them. For example, "review" matches both "Microsoft/review" and "Manual review".
            return rating.Equals(ratingFilter, StringComparison.OrdinalIgnoreCase)
                || rating.IndexOf(ratingFilter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns true only when both the selected filter and the app's own rating are among the
        /// three cleanup ratings. ApplyFilters uses this to let such Microsoft apps through while
        /// Microsoft apps are otherwise hidden.
        /// </summary>
        private static bool RatingFilterAllowsMicrosoftCleanupCandidate(InstalledApplication app, string ratingFilter)
        {
            if (string.IsNullOrWhiteSpace(ratingFilter) || ratingFilter == "All ratings" || ratingFilter == "Warnings only")
            {
                return false;
            }

            string rating = GetApplicationRating(app);
            bool isCleanupCandidate = rating.Equals("Likely bloat", StringComparison.OrdinalIgnoreCase)
                || rating.Equals("Optional consumer", StringComparison.OrdinalIgnoreCase)
                || rating.Equals("Safe cleanup", StringComparison.OrdinalIgnoreCase);

            if (!isCleanupCandidate)
            {
                return false;
            }

            // The two checks are independent: the filter can name a different cleanup rating from
            // the app's, and the exact rating match is left to MatchesRatingFilter.
            return ratingFilter.Equals("Likely bloat", StringComparison.OrdinalIgnoreCase)
                || ratingFilter.Equals("Optional consumer", StringComparison.OrdinalIgnoreCase)
                || ratingFilter.Equals("Safe cleanup", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts raw text because it normalizes the query itself. The modes are tried in this
        /// order: empty query, "re:" prefix, /pattern/ form, plain substring, then token mode. A
        /// "re:" prefix takes the rest of the whole query as one pattern, so "re:foo name:bar" is
        /// the regex "foo name:bar", not two tokens.
        /// </summary>
        private static bool MatchesSearchQuery(InstalledApplication app, string query)
        {
            query = NormalizeSearch(query);
            if (string.IsNullOrWhiteSpace(query))
            {
                return true;
            }

            // Whole-query regex support lets technicians paste one .NET pattern without
            // having to encode Microsoft.* prefixes into key:value terms.
            if (query.StartsWith("re:", StringComparison.OrdinalIgnoreCase))
            {
                return IsRegexMatch(GetSearchableApplicationText(app), query.Substring(3));
            }

            // Requires more than two characters, so "/" and "//" fall through to the later modes
            // instead of becoming an empty pattern.
            if (query.Length > 2 && query.StartsWith("/", StringComparison.Ordinal) && query.EndsWith("/", StringComparison.Ordinal))
            {
                return IsRegexMatch(GetSearchableApplicationText(app), query.Substring(1, query.Length - 2));
            }

            // Without a recognized field token, the whole query, spaces and quote marks included,
            // is one substring search over the combined application text. A leading "-" is then
            // searched for literally.
            if (!LooksLikeAdvancedSearch(query))
            {
                return GetSearchableApplicationText(app).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // In token mode every non-negated token must match and every negated token must fail,
            // so the terms are ANDed. For example, `name:editor !stale:yes` keeps non-stale apps
            // whose name contains "editor".
            List<string> tokens = SplitSearchTokens(query);
            foreach (string token in tokens)
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    continue;
                }

                string trimmed = token.Trim();
                bool negate = false;
                // Only one leading ! or - is removed here. A lone "!" becomes an empty token,
                // which MatchesSearchToken treats as matching, so the negation rejects every app.
                if (trimmed.StartsWith("!", StringComparison.Ordinal) || trimmed.StartsWith("-", StringComparison.Ordinal))
                {
                    negate = true;
                    trimmed = trimmed.Substring(1).Trim();
                }

                bool tokenMatches = MatchesSearchToken(app, trimmed);
                if (negate && tokenMatches)
                {
                    return false;
                }

                if (!negate && !tokenMatches)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Decides whether token mode applies. It is true when any token has a non-empty prefix
        /// before its first colon that is "re", "regex" or a known field. A path such as "C:\Tools"
        /// has the field "c", which is not known, so it stays a plain search.
        /// </summary>
        private static bool LooksLikeAdvancedSearch(string query)
        {
            foreach (string token in SplitSearchTokens(query ?? string.Empty))
            {
                // Removes any number of leading ! and - characters, so a negated field token still
                // counts as advanced.
                string trimmed = token.TrimStart('!', '-');
                int separator = trimmed.IndexOf(':');
                // A token with no colon, or one that starts with a colon, has no field name and is
                // skipped.
                if (separator <= 0)
                {
                    continue;
                }

                string field = trimmed.Substring(0, separator).Trim().ToLowerInvariant();
                if (field == "re" || field == "regex" || IsKnownSearchField(field))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits on whitespace outside double quotes. The quote characters are dropped and do not
        /// become part of any token. For example, `name:"Photo Viewer" stale:no` gives `name:Photo
        /// Viewer` and `stale:no`. An unclosed quote keeps everything up to the end of the query in
        /// one token.
        /// </summary>
        private static List<string> SplitSearchTokens(string query)
        {
            List<string> tokens = new List<string>();
            var current = new System.Text.StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < query.Length; i++)
            {
                char c = query[i];
                // Each quote flips the quoted state and is not appended. An empty pair ""
                // therefore adds nothing to the token.
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }

                if (char.IsWhiteSpace(c) && !inQuotes)
                {
                    if (current.Length > 0)
                    {
                        tokens.Add(current.ToString());
                        current.Length = 0;
                    }
                    continue;
                }

                current.Append(c);
            }

            // Flushes the last token, since the loop only emits tokens when it reaches whitespace.
            if (current.Length > 0)
            {
                tokens.Add(current.ToString());
            }

            return tokens;
        }

        /// <summary>
        /// Tests one already-unnegated token. A known field goes to FieldMatches, and "re"/"regex"
        /// runs a regex over the combined text. Anything else, including an unknown field, is
        /// searched as a plain substring over the combined text with its colon kept.
        /// </summary>
        private static bool MatchesSearchToken(InstalledApplication app, string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return true;
            }

            int separator = token.IndexOf(':');
            // Only the first colon splits field from value, so values may contain colons, as in
            // `path:C:\Tools`.
            if (separator > 0)
            {
                string field = token.Substring(0, separator).Trim().ToLowerInvariant();
                string value = token.Substring(separator + 1).Trim();

                if (field == "re" || field == "regex")
                {
                    return IsRegexMatch(GetSearchableApplicationText(app), value);
                }

                if (IsKnownSearchField(field))
                {
                    return FieldMatches(app, field, value);
                }
            }

            // Reached for tokens without a known field. Quotes were already removed by
            // SplitSearchTokens, so a quoted phrase is searched as one string here.
            return GetSearchableApplicationText(app).IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Every name listed here must have a branch in FieldMatches. A listed name without one
        /// would fall back to the whole-text search at the end of FieldMatches.
        /// </summary>
        private static bool IsKnownSearchField(string field)
        {
            // Field query tokens are intentionally short, stable, and shell-friendly:
            // name:Office type:Desktop/MSI microsoft:yes stale:no.
            switch (field)
            {
                case "name":
                case "publisher":
                case "pub":
                case "version":
                case "type":
                case "source":
                case "flag":
                case "flags":
                case "path":
                case "location":
                case "msi":
                case "product-code":
                case "productcode":
                case "entry":
                case "registry":
                case "id":
                case "signature":
                case "sig":
                case "signer":
                case "certificate":
                case "cert":
                case "signature-target":
                case "sig-target":
                case "signed-file":
                case "rating":
                case "recommendation":
                case "reco":
                case "status":
                case "safety":
                case "quiet":
                case "system":
                case "microsoft":
                case "ms":
                case "stale":
                case "portable":
                case "oculus":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Applies a known field filter. Text fields use case-insensitive substring tests over one
        /// or more properties joined by spaces. Yes/no fields go through BooleanFieldMatches.
        /// </summary>
        private static bool FieldMatches(InstalledApplication app, string field, string value)
        {
            // Field searches are deliberately aliased and case-insensitive.
            if (field == "name")
            {
                // The display name and raw name are joined with a space, so a value that spans the
                // end of one and the start of the other can also match.
                return ContainsIgnoreCase(app.DisplayName + " " + app.RawDisplayName, value);
            }
            if (field == "publisher" || field == "pub")
            {
                return ContainsIgnoreCase(app.Publisher + " " + app.RawPublisher, value);
            }
            if (field == "version")
            {
                return ContainsIgnoreCase(app.DisplayVersion, value);
            }
            if (field == "type")
            {
                // The combined "Desktop/MSI" value matches as the type filter's option does.
                return ContainsIgnoreCase(app.Type, value) || (value.Equals("Desktop/MSI", StringComparison.OrdinalIgnoreCase) && MatchesTypeFilter(app, "Desktop/MSI"));
            }
            if (field == "source")
            {
                return ContainsIgnoreCase(app.Source, value);
            }
            if (field == "flag" || field == "flags")
            {
                return ContainsIgnoreCase(app.Flags, value);
            }
            // Path searches cover install folder, icon path, portable executable, MSI
            // installed-file roots and the MSI local package, so a folder name can be found
            // wherever it appears.
            if (field == "path" || field == "location")
            {
                return ContainsIgnoreCase(
                    app.InstallLocation + " " +
                    app.DisplayIcon + " " +
                    app.PortableExecutablePath + " " +
                    app.MsiInstalledFilesSummary + " " +
                    app.MsiLocalPackage,
                    value);
            }
            // Covers the stored product code, the one FindMsiProductCode returns, and MSI package
            // evidence.
            if (field == "msi" || field == "product-code" || field == "productcode")
            {
                return ContainsIgnoreCase(app.MsiProductCode + " " + FindMsiProductCode(app) + " " + app.MsiLocalPackage + " " + app.MsiInstalledFilesSummary, value);
            }
            if (field == "entry" || field == "registry")
            {
                return ContainsIgnoreCase(EntryLocator(app) + " " + app.RegistryPath, value);
            }
            // Id is checked only here. It is not part of GetSearchableApplicationText, so plain
            // searches do not see it.
            if (field == "id")
            {
                return ContainsIgnoreCase(app.Id + " " + app.PackageManagerId + " " + app.StorePackageFullName + " " + app.SteamAppId + " " + app.OculusAppId, value);
            }
            if (field == "signature" || field == "sig")
            {
                return ContainsIgnoreCase(app.SignatureStatus + " " + app.SignatureSigner + " " + app.SignatureTarget, value);
            }
            if (field == "signer" || field == "certificate" || field == "cert")
            {
                return ContainsIgnoreCase(app.SignatureSigner, value);
            }
            if (field == "signature-target" || field == "sig-target" || field == "signed-file")
            {
                return ContainsIgnoreCase(app.SignatureTarget, value);
            }
            if (field == "rating")
            {
                return ContainsIgnoreCase(GetApplicationRating(app), value);
            }
            if (field == "recommendation" || field == "reco")
            {
                return ContainsIgnoreCase(GetApplicationRecommendation(app), value);
            }
            if (field == "status" || field == "safety")
            {
                return ContainsIgnoreCase(app.RemovalStatus, value);
            }
            // Yes/no fields: `quiet:` with no value means yes, and `quiet:no` keeps apps without a
            // quiet uninstall.
            if (field == "quiet")
            {
                return BooleanFieldMatches(app.HasQuietUninstall, value);
            }
            if (field == "system")
            {
                return BooleanFieldMatches(app.IsSystemComponent, value);
            }
            if (field == "microsoft" || field == "ms")
            {
                return BooleanFieldMatches(app.IsMicrosoft, value);
            }
            if (field == "stale")
            {
                return BooleanFieldMatches(app.IsStale, value);
            }
            if (field == "portable")
            {
                return BooleanFieldMatches(app.IsPortableCandidate, value);
            }
            if (field == "oculus")
            {
                return BooleanFieldMatches(app.IsOculusApp, value);
            }

            // Only reached if a field is accepted by IsKnownSearchField but has no branch above.
            return ContainsIgnoreCase(GetSearchableApplicationText(app), value);
        }

        /// <summary>
        /// Null source is treated as empty. A blank value matches anything, so a token like "name:"
        /// with nothing after the colon filters nothing out.
        /// </summary>
        private static bool ContainsIgnoreCase(string source, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            return (source ?? string.Empty).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A blank value means "must be true". 1/yes/true/y mean true and 0/no/false/n mean false,
        /// ignoring case. Any other word is treated as true, so "quiet:maybe" behaves like
        /// "quiet:yes".
        /// </summary>
        private static bool BooleanFieldMatches(bool actual, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return actual;
            }

            string normalized = value.Trim().ToLowerInvariant();
            bool truthy = normalized == "1" || normalized == "yes" || normalized == "true" || normalized == "y";
            bool falsy = normalized == "0" || normalized == "no" || normalized == "false" || normalized == "n";
            if (!truthy && !falsy)
            {
                truthy = true;
            }

            return actual == truthy;
        }

        /// <summary>
        /// A blank pattern matches everything. Matching ignores case and uses the .NET regex
        /// syntax, with the pattern searched anywhere in the text unless the user anchors it.
        /// </summary>
        private static bool IsRegexMatch(string source, string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                return true;
            }

            try
            {
                return Regex.IsMatch(source ?? string.Empty, pattern, RegexOptions.IgnoreCase);
            }
            catch
            {
                // Invalid regex patterns are treated as non-matches to avoid throwing while
                // the user is still typing a pattern.
                return false;
            }
        }

        /// <summary>
        /// Builds the haystack for plain and regex searches by joining these properties with single
        /// spaces. string.Join writes null entries as empty. Rating and recommendation are computed
        /// on each call, not stored.
        /// </summary>
        private static string GetSearchableApplicationText(InstalledApplication app)
        {
            return string.Join(" ", new[]
            {
                app.DisplayName,
                app.RawDisplayName,
                app.Publisher,
                app.RawPublisher,
                app.DisplayVersion,
                app.Type,
                app.Source,
                GetApplicationRating(app),
                GetApplicationRecommendation(app),
                app.Flags,
                app.RemovalStatus,
                app.SignatureStatus,
                app.SignatureSigner,
                app.SignatureTarget,
                app.InstallLocation,
                app.DisplayIcon,
                app.MsiProductCode,
                app.MsiLocalPackage,
                app.MsiInstalledFilesSummary,
                app.UninstallString,
                app.QuietUninstallString,
                app.RegistryPath,
                app.StorePackageFullName,
                app.PackageManagerId,
                app.SteamAppId,
                app.OculusAppId,
                app.PortableExecutablePath
            });
        }

        /// <summary>
        /// Clicking the current sort column again reverses the direction, and clicking a new column
        /// starts ascending. A new comparer is installed with the updated column and direction
        /// before sorting.
        /// </summary>
        private void SortAppListByColumn(int column)
        {
            if (sortColumn == column)
            {
                sortDescending = !sortDescending;
            }
            else
            {
                sortColumn = column;
                sortDescending = false;
            }

            appsListView.ListViewItemSorter = new ListViewItemComparer(sortColumn, sortDescending);
            appsListView.Sort();
        }

        /// <summary>
        /// Writes a text report for the first selected row into detailsBox. With nothing selected
        /// it returns early and leaves the previous text in place.
        /// </summary>
        private void UpdateDetailsFromSelection()
        {
            if (appsListView.SelectedItems.Count == 0)
            {
                return;
            }

            InstalledApplication app = (InstalledApplication)appsListView.SelectedItems[0].Tag;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Name: " + app.DisplayName);
            // Raw name and raw publisher lines appear only when they are non-blank and differ
            // exactly from the cleaned value.
            if (!string.IsNullOrWhiteSpace(app.RawDisplayName) && !app.RawDisplayName.Equals(app.DisplayName, StringComparison.Ordinal))
            {
                sb.AppendLine("Raw name: " + app.RawDisplayName);
            }
            sb.AppendLine("Publisher: " + app.Publisher);
            if (!string.IsNullOrWhiteSpace(app.RawPublisher) && !app.RawPublisher.Equals(app.Publisher, StringComparison.Ordinal))
            {
                sb.AppendLine("Raw publisher: " + app.RawPublisher);
            }
            sb.AppendLine("Version: " + app.DisplayVersion);
            sb.AppendLine("Type: " + app.Type);
            sb.AppendLine("Source: " + app.Source);
            sb.AppendLine("Rating: " + GetApplicationRating(app));
            sb.AppendLine("Recommendation: " + GetApplicationRecommendation(app));
            sb.AppendLine("Flags: " + app.Flags);
            sb.AppendLine("Status: " + app.RemovalStatus);
            sb.AppendLine("Duplicate group: " + app.DuplicateGroupKey);
            sb.AppendLine("Signature: " + app.SignatureStatus);
            sb.AppendLine("Signer: " + app.SignatureSigner);
            sb.AppendLine("Signature target: " + app.SignatureTarget);
            // The command is analysed twice, once normally and once for quiet mode, so both
            // engines and any details or warnings can be shown together.
            UninstallCommandAnalysis standardAnalysis = AnalyzeUninstallCommand(app, false);
            UninstallCommandAnalysis quietAnalysis = AnalyzeUninstallCommand(app, true);
            sb.AppendLine("Uninstall engine: " + standardAnalysis.Engine);
            sb.AppendLine("Quiet engine: " + quietAnalysis.Engine + (quietAnalysis.QuietInferred ? " (inferred)" : string.Empty));
            // The product code line uses the stored code first, then the code from the standard
            // analysis, then the one from the quiet analysis.
            sb.AppendLine("MSI product code: " + FirstNonEmpty(app.MsiProductCode, standardAnalysis.ProductCode, quietAnalysis.ProductCode));
            sb.AppendLine("MSI local package: " + app.MsiLocalPackage);
            // When no installed-file paths were counted, the line is left with an empty value
            // instead of reporting zero.
            sb.AppendLine("MSI installed-file evidence: " + (app.MsiInstalledFileCount > 0 ? app.MsiInstalledFileCount.ToString(CultureInfo.InvariantCulture) + " file path(s); roots: " + app.MsiInstalledFilesSummary : string.Empty));
            if (!string.IsNullOrWhiteSpace(standardAnalysis.Details)) sb.AppendLine("Uninstall details: " + standardAnalysis.Details);
            // Quiet details are shown only when they differ, ignoring case, from the standard
            // details, to avoid printing the same text twice.
            if (!string.IsNullOrWhiteSpace(quietAnalysis.Details) && !quietAnalysis.Details.Equals(standardAnalysis.Details, StringComparison.OrdinalIgnoreCase)) sb.AppendLine("Quiet details: " + quietAnalysis.Details);
            if (!string.IsNullOrWhiteSpace(standardAnalysis.Warning)) sb.AppendLine("Uninstall warning: " + standardAnalysis.Warning);
            if (!string.IsNullOrWhiteSpace(quietAnalysis.Warning)) sb.AppendLine("Quiet warning: " + quietAnalysis.Warning);
            sb.AppendLine("Installed: " + app.InstallDate);
            sb.AppendLine("Size: " + app.EstimatedSize);
            sb.AppendLine("Install location: " + app.InstallLocation);
            sb.AppendLine("Display icon: " + app.DisplayIcon);
            sb.AppendLine("Uninstall command: " + app.UninstallString);
            sb.AppendLine("Quiet uninstall command: " + app.QuietUninstallString);
            sb.AppendLine("Registry/Appx entry: " + EntryLocator(app));
            sb.AppendLine("Package manager id: " + app.PackageManagerId);
            sb.AppendLine("Steam app id: " + app.SteamAppId);
            sb.AppendLine("Oculus app id: " + app.OculusAppId);
            sb.AppendLine("Portable executable: " + app.PortableExecutablePath);
            sb.AppendLine("Windows feature/update id: " + FirstNonEmpty(app.WindowsFeatureName, app.WindowsUpdateId, string.Empty));
            sb.AppendLine();
            sb.AppendLine("Safety notes:");
            sb.AppendLine("- Use normal uninstall first when available.");
            sb.AppendLine("- Quiet uninstall only uses published quiet commands or MSI /qn.");
            sb.AppendLine("- Remove Entry deletes the uninstall-list record, not the application files.");
            sb.AppendLine("- Startup entries are backed up before the Run value or startup shortcut is disabled.");
            if (app.IsPortableCandidate)
            {
                sb.AppendLine("- Portable entries are discovered from common/removable app folders; use Delete Leftovers only when you intend to remove that folder.");
            }
            if (app.IsOculusApp)
            {
                sb.AppendLine("- Oculus entries come from Oculus library manifests; use the Oculus app for normal removal when available.");
            }
            sb.AppendLine("- Delete Leftovers is intended after a successful uninstall and asks before deleting files and registry keys.");

            detailsBox.Text = sb.ToString();
        }

        /// <summary>
        /// Counts checked rows among the visible rows only. Rows hidden by filters are not in the
        /// list view, so they are never counted.
        /// </summary>
        private void UpdateSelectedCount()
        {
            if (statusLabel == null || appsListView == null)
            {
                return;
            }

            int checkedCount = 0;

            foreach (ListViewItem item in appsListView.Items)
            {
                if (item.Checked)
                {
                    checkedCount++;
                }
            }

            // The count uses the invariant text format of int, for example "12 visible app(s). 3
            // selected."
            SetStatus(appsListView.Items.Count + " visible app(s). " + checkedCount + " selected.");
        }

        /// <summary>
        /// Returns the records behind the checked visible rows, in list view order. Because
        /// ApplyFilters recreates rows, checks made before the last refilter are not included.
        /// </summary>
        private List<InstalledApplication> GetCheckedApps()
        {
            List<InstalledApplication> selected = new List<InstalledApplication>();

            foreach (ListViewItem item in appsListView.Items)
            {
                if (item.Checked)
                {
                    selected.Add((InstalledApplication)item.Tag);
                }
            }

            return selected;
        }
    }

    }
