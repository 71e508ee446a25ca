// Stands in for Windows' reg.exe, over Mono's registry (run as `mono reg.exe` by stubs/bin/reg.exe).
// Supports only what EvteZo's callers use:
//   reg export <KEY> <file.reg> [/y] [/reg:32|/reg:64]  - regedit 5.00 text format, UTF-16LE with BOM
//   reg import <file.reg> [/reg:32|/reg:64]             - that format (or REGEDIT4), UTF-16LE/UTF-8/ANSI
// Keys: HKEY_LOCAL_MACHINE/HKLM, HKEY_CURRENT_USER/HKCU, HKEY_CLASSES_ROOT/HKCR, HKEY_USERS/HKU.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace RegStandIn
{
    internal static class Program
    {
        const string Ok = "The operation completed successfully.";
        const string NoKey = "ERROR: The system was unable to find the specified registry key or value.";

        static int Main(string[] args)
        {
            // Unlike Windows' reg.exe, which reads /reg:32 or /reg:64 to pick the 32-bit or 64-bit
            // registry view, this stub drops both switches and always uses the one registry Mono
            // gives it.
            List<string> plain = args.Where(a => !a.StartsWith("/reg:", StringComparison.OrdinalIgnoreCase)).ToList();
            bool force = plain.RemoveAll(a => a.Equals("/y", StringComparison.OrdinalIgnoreCase)) > 0;
            string op = plain.Count > 0 ? plain[0].ToLowerInvariant() : "";
            try
            {
                if (op == "export" && plain.Count == 3) return Export(plain[1], plain[2], force);
                if (op == "import" && plain.Count == 2) return Import(plain[1]);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ERROR: " + ex.Message);
                return 1;
            }
            Console.Error.WriteLine("ERROR: Invalid syntax.");
            return 1;
        }

        // Splits "HKLM\Software\X" into the hive and the sub path; the full hive name is returned too.
        static RegistryKey Hive(string path, out string sub, out string hiveName)
        {
            path = path.Trim().TrimEnd('\\');
            int slash = path.IndexOf('\\');
            string root = (slash < 0 ? path : path.Substring(0, slash)).ToUpperInvariant();
            sub = slash < 0 ? "" : path.Substring(slash + 1);
            switch (root)
            {
                case "HKLM": case "HKEY_LOCAL_MACHINE": hiveName = "HKEY_LOCAL_MACHINE"; return Registry.LocalMachine;
                case "HKCU": case "HKEY_CURRENT_USER": hiveName = "HKEY_CURRENT_USER"; return Registry.CurrentUser;
                case "HKCR": case "HKEY_CLASSES_ROOT": hiveName = "HKEY_CLASSES_ROOT"; return Registry.ClassesRoot;
                case "HKU": case "HKEY_USERS": hiveName = "HKEY_USERS"; return Registry.Users;
            }
            throw new ArgumentException("Invalid key name.");
        }

        static int Export(string keyPath, string file, bool force)
        {
            string sub, hiveName;
            RegistryKey hive = Hive(keyPath, out sub, out hiveName);
            using (RegistryKey key = sub.Length == 0 ? hive : hive.OpenSubKey(sub))
            {
                if (key == null)
                {
                    Console.Error.WriteLine(NoKey);
                    return 1;
                }
                // Without /y, Windows' reg.exe asks whether to overwrite an existing file; this
                // stub never prompts and fails at once with exit code 1.
                if (File.Exists(file) && !force)
                {
                    Console.Error.WriteLine("ERROR: The file already exists; pass /y to overwrite it.");
                    return 1;
                }
                StringBuilder sb = new StringBuilder("Windows Registry Editor Version 5.00\r\n\r\n");
                WriteKey(sb, key, sub.Length == 0 ? hiveName : hiveName + "\\" + sub);
                File.WriteAllText(file, sb.ToString(), new UnicodeEncoding(false, true));
            }
            Console.WriteLine(Ok);
            return 0;
        }

        static void WriteKey(StringBuilder sb, RegistryKey key, string name)
        {
            sb.Append('[').Append(name).Append("]\r\n");
            foreach (string valueName in key.GetValueNames())
            {
                string prefix = valueName.Length == 0 ? "@=" : "\"" + Escape(valueName) + "\"=";
                object data = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                switch (key.GetValueKind(valueName))
                {
                    case RegistryValueKind.String:
                        string text = (string)data;
                        if (text.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                        {
                            // A line break would end the line, so such a string is written as hex(1).
                            Hex(sb, prefix + "hex(1):", Encoding.Unicode.GetBytes(text + "\0"));
                            break;
                        }
                        sb.Append(prefix).Append('"').Append(Escape(text)).Append("\"\r\n");
                        break;
                    case RegistryValueKind.DWord:
                        sb.Append(prefix).Append("dword:").Append(unchecked((uint)Convert.ToInt32(data)).ToString("x8")).Append("\r\n");
                        break;
                    case RegistryValueKind.ExpandString:
                        Hex(sb, prefix + "hex(2):", Encoding.Unicode.GetBytes((string)data + "\0"));
                        break;
                    case RegistryValueKind.MultiString:
                        string joined = string.Concat(((string[])data).Select(s => s + "\0")) + "\0";
                        Hex(sb, prefix + "hex(7):", Encoding.Unicode.GetBytes(joined));
                        break;
                    case RegistryValueKind.QWord:
                        Hex(sb, prefix + "hex(b):", BitConverter.GetBytes(Convert.ToInt64(data)));
                        break;
                    default:
                        Hex(sb, prefix + "hex:", data as byte[] ?? new byte[0]);
                        break;
                }
            }
            sb.Append("\r\n");
            foreach (string child in key.GetSubKeyNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                using (RegistryKey childKey = key.OpenSubKey(child))
                {
                    if (childKey != null) WriteKey(sb, childKey, name + "\\" + child);
                }
            }
        }

        static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\"", "\\\""); }

        // Comma-separated hex bytes, wrapped like regedit: lines end in ",\" and go on indented by two spaces.
        static void Hex(StringBuilder sb, string head, byte[] bytes)
        {
            sb.Append(head);
            int column = head.Length;
            for (int i = 0; i < bytes.Length; i++)
            {
                string part = bytes[i].ToString("x2") + (i < bytes.Length - 1 ? "," : "");
                if (column + part.Length > 78 && i < bytes.Length - 1)
                {
                    sb.Append("\\\r\n  ");
                    column = 2;
                }
                sb.Append(part);
                column += part.Length;
            }
            sb.Append("\r\n");
        }

        static int Import(string file)
        {
            if (!File.Exists(file))
            {
                Console.Error.WriteLine("ERROR: Error opening the file. There may be a disk or file system error.");
                return 1;
            }
            List<string> lines = Logical(ReadText(File.ReadAllBytes(file)));
            string header = lines.Count > 0 ? lines[0].Trim() : "";
            if (header != "Windows Registry Editor Version 5.00" && header != "REGEDIT4")
            {
                Console.Error.WriteLine("ERROR: The specified file is not a registry file. You can import only registry files.");
                return 1;
            }
            RegistryKey current = null; // an opened subkey, closed (and so saved) when the next section starts
            RegistryKey section = null;
            try
            {
                foreach (string raw in lines.Skip(1))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith(";")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        Close(ref current);
                        section = null;
                        string path = line.Substring(1, line.Length - 2);
                        string sub, hiveName;
                        if (path.StartsWith("-"))
                        {
                            RegistryKey hive = Hive(path.Substring(1), out sub, out hiveName);
                            if (sub.Length > 0) hive.DeleteSubKeyTree(sub, false);
                            hive.Flush();
                        }
                        else
                        {
                            RegistryKey hive = Hive(path, out sub, out hiveName);
                            current = sub.Length == 0 ? null : hive.CreateSubKey(sub);
                            section = current ?? hive;
                        }
                        continue;
                    }
                    if (section != null) SetValue(section, line);
                }
            }
            finally
            {
                Close(ref current);
                Registry.LocalMachine.Flush();
                Registry.CurrentUser.Flush();
                Registry.ClassesRoot.Flush();
                Registry.Users.Flush();
            }
            Console.WriteLine(Ok);
            return 0;
        }

        static void Close(ref RegistryKey key)
        {
            if (key == null) return;
            key.Flush();
            key.Close();
            key = null;
        }

        static string ReadText(byte[] b)
        {
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(28591).GetString(b); }
        }

        // Joins continuation lines (a value line ending in a backslash goes on in the next line).
        static List<string> Logical(string text)
        {
            List<string> result = new List<string>();
            StringBuilder pending = null;
            foreach (string physical in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                string line = pending == null ? physical : physical.TrimStart();
                string trimmed = line.TrimEnd();
                bool goesOn = trimmed.EndsWith("\\") && !trimmed.TrimStart().StartsWith("[");
                if (pending == null) pending = new StringBuilder();
                pending.Append(goesOn ? trimmed.Substring(0, trimmed.Length - 1) : line);
                if (!goesOn)
                {
                    result.Add(pending.ToString());
                    pending = null;
                }
            }
            if (pending != null) result.Add(pending.ToString());
            return result;
        }

        // Reads one "name"=data (or @=data) line and writes it into the key.
        static void SetValue(RegistryKey key, string line)
        {
            int pos = 0;
            string name;
            if (line[0] == '@') { name = ""; pos = 1; }
            else if (line[0] == '"') name = Quoted(line, ref pos);
            else throw new FormatException("Bad value line: " + line);
            while (pos < line.Length && line[pos] == ' ') pos++;
            if (pos >= line.Length || line[pos] != '=') throw new FormatException("Bad value line: " + line);
            string data = line.Substring(pos + 1).Trim();

            if (data == "-") { key.DeleteValue(name, false); return; }
            if (data.StartsWith("\"")) { int p = 0; key.SetValue(name, Quoted(data, ref p), RegistryValueKind.String); return; }
            if (data.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
            {
                uint dword = uint.Parse(data.Substring(6), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                key.SetValue(name, unchecked((int)dword), RegistryValueKind.DWord);
                return;
            }
            int colon = data.IndexOf(':');
            string type = colon < 0 ? "" : data.Substring(0, colon).ToLowerInvariant();
            if (type != "hex" && !type.StartsWith("hex(")) throw new FormatException("Bad value data: " + line);
            byte[] bytes = data.Substring(colon + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(h => byte.Parse(h.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
            switch (type)
            {
                case "hex(1)": key.SetValue(name, Encoding.Unicode.GetString(bytes).TrimEnd('\0'), RegistryValueKind.String); break;
                case "hex(2)": key.SetValue(name, Encoding.Unicode.GetString(bytes).TrimEnd('\0'), RegistryValueKind.ExpandString); break;
                case "hex(4)": key.SetValue(name, BitConverter.ToInt32(bytes.Concat(new byte[4]).ToArray(), 0), RegistryValueKind.DWord); break;
                case "hex(7)":
                    string[] parts = Encoding.Unicode.GetString(bytes).TrimEnd('\0').Split('\0');
                    key.SetValue(name, parts.Length == 1 && parts[0].Length == 0 ? new string[0] : parts, RegistryValueKind.MultiString);
                    break;
                case "hex(b)": key.SetValue(name, BitConverter.ToInt64(bytes.Concat(new byte[8]).ToArray(), 0), RegistryValueKind.QWord); break;
                default: key.SetValue(name, bytes, RegistryValueKind.Binary); break;
            }
        }

        // Reads a "..." string starting at pos (with \\ and \" escapes) and leaves pos after it.
        static string Quoted(string s, ref int pos)
        {
            StringBuilder sb = new StringBuilder();
            for (pos++; pos < s.Length; pos++)
            {
                char c = s[pos];
                if (c == '\\' && pos + 1 < s.Length) { sb.Append(s[++pos]); continue; }
                if (c == '"') { pos++; return sb.ToString(); }
                sb.Append(c);
            }
            throw new FormatException("Unterminated string: " + s);
        }
    }
}
