using System;
using System.Linq;
using System.ComponentModel; using System.Collections; using System.Collections.Generic; using System.Windows; using System.Windows.Threading; using Microsoft.Win32; using Donustur.Core.Models; using Donustur.Core.Services; using Donustur.Engine; using Donustur.UI.Services; using Donustur.UI.Windows; using System.Windows.Controls; using System.Windows.Threading;

namespace Donustur.UI;

/// <summary>
/// Uygulama yaşam döngüsünü (Tepsi barı, Kuyruk Oturum Yönetimi, Çift tıklama Küreselliğini ve Anında Sihirbaz Önizlemesini) devasa bir orkestrasyon olarak yönetir.
/// </summary>
public partial class App : Application
{
    private SingleInstance? _singleInstance;
    private PreferencesStore? _preferencesStore;
    private HistoryStore? _historyStore;
    private ConversionDispatcher? _dispatcher;
    private GlobalDragController? _dragController;
    private TrayHost? _trayHost;
    
    // Arka planda açık tutulan Ana Pencere sürekliliği referansı (Ölürken bitik kalmasın, sadece gizle prensibiyle bağlı)
    private MainWindow? _mainWindow;
    private bool _isExiting = false;

    /// <summary>
    /// Only the primary instance gets past the first check; everything after it assumes the
    /// single-instance guard is held and listening, so service construction must stay below it.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // 1. Tek Seferlik Örnek Korunumu (Double-Launch Prevention Layer)
        _singleInstance = new SingleInstance();
        // A second launch passes its arguments to the running copy and exits at once, before any
        // windows or services are created.
        if (!_singleInstance.IsPrimaryInstance)
        {
            // Yinelenen ek başlatmalarda argümanları Birincil örneğe iletip onu öne çıkartıyoruz
            SingleInstance.NotifyAndFocusPrimaryInstance(e.Args);
            _singleInstance.Dispose();
            Environment.Exit(0);
            return;
        }
        
        base.OnStartup(e);

        // 2. ÖLÜMCÜL İSTİSNA YAKALAYICI (Global Exception Handler Mimarisi)
        // WPF dispatcher üzerinde yakalanmayan istisnaları dinler.
        // Uygulamayı cansız bırakmayıp ekranda uyarı sunmak ve hayatiyetini geri getirmek temel!
        this.DispatcherUnhandledException += (s, args) =>
        {
            // Marking the exception handled keeps the app running after the message is shown.
            args.Handled = true; // Uygulamayı ayakta tut, işletim sisteminin çökme ekranını gösterme.
            MessageBox.Show($"Beklenmeyen bir hata oluştu:\n{args.Exception.Message}", "LD Converter", MessageBoxButton.OK, MessageBoxImage.Warning);
        };

