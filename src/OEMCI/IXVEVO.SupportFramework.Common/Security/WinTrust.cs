/*
 * Checks a file's Authenticode signature with WinVerifyTrust and, in VerifyHPSignature, also that
 * the signing certificate's simple name equals SignerName. VerifyEmbeddedSignature copies a
 * WINTRUST_FILE_INFO into unmanaged memory, points a WINTRUST_DATA at that copy and frees the copy
 * in its finally block. VerifyHPSignature reads the signer certificate only after that check has
 * passed. Both methods turn any exception into false, logging it when debug logging is on.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using IXVEVO.SupportFramework.Common.Utilities;

namespace IXVEVO.SupportFramework.Common.Security
{
    /// <summary>
    /// Authenticode checks of a file through WinVerifyTrust (wintrust.dll).
    /// </summary>
    public static class WinTrust
    {
        private const string SignerName = "IXVEVO Inc.";
        /// <summary>
        /// The generic Authenticode verification action that WinVerifyTrust applies to the file.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2;
        /// <summary>
        /// No revocation check is made on the certificates of the signature.
        /// </summary>
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_IGNORE = 0;

        /// <summary>
        /// Sequential layout keeps the fields in the order of the native structure, and cbStruct
        /// carries its marshalled size, so fields must not be reordered or added.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WINTRUST_FILE_INFO
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            public string pcwszFilePath;
            public IntPtr hFile = IntPtr.Zero;
            public IntPtr pgKnownSubject = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        private class WINTRUST_DATA
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            public IntPtr pPolicyCallbackData = IntPtr.Zero;
            public IntPtr pSIPClientData = IntPtr.Zero;
            public uint dwUIChoice = WTD_UI_NONE;
            public uint fdwRevocationChecks = WTD_REVOKE_NONE;
            public uint dwUnionChoice = WTD_CHOICE_FILE;
            /// <summary>
            /// Points at the unmanaged copy of WINTRUST_FILE_INFO made in VerifyEmbeddedSignature;
            /// dwUnionChoice set to WTD_CHOICE_FILE makes the call read it as file information.
            /// </summary>
            public IntPtr pFile;
            public uint dwStateAction = WTD_STATEACTION_IGNORE;
            public IntPtr hWVTStateData = IntPtr.Zero;
            public IntPtr pwszURLReference = IntPtr.Zero;
            public uint dwProvFlags = 0;
            public uint dwUIContext = 0;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WINTRUST_DATA pWVTData);

        /// <summary>
        /// True only when WinVerifyTrust accepts the file's embedded Authenticode signature.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string filePath)
        {
            IntPtr fileInfoPtr = IntPtr.Zero;
            try
            {
                var fileInfo = new WINTRUST_FILE_INFO { pcwszFilePath = filePath };
                fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                // The path string is marshalled into its own unmanaged buffer here, which
                // DestroyStructure releases before FreeHGlobal frees the structure itself.
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                var data = new WINTRUST_DATA { pFile = fileInfoPtr };
                int result = WinVerifyTrust(new IntPtr(-1), WINTRUST_ACTION_GENERIC_VERIFY_V2, data);
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("WinVerifyTrust of " + filePath + " returned " + result.ToString("x"));
                // Zero means the signature was accepted; any other code, logged in hex above,
                // gives false.
                return result == 0;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in VerifyEmbeddedSignature for " + filePath + ": " + ex.Message);
                return false;
            }
            finally
            {
                // Stays zero when the allocation threw, so nothing is released in that case.
                if (fileInfoPtr != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(fileInfoPtr, typeof(WINTRUST_FILE_INFO));
                    Marshal.FreeHGlobal(fileInfoPtr);
                }
            }
        }

        /// <summary>
        /// True only when the file's signature is valid and its signer is the maker.
        /// </summary>
        public static bool VerifyHPSignature(string filePath)
        {
            try
            {
                if (!VerifyEmbeddedSignature(filePath))
                    return false;
                // CreateFromSignedFile throws for a file with no signature, and the catch below
                // turns that into false.
                var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                // Ordinal, case-sensitive comparison: a signer named "IXVEVO Inc." passes, while
                // "IXVEVO Inc" without the period or "ixvevo inc." does not.
                return signer.GetNameInfo(X509NameType.SimpleName, false) == SignerName;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in VerifyHPSignature for " + filePath + ": " + ex.Message);
                return false;
            }
        }
    }
}
