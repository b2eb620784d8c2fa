/*
 * Shows one small progress notification window per running job, stacked upward from the
 * bottom-right corner of the work area. A shared static list of open toasts is updated on Loaded
 * and Closed, and each change re-lays out every listed toast. Callers on any thread report
 * progress, then finish with SetCompleted or SetFailed. Both marshal onto the window's dispatcher,
 * mark the toast finished and start a 5.5-second auto-close timer. The close button requests
 * cancellation only while the toast is unfinished, and the copy and open-folder buttons act on
 * values stored by SetCompleted.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using Donustur.UI.Services;

namespace Donustur.UI.Windows;

public partial class ProgressToastWindow : Window
{
    /// <summary>
    /// A toast's position in this list sets its stacking slot, with index 0 sitting lowest on
    /// screen. It is changed only from the Loaded and Closed handlers.
    /// </summary>
    private static readonly List<ProgressToastWindow> ActiveToasts = new();
    /// <summary>
    /// Frozen once so this single shared brush can be assigned by every toast.
    /// </summary>
    private static readonly SolidColorBrush CompletedGreenBrush = CreateCompletedGreenBrush();
    private string? _firstOutputFile = null;
    private string? _copiedPayload = null;
    /// <summary>
    /// Set by SetCompleted or SetFailed. Once it is set, the close button no longer requests
    /// cancellation.
    /// </summary>
    private bool   _isCompletedOrFailed = false;
    private readonly Action? _onCancelRequested;
    private readonly DispatcherTimer _autoCloseTimer;

    public ProgressToastWindow(string initialTitle, Action? onCancelRequested = null)
    {
        InitializeComponent();
        Icon = AppIconProvider.GetWindowIcon();

        TitleText.Text = initialTitle;
        _onCancelRequested = onCancelRequested;
        // Started only on completion or failure, so a toast still in progress stays open until the
        // user closes it.
        _autoCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5.5) };
        _autoCloseTimer.Tick += (_, _) => Close();
        Loaded += (_, _) =>
        {
            // The Contains guard keeps a toast from taking two slots if Loaded is raised again.
            if (!ActiveToasts.Contains(this)) ActiveToasts.Add(this);
            RepositionAllToasts();
        };
        Closed += (_, _) =>
        {
            // The toast is removed and the rest restacked, so the toasts above slide down to fill
            // the gap.
            _autoCloseTimer.Stop();
            ActiveToasts.Remove(this);
            RepositionAllToasts();
        };
    }

    private static SolidColorBrush CreateCompletedGreenBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(16, 185, 129));
        brush.Freeze();
        return brush;
    }

    private static void RepositionAllToasts()
    {
        // screenTop actually holds the work area's bottom edge, since toasts stack upward from it.
        double screenRight = SystemParameters.WorkArea.Right;
        double screenTop = SystemParameters.WorkArea.Bottom;

        for (int i = 0; i < ActiveToasts.Count; i++)
        {
            var toast = ActiveToasts[i];
            toast.Left = screenRight - toast.Width - 15;
            // Slots are spaced Height-5 apart, so neighbouring toasts overlap by 5 units. For
            // example, with a work area bottom of 1040 and a Height of 100, i=0 gives Top
            // 1040-95-10=935 and i=1 gives 840.
            toast.Top = screenTop - ((i + 1) * (toast.Height - 5)) - 10;
        }
    }

    public void UpdateProgress(double percent, string? status = null)
    {
        // Once the dispatcher is shutting down, late reports from a worker are dropped instead of
        // being queued to a UI thread that will not run them.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;

        // On the UI thread the controls are set directly. Otherwise BeginInvoke queues the same
        // work without blocking the caller.
        if (Dispatcher.CheckAccess())
        {
            ProgressBar.Value = percent;
            // A blank status keeps the previous status text.
            if (!string.IsNullOrWhiteSpace(status))
                StatusText.Text = status;
        }
        else
        {
            Dispatcher.BeginInvoke(() =>
            {
                ProgressBar.Value = percent;
                if (!string.IsNullOrWhiteSpace(status))
                    StatusText.Text = status;
            });
        }
    }

    public void SetCompleted(IReadOnlyList<string> outputFiles, string? decodedText = null)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;

        if (Dispatcher.CheckAccess())
        {
            _isCompletedOrFailed = true;
            ProgressBar.Value = 100;
            ProgressBar.Foreground = CompletedGreenBrush;
            TitleText.Text = "✓ Dönüştürme Tamamlandı";

            // A decoded QR text takes precedence over file names for the status line, and it makes
            // ActionPanel visible even when there are no output files.
            if (!string.IsNullOrWhiteSpace(decodedText))
            {
                _copiedPayload = decodedText;
                // Clipboard access can fail while another process holds it; the status then drops
                // the copied note, and the button allows a retry.
                string copiedNote = " (Panoya kopyalandı)";
                try { System.Windows.Clipboard.SetText(decodedText); } catch { copiedNote = ""; }
                StatusText.Text = $"QR: {decodedText}{copiedNote}";
                CopyTextButton.Visibility = Visibility.Visible;
                ActionPanel.Visibility = Visibility.Visible;
            }
            else
            {
                // Trailing separators are trimmed so a folder path yields its last name:
                // "C:\out\imgs\" gives "imgs" rather than an empty string. A count of 0 takes the
                // count branch as well.
                StatusText.Text = outputFiles.Count == 1
                    ? System.IO.Path.GetFileName(outputFiles[0].TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar))
                    : $"{outputFiles.Count} öğe hazırlandı";
            }

            // With no outputs, the open-folder button is collapsed. The panel then stays hidden
            // unless a decoded text already showed it.
            if (outputFiles.Count > 0)
            {
                _firstOutputFile = outputFiles[0];
                ActionPanel.Visibility = Visibility.Visible;
            }
            else
                OpenFolderButton.Visibility = Visibility.Collapsed;
            _autoCloseTimer.Start();
        }
        else
        {
            // Runs the same steps as the branch above, later, on the UI thread.
            Dispatcher.BeginInvoke(() =>
            {
                _isCompletedOrFailed = true;
                ProgressBar.Value = 100;
                ProgressBar.Foreground = CompletedGreenBrush;
                TitleText.Text = "✓ Dönüştürme Tamamlandı";

                if (!string.IsNullOrWhiteSpace(decodedText))
                {
                    _copiedPayload = decodedText;
                    string copiedNote = " (Panoya kopyalandı)";
                    try { System.Windows.Clipboard.SetText(decodedText); } catch { copiedNote = ""; }
                    StatusText.Text = $"QR: {decodedText}{copiedNote}";
                    CopyTextButton.Visibility = Visibility.Visible;
                    ActionPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    StatusText.Text = outputFiles.Count == 1
                        ? System.IO.Path.GetFileName(outputFiles[0].TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar))
                        : $"{outputFiles.Count} öğe hazırlandı";
                }

                if (outputFiles.Count > 0)
                {
                    _firstOutputFile = outputFiles[0];
                    ActionPanel.Visibility = Visibility.Visible;
                }
                else
                    OpenFolderButton.Visibility = Visibility.Collapsed;
                _autoCloseTimer.Start();
            });
        }
    }

    public void SetFailed(string error)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;

        if (Dispatcher.CheckAccess())
        {
            _isCompletedOrFailed = true;
            TitleText.Text = "✕ İşlem Tamamlanamadı";
            TitleText.Foreground = Brushes.IndianRed;
            StatusText.Text = error;
            // Hidden rather than Collapsed keeps the bar's layout space, so the toast's contents
            // don't shift.
            ProgressBar.Visibility = Visibility.Hidden;
            _autoCloseTimer.Start();
        }
        else
        {
            Dispatcher.BeginInvoke(() =>
            {
                _isCompletedOrFailed = true;
                TitleText.Text = "✕ İşlem Tamamlanamadı";
                TitleText.Foreground = Brushes.IndianRed;
                StatusText.Text = error;
                ProgressBar.Visibility = Visibility.Hidden;
                _autoCloseTimer.Start();
            });
        }
    }

    /// <summary>
    /// Cancellation is requested only while the job is unfinished. Close always follows, and the
    /// Closed handler then restacks the remaining toasts.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        if (!_isCompletedOrFailed)
            _onCancelRequested?.Invoke();

        Close();
    }

    /// <summary>
    /// Retries the clipboard write. If it throws, the button text stays as it was so the user can
    /// try again.
    /// </summary>
    private void OnCopyTextClick(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_copiedPayload))
        {
            try
            {
                System.Windows.Clipboard.SetText(_copiedPayload);
                CopyTextButton.Content = "✓ Kopyalandı";
            }
            catch { }
        }
    }

    /// <summary>
    /// Only the first output file is revealed, and the toast closes whether or not a path was
    /// stored.
    /// </summary>
    private void OnOpenFolderClick(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_firstOutputFile))
            DesktopGeometry.RevealInExplorer(_firstOutputFile);

        Close();
    }
}
