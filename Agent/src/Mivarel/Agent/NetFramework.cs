// .NET Framework only: the WinForms members that .NET 5+ has and net48 lacks, used by the first
// commit's files, in the namespace where .NET 5+ has them. On .NET Framework the DPI mode is
// declared in App.config.
#if NETFRAMEWORK
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

internal enum HighDpiMode { Unaware, SystemAware, PerMonitor, PerMonitorV2, UnawareGdiScaled }

internal static class NetFrameworkExtensions {
    extension(Application) {
        /// <summary>False: the mode comes from App.config and cannot be changed at run time.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(TextBox box) {
        /// <summary>Shown as the native cue banner where the control is a Win32 edit box.</summary>
        public string PlaceholderText {
            set => box.HandleCreated += (_, _) => {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) SendMessage(box.Handle, EmSetCueBanner, IntPtr.Zero, value);
            };
        }
    }

    private const int EmSetCueBanner = 0x1501;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
}
#endif
