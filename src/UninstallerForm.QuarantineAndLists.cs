/*
 * Handles four jobs for leftover cleanup and app selection: it moves file leftovers into a
 * quarantine and restores them, deletes leftovers, exports the listed apps, and saves or reloads
 * uninstall lists. Leftovers are ranked against a confidence filter. A quarantine entry pairs a
 * copied payload with an XML metadata file, and restore reads only that metadata file. Every
 * export and list method reads the apps from appsListView, where each item's Tag must hold an
 * InstalledApplication. Loading a list fills an id set, a name set and a rule list. It then
 * re-checks every visible item that matches any of the three and unchecks every other visible
 * item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace EvteZo
{
    internal sealed partial class UninstallerForm : Form
    {
        /// <summary>
        /// Maps the filter text to a minimum rank: "High only" needs 3 and "Low+" needs 1. Any
        /// other filter text, including null, needs 2, so the default lets Medium and High through.
        /// For example, a "Low" candidate under the default filter has rank 1, which is below 2, so
        /// it is rejected. A candidate whose confidence text is not recognised ranks 0 and fails
        /// every filter.
        /// </summary>
        private static bool CandidateMeetsConfidence(LeftoverCandidate candidate, string confidenceFilter)
        {
            int rank = ConfidenceRank(candidate.Confidence);
            if (confidenceFilter == "High only")
            {
                return rank >= 3;
            }
            if (confidenceFilter == "Low+")
            {
                return rank >= 1;
            }
            return rank >= 2;
        }

        /// <summary>
        /// Null becomes empty and ranks 0. Matching ignores case but not whitespace, so " High"
        /// with a leading space also ranks 0.
        /// </summary>
        private static int ConfidenceRank(string confidence)
        {
            confidence = confidence ?? string.Empty;
            if (confidence.Equals("High", StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }
            if (confidence.Equals("Medium", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }
            if (confidence.Equals("Low", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Only the three file-system kinds pass, and these are the kinds
        /// QuarantineLeftoverCandidate can copy as a file or a folder. Registry, service and
        /// scheduled-task leftovers must go through DeleteLeftoverCandidate instead.
        /// </summary>
        private static bool IsQuarantinableLeftoverCandidate(LeftoverCandidate candidate)
        {
            if (candidate == null)
            {
                return false;
            }
            return candidate.Kind.Equals("Folder", StringComparison.OrdinalIgnoreCase)
                || candidate.Kind.Equals("File", StringComparison.OrdinalIgnoreCase)
                || candidate.Kind.Equals("Shortcut", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the fixed quarantine root under the all-users application data folder. The overload
        /// below takes the root as a parameter.
        /// </summary>
        private static string QuarantineLeftoverCandidate(LeftoverCandidate candidate)
        {
            return QuarantineLeftoverCandidate(candidate, GetLeftoverQuarantineDirectory());
        }

        /// <summary>
        /// Moves a leftover into its own entry folder under quarantineRoot and returns the path of
        /// the metadata file that restore needs. The order is: check the path, copy, write the
        /// metadata, then delete the original.
        /// </summary>
        private static string QuarantineLeftoverCandidate(LeftoverCandidate candidate, string quarantineRoot)
        {
            if (!IsQuarantinableLeftoverCandidate(candidate))
            {
                throw new InvalidOperationException("Only file, folder, and shortcut leftovers can be quarantined.");
            }

            // Environment variables are expanded before the path is made absolute, so a target
            // written with a %VAR% prefix resolves to a real folder. This path comes from
            // DeleteTarget, while DeleteLeftoverCandidate uses candidate.Path for the same kinds.
            string fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(candidate.DeleteTarget));
            if (!IsSafeLeftoverPath(fullPath))
            {
                throw new InvalidOperationException("Refusing to quarantine a protected or root path.");
            }

            // If the path is a directory, the directory branch is taken. A path that has vanished
            // since the scan stops the method here, before any quarantine folder is created.
            bool isDirectory = Directory.Exists(fullPath);
            bool isFile = File.Exists(fullPath);
            if (!isDirectory && !isFile)
            {
                throw new InvalidOperationException("The leftover path no longer exists.");
            }

            Directory.CreateDirectory(quarantineRoot);
            // The entry name joins a local timestamp to the second, the first eight hex digits of
            // a new GUID and a sanitised copy of the leaf name. The GUID part keeps two
            // quarantines of the same leaf name in the same second in separate folders.
            string id = DateTime.Now.ToString("yyyyMMdd-HHmmss")
                + "-"
                + Guid.NewGuid().ToString("N").Substring(0, 8)
                + "-"
                + MakeSafeFileName(Path.GetFileName(fullPath));
            string entryRoot = Path.Combine(quarantineRoot, id);
            // The payload sits in its own subfolder, so the metadata file in the entry root can
            // never clash with a quarantined item of the same name.
            string payloadRoot = Path.Combine(entryRoot, "payload");
            Directory.CreateDirectory(payloadRoot);

            string payloadPath;
            string targetType;
            if (isDirectory)
            {
                targetType = "directory";
                // The payload keeps the original leaf name. Restore takes the payload path from
                // the metadata, not from this naming scheme.
                payloadPath = Path.Combine(payloadRoot, Path.GetFileName(fullPath));
                CopyDirectory(fullPath, payloadPath);
            }
            else
            {
                targetType = "file";
                payloadPath = Path.Combine(payloadRoot, Path.GetFileName(fullPath));
                // The copy runs with overwrite off. The payload folder was created just above, so
                // the target name should be free.
                File.Copy(fullPath, payloadPath, false);
            }

            string metadataPath = Path.Combine(entryRoot, "quarantine.solbevia-leftover.xml");
            // The metadata is written before the original is deleted, so a delete that fails
            // partway still leaves a payload that restore can put back. If the copy throws, the
            // entry folder can be left holding a payload with no metadata file.
            WriteLeftoverQuarantineMetadata(metadataPath, candidate, targetType, fullPath, payloadPath);
            if (isDirectory)
            {
                // The original is deleted only after both the copy and the metadata write have
                // succeeded. Restore later refuses to run while anything exists at the original
                // path.
                Directory.Delete(fullPath, true);
            }
            else
            {
                File.Delete(fullPath);
            }
            // The returned metadata path is the only input RestoreLeftoverQuarantineFile needs.
            return metadataPath;
        }

        /// <summary>
        /// Builds the XML by string concatenation, passing each attribute value through Xml.
        /// Restore reads only the root element name and the three target attributes, so the
        /// candidate element is there for display only. The timestamp uses the "s" pattern, which
        /// is local time with no offset.
        /// </summary>
        private static void WriteLeftoverQuarantineMetadata(string metadataPath, LeftoverCandidate candidate, string targetType, string originalPath, string payloadPath)
        {
            StringBuilder xml = new StringBuilder();
            xml.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xml.AppendLine(
                "<solbeviaLeftoverQuarantine version=\""
                + Xml(GetCurrentVersionTextForExport())
                + "\" quarantinedAt=\""
                + Xml(DateTime.Now.ToString("s"))
                + "\">");
            xml.AppendLine(
                "  <candidate kind=\""
                + Xml(candidate.Kind)
                + "\" confidence=\""
                + Xml(candidate.Confidence)
                + "\" display=\""
                + Xml(candidate.Path)
                + "\" />");
            xml.AppendLine(
                "  <target type=\""
                + Xml(targetType)
                + "\" originalPath=\""
                + Xml(originalPath)
                + "\" payloadPath=\""
                + Xml(payloadPath)
                + "\" />");
            xml.AppendLine("</solbeviaLeftoverQuarantine>");
            // The file is written as UTF-8 without a byte order mark, which matches the encoding
            // in the declaration line.
            File.WriteAllText(metadataPath, xml.ToString(), new UTF8Encoding(false));
        }

        private static void RestoreLeftoverQuarantineFile(string metadataPath)
        {
            // Setting XmlResolver to null stops the loader from fetching any external DTD or
            // entity the file refers to.
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(metadataPath);
            XmlElement root = document.DocumentElement;
            // The root name is compared without regard to case, even though XML names are
            // case-sensitive.
            if (root == null || !root.Name.Equals("solbeviaLeftoverQuarantine", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("This is not a Solbevia leftover quarantine file.");
            }

            // If the target element is missing, XmlAttribute returns empty strings, so the path
            // check below raises the error.
            XmlNode target = root.SelectSingleNode("target");
            string targetType = XmlAttribute(target, "type");
            string originalPath = XmlAttribute(target, "originalPath");
            string payloadPath = XmlAttribute(target, "payloadPath");
            if (string.IsNullOrWhiteSpace(originalPath) || string.IsNullOrWhiteSpace(payloadPath))
            {
                throw new InvalidOperationException("The quarantine metadata is missing its restore paths.");
            }
            // These paths come from a file on disk rather than from a scan, so the protected-path
            // check is run again before anything is written.
            if (!IsSafeLeftoverPath(originalPath))
            {
                throw new InvalidOperationException("Refusing to restore a quarantine into a protected or root path.");
            }
            // Restore never overwrites. The payload is copied rather than moved, so the quarantine
            // entry is still there after a successful restore.
            if (Directory.Exists(originalPath) || File.Exists(originalPath))
            {
                throw new InvalidOperationException("The original path already exists. Remove or rename it before restoring this quarantine.");
            }

            // For a drive root, GetDirectoryName returns null, which fails this check.
            string parent = Path.GetDirectoryName(originalPath);
            if (string.IsNullOrWhiteSpace(parent))
            {
                throw new InvalidOperationException("The original path did not have a parent directory.");
            }
            Directory.CreateDirectory(parent);

            // Any type other than "directory", including an empty one, is restored as a single
            // file.
            if (targetType.Equals("directory", StringComparison.OrdinalIgnoreCase))
            {
                if (!Directory.Exists(payloadPath))
                {
                    throw new InvalidOperationException("The quarantined directory payload is missing.");
                }
                CopyDirectory(payloadPath, originalPath);
            }
            else
            {
                if (!File.Exists(payloadPath))
                {
                    throw new InvalidOperationException("The quarantined file payload is missing.");
                }
                File.Copy(payloadPath, originalPath, false);
            }
        }

        private static string GetLeftoverQuarantineDirectory()
        {
            // The root sits under the all-users application data folder, so entries written by one
            // user are visible to any user who can read that folder.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Solbevia Labs\\EvteZo\\LeftoverQuarantine");
        }

        /// <summary>
        /// Copies in two passes. The first pass creates every subdirectory so that empty folders
        /// survive, and the second copies every file. Each relative path is found by cutting the
        /// source prefix and then any leading separator; for example, source C:\A and file
        /// C:\A\b\c.txt give "b\c.txt". Copies run with overwrite off, so an existing destination
        /// file throws partway through.
        /// </summary>
        private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
        {
            Directory.CreateDirectory(destinationDirectory);

            foreach (string directory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                string relative = directory.Substring(sourceDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                Directory.CreateDirectory(Path.Combine(destinationDirectory, relative));
            }

            foreach (string file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                string relative = file.Substring(sourceDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string destinationFile = Path.Combine(destinationDirectory, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destinationFile));
                File.Copy(file, destinationFile, false);
            }
        }

        /// <summary>
        /// Chooses a path by kind. Registry leftovers are keyed by Path, while services and
        /// scheduled tasks use DeleteTarget. Every other kind, including unknown ones, falls
        /// through to the file-system delete below.
        /// </summary>
        private static void DeleteLeftoverCandidate(LeftoverCandidate candidate)
        {
            if (candidate.Kind.Equals("Registry", StringComparison.OrdinalIgnoreCase))
            {
                DeleteRegistryLeftover(candidate.Path);
                return;
            }

            if (candidate.Kind.Equals("Service", StringComparison.OrdinalIgnoreCase))
            {
                DeleteServiceLeftover(candidate.DeleteTarget);
                return;
            }

            if (candidate.Kind.Equals("Scheduled Task", StringComparison.OrdinalIgnoreCase))
            {
                DeleteScheduledTaskLeftover(candidate.DeleteTarget);
                return;
            }

            // This branch resolves candidate.Path, not DeleteTarget as quarantine does, and it
            // runs the same protected-path check before deleting.
            string path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(candidate.Path));
            if (!IsSafeLeftoverPath(path))
            {
                throw new InvalidOperationException("Refusing to delete a protected or root path.");
            }

            // A path that no longer exists is neither a directory nor a file, so the method
            // returns without error.
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Exports only the items currently in the list view, not the whole inventory. The save is
        /// XML when the second filter is chosen or the name ends in .xml. Any other choice,
        /// including the All files filter with another extension, is saved as CSV.
        /// </summary>
        private void ExportVisibleApps()
        {
            if (appsListView.Items.Count == 0)
            {
                MessageBox.Show(this, "There are no visible apps to export.", "Nothing to export", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Export visible uninstall entries";
                dialog.Filter = "CSV files (*.csv)|*.csv|XML files (*.xml)|*.xml|All files (*.*)|*.*";
                dialog.FileName = "solbevia-uninstaller-apps-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                if (dialog.FilterIndex == 2 || Path.GetExtension(dialog.FileName).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    ExportVisibleAppsXml(dialog.FileName);
                    Log("Exported uninstall entries to " + dialog.FileName, "OK");
                    SetStatus("Exported visible uninstall entries.");
                    return;
                }

                List<string> lines = new List<string>();
                // The header has 27 columns in the same order as the value array below, so a
                // column added to one must be added at the same position in the other.
                lines.Add("Name,RawName,Publisher,RawPublisher,Version,Type,Size,Installed,Rating,Recommendation,Flags,Status,DuplicateGroup,Signature,Signer,SignatureTarget,Source,MSIProductCode,MSIInstalledFiles,MSIInstalledRoots,MSILocalPackage,InstallLocation,UninstallString,QuietUninstallString,RegistryOrPackage,PortableExecutable,OculusAppId");
                foreach (ListViewItem item in appsListView.Items)
                {
                    // The cast throws if an item's Tag holds anything other than an
                    // InstalledApplication.
                    InstalledApplication app = (InstalledApplication)item.Tag;
                    lines.Add(string.Join(",", new string[]
                    {
                        Csv(app.DisplayName),
                        Csv(app.RawDisplayName),
                        Csv(app.Publisher),
                        Csv(app.RawPublisher),
                        Csv(app.DisplayVersion),
                        Csv(app.Type),
                        Csv(app.EstimatedSize),
                        Csv(app.InstallDate),
                        Csv(GetApplicationRating(app)),
                        Csv(GetApplicationRecommendation(app)),
                        Csv(app.Flags),
                        Csv(app.RemovalStatus),
                        Csv(app.DuplicateGroupKey),
                        Csv(app.SignatureStatus),
                        Csv(app.SignatureSigner),
                        Csv(app.SignatureTarget),
                        Csv(app.Source),
                        Csv(FirstNonEmpty(app.MsiProductCode, FindMsiProductCode(app), string.Empty)),
                        Csv(app.MsiInstalledFileCount.ToString(CultureInfo.InvariantCulture)),
                        Csv(app.MsiInstalledFilesSummary),
                        Csv(app.MsiLocalPackage),
                        Csv(app.InstallLocation),
                        Csv(app.UninstallString),
                        Csv(app.QuietUninstallString),
                        Csv(EntryLocator(app)),
                        Csv(app.PortableExecutablePath),
                        Csv(app.OculusAppId)
                    }));
                }

                // Unlike the XML outputs in this file, the CSV is written with a UTF-8 byte order
                // mark.
                File.WriteAllLines(dialog.FileName, lines.ToArray(), new UTF8Encoding(true));
                Log("Exported uninstall entries to " + dialog.FileName, "OK");
                SetStatus("Exported visible uninstall entries.");
            }
        }

        /// <summary>
        /// Carries the app id, which the CSV lacks, but leaves out size and install date. Each
        /// value is written as child element text, not as an attribute.
        /// </summary>
        private void ExportVisibleAppsXml(string fileName)
        {
            StringBuilder xml = new StringBuilder();
            xml.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xml.AppendLine("<solbeviaUninstallerExport version=\"" + Xml(GetCurrentVersionTextForExport()) + "\" exportedAt=\"" + Xml(DateTime.Now.ToString("s")) + "\">");
            foreach (ListViewItem item in appsListView.Items)
            {
                InstalledApplication app = (InstalledApplication)item.Tag;
                xml.AppendLine("  <application>");
                xml.AppendLine("    <id>" + Xml(app.Id) + "</id>");
                xml.AppendLine("    <name>" + Xml(app.DisplayName) + "</name>");
                xml.AppendLine("    <rawName>" + Xml(app.RawDisplayName) + "</rawName>");
                xml.AppendLine("    <publisher>" + Xml(app.Publisher) + "</publisher>");
                xml.AppendLine("    <rawPublisher>" + Xml(app.RawPublisher) + "</rawPublisher>");
                xml.AppendLine("    <version>" + Xml(app.DisplayVersion) + "</version>");
                xml.AppendLine("    <type>" + Xml(app.Type) + "</type>");
                xml.AppendLine("    <source>" + Xml(app.Source) + "</source>");
                xml.AppendLine("    <rating>" + Xml(GetApplicationRating(app)) + "</rating>");
                xml.AppendLine("    <recommendation>" + Xml(GetApplicationRecommendation(app)) + "</recommendation>");
                xml.AppendLine("    <flags>" + Xml(app.Flags) + "</flags>");
                xml.AppendLine("    <status>" + Xml(app.RemovalStatus) + "</status>");
                xml.AppendLine("    <duplicateGroup>" + Xml(app.DuplicateGroupKey) + "</duplicateGroup>");
                xml.AppendLine("    <signature>" + Xml(app.SignatureStatus) + "</signature>");
                xml.AppendLine("    <signer>" + Xml(app.SignatureSigner) + "</signer>");
                xml.AppendLine("    <signatureTarget>" + Xml(app.SignatureTarget) + "</signatureTarget>");
                xml.AppendLine("    <msiProductCode>" + Xml(FirstNonEmpty(app.MsiProductCode, FindMsiProductCode(app), string.Empty)) + "</msiProductCode>");
                // The count is written in invariant culture and without Xml, since it is only
                // digits.
                xml.AppendLine("    <msiInstalledFileCount>" + app.MsiInstalledFileCount.ToString(CultureInfo.InvariantCulture) + "</msiInstalledFileCount>");
                xml.AppendLine("    <msiInstalledRoots>" + Xml(app.MsiInstalledFilesSummary) + "</msiInstalledRoots>");
                xml.AppendLine("    <msiLocalPackage>" + Xml(app.MsiLocalPackage) + "</msiLocalPackage>");
                xml.AppendLine("    <installLocation>" + Xml(app.InstallLocation) + "</installLocation>");
                xml.AppendLine("    <uninstallString>" + Xml(app.UninstallString) + "</uninstallString>");
                xml.AppendLine("    <quietUninstallString>" + Xml(app.QuietUninstallString) + "</quietUninstallString>");
                xml.AppendLine("    <entry>" + Xml(EntryLocator(app)) + "</entry>");
                xml.AppendLine("    <portableExecutable>" + Xml(app.PortableExecutablePath) + "</portableExecutable>");
                xml.AppendLine("    <oculusAppId>" + Xml(app.OculusAppId) + "</oculusAppId>");
                xml.AppendLine("  </application>");
            }
            xml.AppendLine("</solbeviaUninstallerExport>");
            File.WriteAllText(fileName, xml.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Saves the checked apps, not the visible ones. The default file name ends in .xml, so XML
        /// is written unless the user picks a text filter and a non-.xml name.
        /// </summary>
        private void SaveSelectedUninstallList()
        {
            List<InstalledApplication> selected = GetCheckedApps();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "Pick one or more applications first.", "Nothing selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Save selected uninstall list";
                dialog.Filter = "Solbevia rule lists (*.solbevia-uninstall-list.xml)|*.solbevia-uninstall-list.xml|Legacy text lists (*.solbevia-uninstall-list.txt)|*.solbevia-uninstall-list.txt|Text files (*.txt)|*.txt|All files (*.*)|*.*";
                dialog.FileName = "solbevia-uninstall-list-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".solbevia-uninstall-list.xml";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                if (dialog.FilterIndex == 1 || Path.GetExtension(dialog.FileName).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    SaveSelectedUninstallListXml(dialog.FileName, selected);
                    Log("Saved XML uninstall rule list to " + dialog.FileName, "OK");
                    SetStatus("Saved selected uninstall rule list.");
                    return;
                }

                List<string> lines = new List<string>();
                lines.Add("# EvteZo uninstall list");
                lines.Add("# Saved " + DateTime.Now.ToString("s"));
                lines.Add("# id<TAB>name<TAB>type<TAB>publisher<TAB>rating<TAB>recommendation");
                lines.Add("# Reusable rules are also supported: rule:<field> <contains|equals|starts-with|ends-with|regex> <value>");
                foreach (InstalledApplication app in selected)
                {
                    // Fields are joined with tabs and not escaped. LoadTextUninstallList reads
                    // column 0 as the id and column 1 as the name, so those two must stay first.
                    lines.Add(app.Id + "\t" + app.DisplayName + "\t" + app.Type + "\t" + app.Publisher + "\t" + GetApplicationRating(app) + "\t" + GetApplicationRecommendation(app));
                }
                File.WriteAllLines(dialog.FileName, lines.ToArray(), new UTF8Encoding(false));
                Log("Saved uninstall list to " + dialog.FileName, "OK");
                SetStatus("Saved selected uninstall list.");
            }
        }

        /// <summary>
        /// Writes each app twice. Once it is an application element whose id and name attributes
        /// the loader adds to its lookup sets. Once it is an id-equals rule, written only when the
        /// id is not blank. An app with a blank id can therefore be matched again only by its name.
        /// </summary>
        private static void SaveSelectedUninstallListXml(string fileName, List<InstalledApplication> selected)
        {
            StringBuilder xml = new StringBuilder();
            xml.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xml.AppendLine("<solbeviaUninstallList version=\"" + Xml(GetCurrentVersionTextForExport()) + "\" savedAt=\"" + Xml(DateTime.Now.ToString("s")) + "\">");
            xml.AppendLine("  <applications>");
            foreach (InstalledApplication app in selected)
            {
                xml.AppendLine(
                    "    <application id=\""
                    + Xml(app.Id)
                    + "\" name=\""
                    + Xml(app.DisplayName)
                    + "\" publisher=\""
                    + Xml(app.Publisher)
                    + "\" type=\""
                    + Xml(app.Type)
                    + "\" rating=\""
                    + Xml(GetApplicationRating(app))
                    + "\" status=\""
                    + Xml(app.RemovalStatus)
                    + "\" />");
            }
            xml.AppendLine("  </applications>");
            xml.AppendLine("  <rules>");
            foreach (InstalledApplication app in selected)
            {
                if (!string.IsNullOrWhiteSpace(app.Id))
                {
                    xml.AppendLine("    <rule field=\"id\" operator=\"equals\" value=\"" + Xml(app.Id) + "\" />");
                }
            }
            xml.AppendLine("  </rules>");
            xml.AppendLine("</solbeviaUninstallList>");
            File.WriteAllText(fileName, xml.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// The XML parser is chosen only by an .xml extension, whichever filter was picked. Every
        /// other file goes through the text parser.
        /// </summary>
        private void LoadUninstallList()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Load uninstall list";
                dialog.Filter = "Solbevia uninstall lists (*.solbevia-uninstall-list.xml;*.solbevia-uninstall-list.txt;*.xml;*.txt;*.csv)|*.solbevia-uninstall-list.xml;*.solbevia-uninstall-list.txt;*.xml;*.txt;*.csv|All files (*.*)|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                HashSet<string> wantedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> wantedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<UninstallListRule> rules = new List<UninstallListRule>();

                if (Path.GetExtension(dialog.FileName).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    LoadXmlUninstallList(dialog.FileName, wantedIds, wantedNames, rules);
                }
                else
                {
                    LoadTextUninstallList(dialog.FileName, wantedIds, wantedNames, rules);
                }

                int selectedCount = 0;
                // Sets Checked on every visible item, so items that do not match are unchecked.
                // Loading replaces the selection rather than adding to it, and hidden items are
                // left unchanged.
                foreach (ListViewItem item in appsListView.Items)
                {
                    InstalledApplication app = (InstalledApplication)item.Tag;
                    // Both sets ignore case, so an id or name that differs only in letter case
                    // still matches.
                    bool shouldSelect = wantedIds.Contains(app.Id)
                        || wantedNames.Contains(app.DisplayName)
                        || MatchesUninstallListRules(app, rules);
                    item.Checked = shouldSelect;
                    if (shouldSelect)
                    {
                        selectedCount++;
                    }
                }
                Log("Loaded uninstall list " + dialog.FileName + " and matched " + selectedCount + " visible entry/entries using " + rules.Count + " rule(s).", "OK");
                SetStatus("Loaded uninstall list. " + selectedCount + " visible app(s) selected; rules: " + rules.Count + ".");
            }
        }

        /// <summary>
        /// Lines are trimmed only to test for blanks, comments and rules; the tab split uses the
        /// untrimmed line. When a line has no second tab field, the whole first field goes into the
        /// id set and the first comma field goes into the name set. For example, a CSV export line
        /// "Foo,Foo Raw,..." adds the whole line as an id and "Foo" as a name, and the CSV header
        /// line adds the name "Name".
        /// </summary>
        private static void LoadTextUninstallList(string fileName, HashSet<string> wantedIds, HashSet<string> wantedNames, List<UninstallListRule> rules)
        {
            string[] lines = File.ReadAllLines(fileName);
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("rule:", StringComparison.OrdinalIgnoreCase))
                {
                    // Skips the five characters of "rule:". A rule body that cannot be parsed is
                    // dropped without a message.
                    UninstallListRule rule = ParseTextUninstallListRule(line.Substring(5));
                    if (rule != null)
                    {
                        rules.Add(rule);
                    }
                    continue;
                }

                string[] parts = rawLine.Split('\t');
                if (parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0]))
                {
                    wantedIds.Add(parts[0].Trim().Trim('"'));
                }
                if (parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]))
                {
                    wantedNames.Add(parts[1].Trim().Trim('"'));
                }
                else
                {
                    string[] csv = rawLine.Split(',');
                    if (csv.Length > 0)
                    {
                        wantedNames.Add(csv[0].Trim().Trim('"'));
                    }
                }
            }
        }

        private static void LoadXmlUninstallList(string fileName, HashSet<string> wantedIds, HashSet<string> wantedNames, List<UninstallListRule> rules)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(fileName);
            // Finds application elements at any depth but reads only their id and name attributes.
            // An element that holds these values in child elements adds nothing to either set.
            XmlNodeList applications = document.SelectNodes("//application");
            if (applications != null)
            {
                foreach (XmlNode node in applications)
                {
                    AddXmlValue(wantedIds, node, "id");
                    AddXmlValue(wantedNames, node, "name");
                }
            }

            XmlNodeList ruleNodes = document.SelectNodes("//rule");
            if (ruleNodes == null)
            {
                return;
            }

            foreach (XmlNode node in ruleNodes)
            {
                UninstallListRule rule = new UninstallListRule();
                rule.Field = XmlAttribute(node, "field");
                // The operator can come from "operator" or "op", and defaults to contains when
                // both are blank. The value can come from the value attribute or, if that is
                // empty, from the element text.
                rule.Operator = FirstNonEmpty(XmlAttribute(node, "operator"), XmlAttribute(node, "op"), "contains");
                rule.Value = FirstNonEmpty(XmlAttribute(node, "value"), node.InnerText, string.Empty);
                rule.Negate = BooleanText(XmlAttribute(node, "negate"));
                // A rule missing its field or its value is skipped, so blank XML rules never
                // select anything.
                if (!string.IsNullOrWhiteSpace(rule.Field) && !string.IsNullOrWhiteSpace(rule.Value))
                {
                    rules.Add(rule);
                }
            }
        }

        /// <summary>
        /// Accepts "field operator value": the field is letters, digits, underscore or hyphen, the
        /// operator is one of the listed spellings, and the value is the rest with surrounding
        /// quotes removed. For example, "publisher equals Foo Corp" gives field publisher, operator
        /// equals and value "Foo Corp". Text rules never set Negate.
        /// </summary>
        private static UninstallListRule ParseTextUninstallListRule(string body)
        {
            string clean = (body ?? string.Empty).Trim();
            Match match = Regex.Match(clean, "^(?<field>[A-Za-z0-9_-]+)\\s+(?<operator>contains|equals|starts-with|startswith|starts|ends-with|endswith|ends|regex)\\s+(?<value>.+)$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                // When the first form does not match, "field:value" is accepted as a contains
                // rule. For example, "name:foo" gives field name and value foo, and here quotes
                // are not removed. If there is no colon, or the colon comes first, null is
                // returned.
                int colon = clean.IndexOf(':');
                if (colon <= 0)
                {
                    return null;
                }

                // The value may be empty, as in "name:". RuleValueMatches then tests contains with
                // an empty pattern, and IndexOf returns 0 for that, so the rule matches every app.
                return new UninstallListRule
                {
                    Field = clean.Substring(0, colon).Trim(),
                    Operator = "contains",
                    Value = clean.Substring(colon + 1).Trim()
                };
            }

            return new UninstallListRule
            {
                Field = match.Groups["field"].Value.Trim(),
                Operator = match.Groups["operator"].Value.Trim(),
                Value = match.Groups["value"].Value.Trim().Trim('"')
            };
        }

        private static void AddXmlValue(HashSet<string> values, XmlNode node, string name)
        {
            string value = XmlAttribute(node, name);
            if (!string.IsNullOrWhiteSpace(value))
            {
                values.Add(value.Trim());
            }
        }

        /// <summary>
        /// Never returns null: a null node, no attributes or a missing attribute all give an empty
        /// string. The attribute name is matched with case.
        /// </summary>
        private static string XmlAttribute(XmlNode node, string name)
        {
            return node == null || node.Attributes == null || node.Attributes[name] == null ? string.Empty : node.Attributes[name].Value ?? string.Empty;
        }

        /// <summary>
        /// Only 1, y, yes and true count, in any case and with whitespace trimmed. Everything else,
        /// including empty text, is false.
        /// </summary>
        private static bool BooleanText(string value)
        {
            string clean = (value ?? string.Empty).Trim().ToLowerInvariant();
            return clean == "1" || clean == "yes" || clean == "true" || clean == "y";
        }

        /// <summary>
        /// Rules are joined by OR, and an empty list matches nothing. A single negated rule selects
        /// every app that lacks the value, which can be most of the list.
        /// </summary>
        private static bool MatchesUninstallListRules(InstalledApplication app, List<UninstallListRule> rules)
        {
            foreach (UninstallListRule rule in rules)
            {
                if (MatchesUninstallListRule(app, rule))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A field can map to several values, and the rule holds if any one of them matches.
        /// Negation is applied afterwards, so a negated rule holds only when none of the values
        /// match.
        /// </summary>
        private static bool MatchesUninstallListRule(InstalledApplication app, UninstallListRule rule)
        {
            if (app == null || rule == null || string.IsNullOrWhiteSpace(rule.Field))
            {
                return false;
            }

            string op = NormalizeRuleOperator(rule.Operator);
            List<string> values = GetUninstallRuleFieldValues(app, rule.Field);
            bool matched = false;
            foreach (string value in values)
            {
                if (RuleValueMatches(value, op, rule.Value))
                {
                    matched = true;
                    break;
                }
            }

            return rule.Negate ? !matched : matched;
        }

        /// <summary>
        /// Collapses the accepted spellings into four names. Anything not recognised, including
        /// empty text, becomes contains.
        /// </summary>
        private static string NormalizeRuleOperator(string value)
        {
            string clean = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (clean == "equals" || clean == "eq")
            {
                return "equals";
            }
            if (clean == "starts" || clean == "startswith" || clean == "starts-with")
            {
                return "starts-with";
            }
            if (clean == "ends" || clean == "endswith" || clean == "ends-with")
            {
                return "ends-with";
            }
            if (clean == "regex" || clean == "re")
            {
                return "regex";
            }
            return "contains";
        }

        /// <summary>
        /// Every comparison is ordinal and ignores case, and a null field value is compared as
        /// empty text. Regex matching goes through IsRegexMatch.
        /// </summary>
        private static bool RuleValueMatches(string actual, string op, string expected)
        {
            string value = actual ?? string.Empty;
            string pattern = expected ?? string.Empty;
            if (op == "equals")
            {
                return value.Equals(pattern, StringComparison.OrdinalIgnoreCase);
            }
            if (op == "starts-with")
            {
                return value.StartsWith(pattern, StringComparison.OrdinalIgnoreCase);
            }
            if (op == "ends-with")
            {
                return value.EndsWith(pattern, StringComparison.OrdinalIgnoreCase);
            }
            if (op == "regex")
            {
                return IsRegexMatch(value, pattern);
            }

            return value.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Field names are trimmed and lowercased, and several have aliases. A flag field yields
        /// the text "true" or "false", so "quiet equals true" selects apps that have a quiet
        /// uninstall. An unrecognised field searches the app's combined searchable text instead.
        /// </summary>
        private static List<string> GetUninstallRuleFieldValues(InstalledApplication app, string rawField)
        {
            string field = (rawField ?? string.Empty).Trim().ToLowerInvariant();
            List<string> values = new List<string>();

            if (field == "name")
            {
                values.Add(app.DisplayName);
                values.Add(app.RawDisplayName);
            }
            else if (field == "publisher" || field == "pub")
            {
                values.Add(app.Publisher);
                values.Add(app.RawPublisher);
            }
            else if (field == "version")
            {
                values.Add(app.DisplayVersion);
            }
            else if (field == "type")
            {
                values.Add(app.Type);
            }
            else if (field == "source")
            {
                values.Add(app.Source);
            }
            else if (field == "rating")
            {
                values.Add(GetApplicationRating(app));
            }
            else if (field == "recommendation" || field == "reco")
            {
                values.Add(GetApplicationRecommendation(app));
            }
            else if (field == "status" || field == "safety")
            {
                values.Add(app.RemovalStatus);
            }
            else if (field == "flag" || field == "flags")
            {
                values.Add(app.Flags);
            }
            else if (field == "path" || field == "location")
            {
                // The path field checks the install folder, the display icon and the portable
                // executable, so a match on any one of them is enough.
                values.Add(app.InstallLocation);
                values.Add(app.DisplayIcon);
                values.Add(app.PortableExecutablePath);
            }
            else if (field == "entry" || field == "registry")
            {
                values.Add(EntryLocator(app));
                values.Add(app.RegistryPath);
            }
            else if (field == "id")
            {
                // The id field also matches package-manager, store, game-store and headset-store
                // ids, so an id-equals rule can pick an app by any of these.
                values.Add(app.Id);
                values.Add(app.PackageManagerId);
                values.Add(app.StorePackageFullName);
                values.Add(app.SteamAppId);
                values.Add(app.OculusAppId);
            }
            else if (field == "signature" || field == "sig")
            {
                values.Add(app.SignatureStatus);
                values.Add(app.SignatureSigner);
                values.Add(app.SignatureTarget);
            }
            else if (field == "signer" || field == "certificate" || field == "cert")
            {
                values.Add(app.SignatureSigner);
            }
            else if (field == "signature-target" || field == "sig-target" || field == "signed-file")
            {
                values.Add(app.SignatureTarget);
            }
            else if (field == "quiet")
            {
                values.Add(app.HasQuietUninstall ? "true" : "false");
            }
            else if (field == "system")
            {
                values.Add(app.IsSystemComponent ? "true" : "false");
            }
            else if (field == "microsoft" || field == "ms")
            {
                values.Add(app.IsMicrosoft ? "true" : "false");
            }
            else if (field == "stale")
            {
                values.Add(app.IsStale ? "true" : "false");
            }
            else if (field == "portable")
            {
                values.Add(app.IsPortableCandidate ? "true" : "false");
            }
            else if (field == "oculus")
            {
                values.Add(app.IsOculusApp ? "true" : "false");
            }
            else
            {
                values.Add(GetSearchableApplicationText(app));
            }

            return values;
        }
    }
}
