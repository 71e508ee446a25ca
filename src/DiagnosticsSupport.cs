using System;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace EvteZo
{
    /// <summary>
    /// The program's data folders and rights check for diagnostics, and the crash reports that
    /// Program's exception handlers write.
    /// </summary>
    internal static class DiagnosticsSupport
    {
        /// <summary>
        /// The named folder under the data root that MainForm's diagnostics and support bundle
        /// read, created when missing.
        /// </summary>
        public static string GetDataSubfolder(string name)
        {
            string folder = MainForm.GetProgramDataToolPath(name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static bool IsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Writes crash-report-yyyyMMdd-HHmmss-fff.txt into "Crash Reports" and returns its path.
        /// </summary>
        public static string WriteCrashReport(Exception exception, string source)
        {
            string path = Path.Combine(GetDataSubfolder("Crash Reports"), "crash-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Solbevia's Windows Cleanup Tool crash report");
            builder.AppendLine("Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AppendLine("Version: " + MainForm.GetCurrentVersionText());
            builder.AppendLine("Source: " + source);
            builder.AppendLine("OS: " + Environment.OSVersion.VersionString);
            builder.AppendLine();
            builder.AppendLine(exception == null ? "(no exception object)" : exception.ToString());
            File.WriteAllText(path, builder.ToString(), Encoding.UTF8);
            return path;
        }
    }
}