        // Arka plan Task hataları da gözlemlendi olarak işaretleniyor
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) =>
        {
            args.SetObserved();
        };

        // Diğer örneklerden gelen istekleri dinlemeye başla
        _singleInstance.StartListening();
        _singleInstance.ShowRequestReceived += BringMainWindowToFront;
        // Files from another launch go straight to the main window; if it is not yet created they
        // are dropped.
        _singleInstance.FilesReceived += (files) => _mainWindow?.SetSelectedFiles(files);

        // 2. Servislerin Klinik Başlatılması
        _preferencesStore = new PreferencesStore();
        _historyStore = new HistoryStore();
        _dispatcher = new ConversionDispatcher(_preferencesStore.Current, _historyStore);

        // 3. Küresel Sürükle Bırak Dinleyici Bağlantısı ve Sihirbaz Aracı (Wheel) Eşleşmesi
        // Sihirbaz aracına bırakılan dosyalar HandleWheelDroppedFiles'a iletilir.
        _dragController = new GlobalDragController(_preferencesStore, HandleWheelDroppedFiles);

        // 4. Sistem Tepsisinin Asılması
        _trayHost = new TrayHost(_preferencesStore, 
           openMainWindow: BringMainWindowToFront,
           openSettings: OpenSettingsWindow,
           exitApp: ExitApplication);
        
        // Tepsi durumunu her tercih değişikliğinde güncelliyoruz
        _preferencesStore.Changed += (p) => _trayHost.UpdateStatus();

        // Ana Pencereyi Oluştur
        _mainWindow = new MainWindow(_preferencesStore, _historyStore, _dispatcher, ExitApplication);

        // Komut satırından geçerli dosya/klasör geldiyse ana pencereye aktar
        if (e.Args.Length > 0)
        {
            // Only arguments that exist as a file or a folder are kept; if none are valid, the
            // main window opens with no selection.
            var validArgs = e.Args.Where(p => System.IO.File.Exists(p) || System.IO.Directory.Exists(p)).ToList();
            if (validArgs.Count > 0)
            {
                _mainWindow.SetSelectedFiles(validArgs);
            }
        }
        _mainWindow.Show();
    }

    private void BringMainWindowToFront()
    {
        if (_mainWindow == null) return;
        
        // EĞER EKRANDA HİÇ YOKSA (Show Edilmemişse), ŞİMDİ İLK KEZ KULLANICI KARŞISINA ÇIKSIN!
        if (!_mainWindow.IsVisible) _mainWindow.Show();

        if (_mainWindow.WindowState == WindowState.Minimized)
            _mainWindow.WindowState = WindowState.Normal;
            
        // Setting Topmost and then clearing it right after Activate lifts the window above other
        // apps without leaving it pinned on top.
        _mainWindow.Topmost = true; // Pencereyi geçici olarak en üste alıp öne çıkmasını sağlar
        _mainWindow.Activate();
        _mainWindow.Topmost = false; // Ardından normal katmana geri döner
        _mainWindow.Focus();
    }
    
    private void OpenSettingsWindow()
    {
        if (_preferencesStore == null) return;
        var settingsWin = new Windows.SettingsWindow(_preferencesStore);
        // Eğer Ana Pencere açıksa bağla
        if (_mainWindow != null && _mainWindow.IsVisible)
        {
            settingsWin.Owner = _mainWindow;
        }
        settingsWin.ShowDialog();
    }

    /// <summary>
    /// Sihirbaz (Wheel) aracına bırakılan dosyaları ana pencereyi açmadan arka planda dönüştürür.
    /// </summary>
    private async void HandleWheelDroppedFiles(ToolChoice choice, System.Collections.Generic.IReadOnlyList<string> files)
    {
        // Nothing happens for an empty drop or when the services are missing, so no popup is shown
        // with nothing to convert.
        if (_dispatcher == null || _preferencesStore == null || files.Count == 0) return;

        // The token source lives until the method returns; the popup's cancel button calls Cancel
        // on it, so a cancel after this point has no effect.
        using var cts = new System.Threading.CancellationTokenSource();
        
        var toast = new ProgressToastWindow($"{choice.DisplayName} Dönüştürülüyor...", onCancelRequested: () => cts.Cancel());
        toast.Show();

        // Progress captures the UI context it was created on, so the popup is updated on the UI
        // thread while the conversion reports from the background.
        var progress = new Progress<double>(val =>
        {
            toast.UpdateProgress(val, $"{choice.DisplayName} işleniyor (%{val:F0})...");
        });

        var task = new ConversionTask
        {
            InputFiles = files,
            TargetActionId = choice.Id,
            TargetDisplayName = choice.DisplayName,
            Options = new ConversionOptions { ImageQuality = _preferencesStore.Current.DefaultImageQuality }
        };

        var result = await _dispatcher.ExecuteTaskAsync(task, _preferencesStore.Current, progress, cts.Token);

        if (result.Success)
        {
            // Only the QR reading action puts its result in the task's status message, so only
            // that action passes the text on to the popup.
            var statusMessage = choice.Id == "qr_read" ? task.CurrentStatusMessage : null;
            toast.SetCompleted(result.OutputFiles, statusMessage);

            if (_preferencesStore.Current.SoundEffectsEnabled)
                SoundFeedback.PlaySuccess();

            // When output was produced, only the first output file is revealed, even if there are
            // several.
            if (_preferencesStore.Current.AutoOpenOutputFolder && result.OutputFiles.Count > 0)
                DesktopGeometry.RevealInExplorer(result.OutputFiles[0]);
        }
        else
        {
            toast.SetFailed(result.ErrorMessage ?? "İşlem başarısız oldu.");
        }
    }

    private void ExitApplication()
    {
        // ExitApplication can be reached from the tray menu and from the main window, so this flag
        // makes a second call a no-op instead of disposing twice.
        if (_isExiting) return;
        _isExiting = true;

        _dragController?.Dispose();
        _dragController = null;
        _trayHost?.Dispose();
        _trayHost = null;
        _singleInstance?.Dispose();
        _singleInstance = null;
            
        this.Shutdown();
        // Shutdown only queues the exit through the dispatcher; forcing the process to end right
        // after makes sure it terminates even if windows or background work would keep it alive.
        System.Environment.Exit(0); // Donmamak için kapatmayı zorla
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // These fields are still set when the app closes without ExitApplication, and are already
        // null after it, so each object is disposed once either way.
        _dragController?.Dispose();
        _trayHost?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
