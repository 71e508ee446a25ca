/*
 * Supplies the form's system helpers: registry edits that prefer the 64-bit view, WMI queries for
 * video controllers and for network adapters that have a gateway, recursive folder clearing with
 * an optional age cutoff, and launching processes with their output captured. Each helper reports
 * progress through Log with a tag such as OK, WARN, INFO or CMD. Several helpers log failures and
 * carry on instead of throwing, while RunCommand throws on a nonzero exit unless failure is
 * allowed. RunPowerShell is built on RunCommand, which builds its command line with JoinArguments
 * and QuoteArgument. Three static name lists close the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using System.Security.Principal;
using System.Management;
using Microsoft.Win32;

namespace EvteZo
{
    sealed partial class MainForm : Form
    {
        /// <summary>
        /// A missing subkey or a missing value is a silent no-op, and only an actual deletion is
        /// logged. Exceptions from opening the subkey for writing are not caught here and reach the
        /// caller.
        /// </summary>
        private void RemoveRegistryValueIfPresent(RegistryHive hive, string subKey, string name)
        {
            // Both keys are disposed by the using blocks. The base key comes from
            // OpenWritableBaseKey, so on a 64-bit OS the edit targets the 64-bit registry view.
            using (RegistryKey baseKey = OpenWritableBaseKey(hive))
            using (RegistryKey key = baseKey.OpenSubKey(subKey, true))
            {
                if (key == null)
                {
                    return;
                }

                // GetValue returns null when the value does not exist, so this test keeps missing
                // values from being logged as removed. Passing false to DeleteValue also keeps a
                // value that vanishes in between from throwing.
                if (key.GetValue(name) != null)
                {
                    key.DeleteValue(name, false);
                    Log("Removed registry value " + RegistryHivePrefix(hive) + "\\" + subKey + "\\" + name, "OK");
                }
            }
        }

        /// <summary>
        /// Returns true only if SetRegistryDword returns without throwing. Every exception is
        /// turned into a WARN log line and a false result, so callers can treat the value as
        /// optional and keep going.
        /// </summary>
        private bool TrySetRegistryDword(RegistryHive hive, string subKey, string name, int value)
        {
            try
            {
                SetRegistryDword(hive, subKey, name, value);
                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access-denied and registry-security failures get their own wording. Any other
                // exception falls to the generic catch below.
                Log("Skipped optional registry value " + RegistryHivePrefix(hive) + "\\" + subKey + "\\" + name + ": access denied. " + ex.Message, "WARN");
            }
            catch (System.Security.SecurityException ex)
            {
                Log("Skipped optional registry value " + RegistryHivePrefix(hive) + "\\" + subKey + "\\" + name + ": blocked by registry security. " + ex.Message, "WARN");
            }
            catch (Exception ex)
            {
                Log("Skipped optional registry value " + RegistryHivePrefix(hive) + "\\" + subKey + "\\" + name + ": " + ex.Message, "WARN");
            }

            return false;
        }

        /// <summary>
        /// Matches each vendor string as a case-insensitive substring of each detected GPU name and
        /// returns on the first hit. For example, the vendor "abc" matches "ABC Graphics 100". An
        /// empty vendor array gives false, and so does an empty GPU list, which also covers a
        /// failed WMI query.
        /// </summary>
        private bool HasGpuVendor(string[] vendorNames)
        {
            string[] gpus = GetDetectedGpuNames();
            if (gpus.Length == 0)
            {
                Log("No video controllers were detected through WMI.", "WARN");
                return false;
            }

            Log("Detected GPU(s): " + string.Join(", ", gpus), "INFO");

            foreach (string gpu in gpus)
            {
                foreach (string vendor in vendorNames)
                {
                    if (gpu.IndexOf(vendor, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns distinct, non-blank controller names. Duplicates are removed with List.Contains,
        /// which is case-sensitive. Any WMI exception is swallowed, leaving whatever names were
        /// collected before it, possibly none.
        /// </summary>
        private static string[] GetDetectedGpuNames()
        {
            List<string> names = new List<string>();

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        // Convert.ToString turns a null property into an empty string, which the
                        // whitespace test below then rejects.
                        string name = Convert.ToString(item["Name"]);
                        if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name))
                        {
                            names.Add(name);
                        }
                    }
                }
            }
            catch
            {
            }

            return names.ToArray();
        }

        /// <summary>
        /// Works in two passes: delete every file in the tree, then remove directories that are now
        /// empty. The root folder itself is always kept.
        /// </summary>
        private void ClearDirectoryContents(string path)
        {
            if (!Directory.Exists(path))
            {
                Log("Cache folder not found: " + path, "INFO");
                return;
            }

            int deletedFiles = 0;
            int skipped = 0;

            try
            {
                DirectoryInfo root = new DirectoryInfo(path);

                foreach (FileInfo file in root.GetFiles("*", SearchOption.AllDirectories))
                {
                    try
                    {
                        // FileInfo.Delete refuses read-only files, so attributes are reset to
                        // Normal first.
                        file.Attributes = FileAttributes.Normal;
                        file.Delete();
                        deletedFiles++;
                    }
                    catch (Exception ex)
                    {
                        skipped++;
                        Log("Could not delete cache file " + file.FullName + ": " + ex.Message, "WARN");
                    }
                }

                // Sorting by path length, longest first, puts every child ahead of its parent,
                // because a child's full path always extends its parent's. For example, root\a\b
                // comes before root\a, so a parent emptied by its children's removal can be
                // deleted in the same pass.
                DirectoryInfo[] directories = root.GetDirectories("*", SearchOption.AllDirectories)
                    .OrderByDescending(info => info.FullName.Length)
                    .ToArray();

                foreach (DirectoryInfo directory in directories)
                {
                    try
                    {
                        if (!directory.EnumerateFileSystemInfos().Any())
                        {
                            // The non-recursive delete only runs on empty folders, so folders that
                            // still hold skipped files stay.
                            directory.Delete(false);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // A scan failure ends the method without a summary. If GetFiles fails, nothing was
                // deleted. If GetDirectories fails, files may already be gone.
                Log("Could not scan cache folder " + path + ": " + ex.Message, "WARN");
                return;
            }

            // For example, 12 deleted and 2 skipped gives "Cleared 12 file(s) from <path> (2
            // skipped)", tagged WARN. With 0 skipped the suffix is dropped and the tag is OK.
            string message = "Cleared " + deletedFiles + " file(s) from " + path + (skipped > 0 ? " (" + skipped + " skipped)" : "");
            Log(message, skipped == 0 ? "OK" : "WARN");
        }

        /// <summary>
        /// Same two-pass approach as ClearDirectoryContents, except that only files and folders
        /// last written at or before the cutoff are removed.
        /// </summary>
        private void ClearDirectoryContentsOlderThan(string path, TimeSpan minimumAge)
        {
            if (!Directory.Exists(path))
            {
                Log("Temp folder not found: " + path, "INFO");
                return;
            }

            // The cutoff uses local time, matching LastWriteTime. For example, a one-day
            // minimumAge checked at noon gives a cutoff of noon the day before.
            DateTime cutoff = DateTime.Now.Subtract(minimumAge);
            int deletedFiles = 0;
            int skipped = 0;

            try
            {
                DirectoryInfo root = new DirectoryInfo(path);

                foreach (FileInfo file in root.GetFiles("*", SearchOption.AllDirectories))
                {
                    try
                    {
                        // Strictly newer files are kept, so a file written exactly at the cutoff
                        // is deleted.
                        if (file.LastWriteTime > cutoff)
                        {
                            continue;
                        }

                        file.Attributes = FileAttributes.Normal;
                        file.Delete();
                        deletedFiles++;
                    }
                    catch (Exception ex)
                    {
                        skipped++;
                        Log("Could not delete temp file " + file.FullName + ": " + ex.Message, "WARN");
                    }
                }

                DirectoryInfo[] directories = root.GetDirectories("*", SearchOption.AllDirectories)
                    .OrderByDescending(info => info.FullName.Length)
                    .ToArray();

                foreach (DirectoryInfo directory in directories)
                {
                    try
                    {
                        // A folder must be both old enough and empty before it is removed.
                        if (directory.LastWriteTime <= cutoff && !directory.EnumerateFileSystemInfos().Any())
                        {
                            directory.Delete(false);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Could not scan temp folder " + path + ": " + ex.Message, "WARN");
                return;
            }

            string message = "Deleted " + deletedFiles + " old temp file(s) from " + path + (skipped > 0 ? " (" + skipped + " skipped)" : "");
            Log(message, skipped == 0 ? "OK" : "WARN");
        }

        /// <summary>
        /// Returns subkey paths relative to the hive, with no hive prefix, one per IP-enabled
        /// adapter that has at least one default gateway. A WMI failure leaves the list partial or
        /// empty and logs a warning.
        /// </summary>
        private List<string> GetActiveTcpInterfaceRegistryKeys()
        {
            List<string> keys = new List<string>();

            try
            {
                // Enumerate network adapters with an active gateway so the TCP
                // interface tweak is applied to the adapters the OS actually uses.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SettingID, Description, DefaultIPGateway FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = True"))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        string settingId = Convert.ToString(item["SettingID"]);
                        string description = Convert.ToString(item["Description"]);
                        // DefaultIPGateway is a string array in WMI. The as-cast yields null when
                        // it is absent, and the check below skips such adapters.
                        string[] gateways = item["DefaultIPGateway"] as string[];

                        if (string.IsNullOrWhiteSpace(settingId) || gateways == null || gateways.Length == 0)
                        {
                            continue;
                        }

                        // The SettingID, an adapter GUID, is appended as the last path segment, so
                        // each adapter maps to its own Interfaces subkey.
                        string path = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + settingId;
                        keys.Add(path);
                        Log("Active network adapter selected for latency tweak: " + description + " (" + settingId + ")", "INFO");
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Could not enumerate active network adapters: " + ex.Message, "WARN");
            }

            return keys;
        }

        /// <summary>
        /// On a 64-bit OS this opens the 64-bit view, so a 32-bit process is not redirected to the
        /// WOW6432Node copy. If that fails, or the OS is 32-bit, the default view is used. The
        /// caller owns the returned key and must dispose it.
        /// </summary>
        private static RegistryKey OpenWritableBaseKey(RegistryHive hive)
        {
            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    return RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                }
            }
            catch
            {
            }

            return RegistryKey.OpenBaseKey(hive, RegistryView.Default);
        }

        /// <summary>
        /// Gives short forms for three hives. Any other hive falls back to its enum name; for
        /// example, RegistryHive.Users gives "Users".
        /// </summary>
        internal static string RegistryHivePrefix(RegistryHive hive)
        {
            if (hive == RegistryHive.LocalMachine)
            {
                return "HKLM";
            }

            if (hive == RegistryHive.CurrentUser)
            {
                return "HKCU";
            }

            if (hive == RegistryHive.ClassesRoot)
            {
                return "HKCR";
            }

            return hive.ToString();
        }

        /// <summary>
        /// The prefix suppresses progress records and lets information-stream output through before
        /// the caller's script runs.
        /// </summary>
        CommandResult RunPowerShell(string script, bool allowFailure, bool logCommand, bool logOutput)
        {
            script = "$ProgressPreference='SilentlyContinue';$InformationPreference='Continue';" + script;

            // -EncodedCommand expects UTF-16LE text in Base64, so quotes and newlines in the
            // script need no escaping. Base64 has no spaces, quotes or backslashes, so
            // QuoteArgument passes it through unchanged. The logged command shows this encoded
            // text, not the script.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            return RunCommand(
                "powershell.exe",
                new[] { "-NoProfile", "-NonInteractive", "-OutputFormat", "Text", "-EncodedCommand", encoded },
                allowFailure,
                logCommand,
                logOutput
            );
        }

        /// <summary>
        /// Blocks until the process exits and returns its exit code with its output and error text.
        /// A failure to start the process, for example a missing executable, propagates from
        /// Process.Start.
        /// </summary>
        CommandResult RunCommand(string fileName, string[] arguments, bool allowFailure, bool logCommand, bool logOutput)
        {
            if (logCommand)
            {
                Log(fileName + " " + JoinArguments(arguments), "CMD");
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = fileName;
            startInfo.Arguments = JoinArguments(arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;
            List<string> outputLines = new List<string>();
            List<string> errorLines = new List<string>();

            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                // The data handlers run on pool threads while this method waits, which is why each
                // list is locked when it is written and read.
                process.OutputDataReceived += (sender, e) =>
                {
                    // A null Data value marks the end of the stream and is not stored.
                    if (e.Data != null)
                    {
                        lock (outputLines)
                        {
                            outputLines.Add(e.Data);
                        }
                    }
                };
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        lock (errorLines)
                        {
                            errorLines.Add(e.Data);
                        }
                    }
                };

                process.Start();
                // Reading both pipes asynchronously keeps the child from stalling on one full pipe
                // buffer while the other is being drained.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the asynchronous readers to reach
                // end of stream, so both lists are complete after it returns.
                process.WaitForExit();

                CommandResult result = new CommandResult();
                result.ExitCode = process.ExitCode;

                lock (outputLines)
                {
                    result.Output = string.Join(Environment.NewLine, outputLines.ToArray());
                }

                lock (errorLines)
                {
                    result.Error = string.Join(Environment.NewLine, errorLines.ToArray());
                }

                // Lines are logged only after the process exits, standard output first and then
                // standard error, so their original interleaving is not kept. Blank lines are
                // skipped.
                if (logOutput)
                {
                    foreach (string line in outputLines)
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            Log(line.TrimEnd(), "CMD");
                        }
                    }

                    foreach (string line in errorLines)
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            Log(line.TrimEnd(), "CMD");
                        }
                    }
                }

                if (result.ExitCode != 0 && !allowFailure)
                {
                    // The exception message prefers the error text and falls back to standard
                    // output when stderr is blank.
                    string details = !string.IsNullOrWhiteSpace(result.Error) ? result.Error : result.Output;
                    throw new InvalidOperationException("Command failed with exit code " + result.ExitCode + ": " + fileName + " " + JoinArguments(arguments) + Environment.NewLine + details);
                }

                return result;
            }
        }

        /// <summary>
        /// A null or empty array gives an empty string. Otherwise each argument is quoted as needed
        /// and the results are joined with single spaces.
        /// </summary>
        internal static string JoinArguments(string[] arguments)
        {
            if (arguments == null || arguments.Length == 0)
            {
                return string.Empty;
            }

            List<string> parts = new List<string>();
            foreach (string argument in arguments)
            {
                parts.Add(QuoteArgument(argument));
            }

            return string.Join(" ", parts.ToArray());
        }

        internal static string QuoteArgument(string argument)
        {
            if (argument == null)
            {
                // A null argument becomes an empty quoted argument rather than being dropped.
                return "\"\"";
            }

            // Arguments that are non-empty and have no whitespace, quotes or backslashes pass
            // through unchanged; an empty string still gets quoted below so it is kept as an
            // argument rather than dropped. Backslashes are quoted because Windows reads them
            // literally inside quotes, while Mono off Windows splits an unquoted argument like a
            // Unix shell, which drops them.
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"', '\\' }) < 0)
            {
                return argument;
            }

            StringBuilder builder = new StringBuilder();
            builder.Append('"');
            int backslashes = 0;

            // Backslashes are counted rather than written at once, because their meaning depends
            // on whether a quote follows. For example, a\"b becomes "a\\\"b", which the receiver
            // reads back as a\"b.
            foreach (char ch in argument)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (ch == '"')
                {
                    // An even run of 2n backslashes followed by a quote reads back as n
                    // backslashes plus the closing delimiter. Writing 2n+1 backslashes instead
                    // turns the next quote into a literal quote character.
                    builder.Append('\\', backslashes * 2 + 1);
                    builder.Append('"');
                    backslashes = 0;
                    continue;
                }

                // Backslashes that are not followed by a quote are literal and are copied
                // unchanged.
                builder.Append('\\', backslashes);
                backslashes = 0;
                builder.Append(ch);
            }

            // Trailing backslashes are doubled so they cannot escape the closing quote. For
            // example, C:\dir\ becomes "C:\dir\\".
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Each entry wraps a name fragment in asterisks, so under wildcard matching it matches the
        /// fragment anywhere in a package name.
        /// </summary>
        static readonly string[] OemTrialPackagePatterns =
        {
            "*EclipseManager*", "*ActiproSoftwareLLC*", "*WildTangent*", "*HPInc*",
            "*AD2F1837.HP*", "*DellInc*", "*Dell*", "*LenovoCorporation*",
            "*AcerIncorporated*", "*ASUSTeKComputerInc*"
        };

        /// <summary>
        /// Uses the same asterisk-wrapped wildcard form as the list above.
        /// </summary>
        static readonly string[] ProtectedThirdPartyPackagePatterns =
        {
            "*SpotifyAB.SpotifyMusic*", "*BytedancePte.Ltd.TikTok*", "*Facebook*", "*Instagram*",
            "*AmazonVideo.PrimeVideo*", "*Disney*", "*Netflix*", "*king.com*", "*AdobeSystemsIncorporated.AdobePhotoshopExpress*",
            "*Duolingo*", "*PandoraMediaInc*", "*Twitter*", "*Flipboard*", "*KeeperSecurity*",
            "*Booking.com*", "*Dropbox*", "*Discord*", "*WhatsApp*"
        };

        /// <summary>
        /// Unlike the package lists, these are plain service names with no wildcards. The list is
        /// internal, so other classes in the assembly can read it.
        /// </summary>
        internal static readonly string[] ProtectedServiceNames =
        {
            "bthserv", "BTAGService", "BthAvctpSvc", "BluetoothUserService", "BTHUSB",
            "BTHPORT", "BthEnum", "BthLEEnum", "BthMini", "BthA2dp", "BthHFEnum",
            "BTHMODEM", "BthPan", "HidBth", "RFCOMM", "Microsoft_Bluetooth_AvrcpTransport", "ibtusb"
        };
    }
}
