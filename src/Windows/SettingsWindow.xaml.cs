/*
 * Shows the app's preferences in a settings window, checks for external conversion tools and saves
 * the user's choices back to the preferences store. When the window loads, LoadValues fills every
 * control from the store, then runs tool detection on a worker thread and posts the status texts
 * back to the UI thread. The browse and install handlers for external tools save their path at
 * once and call LoadValues again. Run-at-startup is kept in the current user's registry Run key
 * and written as soon as its checkbox is toggled. Every other choice is written only by the Save
 * button, which copies the controls into the preferences and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Donustur.Core.Models;
using Donustur.Core.Services;
using Donustur.Engine.Archives;
using Donustur.Engine.Documents;
using Donustur.Engine.Media;
using Donustur.UI.Services;
using Microsoft.Win32;

namespace Donustur.UI.Windows
{
    /// <summary>Settings page: drag modifier, wheel scale, sounds, output mode, startup and engine status.</summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Registry key, under the current user hive, whose values name programs to launch at
        /// sign-in.
        /// </summary>
        private const string StartupRunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Name of the value under the Run key; its presence alone decides the startup checkbox.
        /// </summary>
        private const string AppName = "LDConverter";

        private readonly PreferencesStore _preferencesStore;
        /// <summary>
        /// Kept apart from the stored preferences because OnSaveClick writes it back, so a Pandoc
        /// path picked or installed in this window survives the final save.
        /// </summary>
        private string _customPandocPath;

        public SettingsWindow(PreferencesStore preferencesStore)
        {
            InitializeComponent();
            _preferencesStore = preferencesStore;
            Icon = AppIconProvider.GetWindowIcon();
            DwmBackdrop.ApplyFluentBackdrop(this, DwmBackdrop.BackdropType.MainWindow, true);
            // Defers loading until the window is shown, so the named controls exist before they
            // are filled and tool detection starts only then.
            Loaded += (_, _) => LoadValues();
        }

        /// <summary>
        /// Also called after every browse or install action, so it resets each control from the
        /// store's current preferences and drops any unsaved edits made in the window.
        /// </summary>
        private void LoadValues()
        {
            AppPreferences prefs = _preferencesStore.Current;
            _customPandocPath = prefs.CustomPandocPath;

            EnableWheelCheck.IsChecked = prefs.Enabled;

            // Picks the combo item whose text equals the stored modifier, ignoring case.
            foreach (object entry in ModifierCombo.Items)
            {
                if (entry is ComboBoxItem item && string.Equals(item.Content.ToString(), prefs.DragModifier, StringComparison.OrdinalIgnoreCase))
                {
                    ModifierCombo.SelectedItem = item;
                    break;
                }
            }
            // An empty or unknown stored modifier matches no item, so the first entry is used.
            if (ModifierCombo.SelectedItem == null)
            {
                ModifierCombo.SelectedIndex = 0;
            }

            // Stored values outside the slider ranges are clamped, e.g. a wheel scale of 2.0 shows
            // as 1.40x and an image quality of 10 shows as %20.
            ScaleSlider.Value = Math.Clamp(prefs.WheelScale, 0.8, 1.4);
            ScaleValueLabel.Text = $"{ScaleSlider.Value:0.00}x";

            QualitySlider.Value = Math.Clamp(prefs.DefaultImageQuality, 20, 100);
            QualityValueLabel.Text = $"%{QualitySlider.Value:F0}";

            SoundCheck.IsChecked = prefs.SoundEffectsEnabled;
            MinimizeToTrayCheck.IsChecked = prefs.MinimizeToTray;
            AutoOpenCheck.IsChecked = prefs.AutoOpenOutputFolder;
            RunAtStartupCheck.IsChecked = IsStartupEnabled();

            // Index 0 stands for "SameAsSource", and any unrecognised mode also falls to it;
            // OnSaveClick uses the same index mapping in reverse.
            OutputModeCombo.SelectedIndex = prefs.OutputDirectoryMode switch
            {
                "Desktop" => 1,
                "Custom" => 2,
                _ => 0
            };
            CustomFolderText.Text = prefs.CustomOutputDirectory;
            CustomFolderPanel.Visibility = OutputModeCombo.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;

            LibreOfficeStatusText.Text = "ℹ Kontrol ediliyor...";
            FfmpegStatusText.Text = "ℹ Kontrol ediliyor...";
            PandocStatusText.Text = "ℹ Kontrol ediliyor...";
            // Shown at once without waiting for detection; the UI-thread callback below replaces
            // it with a text that depends on whether 7-Zip is found.
            NativeEnginesStatusText.Text = "✓ Magick.NET, PdfPig ve SharpCompress hazır";

            // Detection runs off the UI thread so the window stays responsive; it reads prefs and
            // _customPandocPath as they were when this call started.
            System.Threading.Tasks.Task.Run(() =>
            {
                var officeEngine = new OfficeDocumentEngine(prefs.CustomLibreOfficePath, _customPandocPath);
                bool officeAvailable = officeEngine.IsAvailable;
                // The executable path is resolved only when the engine reports itself available,
                // otherwise it stays null.
                string sofficePath = officeAvailable ? officeEngine.ResolveSofficePath() : null;

                var mediaEngine = new MediaEngine(prefs.CustomFfmpegPath);
                bool mediaAvailable = mediaEngine.IsAvailable;
                string ffmpegPath = mediaAvailable ? mediaEngine.ResolveFfmpegPath() : null;

                var pandocEngine = new PandocEngine(_customPandocPath);
                bool pandocAvailable = pandocEngine.IsAvailable;
                string pandocPath = pandocAvailable ? pandocEngine.ResolvePandocPath() : null;
                // The PDF engine is only looked up when Pandoc is present; a null result leaves
                // the status text without the PDF suffix.
                string pdfEngine = pandocAvailable ? pandocEngine.ResolvePdfEngine() : null;

                // Looked up whether or not the other tools were found; null selects the shorter
                // message.
                string sevenZipPath = ArchiveEngine.Resolve7ZipPath();

                // Control properties must be set on the window's dispatcher thread, so all results
                // are applied in one posted callback.
                Dispatcher.BeginInvoke(() =>
                {
                    if (officeAvailable)
                    {
                        LibreOfficeStatusText.Text = $"✓ Hazır ({sofficePath})";
                        LibreOfficeStatusText.Foreground = Brushes.LightGreen;
                    }
                    else
                    {
                        LibreOfficeStatusText.Text = "ℹ Kurulu değil (TXT/DOCX/HTML/PDF yerel motoru aktif; PPTX/XLSX için LibreOffice seçilebilir)";
                        LibreOfficeStatusText.Foreground = Brushes.Khaki;
                    }

                    if (mediaAvailable)
                    {
                        FfmpegStatusText.Text = $"✓ Hazır ({ffmpegPath})";
                        FfmpegStatusText.Foreground = Brushes.LightGreen;
                        // The install button is only offered while FFmpeg is missing.
                        InstallFfmpegBtn.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        FfmpegStatusText.Text = "✕ Bulunamadı (Video & ses dönüşümleri için FFmpeg gereklidir)";
                        FfmpegStatusText.Foreground = Brushes.IndianRed;
                        InstallFfmpegBtn.Visibility = Visibility.Visible;
                    }

                    if (pandocAvailable)
                    {
                        string pdfInfo = pdfEngine != null ? $" [PDF Motoru: {pdfEngine}]" : "";
                        PandocStatusText.Text = $"✓ Hazır ({pandocPath}){pdfInfo}";
                        PandocStatusText.Foreground = Brushes.LightGreen;
                        InstallPandocBtn.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        PandocStatusText.Text = "ℹ Kurulu değil (Markdown & LaTeX denklem dönüşümleri için kurabilirsiniz)";
                        PandocStatusText.Foreground = Brushes.Khaki;
                        InstallPandocBtn.Visibility = Visibility.Visible;
                    }

                    NativeEnginesStatusText.Text = sevenZipPath != null
                        ? $"✓ Magick.NET, PdfPig, SharpCompress ve 7-Zip ({sevenZipPath}) hazır"
                        : "✓ Magick.NET, PdfPig ve SharpCompress hazır (ZIP, TAR.GZ, Görsel, PDF, DOCX, QR)";
                });
            });
        }

        private void OnScaleSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The ValueChanged event can fire while the XAML is still being loaded, before the
            // label field is assigned, hence the null check.
            if (ScaleValueLabel != null)
            {
                ScaleValueLabel.Text = $"{e.NewValue:0.00}x";
            }
        }

        private void OnQualitySliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (QualityValueLabel != null)
            {
                QualityValueLabel.Text = $"%{e.NewValue:F0}";
            }
        }

        private void OnOutputModeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Same load-time guard as for the slider labels; only index 2 (Custom) shows the
            // folder picker.
            if (CustomFolderPanel != null)
            {
                CustomFolderPanel.Visibility = OutputModeCombo.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Dönüştürülen Dosyaların Kaydedileceği Klasörü Seçin"
            };

            if (dialog.ShowDialog() == true)
            {
                // Only updates the text box; the folder is stored when Save is clicked.
                CustomFolderText.Text = dialog.FolderName;
            }
        }

        private void OnBrowseLibreOfficeClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "soffice.exe|soffice.exe|Tüm Dosyalar (*.*)|*.*",
                Title = "LibreOffice soffice.exe dosyasını seçin"
            };

            if (dialog.ShowDialog() == true)
            {
                // Saved at once rather than on Save, then LoadValues re-runs detection so the
                // status reflects the chosen file.
                var prefs = _preferencesStore.Current;
                prefs.CustomLibreOfficePath = dialog.FileName;
                _preferencesStore.Save(prefs);
                LoadValues();
            }
        }

        private void OnBrowseFfmpegClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "ffmpeg.exe|ffmpeg.exe|Tüm Dosyalar (*.*)|*.*",
                Title = "FFmpeg ffmpeg.exe dosyasını seçin"
            };

            if (dialog.ShowDialog() == true)
            {
                var prefs = _preferencesStore.Current;
                prefs.CustomFfmpegPath = dialog.FileName;
                _preferencesStore.Save(prefs);
                LoadValues();
            }
        }

        /// <summary>
        /// The button is disabled for the whole download so a second click cannot start a second
        /// install.
        /// </summary>
        private async void OnInstallFfmpegClick(object sender, RoutedEventArgs e)
        {
            InstallFfmpegBtn.IsEnabled = false;
            FfmpegStatusText.Text = "📥 FFmpeg indiriliyor ve kuruluyor...";
            FfmpegStatusText.Foreground = Brushes.Khaki;

            var progress = new System.Progress<string>(msg =>
            {
                // Installer messages replace the status text on the UI thread while the install
                // runs.
                Dispatcher.BeginInvoke(() => FfmpegStatusText.Text = msg);
            });

            // The installer is given an engine built from the current custom path; a null result
            // leaves the stored path unchanged.
            string path = await FfmpegInstaller.EnsureOrInstallFfmpegAsync(new MediaEngine(_preferencesStore.Current.CustomFfmpegPath), progress);
            if (path != null)
            {
                var pref = _preferencesStore.Current;
                pref.CustomFfmpegPath = path;
                _preferencesStore.Save(pref);
            }

            InstallFfmpegBtn.IsEnabled = true;
            // Re-enabling comes before the reload, and LoadValues re-checks all tools so the
            // status and button visibility reflect the outcome.
            LoadValues();
        }

        private void OnBrowsePandocClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "pandoc.exe|pandoc.exe|Tüm Dosyalar (*.*)|*.*",
                Title = "Pandoc pandoc.exe dosyasını seçin"
            };

            if (dialog.ShowDialog() == true)
            {
                // Updates the field as well as the store, so the path is not overwritten by the
                // old field value when Save is clicked.
                _customPandocPath = dialog.FileName;
                var prefs = _preferencesStore.Current;
                prefs.CustomPandocPath = dialog.FileName;
                _preferencesStore.Save(prefs);
                LoadValues();
            }
        }

        private async void OnInstallPandocClick(object sender, RoutedEventArgs e)
        {
            InstallPandocBtn.IsEnabled = false;
            PandocStatusText.Text = "📥 Pandoc indiriliyor ve kuruluyor...";
            PandocStatusText.Foreground = Brushes.Khaki;

            var progress = new System.Progress<string>(msg =>
            {
                Dispatcher.BeginInvoke(() => PandocStatusText.Text = msg);
            });

            // Mirrors the FFmpeg install flow, but also updates _customPandocPath so a later Save
            // keeps the new path.
            string path = await PandocInstaller.EnsureOrInstallPandocAsync(new PandocEngine(_customPandocPath), progress);
            if (path != null)
            {
                _customPandocPath = path;
                var pref = _preferencesStore.Current;
                pref.CustomPandocPath = path;
                _preferencesStore.Save(pref);
            }

            InstallPandocBtn.IsEnabled = true;
            LoadValues();
        }

        private void OnStartupToggle(object sender, RoutedEventArgs e)
        {
            // Applied to the registry immediately, independent of the Save button; an unset (null)
            // checkbox counts as off.
            SetStartupEnabled(RunAtStartupCheck.IsChecked == true);
        }

        private static bool IsStartupEnabled()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StartupRunKey, false);
                // A missing key or value gives false; the value's content is not compared with the
                // running executable.
                return key?.GetValue(AppName) != null;
            }
            catch
            {
                // Any registry access failure is reported as not enabled.
                return false;
            }
        }

        private static void SetStartupEnabled(bool enable)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StartupRunKey, writable: true);
                // If the Run key cannot be opened, nothing is changed.
                if (key == null)
                {
                    return;
                }

                if (enable)
                {
                    string exePath = Environment.ProcessPath ?? string.Empty;
                    // The path is wrapped in quotes so a location containing spaces is read as one
                    // command.
                    key.SetValue(AppName, $"\"{exePath}\"");
                }
                else
                {
                    // Deleting a value that is not there is allowed, so turning startup off twice
                    // does nothing more.
                    key.DeleteValue(AppName, throwOnMissingValue: false);
                }
            }
            catch
            {
            }
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            AppPreferences prefs = _preferencesStore.Current;
            prefs.Enabled = EnableWheelCheck.IsChecked == true;

            // Falls back to "Shift" when no combo item is selected.
            prefs.DragModifier = (ModifierCombo.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "Shift";
            // Rounded to two decimals, e.g. a slider value of 1.2345 is stored as 1.23; quality is
            // rounded to a whole number, e.g. 74.6 becomes 75.
            prefs.WheelScale = Math.Round(ScaleSlider.Value, 2);
            prefs.DefaultImageQuality = (int)Math.Round(QualitySlider.Value);
            prefs.SoundEffectsEnabled = SoundCheck.IsChecked == true;
            prefs.MinimizeToTray = MinimizeToTrayCheck.IsChecked == true;
            prefs.AutoOpenOutputFolder = AutoOpenCheck.IsChecked == true;
            // Recorded in the preferences too, although the registry was already updated when the
            // checkbox was toggled.
            prefs.RunAtStartup = RunAtStartupCheck.IsChecked == true;
            prefs.CustomPandocPath = _customPandocPath;

            prefs.OutputDirectoryMode = OutputModeCombo.SelectedIndex switch
            {
                1 => "Desktop",
                2 => "Custom",
                _ => "SameAsSource"
            };
            // Trimmed so stray spaces around a typed path are not stored; it is saved whatever the
            // output mode.
            prefs.CustomOutputDirectory = CustomFolderText.Text.Trim();

            _preferencesStore.Save(prefs);
            Close();
        }
    }
}
