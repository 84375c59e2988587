using Microsoft.Win32;

namespace Mivarel.Agent;

/// <summary>Start with Windows through the user's Run key.</summary>
internal static class AutoStart {
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "tordaria";

    /// <summary>The installer's uninstaller stands beside the running exe (ExecutablePath: under Mono the process is mono itself).</summary>
    public static bool IsInstalledCopy() =>
        File.Exists(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath)!, "unins000.exe"));

    public static void Set(bool on) {
        try {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) key.SetValue(ValueName, $"\"{Application.ExecutablePath}\" --autostart");
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) {
            Log.Write("Autostart: " + e.Message);
        }
    }
}
