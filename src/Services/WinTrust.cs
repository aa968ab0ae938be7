/*
 * Asks Windows to verify a file's embedded Authenticode signature through WinVerifyTrust, with no
 * UI and no revocation checks. VerifyEmbeddedStatus builds the file and trust structures in
 * unmanaged memory, calls the API and returns its raw status. IsTrusted reduces that status to a
 * bool that is true only for zero.
 */
using System.Runtime.InteropServices;

namespace TalsaVio.Services;

/// <summary>WinVerifyTrust over a file's embedded Authenticode signature.</summary>
public static class WinTrust
{
    /// <summary>
    /// The GUID of the WINTRUST_ACTION_GENERIC_VERIFY_V2 policy.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Sequential layout mirrors WINTRUST_FILE_INFO field for field. cbStruct must hold the
    /// marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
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

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref TrustData data);

    public static int VerifyEmbeddedStatus(string path)
    {
        // The path is copied into unmanaged UTF-16 memory, which the finally frees along with
        // pFile.
        var file = new FileInfo { cbStruct = (uint)Marshal.SizeOf<FileInfo>(), pcwszFilePath = Marshal.StringToHGlobalUni(path) };
        var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        try
        {
            // false is passed because pFile is freshly allocated and holds no earlier structure to
            // release.
            Marshal.StructureToPtr(file, pFile, false);
            // dwStateAction stays 0, so no state handle is opened and none has to be closed
            // afterwards.
            var data = new TrustData
            {
                cbStruct = (uint)Marshal.SizeOf<TrustData>(),
                dwUIChoice = 2,            // WTD_UI_NONE
                fdwRevocationChecks = 0,   // WTD_REVOKE_NONE
                dwUnionChoice = 1,         // WTD_CHOICE_FILE
                pFile = pFile,
                dwProvFlags = 0x10,        // WTD_REVOCATION_CHECK_NONE
            };
            // Zero means the signature verified. Any other value is an error status, which the
            // caller gets back unchanged.
            return WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data);
        }
        finally
        {
            Marshal.FreeHGlobal(pFile);
            Marshal.FreeHGlobal(file.pcwszFilePath);
        }
    }

    // SignatureChecker calls this outside any try: where wintrust.dll can't be loaded (off
    // Windows) the file counts as not trusted.
    public static bool IsTrusted(string path)
    {
        try { return VerifyEmbeddedStatus(path) == 0; }
        catch { return false; }
    }
}
