using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Donustur.UI.Services;

/// <summary>Dark title bar and the Windows 11 system backdrop through DwmSetWindowAttribute.</summary>
public static class DwmBackdrop
{
    /// <summary>Values of DWM_SYSTEMBACKDROP_TYPE.</summary>
    public enum BackdropType
    {
        /// <summary>Mica, for long-lived windows.</summary>
        MainWindow = 2
    }

    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaSystemBackdropType = 38;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Applies now when the window has a handle, else once it gets one. Windows versions without
    /// the attributes are left as they are.
    /// </summary>
    public static void ApplyFluentBackdrop(Window window, BackdropType type, bool darkMode)
    {
        void Apply()
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == 0) return;
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            {
                int dark = darkMode ? 1 : 0;
                DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));
            }
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621))
            {
                int backdrop = (int)type;
                DwmSetWindowAttribute(hwnd, DwmwaSystemBackdropType, ref backdrop, sizeof(int));
            }
        }

        if (new WindowInteropHelper(window).Handle != 0)
            Apply();
        else
            window.SourceInitialized += (_, _) => Apply();
    }
}
