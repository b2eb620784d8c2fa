using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Donustur.Core.Catalog;
using Donustur.Core.Math;
using Donustur.Core.Models;
using Donustur.Core.Services;
using Donustur.UI.Controls;

namespace Donustur.UI.Services;

/// <summary>
/// Watches for a left-button drag made anywhere with the configured modifier key held and opens a
/// topmost, transparent overlay with the radial wheel under the cursor. Dropping files on a segment
/// hands that choice and the files to the callback; leaving, releasing with no files over it, or
/// dropping on the hub closes the overlay with nothing done.
/// </summary>
public sealed class GlobalDragController : IDisposable
{
    private const int VkLeftButton = 0x01;
    private const int VkEscape = 0x1B;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    private readonly PreferencesStore _preferencesStore;
    private readonly Action<ToolChoice, IReadOnlyList<string>> _onWheelDrop;
    private readonly DispatcherTimer _timer;

    private Point? _pressPoint;
    // Set once the wheel opened for the current press, so it does not open again until release.
    private bool _pressHandled;
    private AppPreferences? _dragPreferences;
    private Window? _overlay;
    private RadialWheelControl? _wheel;
    private IReadOnlyList<string> _files = Array.Empty<string>();

    public GlobalDragController(PreferencesStore preferencesStore, Action<ToolChoice, IReadOnlyList<string>> onWheelDrop)
    {
        _preferencesStore = preferencesStore;
        _onWheelDrop = onWheelDrop;
        // Another program owns the drag, so its start can only be seen by polling the input state.
        _timer = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(40) };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    private static bool IsKeyDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    private static int ModifierKey(string modifier) => modifier switch
    {
        "Ctrl" => 0x11,
        "Alt" => 0x12,
        _ => 0x10
    };

    private void OnTick(object? sender, EventArgs e)
    {
        if (!IsKeyDown(VkLeftButton))
        {
            _pressPoint = null;
            _pressHandled = false;
            // Files released over the wheel leave the button up before their Drop arrives, which closes it then.
            if (_files.Count == 0) CloseOverlay();
            return;
        }
        if (_overlay != null || _pressHandled) return;

        var cursor = DesktopGeometry.GetCursorPosition();
        if (_pressPoint is not Point press)
        {
            _pressPoint = cursor;
            return;
        }

        // Read at the start of each drag, so a change in Settings or the tray applies to the next one.
        var preferences = _preferencesStore.Current;
        if (!preferences.Enabled || !IsKeyDown(ModifierKey(preferences.DragModifier))) return;
        if (System.Math.Abs(cursor.X - press.X) < SystemParameters.MinimumHorizontalDragDistance &&
            System.Math.Abs(cursor.Y - press.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        _pressHandled = true;
        OpenOverlay(preferences, cursor);
    }

    private void OpenOverlay(AppPreferences preferences, Point cursor)
    {
        _dragPreferences = preferences;
        double scale = preferences.WheelScale > 0 ? preferences.WheelScale : 1.0;
        _wheel = new RadialWheelControl { LayoutTransform = new ScaleTransform(scale, scale) };
        _wheel.HoverChanged += index =>
        {
            if (index >= 0 && _dragPreferences?.SoundEffectsEnabled == true) SoundFeedback.PlayTick();
        };

        _overlay = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            // Almost transparent rather than transparent: fully clear pixels take no drops.
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            ResizeMode = ResizeMode.NoResize,
            AllowDrop = true,
            SizeToContent = SizeToContent.WidthAndHeight,
            Content = _wheel
        };
        _overlay.DragEnter += OnOverlayDragEnter;
        _overlay.DragOver += OnOverlayDragOver;
        _overlay.DragLeave += OnOverlayDragLeave;
        _overlay.Drop += OnOverlayDrop;

        // The cursor is in screen pixels; the window is placed in device-independent units.
        var dpi = VisualTreeHelper.GetDpi(_overlay);
        _overlay.Left = cursor.X / dpi.DpiScaleX - _wheel.Width * scale / 2;
        _overlay.Top = cursor.Y / dpi.DpiScaleY - _wheel.Height * scale / 2;
        _overlay.Show();
    }

    private void OnOverlayDragEnter(object sender, DragEventArgs e)
    {
        if (_wheel != null && e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
        {
            _files = files;
            _wheel.Choices = FormatCatalog.GetChoicesForFiles(files);
            _wheel.FileCount = files.Length;
            _wheel.FileSummary = files.Length == 1
                ? Path.GetFileName(files[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                : $"{files.Length} öğe";
        }
        OnOverlayDragOver(sender, e);
    }

    private void OnOverlayDragOver(object sender, DragEventArgs e)
    {
        int index = HitTest(e);
        if (_wheel != null) _wheel.HoveredIndex = index;
        e.Effects = index >= 0 ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>The segment under the drag, or -1 over the hub, outside the ring, or with no files.</summary>
    private int HitTest(DragEventArgs e)
    {
        if (_wheel == null || _files.Count == 0) return -1;
        // GetPosition is in the wheel's own coordinates, before its scale.
        var position = e.GetPosition(_wheel);
        return WheelMath.GetSegmentIndexAt(
            position.X - _wheel.Width / 2, position.Y - _wheel.Height / 2,
            _wheel.Choices.Count, _wheel.InnerRadius, _wheel.OuterRadius + 10);
    }

    private void OnOverlayDragLeave(object sender, DragEventArgs e)
    {
        if (_overlay == null) return;
        // Moving between the window and the wheel inside it raises DragLeave too; only leaving the
        // window's bounds (or cancelling the drag) closes it.
        var position = _overlay.PointFromScreen(DesktopGeometry.GetCursorPosition());
        if (position.X < 0 || position.Y < 0 || position.X >= _overlay.ActualWidth || position.Y >= _overlay.ActualHeight || IsKeyDown(VkEscape))
            _overlay.Dispatcher.BeginInvoke(CloseOverlay);
    }

    private void OnOverlayDrop(object sender, DragEventArgs e)
    {
        int index = HitTest(e);
        var choice = _wheel != null && index >= 0 && index < _wheel.Choices.Count ? _wheel.Choices[index] : null;
        var files = _files;
        e.Handled = true;
        // Posted, so the overlay is not closed inside its own drop and the program the files came
        // from is released at once.
        _timer.Dispatcher.BeginInvoke(() =>
        {
            CloseOverlay();
            if (choice != null) _onWheelDrop(choice, files);
        });
    }

    private void CloseOverlay()
    {
        if (_overlay == null) return;
        var overlay = _overlay;
        _overlay = null;
        _wheel = null;
        _files = Array.Empty<string>();
        overlay.Close();
    }

    public void Dispose()
    {
        _timer.Stop();
        CloseOverlay();
    }
}
