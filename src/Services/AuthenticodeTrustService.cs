/*
 * Asks the Windows WinVerifyTrust API whether a file's Authenticode signature verifies, with UI
 * choice None and revocation checks None. IsTrusted builds an unmanaged file-info block holding
 * the path. It then copies that block into memory that the trust-data block points to, and passes
 * the trust data to WinVerifyTrust. A zero return is the only result counted as trusted. Both
 * blocks own native memory, and both are released in finally.
 */
using System.Runtime.InteropServices;
namespace JALDERO.PdfDirekt.Services
{
    public static class AuthenticodeTrustService
    {
        private static readonly Guid WintrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WinTrustData pWVTData);
        public static bool IsTrusted(string filePath)
        {
            var fileInfo = new WinTrustFileInfo(filePath);
            var data = new WinTrustData(fileInfo);
            // Any nonzero status gives false, so callers learn nothing about why verification
            // failed.
            try { return WinVerifyTrust(IntPtr.Zero, WintrustActionGenericVerifyV2, data) == 0; }
            finally { data.Dispose(); fileInfo.Dispose(); }
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WinTrustFileInfo : IDisposable
        {
            /// <summary>
            /// Each structure begins with its own marshalled size. The field order must match the
            /// native layout, because the class is marshalled sequentially.
            /// </summary>
            public uint cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>();
            private IntPtr pcwszFilePath; private IntPtr hFile = IntPtr.Zero; private IntPtr pgKnownSubject = IntPtr.Zero;
            /// <summary>
            /// The path is copied into unmanaged UTF-16 memory, which this object owns until
            /// Dispose frees it.
            /// </summary>
            public WinTrustFileInfo(string filePath) { pcwszFilePath = Marshal.StringToCoTaskMemUni(filePath); }
            public void Dispose() { if (pcwszFilePath != IntPtr.Zero) { Marshal.FreeCoTaskMem(pcwszFilePath); pcwszFilePath = IntPtr.Zero; } }
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WinTrustData : IDisposable
        {
            public uint cbStruct = (uint)Marshal.SizeOf<WinTrustData>();
            private IntPtr pPolicyCallbackData = IntPtr.Zero, pSIPClientData = IntPtr.Zero;
            private WinTrustDataUIChoice dwUIChoice = WinTrustDataUIChoice.None;
            private WinTrustDataRevocationChecks fdwRevocationChecks = WinTrustDataRevocationChecks.None;
            private WinTrustDataChoice dwUnionChoice = WinTrustDataChoice.File;
            private IntPtr pFile; private WinTrustDataStateAction dwStateAction = WinTrustDataStateAction.Ignore;
            private IntPtr hWVTStateData = IntPtr.Zero, pwszURLReference = IntPtr.Zero; private uint dwProvFlags = 0;
            private WinTrustDataUIContext dwUIContext = WinTrustDataUIContext.Execute;
            public WinTrustData(WinTrustFileInfo fileInfo)
            {
                // The trust data refers to the file info by pointer, so a marshalled copy is
                // placed in separately allocated memory. The copy shares the path pointer but does
                // not own it.
                pFile = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
                Marshal.StructureToPtr(fileInfo, pFile, false);
            }
            public void Dispose()
            {
                // This releases only the copied block. The path string is freed by the file info's
                // own Dispose, which IsTrusted calls afterwards.
                if (pFile != IntPtr.Zero) { Marshal.DestroyStructure<WinTrustFileInfo>(pFile); Marshal.FreeCoTaskMem(pFile); pFile = IntPtr.Zero; }
            }
        }
        private enum WinTrustDataUIChoice : uint { None = 2 }
        private enum WinTrustDataRevocationChecks : uint { None = 0 }
        private enum WinTrustDataChoice : uint { File = 1 }
        private enum WinTrustDataStateAction : uint { Ignore = 0 }
        private enum WinTrustDataUIContext : uint { Execute = 0 }
    }
}
