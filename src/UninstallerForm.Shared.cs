using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using static EvteZo.MainForm;

namespace EvteZo
{
    /// <summary>
    /// Text escaping, path normalisation, metadata clean-up and the command runners shared by
    /// every part of Uninstaller Mode and its command line.
    /// </summary>
    internal sealed partial class UninstallerForm : Form
    {
        /// <summary>
        /// Escapes text for an XML element or attribute value. Null becomes empty.
        /// </summary>
        private static string Xml(string value)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char c in value ?? string.Empty)
            {
                if (c == '&') builder.Append("&amp;");
                else if (c == '<') builder.Append("&lt;");
                else if (c == '>') builder.Append("&gt;");
                else if (c == '"') builder.Append("&quot;");
                else if (c == '\'') builder.Append("&apos;");
                else if (char.IsControl(c) && c != '\r' && c != '\n' && c != '\t') continue;
                else builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// One CSV field: quoted, with inner quotes doubled, when it holds a comma, quote or line
        /// break. Null becomes empty.
        /// </summary>
        private static string Csv(string value)
        {
            string text = value ?? string.Empty;
            if (text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return text;
            }

            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        private static string FirstNonEmpty(string first, string second, string fallback)
        {
            return MainForm.FirstNonEmptyText(first, second, fallback);
        }

        /// <summary>
        /// Folds line breaks, tabs and runs of spaces into single spaces; never returns null.
        /// </summary>
        private static string CleanSingleLine(string value)
        {
            return CleanWhitespace(value);
        }

        /// <summary>
        /// The search text as typed, trimmed and on one line. Quotes, backslashes, "!" and "re:"
        /// stay as they are for the query parser.
        /// </summary>
        private static string NormalizeSearch(string query)
        {
            return (query ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
        }

        /// <summary>
        /// Lower-case letters and digits only, so "Bing News" becomes "bingnews". The result is
        /// safe in a file name and never null.
        /// </summary>
        private static string NormalizeFolderName(string value)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char c in value ?? string.Empty)
            {
                if (char.IsLetterOrDigit(c))
                {
                    builder.Append(char.ToLowerInvariant(c));
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// A full path without surrounding quotes or trailing separators, for comparisons. Blank
        /// or invalid input gives an empty string.
        /// </summary>
        private static string NormalizeDirectoryPath(string path)
        {
            string text = Environment.ExpandEnvironmentVariables((path ?? string.Empty).Trim().Trim('"').Trim());
            if (text.Length == 0)
            {
                return string.Empty;
            }

            try
            {
                text = GetFullPathOnHost(text);
            }
            catch (Exception)
            {
                return string.Empty;
            }

            string trimmed = text.TrimEnd('\\', '/');
            return trimmed.Length == 0 ? text : trimmed;
        }

        /// <summary>
        /// Path.IsPathRooted that also knows Windows drive ("C:\...") and UNC paths where the
        /// runtime's own path rules are not Windows' (Mono off Windows knows only "/").
        /// </summary>
        private static bool IsRootedPath(string path)
        {
            return !string.IsNullOrEmpty(path) && (Path.IsPathRooted(path) || Regex.IsMatch(path, @"^([A-Za-z]:[\\/]|\\\\)"));
        }

        /// <summary>
        /// Path.GetFullPath, except that a Windows drive or UNC path the runtime does not see as
        /// rooted is kept as it is instead of being put under the working folder.
        /// </summary>
        private static string GetFullPathOnHost(string path)
        {
            return IsRootedPath(path) && !Path.IsPathRooted(path) ? path : Path.GetFullPath(path);
        }

        /// <summary>
        /// True when the path is the folder itself or inside it; "C:\App" does not contain
        /// "C:\AppData".
        /// </summary>
        private static bool IsPathUnderDirectory(string path, string directory)
        {
            string child = NormalizeDirectoryPath(path);
            string parent = NormalizeDirectoryPath(directory);
            if (child.Length == 0 || parent.Length == 0)
            {
                return false;
            }

            if (child.Equals(parent, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return child.Length > parent.Length
                && child.StartsWith(parent, StringComparison.OrdinalIgnoreCase)
                && (child[parent.Length] == '\\' || child[parent.Length] == '/');
        }

        private static string GetCurrentVersionTextForExport()
        {
            return MainForm.GetCurrentVersionText();
        }

        /// <summary>
        /// Keeps the scanned name and publisher in RawDisplayName/RawPublisher, turns package
        /// identities and certificate subjects into readable text, and rebuilds the derived flags
        /// and status. Running it twice gives the same result.
        /// </summary>
        private static void NormalizeApplicationMetadata(InstalledApplication app)
        {
            if (app == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(app.RawDisplayName)) app.RawDisplayName = app.DisplayName ?? string.Empty;
            if (string.IsNullOrWhiteSpace(app.RawPublisher)) app.RawPublisher = app.Publisher ?? string.Empty;
            app.Publisher = CleanPublisherName(app.Publisher);
            app.DisplayName = CleanDisplayName(app.DisplayName, app.RawPublisher);
            if (IsMicrosoftPublisher(app.Publisher))
            {
                app.IsMicrosoft = true;
            }

            app.Flags = BuildFlags(app);
            app.RemovalStatus = BuildRemovalStatus(app);
            // Blank means "not computed yet"; the rating and recommendation are rebuilt from the
            // current flags on their next read.
            app.AppRating = string.Empty;
            app.Recommendation = string.Empty;
        }

        private static string CleanDisplayName(string name, string rawPublisher)
        {
            string text = CleanWhitespace(name);
            string stripped = StripPackageIdentitySuffix(text);
            bool identity = text.IndexOf(' ') < 0
                && (!stripped.Equals(text, StringComparison.Ordinal) || Regex.IsMatch(text, @"^[A-Za-z][A-Za-z0-9]*(\.[A-Za-z][A-Za-z0-9]*)+$"));
            if (!identity)
            {
                return text;
            }

            string known = KnownFriendlyName(text);
            if (known.Length > 0)
            {
                return known;
            }

            // "SlackTechnologies.Slack" from publisher "SlackTechnologies" loses the publisher
            // part and shows as "Slack".
            string[] parts = stripped.Split('.');
            if (parts.Length > 1 && NormalizeFolderName(parts[0]).Length > 0 && NormalizeFolderName(parts[0]) == NormalizeFolderName(rawPublisher))
            {
                stripped = string.Join(".", parts, 1, parts.Length - 1);
            }

            return HumanizeIdentifier(stripped);
        }

        /// <summary>
        /// "CN=..., O=Microsoft Corporation, ..." gives the O= (else CN=) value; a compact token
        /// such as "SlackTechnologies" loses its company suffix ("Slack"), and a compact
        /// Microsoft token becomes "Microsoft Corporation".
        /// </summary>
        private static string CleanPublisherName(string publisher)
        {
            string text = CleanWhitespace(publisher);
            if (text.IndexOf('=') > 0)
            {
                Match organisation = Regex.Match(text, @"(?:^|,)\s*O=""?([^,""]+)");
                Match common = Regex.Match(text, @"(?:^|,)\s*CN=""?([^,""]+)");
                if (organisation.Success) text = organisation.Groups[1].Value.Trim();
                else if (common.Success) text = common.Groups[1].Value.Trim();
            }

            if (!Regex.IsMatch(text, @"^[A-Za-z][A-Za-z0-9]*[a-z0-9][A-Z][A-Za-z0-9]*$"))
            {
                return text;
            }

            if (IsMicrosoftPublisher(text))
            {
                return "Microsoft Corporation";
            }

            string words = Regex.Replace(text, "([a-z0-9])([A-Z])", "$1 $2");
            string shortName = Regex.Replace(words, @"(\s+(Technologies|Technology|Corporation|Corp|Incorporated|Inc|Limited|Ltd|LLC|GmbH|Software|II))+$", string.Empty).Trim();
            return shortName.Length > 0 ? shortName : words;
        }

        /// <summary>
        /// Runs a PowerShell script without profile or prompts and captures its output; the
        /// process is killed when it runs past the timeout.
        /// </summary>
        private static CommandResult RunPowerShellCapture(string script, int timeoutMilliseconds = ProbeCommandTimeoutMilliseconds)
        {
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes("$ProgressPreference='SilentlyContinue';" + script));
            return RunCommandCapture("powershell.exe", new[] { "-NoProfile", "-NonInteractive", "-OutputFormat", "Text", "-EncodedCommand", encoded }, timeoutMilliseconds);
        }

        private static CommandResult RunCommandCapture(string fileName, string[] arguments, int timeoutMilliseconds)
        {
            return RunProcessCapture(fileName, JoinArguments(arguments), timeoutMilliseconds);
        }

        /// <summary>
        /// Runs a whole command line through cmd.exe, as uninstall strings and hook commands are
        /// written for it.
        /// </summary>
        private static CommandResult RunShellCommand(string commandLine, int timeoutMilliseconds)
        {
            return RunProcessCapture("cmd.exe", "/d /s /c \"" + (commandLine ?? string.Empty) + "\"", timeoutMilliseconds);
        }

        /// <summary>
        /// A program that cannot start comes back as exit code -1 with the reason in Error; one
        /// that runs past the timeout is killed and comes back as exit code -1 with TimedOut set.
        /// </summary>
        private static CommandResult RunProcessCapture(string fileName, string argumentLine, int timeoutMilliseconds)
        {
            CommandResult result = new CommandResult();
            StringBuilder output = new StringBuilder();
            StringBuilder error = new StringBuilder();
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, argumentLine);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;

            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (error) error.AppendLine(e.Data); };
                try
                {
                    process.Start();
                }
                catch (Exception ex)
                {
                    if (!(ex is Win32Exception) && !(ex is InvalidOperationException)) throw;
                    result.ExitCode = -1;
                    result.Error = ex.Message;
                    return result;
                }

                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (process.WaitForExit(timeoutMilliseconds))
                {
                    // The parameterless wait lets the redirected streams reach end of file.
                    process.WaitForExit();
                    result.ExitCode = process.ExitCode;
                }
                else
                {
                    try { process.Kill(); }
                    catch (InvalidOperationException) { }
                    catch (Win32Exception) { }
                    process.WaitForExit(2000);
                    result.ExitCode = -1;
                    result.TimedOut = true;
                }

                lock (output) result.Output = output.ToString().TrimEnd();
                lock (error) result.Error = error.ToString().TrimEnd();
                return result;
            }
        }
    }
}
