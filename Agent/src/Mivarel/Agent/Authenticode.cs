/*
 * Decides whether an installer may run. WinVerifyTrust checks the signature over the already open
 * handle, and then the signer subject of the running agent and of the installer must be equal.
 * Each step that cannot complete returns false with a message, so true comes only after all three
 * checks pass.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace Mivarel.Agent;

/// <summary>
/// An installer may run only when Windows trusts its Authenticode signature and it is signed by
/// the running agent's signer. Fails closed wherever that cannot be checked.
/// </summary>
internal static class Authenticode {
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public static (bool Ok, string Message) CheckInstaller(string path, SafeFileHandle handle, string agentPath) {
        int status;
        try {
            // A system without wintrust.dll fails here when the native call is first bound, and
            // that becomes a refusal instead of an exception.
            status = VerifyFile(path, handle);
        } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) {
            return (false, "signature not checked: wintrust.dll cannot be loaded here");
        }
        // Any nonzero status refuses; it prints as eight hex digits, e.g. -1 shows as FFFFFFFF.
        if (status != 0) return (false, $"installer signature is not trusted (0x{status:X8})");
        string agentSigner, installerSigner;
        try {
            // Reads the subject of the certificate embedded in the signed file; an unsigned file
            // throws CryptographicException.
            agentSigner = X509Certificate.CreateFromSignedFile(agentPath).Subject;
        } catch (CryptographicException) {
            return (false, "the running agent is unsigned, so no installer signer can match it");
        }
        try {
            installerSigner = X509Certificate.CreateFromSignedFile(path).Subject;
        } catch (CryptographicException) {
            return (false, "installer has no signer certificate");
        }
        return installerSigner == agentSigner
            ? (true, "installer signed by " + installerSigner)
            : (false, $"installer signed by {installerSigner}, not by {agentSigner}");
    }

    /// <summary>WinVerifyTrust over the open handle, so the checked bytes are the ones that run.</summary>
    private static int VerifyFile(string path, SafeFileHandle handle) {
        // Size tells the API which struct it receives; the handle makes it read the open file
        // instead of reopening the path.
        var file = new FileInfo { Size = Marshal.SizeOf<FileInfo>(), Path = path, Handle = handle.DangerousGetHandle() };
        var filePtr = Marshal.AllocHGlobal(file.Size);
        try {
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new TrustData {
                Size = Marshal.SizeOf<TrustData>(), UIChoice = 2 /* none */, UnionChoice = 1 /* file */, File = filePtr,
            };
            var action = GenericVerifyV2;
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data);
        } finally {
            // DestroyStructure frees the path string that StructureToPtr marshalled, before the
            // block itself is freed.
            Marshal.DestroyStructure<FileInfo>(filePtr);
            Marshal.FreeHGlobal(filePtr);
            // Only the raw handle value went into the struct, so the SafeHandle is kept reachable
            // until the native call is done.
            GC.KeepAlive(handle);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo {
        public int Size;
        public string Path;
        public IntPtr Handle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData {
        public int Size;
        public IntPtr PolicyCallbackData, SIPClientData;
        public int UIChoice, RevocationChecks, UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData, UrlReference;
        public int ProvFlags, UIContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
}
