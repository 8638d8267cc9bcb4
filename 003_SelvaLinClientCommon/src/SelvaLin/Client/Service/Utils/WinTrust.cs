/*
 * Asks Windows, through WinVerifyTrust, whether a file's embedded signature is trusted, with no UI
 * and revocation checked along the whole chain. The path is marshaled into unmanaged memory that
 * the trust data points to. The file is verified, and the same call is then repeated with a close
 * action to release the verifier's state before that memory is freed.
 */
using System;
using System.Runtime.InteropServices;

namespace SelvaLin.Client.Service.Utils
{
    /// <summary>
    /// Authenticode check of a file's embedded signature through WinVerifyTrust.
    /// </summary>
    public static class WinTrust
    {
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);
        private const uint UiNone = 2;
        private const uint RevokeWholeChain = 1;
        private const uint ChoiceFile = 1;
        private const uint StateActionVerify = 1;
        private const uint StateActionClose = 2;

        /// <summary>
        /// True only when Windows trusts the file's embedded signature; false off Windows or on any
        /// failure.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string filePath)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return false;
            }

            var fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                pcwszFilePath = filePath,
            };
            // Unmanaged because WinTrustData holds only a pointer to the file info, which must
            // stay valid until both WinVerifyTrust calls return.
            var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            // Set only after StructureToPtr runs, so DestroyStructure never reads a buffer that
            // was never filled.
            var copied = false;
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                copied = true;
                var data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    dwUIChoice = UiNone,
                    fdwRevocationChecks = RevokeWholeChain,
                    dwUnionChoice = ChoiceFile,
                    pFile = fileInfoPtr,
                    dwStateAction = StateActionVerify,
                };
                var action = GenericVerifyV2;
                var result = WinVerifyTrust(InvalidHandleValue, ref action, ref data);
                // The close call releases the state the verify call left in hWVTStateData. Its
                // result is ignored because only the verify result decides trust.
                data.dwStateAction = StateActionClose;
                WinVerifyTrust(InvalidHandleValue, ref action, ref data);
                // Zero means trusted; any other code gives false.
                return result == 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (copied)
                {
                    // Frees the unmanaged copy of the path string that StructureToPtr made, before
                    // the buffer itself is freed.
                    Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
                }

                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// Field order and types mirror the native structure, and cbStruct carries its size.
        /// Reordering or dropping a field would shift every later field the native code reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }
    }
}
