using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Donustur.UI.Services;

/// <summary>
/// Ensures only ONE instance of the application can run at a time.
/// If a second instance is launched:
///   1. Named mutex detects it is not the primary instance
///   2. The new instance signals the primary via a named pipe
///   3. The primary shows (activates) its existing main window
///   4. The secondary exits
/// Also handles pipe-based argument forwarding for direct file conversions.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The session id scopes the pipe like the mutex below, so another signed-in user's copy
    /// serves and reaches its own pipe.
    /// </summary>
    private static readonly string PipeName = "LDConverter_App_Pipe_" + System.Diagnostics.Process.GetCurrentProcess().SessionId;
    /// <summary>
    /// The "Local\\" prefix scopes the mutex to the current session, so another signed-in user can
    /// run their own copy.
    /// </summary>
    private const string MutexName = "Local\\LDConverter_SingleInstance_Mutex_v1";
    private const int SW_RESTORE = 9;

    private readonly Mutex _mutex;
    private CancellationTokenSource? _pipeCts;
    private readonly bool _ownsMutex;

    // P/Invoke for bringing existing window to the front
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    /// <summary>True when this is the first (primary) instance.</summary>
    public bool IsPrimaryInstance => _ownsMutex;

    /// <summary>Event fired (on the WPF thread) when a second instance signals to show the window.</summary>
    public event Action? ShowRequestReceived;

    /// <summary>Event fired (on the WPF thread) when a second instance passes files from context menu.</summary>
    public event Action<IReadOnlyList<string>>? FilesReceived;

    public SingleInstance()
    {
        // The mutex is not taken at construction. The WaitOne(0) below tries to take it without
        // blocking.
        _mutex = new Mutex(initiallyOwned: false, name: MutexName);
        try
        {
            // With a zero timeout the call returns at once. It is true only when no other process
            // in this session holds the mutex.
            _ownsMutex = _mutex.WaitOne(0, exitContext: false);
        }
        catch (AbandonedMutexException)
        {
            // A previous holder exited without releasing the mutex. The wait still grants
            // ownership to this process, so it becomes the primary.
            _ownsMutex = true;
        }
    }

    /// <summary>
    /// Call this AFTER WPF app startup to begin listening for signals from secondary instances.
    /// </summary>
    public void StartListening()
    {
        // Only the primary serves the pipe. A secondary would otherwise compete for the same pipe
        // name.
        if (!_ownsMutex) return;

        _pipeCts = new CancellationTokenSource();
        // The loop runs off the UI thread. The events it raises are marshalled back through the
        // WPF dispatcher.
        _ = Task.Run(ListenLoopAsync);
    }

    /// <summary>
    /// Static helper: notify the already-running primary instance to show its window.
    /// Call this from a secondary instance before exiting.
    /// </summary>
    public static void NotifyAndFocusPrimaryInstance(string[]? args = null)
    {
        try
        {
            // Bring existing window to front by enumerating processes
            using var currentProc = System.Diagnostics.Process.GetCurrentProcess();
            // This matches every other process with the same process name, and each match is
            // activated.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(currentProc.ProcessName)
                                  .Where(p => p.Id != currentProc.Id))
            {
                try
                {
                    // This grants the target process permission to take the foreground before its
                    // window is activated.
                    AllowSetForegroundWindow(p.Id);
                    var hWnd = p.MainWindowHandle;
                    if (hWnd != IntPtr.Zero)
                    {
                        // Restore a minimized window first. Otherwise it would take focus while
                        // staying minimized.
                        if (IsIconic(hWnd))
                            ShowWindow(hWnd, SW_RESTORE);
                        SetForegroundWindow(hWnd);
                    }
                }
                catch { /* ignore */ }
                finally { p.Dispose(); }
            }
        }
        catch { /* ignore */ }

        // Also signal via named pipe in case the STA window hasn't appeared yet
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // The client waits at most 400 ms. A timeout throws and is swallowed below, so this
            // launch exits without forwarding anything.
            client.Connect(timeout: 400);
            using var writer = new StreamWriter(client, Encoding.UTF8);
            if (args != null && args.Length > 0)
            {
                // The message is one line, for example args {"C:\\a.png", "D:\\b"} gives
                // "FILES|C:\\a.png|D:\\b". The listener splits it back on '|'.
                writer.WriteLine($"FILES|{string.Join("|", args)}");
            }
            else
            {
                // With no args, the primary only shows its window.
                writer.WriteLine("SHOW");
            }
            // Flush while the pipe is still open so the line reaches the server before the client
            // is disposed.
            writer.Flush();
        }
        catch { /* primary may not be listening yet – ignore */ }
    }

    /// <summary>
    /// Each connection gets a fresh server instance and carries one line. The loop then creates the
    /// next server.
    /// </summary>
    private async Task ListenLoopAsync()
    {
        while (!_pipeCts!.Token.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In);
                // Cancellation throws here. The catch below checks the token and leaves the loop.
                await server.WaitForConnectionAsync(_pipeCts.Token);
                using var reader = new StreamReader(server, Encoding.UTF8);
                string? msg = await reader.ReadLineAsync(_pipeCts.Token);

                if (!string.IsNullOrWhiteSpace(msg))
                {
                    // Handlers run on the WPF thread. If Application.Current is null, the message
                    // is dropped.
                    _ = System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                    {
                        if (msg.StartsWith("FILES|", StringComparison.Ordinal))
                        {
                            // This strips the 6-character "FILES|" prefix. Empty pieces and paths
                            // that no longer exist are dropped, so FilesReceived never gets an
                            // empty list.
                            var files = msg[6..].Split('|', StringSplitOptions.RemoveEmptyEntries)
                                               .Where(p => File.Exists(p) || Directory.Exists(p))
                                               .ToList();
                            if (files.Count > 0)
                            {
                                FilesReceived?.Invoke(files);
                            }
                        }
                        // This is raised for every non-blank message, including FILES and unknown
                        // text, so the window is also shown after files arrive.
                        ShowRequestReceived?.Invoke();
                    });
                }
            }
            catch
            {
                // After cancellation the loop stops. Other errors, such as a client dropping
                // mid-write, just start a new server.
                if (_pipeCts.Token.IsCancellationRequested) break;
                // Ignore individual client errors and keep server alive
            }
        }
    }

    public void Dispose()
    {
        // This cancels the pending connection wait, which ends the listen loop.
        _pipeCts?.Cancel();
        if (_ownsMutex)
        {
            // ReleaseMutex throws if the calling thread does not hold the mutex. The catch keeps
            // Dispose from failing in that case.
            try { _mutex.ReleaseMutex(); } catch { /* ignore */ }
        }
        _mutex.Dispose();
    }
}
