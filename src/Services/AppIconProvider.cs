using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Donustur.UI.Services;

/// <summary>
/// The program's icons. No artwork ships with the program, so the system's application icon
/// stands in for both the windows and the tray.
/// </summary>
public static class AppIconProvider
{
    private static ImageSource? _windowIcon;

    public static ImageSource GetWindowIcon()
    {
        if (_windowIcon == null)
        {
            var source = Imaging.CreateBitmapSourceFromHIcon(
                System.Drawing.SystemIcons.Application.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Frozen so every window can share it.
            source.Freeze();
            _windowIcon = source;
        }
        return _windowIcon;
    }

    public static System.Drawing.Icon GetTrayIcon() => System.Drawing.SystemIcons.Application;
}
