using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Donustur.UI.Services;

/// <summary>Explorer and the cursor: the desktop facts the windows and the drag wheel need.</summary>
public static class DesktopGeometry
{
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    /// <summary>Opens Explorer with the file or folder selected; nothing when it no longer exists.</summary>
    public static void RevealInExplorer(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return;
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{Path.GetFullPath(path)}\"") { UseShellExecute = false });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Without Explorer (a shell replacement) there is nothing to show it in.
        }
    }

    /// <summary>The cursor in screen pixels (not WPF's device-independent units).</summary>
    public static System.Windows.Point GetCursorPosition()
    {
        GetCursorPos(out var point);
        return new System.Windows.Point(point.X, point.Y);
    }
}
