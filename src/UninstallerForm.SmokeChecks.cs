/*
 * Runs self-checks on the uninstaller form's helpers for search, classification, metadata cleanup,
 * automation export, snapshot comparison, queue planning, and startup and leftover backups. Each
 * public method builds its own InstalledApplication samples and calls the helpers in the order the
 * real flow needs: normalize or build status before rating and recommendation, write before read,
 * and disable before restore. On the first result that differs from a fixed expectation, it throws
 * InvalidOperationException with a short reason. Checks that touch the disk work under a new
 * GUID-named path in the temp folder. They delete that path in a finally block whose own errors
 * are swallowed, so a cleanup failure cannot replace the real outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvteZo
{
    internal sealed partial class UninstallerForm : Form
    {
        /// <summary>
        /// Exercises the search parser, ratings and presets, Store metadata cleanup, and the text
        /// and XML uninstall-list rules. The first sample is reused and changed along the way, so
        /// later checks depend on fields set earlier; for example, IsPortableCandidate is still
        /// true when IsMicrosoft is switched on.
        /// </summary>
        public void SmokeValidateSearchFilters()
        {
            // The portable sample fills nearly every searchable field, so each field token in the
            // queries below has data to hit.
            InstalledApplication app = new InstalledApplication();
            app.DisplayName = "Sample Portable Tool";
            app.RawDisplayName = "sample.portable.tool";
            app.Publisher = "Solbevia Labs";
            app.DisplayVersion = "1.2.3";
            app.Type = "Portable";
            app.Source = "Portable scan";
            app.Flags = "Portable, Quiet";
            app.InstallLocation = @"C:\PortableApps\SamplePortable";
            app.PortableExecutablePath = @"C:\PortableApps\SamplePortable\SampleTool.exe";
            app.SignatureStatus = "Valid";
            app.SignatureSigner = "Solbevia Labs";
            app.SignatureTarget = @"C:\PortableApps\SamplePortable\SampleTool.exe";
            app.IsPortableCandidate = true;
            app.HasQuietUninstall = true;

            // The quoted value "Sample Portable" is one value despite its space, and the query is
            // expected to match because the name, publisher and type all fit the sample.
            if (!MatchesSearchQuery(app, "name:\"Sample Portable\" publisher:Solbevia type:Portable"))
                throw new InvalidOperationException("Advanced field search did not match the sample app.");
            // In the C# literal, "\\s+" becomes \s+, so the pattern accepts one or more whitespace
            // characters between the three words of "Sample Portable Tool".
            if (!MatchesSearchQuery(app, "re:Sample\\s+Portable\\s+Tool"))
                throw new InvalidOperationException("Regex search did not match the sample app.");
            // A leading "!" negates a field token. The sample's publisher contains "Solbevia", so
            // this query must not match.
            if (MatchesSearchQuery(app, "!publisher:Solbevia"))
                throw new InvalidOperationException("Negated search token matched unexpectedly.");
            // "re:[" is a malformed pattern. The check requires a plain false result here; an
            // exception from the search would instead escape this method and fail the whole run.
            if (MatchesSearchQuery(app, "re:["))
                throw new InvalidOperationException("Invalid regex search should fail closed.");
            // The bare path contains a colon, as field tokens do, and the check expects it to
            // still match as plain text against the sample's folder or executable path.
            if (!MatchesSearchQuery(app, @"C:\PortableApps"))
                throw new InvalidOperationException("Plain Windows path search did not match the sample app.");
            // Status, rating and recommendation are assigned from their builders here because the
            // status:, rating: and recommendation: queries below rely on these stored values.
            app.RemovalStatus = BuildRemovalStatus(app);
            app.AppRating = BuildApplicationRating(app);
            app.Recommendation = BuildApplicationRecommendation(app);
            if (!MatchesSearchQuery(app, "status:portable"))
                throw new InvalidOperationException("Safety-status field search did not match the sample app.");
            // Both tokens must hold for this sample: "portable" in its rating and "folder" in its
            // recommendation.
            if (!MatchesSearchQuery(app, "rating:portable recommendation:folder"))
                throw new InvalidOperationException("Rating/recommendation field search did not match the sample app.");
            // The value "SampleTool" is only a fragment of the SignatureTarget path, so this field
            // is expected to match on part of its value; the hyphenated field name must also be
            // recognized.
            if (!MatchesSearchQuery(app, "signer:Solbevia signature-target:SampleTool"))
                throw new InvalidOperationException("Signer/signature-target field search did not match the sample app.");
            if (!MatchesRatingFilter(app, "Portable candidate"))
                throw new InvalidOperationException("Portable rating filter did not match the sample app.");
            // A portable candidate must not be picked by the generic recommended-bulk rule; it is
            // selected only through the explicit "portable" preset checked next.
            if (IsRecommendedBulkUninstallTarget(app))
                throw new InvalidOperationException("Portable sample app should require an explicit portable preset.");
            if (!MatchesSelectionPreset(app, "portable"))
                throw new InvalidOperationException("Portable preset did not match the sample app.");

            // Switching IsMicrosoft on requires rebuilding all three derived strings in the same
            // order; otherwise stale values from the portable pass would be tested.
            app.IsMicrosoft = true;
            app.RemovalStatus = BuildRemovalStatus(app);
            app.AppRating = BuildApplicationRating(app);
            app.Recommendation = BuildApplicationRecommendation(app);
            if (IsRecommendedBulkUninstallTarget(app))
                throw new InvalidOperationException("Microsoft sample app should not be a recommended bulk target.");

            // A Microsoft-published Store package with a removal command is the case expected to
            // rate as "Likely bloat" and to be offered for bulk cleanup.
            InstalledApplication store = new InstalledApplication();
            store.DisplayName = "OneDrive Photos";
            store.RawDisplayName = "Microsoft.OneDrivePhotos";
            store.Publisher = "Microsoft Corporation";
            store.Type = "Store";
            store.StorePackageFullName = "Microsoft.OneDrivePhotos_1.0.0.0_x64__8wekyb3d8bbwe";
            store.UninstallString = "powershell Remove-AppxPackage";
            store.IsStoreApp = true;
            store.IsMicrosoft = true;
            store.AppRating = BuildApplicationRating(store);
            store.Recommendation = BuildApplicationRecommendation(store);
            // The rating must be exactly "Likely bloat", yet the lowercase fragments "bloat" and
            // "cleanup" must still match through the rating: and recommendation: fields.
            if (store.AppRating != "Likely bloat" || !MatchesSearchQuery(store, "rating:bloat recommendation:cleanup"))
                throw new InvalidOperationException("Likely-bloat rating classification/search did not match the sample app.");
            // The Store sample must pass the recommended-bulk rule and both the "recommended" and
            // "likely-bloat" presets.
            if (!IsRecommendedBulkUninstallTarget(store) || !MatchesSelectionPreset(store, "recommended") || !MatchesSelectionPreset(store, "likely-bloat"))
                throw new InvalidOperationException("Likely-bloat preset/recommended selection did not match the sample app.");
            // The override admits this Microsoft cleanup candidate only under the "Likely bloat"
            // filter; under "All ratings" it must return false.
            if (!RatingFilterAllowsMicrosoftCleanupCandidate(store, "Likely bloat") || RatingFilterAllowsMicrosoftCleanupCandidate(store, "All ratings"))
                throw new InvalidOperationException("Microsoft cleanup-candidate filter override was not stable.");

            // A raw package full name and a certificate-style publisher go in.
            // NormalizeApplicationMetadata is expected to rewrite DisplayName and Publisher in
            // place and to set IsMicrosoft.
            InstalledApplication noisyStorePackage = new InstalledApplication();
            noisyStorePackage.DisplayName = "MicrosoftWindows.Client.WebExperience_525.13200.0.0_x64__cw5n1h2txyewy";
            noisyStorePackage.Publisher = "CN=Microsoft Windows, O=Microsoft Corporation, L=Redmond, S=Washington, C=US";
            noisyStorePackage.Type = "Store";
            noisyStorePackage.StorePackageFullName = noisyStorePackage.DisplayName;
            noisyStorePackage.IsStoreApp = true;
            NormalizeApplicationMetadata(noisyStorePackage);
            if (noisyStorePackage.DisplayName != "Windows Web Experience Pack" || noisyStorePackage.Publisher != "Microsoft Corporation" || !noisyStorePackage.IsMicrosoft)
                throw new InvalidOperationException("Noisy Microsoft Store package metadata was not cleaned into a readable name and publisher.");

            // A runtime framework package with a run-together publisher value must come out with a
            // readable runtime name and the same "Microsoft Corporation" publisher.
            InstalledApplication noisyRuntimePackage = new InstalledApplication();
            noisyRuntimePackage.DisplayName = "Microsoft.VCLibs.140.00.UWPDesktop_14.0.33728.0_x64__8wekyb3d8bbwe";
            noisyRuntimePackage.Publisher = "MicrosoftCorporationII";
            noisyRuntimePackage.Type = "Store";
            noisyRuntimePackage.StorePackageFullName = noisyRuntimePackage.DisplayName;
            noisyRuntimePackage.IsStoreApp = true;
            NormalizeApplicationMetadata(noisyRuntimePackage);
            if (noisyRuntimePackage.DisplayName != "Microsoft Visual C++ UWP Desktop Runtime" || noisyRuntimePackage.Publisher != "Microsoft Corporation")
                throw new InvalidOperationException("Noisy Microsoft runtime package metadata was not cleaned into a readable name and publisher.");
            // For a non-Microsoft package, both name and publisher are expected to come out as
            // "Slack", so the cleanup is not limited to Microsoft names.
            InstalledApplication thirdPartyStorePackage = new InstalledApplication();
            thirdPartyStorePackage.DisplayName = "SlackTechnologies.Slack_4.40.120.0_x64__8wekyb3d8bbwe";
            thirdPartyStorePackage.Publisher = "SlackTechnologies";
            thirdPartyStorePackage.Type = "Store";
            thirdPartyStorePackage.StorePackageFullName = thirdPartyStorePackage.DisplayName;
            thirdPartyStorePackage.IsStoreApp = true;
            NormalizeApplicationMetadata(thirdPartyStorePackage);
            if (thirdPartyStorePackage.DisplayName != "Slack" || thirdPartyStorePackage.Publisher != "Slack")
                throw new InvalidOperationException("Noisy third-party Store package metadata was not cleaned into a readable name and publisher.");

            // This MsiExec-based desktop entry carries a driver name and is expected to default to
            // "Manual review" rather than being offered for bulk removal.
            InstalledApplication driver = new InstalledApplication();
            driver.DisplayName = "Intel Bluetooth Driver";
            driver.Publisher = "Intel Corporation";
            driver.Type = "Desktop";
            driver.UninstallString = @"MsiExec.exe /I{33333333-3333-3333-3333-333333333333}";
            driver.AppRating = BuildApplicationRating(driver);
            if (driver.AppRating != "Manual review")
                throw new InvalidOperationException("Driver/runtime classifier should default to manual review.");
            // A manual-review item must be in the "warnings" preset and must not be in
            // "recommended".
            if (MatchesSelectionPreset(driver, "recommended") || !MatchesSelectionPreset(driver, "warnings"))
                throw new InvalidOperationException("Driver/runtime preset selection should require manual review.");

            // A plain desktop app from the same publisher sets the baseline: rated "Normal
            // uninstall", not a bulk target, and not in the recommended preset.
            InstalledApplication normal = new InstalledApplication();
            normal.DisplayName = "Normal Work App";
            normal.Publisher = "Solbevia Labs";
            normal.Type = "Desktop";
            normal.UninstallString = @"MsiExec.exe /I{44444444-4444-4444-4444-444444444444}";
            normal.AppRating = BuildApplicationRating(normal);
            normal.Recommendation = BuildApplicationRecommendation(normal);
            if (normal.AppRating != "Normal uninstall" || IsRecommendedBulkUninstallTarget(normal) || MatchesSelectionPreset(normal, "recommended"))
                throw new InvalidOperationException("Normal app should not be bulk-selected as recommended cleanup.");

            InstalledApplication broken = new InstalledApplication();
            broken.DisplayName = "Broken Uninstaller App";
            broken.Publisher = "Solbevia Labs";
            broken.Type = "Desktop";
            // The quoted uninstaller path is chosen so that it does not exist on disk. The
            // "invalid" preset must pick this entry and must not pick the normal MsiExec-based
            // one.
            broken.UninstallString = "\"C:\\DefinitelyMissingSolbeviaInvalid\\unins000.exe\"";
            broken.AppRating = BuildApplicationRating(broken);
            broken.Recommendation = BuildApplicationRecommendation(broken);
            if (!MatchesSelectionPreset(broken, "invalid") || MatchesSelectionPreset(normal, "invalid"))
                throw new InvalidOperationException("Invalid-uninstaller preset did not isolate broken uninstall commands.");

            // Each text rule reads "field operator value", and the three lines use contains, regex
            // and equals. The normal sample satisfies all three: its publisher contains Solbevia,
            // its name starts with "Normal Work", and its rating is "Normal uninstall" as checked
            // above.
            List<UninstallListRule> sampleRules = new List<UninstallListRule>();
            sampleRules.Add(ParseTextUninstallListRule("publisher contains Solbevia"));
            sampleRules.Add(ParseTextUninstallListRule("name regex ^Normal\\s+Work"));
            sampleRules.Add(ParseTextUninstallListRule("rating equals Normal uninstall"));
            if (!MatchesUninstallListRules(normal, sampleRules))
                throw new InvalidOperationException("Text uninstall-list rules did not match the sample app.");

            // The GUID in "N" format adds 32 hex digits without hyphens, so repeated or concurrent
            // runs do not share a temp file. The name ends in .solbevia-uninstall-list.xml.
            string sampleListPath = Path.Combine(Path.GetTempPath(), "solbevia-uninstall-list-smoke-" + Guid.NewGuid().ToString("N") + ".solbevia-uninstall-list.xml");
            try
            {
                // The list holds one application, given by id and name, and two rules. The C#
                // "\\s" writes a single backslash, so the XML holds \s. UTF8Encoding(false) writes
                // no byte-order mark.
                File.WriteAllText(sampleListPath,
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<solbeviaUninstallList><applications><application id=\"" + Xml(normal.Id) + "\" name=\"" + Xml(normal.DisplayName) + "\" /></applications>" +
                    "<rules><rule field=\"publisher\" operator=\"contains\" value=\"Solbevia\" />" +
                    "<rule field=\"name\" operator=\"regex\" value=\"^Normal\\s+Work\" /></rules></solbeviaUninstallList>",
                    new UTF8Encoding(false));
                // The loader fills the two key sets and the rule list that are passed in. Both
                // sets compare keys ignoring case.
                HashSet<string> idKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> nameKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<UninstallListRule> loadedRules = new List<UninstallListRule>();
                LoadXmlUninstallList(sampleListPath, idKeys, nameKeys, loadedRules);
                // Only the name key and a rule count of exactly 2 are checked. The two rules
                // loaded from the XML must also match the normal sample.
                if (!nameKeys.Contains(normal.DisplayName) || loadedRules.Count != 2 || !MatchesUninstallListRules(normal, loadedRules))
                    throw new InvalidOperationException("XML uninstall-list rules did not load or match the sample app.");
            }
            finally
            {
                // Deletion errors are swallowed so that a locked or already-removed temp file
                // cannot replace an exception thrown by the checks above.
                try
                {
                    if (File.Exists(sampleListPath)) File.Delete(sampleListPath);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Checks command-line routing and the three export formats of the automation path.
        /// </summary>
        public void SmokeValidateAutomationCommand()
        {
            // Only the uninstaller-specific switches count as automation commands; the general
            // "--smoke-test" switch must not be routed here.
            if (!IsAutomationCommand(new string[] { "--uninstaller-cli" })
                || !IsAutomationCommand(new string[] { "--uninstaller-export" })
                || IsAutomationCommand(new string[] { "--smoke-test" }))
                throw new InvalidOperationException("Automation command detection was not stable.");
            // The automation smoke command must report success with exit code 0; any other code
            // fails the check.
            if (RunAutomationCommand(new string[] { "--smoke-test-uninstaller-automation" }) != 0)
                throw new InvalidOperationException("Automation smoke command returned a failure exit code.");
            List<InstalledApplication> sampleApps = BuildAutomationSmokeApplications();
            // The same three flags go to each builder so that the CSV, JSON and XML describe the
            // same run. The check then looks for the MSI product code column, the dry-run marker
            // and the XML root element.
            string sampleCsv = BuildAutomationCsv(sampleApps, false, true, true);
            string sampleJson = BuildAutomationJson(sampleApps, false, true, true);
            string sampleXml = BuildAutomationXml(sampleApps, false, true, true);
            if (sampleCsv.IndexOf("MSIProductCode", StringComparison.OrdinalIgnoreCase) < 0
                || sampleJson.IndexOf("\"dryRun\": true", StringComparison.OrdinalIgnoreCase) < 0
                || sampleXml.IndexOf("<solbeviaUninstallerAutomation", StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidOperationException("Automation exports did not include the expected data.");
        }

        public void SmokeValidateMsiMetadataHydration()
        {
            // The braced GUID is 38 characters long. The packed form must be exactly 32
            // characters, as many as the GUID's hex digits without braces and hyphens, and must
            // differ from the input.
            string productCode = "{12345678-1234-ABCD-9876-0123456789AB}";
            string packed = PackMsiProductCode(productCode);
            if (packed.Length != 32 || packed == productCode)
                throw new InvalidOperationException("MSI packed product-code transform was not stable: " + packed);

            // The inventory is keyed by packed product code, ignoring case. Both paths go under
            // the same key, so FileCount must reach 2.
            Dictionary<string, MsiComponentInventory> inventory = new Dictionary<string, MsiComponentInventory>(StringComparer.OrdinalIgnoreCase);
            AddMsiComponentPath(inventory, packed, @"C:\Program Files\Sample MSI\bin\sample.exe");
            AddMsiComponentPath(inventory, packed, @"C:\Program Files\Sample MSI\readme.txt");
            if (!inventory.ContainsKey(packed) || inventory[packed].FileCount != 2)
                throw new InvalidOperationException("MSI component inventory did not collect expected file roots.");

            InstalledApplication sample = new InstalledApplication();
            sample.DisplayName = "MSI Metadata Sample";
            sample.Type = "MSI";
            sample.MsiProductCode = productCode;
            // The count and the "; "-joined roots are copied onto the sample before BuildFlags
            // runs, so the flags can reflect them.
            sample.MsiInstalledFileCount = inventory[packed].FileCount;
            sample.MsiInstalledFilesSummary = string.Join("; ", inventory[packed].Roots.ToArray());
            sample.Flags = BuildFlags(sample);
            // The flags must mention "MSI files". The sample has no install location, and its name
            // does not contain "Sample MSI", so the path: match can only come from the joined
            // roots summary.
            if (sample.Flags.IndexOf("MSI files", StringComparison.OrdinalIgnoreCase) < 0
                || !MatchesSearchQuery(sample, "flags:\"MSI files\" path:\"Sample MSI\""))
                throw new InvalidOperationException("MSI metadata was not exposed through flags/search.");
        }

        /// <summary>
        /// Round-trips a snapshot through a TSV file, then compares it with an inventory built in
        /// memory.
        /// </summary>
        public void SmokeValidateInventorySnapshots()
        {
            string snapshotPath = Path.Combine(Path.GetTempPath(), "solbevia-snapshot-smoke-" + Guid.NewGuid().ToString("N") + ".tsv");
            try
            {
                // Ids such as "Registry|SnapshotTool" are set explicitly so that the baseline and
                // current records of the same app share an identity. Each sample is normalized
                // before it is snapshotted.
                InstalledApplication baselineApp = new InstalledApplication();
                baselineApp.Id = "Registry|SnapshotTool";
                baselineApp.DisplayName = "Snapshot Tool";
                baselineApp.Publisher = "Solbevia Labs";
                baselineApp.DisplayVersion = "1.0";
                baselineApp.Type = "Desktop";
                baselineApp.Source = "Smoke";
                baselineApp.UninstallString = "\"C:\\Program Files\\Snapshot Tool\\uninstall.exe\"";
                NormalizeApplicationMetadata(baselineApp);

                InstalledApplication removedApp = new InstalledApplication();
                removedApp.Id = "Registry|RemovedTool";
                removedApp.DisplayName = "Removed Tool";
                removedApp.Publisher = "Solbevia Labs";
                removedApp.DisplayVersion = "1.0";
                removedApp.Type = "Desktop";
                removedApp.Source = "Smoke";
                removedApp.UninstallString = "\"C:\\Program Files\\Removed Tool\\uninstall.exe\"";
                NormalizeApplicationMetadata(removedApp);

                // The baseline is written and then read back, so the comparison uses what the file
                // format keeps rather than the objects in memory.
                WriteInventorySnapshot(snapshotPath, new List<InstalledApplication>(new InstalledApplication[] { baselineApp, removedApp }));
                Dictionary<string, InventorySnapshotEntry> baseline = ReadInventorySnapshot(snapshotPath);

                // This sample has the same Id as the baseline app, and only DisplayVersion moves
                // from 1.0 to 2.0, so it must count as one change.
                InstalledApplication changedApp = new InstalledApplication();
                changedApp.Id = "Registry|SnapshotTool";
                changedApp.DisplayName = "Snapshot Tool";
                changedApp.Publisher = "Solbevia Labs";
                changedApp.DisplayVersion = "2.0";
                changedApp.Type = "Desktop";
                changedApp.Source = "Smoke";
                changedApp.UninstallString = "\"C:\\Program Files\\Snapshot Tool\\uninstall.exe\"";
                NormalizeApplicationMetadata(changedApp);

                // This sample has no baseline counterpart and counts as added. "Removed Tool" is
                // absent from the current set and counts as removed.
                InstalledApplication addedApp = new InstalledApplication();
                addedApp.Id = "Store|Microsoft.OneDrivePhotos";
                addedApp.DisplayName = "OneDrive Photos";
                addedApp.RawDisplayName = "Microsoft.OneDrivePhotos";
                addedApp.Publisher = "Microsoft Corporation";
                addedApp.Type = "Store";
                addedApp.Source = "Smoke";
                addedApp.StorePackageFullName = "Microsoft.OneDrivePhotos_1.0.0.0_x64__8wekyb3d8bbwe";
                addedApp.IsStoreApp = true;
                NormalizeApplicationMetadata(addedApp);

                // The current side is built directly from objects, with no file involved.
                Dictionary<string, InventorySnapshotEntry> current = BuildInventorySnapshotDictionary(new List<InstalledApplication>(new InstalledApplication[] { changedApp, addedApp }));
                HashSet<string> matchedBaselineKeys;
                int added;
                int removed;
                int changed;
                // The three counts come back through out parameters alongside the report text.
                string report = BuildInventorySnapshotComparisonReport(baseline, current, out matchedBaselineKeys, out added, out removed, out changed);
                if (added != 1 || removed != 1 || changed != 1)
                    throw new InvalidOperationException("Snapshot comparison counts were not stable.");
                // The check expects the added app's key among the returned keys, and a version
                // line in the form version: "1.0" -> "2.0".
                if (!matchedBaselineKeys.Contains(BuildInventorySnapshotKey(addedApp)) || report.IndexOf("OneDrive Photos", StringComparison.OrdinalIgnoreCase) < 0 || report.IndexOf("version: \"1.0\" -> \"2.0\"", StringComparison.OrdinalIgnoreCase) < 0)
                    throw new InvalidOperationException("Snapshot comparison report did not include expected changes.");
            }
            finally
            {
                try
                {
                    if (File.Exists(snapshotPath)) File.Delete(snapshotPath);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Performs the same kind of comparison through the install-monitor report, with both sides
        /// built in memory.
        /// </summary>
        public void SmokeValidateInstallMonitorReport()
        {
            InstalledApplication baselineApp = new InstalledApplication();
            baselineApp.Id = "Registry|MonitorTool";
            baselineApp.DisplayName = "Monitor Tool";
            baselineApp.Publisher = "Solbevia Labs";
            baselineApp.DisplayVersion = "1.0";
            baselineApp.Type = "Desktop";
            baselineApp.Source = "Smoke";
            baselineApp.UninstallString = "\"C:\\Program Files\\Monitor Tool\\uninstall.exe\"";
            NormalizeApplicationMetadata(baselineApp);

            InstalledApplication currentApp = new InstalledApplication();
            currentApp.Id = "Registry|MonitorTool";
            currentApp.DisplayName = "Monitor Tool";
            currentApp.Publisher = "Solbevia Labs";
            currentApp.DisplayVersion = "1.1";
            currentApp.Type = "Desktop";
            currentApp.Source = "Smoke";
            currentApp.UninstallString = "\"C:\\Program Files\\Monitor Tool\\uninstall.exe\"";
            NormalizeApplicationMetadata(currentApp);

            InstalledApplication appeared = new InstalledApplication();
            appeared.Id = "Registry|NewlyInstalledTool";
            appeared.DisplayName = "Newly Installed Tool";
            appeared.Publisher = "Setup Vendor";
            appeared.DisplayVersion = "2.0";
            appeared.Type = "Desktop";
            appeared.Source = "Smoke";
            appeared.UninstallString = "\"C:\\Program Files\\Newly Installed Tool\\uninstall.exe\"";
            NormalizeApplicationMetadata(appeared);

            // No file is read here; the snapshot file name is passed to the report only as a
            // string.
            Dictionary<string, InventorySnapshotEntry> baseline = BuildInventorySnapshotDictionary(new List<InstalledApplication>(new InstalledApplication[] { baselineApp }));
            Dictionary<string, InventorySnapshotEntry> current = BuildInventorySnapshotDictionary(new List<InstalledApplication>(new InstalledApplication[] { currentApp, appeared }));
            HashSet<string> matchedBaselineKeys;
            int added;
            int removed;
            int changed;
            string report = BuildInstallMonitorReport("smoke-baseline.solbevia-app-snapshot.tsv", baseline, current, out matchedBaselineKeys, out added, out removed, out changed);
            // Version 1.0 to 1.1 is the one change, the new tool is the one addition, and nothing
            // disappeared, so removed must be 0.
            if (added != 1 || removed != 0 || changed != 1)
                throw new InvalidOperationException("Install monitor report counts were not stable.");
            // The report must carry its heading, the new app's name, and the note that nothing is
            // removed until the uninstall queue runs.
            if (!matchedBaselineKeys.Contains(BuildInventorySnapshotKey(appeared))
                || report.IndexOf("Install monitor report", StringComparison.OrdinalIgnoreCase) < 0
                || report.IndexOf("Newly Installed Tool", StringComparison.OrdinalIgnoreCase) < 0
                || report.IndexOf("nothing is removed until you run the uninstall queue", StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidOperationException("Install monitor report did not include the expected review guidance.");
        }

        /// <summary>
        /// Plans a queue for four selected apps and checks ordering, collision grouping, lanes,
        /// preflight notes, report files, running-process detection and the queue form layout.
        /// </summary>
        public void SmokeValidateUninstallQueuePlanning()
        {
            // The first and second samples share one InstallLocation, which is what places them in
            // a single collision group.
            InstalledApplication first = new InstalledApplication();
            first.DisplayName = "Shared Vendor Tool";
            first.Publisher = "Shared Vendor";
            first.DisplayVersion = "1.0";
            first.Type = "Desktop";
            first.Source = "Smoke";
            first.InstallLocation = @"C:\Program Files\SharedVendor";
            first.UninstallString = "\"C:\\Program Files\\SharedVendor\\remove tool.exe\"";
            first.RemovalStatus = BuildRemovalStatus(first);
            first.Flags = BuildFlags(first);

            InstalledApplication second = new InstalledApplication();
            second.DisplayName = "Shared Vendor Helper";
            second.Publisher = "Shared Vendor";
            second.DisplayVersion = "1.0";
            second.Type = "Desktop";
            second.Source = "Smoke";
            second.InstallLocation = @"C:\Program Files\SharedVendor";
            second.UninstallString = "\"C:\\Program Files\\SharedVendor\\helper-remove.exe\"";
            second.RemovalStatus = BuildRemovalStatus(second);
            second.Flags = BuildFlags(second);

            // The portable sample has no uninstall or quiet command, only an executable path.
            InstalledApplication portable = new InstalledApplication();
            portable.DisplayName = "Portable Sample";
            portable.Publisher = "Solbevia Labs";
            portable.DisplayVersion = "2.0";
            portable.Type = "Portable";
            portable.Source = "Smoke";
            portable.InstallLocation = @"D:\Tools\PortableSample";
            portable.PortableExecutablePath = @"D:\Tools\PortableSample\PortableSample.exe";
            portable.IsPortableCandidate = true;
            portable.RemovalStatus = BuildRemovalStatus(portable);
            portable.Flags = BuildFlags(portable);

            // Only this sample has a quiet uninstall command and HasQuietUninstall set.
            InstalledApplication quiet = new InstalledApplication();
            quiet.DisplayName = "Quiet Smoke Tool";
            quiet.Publisher = "Solbevia Labs";
            quiet.DisplayVersion = "3.0";
            quiet.Type = "Desktop";
            quiet.Source = "Smoke";
            quiet.InstallLocation = @"C:\Program Files\QuietSmoke";
            quiet.UninstallString = "\"C:\\Program Files\\QuietSmoke\\uninstall.exe\"";
            quiet.QuietUninstallString = "\"C:\\Program Files\\QuietSmoke\\uninstall.exe\" /S";
            quiet.HasQuietUninstall = true;
            quiet.RemovalStatus = BuildRemovalStatus(quiet);
            quiet.Flags = BuildFlags(quiet);

            // The input order is first, second, portable, quiet. The returned entries point back
            // at these same objects.
            List<UninstallQueueEntry> queue = BuildUninstallQueueEntries(new List<InstalledApplication>(new InstalledApplication[] { first, second, portable, quiet }), true);
            if (queue.Count != 4)
                throw new InvalidOperationException("Queue planner returned " + queue.Count + " entries; expected 4.");

            // The quiet entry must move to the front in the low-touch lane. Its
            // OriginalSelectionIndex of 4 shows the index is one-based, since it was fourth in the
            // input.
            if (!object.ReferenceEquals(queue[0].App, quiet) || queue[0].OriginalSelectionIndex != 4 || queue[0].QueueLane.IndexOf("Low-touch", StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidOperationException("Queue planner did not promote the quiet-capable entry into the first low-touch lane.");

            // Entries are found by object reference because the planner reorders them.
            UninstallQueueEntry firstPlanned = queue.Find(delegate(UninstallQueueEntry entry) { return object.ReferenceEquals(entry.App, first); });
            UninstallQueueEntry secondPlanned = queue.Find(delegate(UninstallQueueEntry entry) { return object.ReferenceEquals(entry.App, second); });
            UninstallQueueEntry portablePlanned = queue.Find(delegate(UninstallQueueEntry entry) { return object.ReferenceEquals(entry.App, portable); });
            if (firstPlanned == null || secondPlanned == null || portablePlanned == null)
                throw new InvalidOperationException("Queue planner lost one or more smoke entries.");

            // The two shared-path entries must sit next to each other, with indexes differing by
            // exactly 1, and both must carry a "Shared Path" label.
            if (Math.Abs(firstPlanned.Index - secondPlanned.Index) != 1 || firstPlanned.CollisionLabel.IndexOf("Shared Path", StringComparison.OrdinalIgnoreCase) < 0 || secondPlanned.CollisionLabel.IndexOf("Shared Path", StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidOperationException("Queue planner did not keep shared install-location collision entries adjacent.");

            // The group-size note must count both members of the shared-location pair.
            if (firstPlanned.PreflightNotes.IndexOf("Collision group has 2", StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidOperationException("Queue planner did not explain the shared collision group.");

            // With no quiet command, the portable entry must be noted as such and placed in a
            // manual lane.
            if (portablePlanned.PreflightNotes.IndexOf("Portable target", StringComparison.OrdinalIgnoreCase) < 0 || portablePlanned.PreflightNotes.IndexOf("No quiet uninstall action", StringComparison.OrdinalIgnoreCase) < 0 || portablePlanned.QueueLane.IndexOf("Manual", StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidOperationException("Queue planner did not flag portable quiet-uninstall limitations.");

            // "Low-touch first 1" expects the lane name followed by its count, here 1 for the
            // single quiet entry.
            string laneSummary = BuildQueueLaneSummary(queue);
            if (laneSummary.IndexOf("Low-touch first 1", StringComparison.OrdinalIgnoreCase) < 0 || laneSummary.IndexOf("Manual follow-up", StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidOperationException("Queue planner did not produce a stable lane summary.");

            // The run window spans the last two seconds. The returned text report path must have a
            // JSON report beside it with the same base name.
            string reportPath = SaveUninstallQueueReport(queue, true, DateTime.Now.AddSeconds(-2), DateTime.Now, false, false, false, string.Empty, string.Empty);
            string jsonPath = Path.ChangeExtension(reportPath, ".json");
            try
            {
                if (!File.Exists(reportPath) || !File.Exists(jsonPath))
                    throw new InvalidOperationException("Queue report did not write both text and JSON files.");
                string json = File.ReadAllText(jsonPath);
                // The JSON must carry the schema tag, the lane name and the one-based original
                // index 4.
                if (json.IndexOf("\"schema\": \"solbevia-uninstall-queue-report-v1\"", StringComparison.OrdinalIgnoreCase) < 0
                    || json.IndexOf("\"queueLane\": \"Low-touch first\"", StringComparison.OrdinalIgnoreCase) < 0
                    || json.IndexOf("\"originalSelectionIndex\": 4", StringComparison.OrdinalIgnoreCase) < 0)
                    throw new InvalidOperationException("Queue JSON report did not include the expected lane metadata.");
            }
            finally
            {
                // Each file is deleted in its own try block, so a failure on the text report still
                // lets the JSON file be removed.
                try
                {
                    if (File.Exists(reportPath)) File.Delete(reportPath);
                }
                catch
                {
                }

                try
                {
                    if (File.Exists(jsonPath)) File.Delete(jsonPath);
                }
                catch
                {
                }
            }

            // Uses this process's own executable, so a matching running process exists while the
            // check runs.
            string currentExe = GetProcessExecutablePath(Process.GetCurrentProcess());
            InstalledApplication runningSameInstall = new InstalledApplication();
            runningSameInstall.DisplayName = "Solbevia Smoke Running Tool";
            runningSameInstall.Publisher = "Solbevia Labs";
            runningSameInstall.Type = "Desktop";
            runningSameInstall.Source = "Smoke";
            runningSameInstall.InstallLocation = SafeGetDirectoryName(currentExe);
            runningSameInstall.UninstallString = "\"" + currentExe + "\" /uninstall";
            // Notes for an entry whose uninstaller is the running executable must include "Running
            // now:".
            string runningNotes = BuildUninstallPreflightNotes(runningSameInstall, false, 1);
            if (runningNotes.IndexOf("Running now:", StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidOperationException("Queue planner did not flag a matching running process.");

            // The queue form is built from the planned queue only to validate its layout, and it
            // is disposed right after.
            using (UninstallQueueForm smokeQueueForm = new UninstallQueueForm(this, queue, true, false, false, false, string.Empty, string.Empty))
            {
                smokeQueueForm.SmokeValidateLayout();
            }
        }

        /// <summary>
        /// Disables a startup file by backing it up, then restores it, all inside a private temp
        /// tree.
        /// </summary>
        public void SmokeValidateStartupBackupRestore()
        {
            // The startup folder, the backup folder and the .cmd file all live under one
            // GUID-named root, so a single recursive delete in the finally block removes
            // everything.
            string root = Path.Combine(Path.GetTempPath(), "solbevia-startup-backup-smoke-" + Guid.NewGuid().ToString("N"));
            string startupFolder = Path.Combine(root, "Startup");
            string backupRoot = Path.Combine(root, "Backups");
            string startupFile = Path.Combine(startupFolder, "Sample Startup.cmd");
            try
            {
                Directory.CreateDirectory(startupFolder);
                File.WriteAllText(startupFile, "echo smoke", new UTF8Encoding(false));

                InstalledApplication app = new InstalledApplication();
                app.DisplayName = "Sample Startup";
                app.Publisher = "Solbevia Labs";
                app.Type = "Startup";
                app.Source = "Smoke";
                app.StartupShortcutPath = startupFile;
                app.IsStartupEntry = true;
                NormalizeApplicationMetadata(app);

                // Disabling must remove the original file and leave exactly one .cmd copy directly
                // inside the backup folder. The returned backup path must exist.
                string backupPath = BackupAndDisableStartupEntry(app, backupRoot);
                if (File.Exists(startupFile))
                    throw new InvalidOperationException("Startup backup smoke did not disable the startup file.");
                if (!File.Exists(backupPath) || Directory.GetFiles(backupRoot, "*.cmd").Length != 1)
                    throw new InvalidOperationException("Startup backup smoke did not create the expected backup files.");

                // Restore takes only the backup path and must put the file back at its original
                // location.
                RestoreStartupBackupFile(backupPath);
                if (!File.Exists(startupFile))
                    throw new InvalidOperationException("Startup backup smoke did not restore the startup file.");
            }
            finally
            {
                try
                {
                    // A recursive delete removes the whole temp tree; errors are swallowed so they
                    // cannot hide an earlier failure.
                    if (Directory.Exists(root)) Directory.Delete(root, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Moves a leftover folder into quarantine, then restores it from the manifest that
        /// quarantine wrote.
        /// </summary>
        public void SmokeValidateLeftoverQuarantineRestore()
        {
            string root = Path.Combine(Path.GetTempPath(), "solbevia-leftover-quarantine-smoke-" + Guid.NewGuid().ToString("N"));
            string leftoverDirectory = Path.Combine(root, "Leftover App");
            string quarantineRoot = Path.Combine(root, "Quarantine");
            string leftoverFile = Path.Combine(leftoverDirectory, "leftover.txt");
            try
            {
                Directory.CreateDirectory(leftoverDirectory);
                File.WriteAllText(leftoverFile, "leftover smoke", new UTF8Encoding(false));

                // A folder candidate whose path and delete target are the same directory.
                LeftoverCandidate candidate = new LeftoverCandidate();
                candidate.Kind = "Folder";
                candidate.Path = leftoverDirectory;
                candidate.DeleteTarget = leftoverDirectory;
                candidate.Confidence = "High";

                // Quarantine must move the whole folder away and return the path of a manifest
                // that exists.
                string manifestPath = QuarantineLeftoverCandidate(candidate, quarantineRoot);
                if (Directory.Exists(leftoverDirectory))
                    throw new InvalidOperationException("Leftover quarantine smoke did not move the source folder.");
                if (!File.Exists(manifestPath))
                    throw new InvalidOperationException("Leftover quarantine smoke did not write metadata.");

                // Restore is driven by the manifest path alone and must bring back the file inside
                // the folder.
                RestoreLeftoverQuarantineFile(manifestPath);
                if (!File.Exists(leftoverFile))
                    throw new InvalidOperationException("Leftover quarantine smoke did not restore the payload file.");
            }
            finally
            {
                try
                {
                    // A recursive delete removes the temp tree, including the quarantine copy;
                    // errors are swallowed so they cannot hide an earlier failure.
                    if (Directory.Exists(root)) Directory.Delete(root, true);
                }
                catch
                {
                }
            }
        }
    }
}
