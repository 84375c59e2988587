/*
 * Returns the Windows machine GUID read through the 64-bit registry view, so a 32-bit process is
 * not redirected, and uses the machine name when the value is missing, empty or unreadable.
 */
using Microsoft.Win32;

namespace Mivarel.Agent;

/// <summary>The machine's identity as Windows keeps it.</summary>
internal static class MachineGuid {
    /// <summary>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid (64-bit view), else the machine name.</summary>
    public static string Read() {
        try {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string { Length: > 0 } guid) return guid;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) {
            Log.Write("MachineGuid: " + e.Message);
        }
        return Environment.MachineName;
    }
}
