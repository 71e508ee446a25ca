using System;
using System.Runtime.InteropServices;

namespace EvteZo
{
    /// <summary>
    /// Asks Windows' trust provider (WinVerifyTrust with WINTRUST_ACTION_GENERIC_VERIFY_V2)
    /// whether a file carries a valid Authenticode signature whose chain Windows trusts.
    /// </summary>
    internal static class AuthenticodeVerifier
    {
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WtdUiNone = 2;
        private const uint WtdRevokeNone = 0;
        private const uint WtdChoiceFile = 1;
        private const uint WtdStateActionIgnore = 0;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProviderFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

        /// <summary>
        /// True when Windows trusts the file's signature; otherwise error says why.
        /// </summary>
        public static bool VerifyFile(string path, out string error)
        {
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(path))
            {
                error = "No file was given.";
                return false;
            }

            WinTrustFileInfo fileInfo = new WinTrustFileInfo();
            fileInfo.StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            fileInfo.FilePath = path;
            IntPtr fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                WinTrustData data = new WinTrustData();
                data.StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
                data.UiChoice = WtdUiNone;
                data.RevocationChecks = WtdRevokeNone;
                data.UnionChoice = WtdChoiceFile;
                data.FileInfo = fileInfoPointer;
                data.StateAction = WtdStateActionIgnore;
                Guid action = GenericVerifyV2;
                int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                if (result == 0)
                {
                    return true;
                }

                error = DescribeTrustResult(result);
                return false;
            }
            catch (Exception ex)
            {
                if (!(ex is DllNotFoundException) && !(ex is EntryPointNotFoundException)) throw;
                error = "The Windows trust check is not available: " + ex.Message;
                return false;
            }
            finally
            {
                Marshal.DestroyStructure(fileInfoPointer, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(fileInfoPointer);
            }
        }

        private static string DescribeTrustResult(int result)
        {
            switch ((uint)result)
            {
                case 0x800B0100: return "The file carries no signature.";
                case 0x800B0111: return "The signature's publisher is explicitly distrusted.";
                case 0x800B0004: return "The subject is not trusted for the specified action.";
                case 0x800B010A: return "The certificate chain does not end in a trusted root.";
                case 0x800B0101: return "A certificate in the chain has expired.";
                case 0x80096010: return "The file's digest does not match its signature.";
                default: return "WinVerifyTrust returned 0x" + ((uint)result).ToString("X8") + ".";
            }
        }
    }
}
