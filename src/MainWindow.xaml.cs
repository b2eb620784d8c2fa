/*
 * Code-behind for the main window, connecting its controls to a preferences store, a history store
 * and a conversion dispatcher. Paths come in by drag and drop or file and folder dialogs, and
 * always pass through SetSelectedFiles. That method keeps only paths that exist, removes
 * case-insensitive duplicates, draws the list rows and the format chips offered by FormatCatalog,
 * and measures the total size on a pool thread. Starting a conversion turns the selection and the
 * checked chip into a ConversionTask and runs it with progress reporting and a cancellation source
 * that the cancel button and window closing can signal. The tools tab runs QR generation and
 * reading directly, and runs merge and archive jobs through the same dispatcher without progress
 * or cancellation. Change events from either store are marshalled onto the UI thread to refresh
 * the status indicator or redraw the history list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Donustur.Core.Catalog;
using Donustur.Core.Models;
using Donustur.Core.Services;
using Donustur.Core.Utils;
using Donustur.Core.Transactions;
using Donustur.Engine;
using Donustur.Engine.Media;
using Donustur.Engine.Qr;
using Donustur.UI.Services;

namespace Donustur.UI
{
    public partial class MainWindow : Window
    {
        private readonly PreferencesStore _preferencesStore;
        private readonly HistoryStore _historyStore;
        private readonly ConversionDispatcher _dispatcher;
        /// <summary>
        /// Called on a real close instead of shutting the application down directly, when the
        /// creator supplies it; see OnWindowClosing.
        /// </summary>
        private readonly Action? _onExitRequested;

        /// <summary>
        /// Only SetSelectedFiles replaces this list, and it holds only paths that existed when
        /// filtered, with no case-insensitive duplicates. The remove button and
        /// OnClearSelectionClick change it in place.
        /// </summary>
        private List<string> _selectedFiles = new();
        /// <summary>
        /// Set only by a format chip's Checked handler and reset to null when the selection is
        /// cleared. RebuildFormatChips reads its Id to re-check the same tool after the selection
        /// changes.
        /// </summary>
        private ToolChoice? _selectedTool;
        /// <summary>
        /// Cancellation source for the main conversion started from the convert view. It is
        /// replaced on each start and signalled by the cancel button and by a closing that exits.
        /// </summary>
        private CancellationTokenSource? _activeCts;

        public MainWindow(PreferencesStore preferencesStore, HistoryStore historyStore, ConversionDispatcher dispatcher, Action? onExitRequested = null)
        {
            // Must run before anything below, because the named elements used here, such as
            // HeaderLogoImage, are created by loading the XAML.
            InitializeComponent();
            _preferencesStore = preferencesStore;
            _historyStore = historyStore;
            _dispatcher = dispatcher;
            _onExitRequested = onExitRequested;

            // The same icon source is used as the window icon and as the header logo.
            var iconSource = AppIconProvider.GetWindowIcon();
            Icon = iconSource;
            HeaderLogoImage.Source = iconSource;

            DwmBackdrop.ApplyFluentBackdrop(this, DwmBackdrop.BackdropType.MainWindow, true);

            // Draws the indicator once from the current preferences; after this, only the Changed
            // subscription on the next line keeps it up to date.
            UpdateWheelStatusDisplay();
            // Dispatcher.Invoke runs each refresh on the window's thread whatever thread raises
            // Changed, and blocks the raiser until the refresh has finished.
            _preferencesStore.Changed += _ => Dispatcher.Invoke(UpdateWheelStatusDisplay);
            _historyStore.Changed += () => Dispatcher.Invoke(RenderHistory);

            // The first history render and the FFmpeg check wait until the window's visual tree
            // has loaded.
            Loaded += (_, _) =>
            {
                RenderHistory();
                CheckAndEnsureFfmpegOnStartup();
            };

            Closing += OnWindowClosing;
        }

        /// <summary>
        /// Shows one LED fill and a label naming the drag modifier when the feature is enabled, and
        /// a second fill with a fixed label when it is not. New brushes are created on every call.
        /// </summary>
        private void UpdateWheelStatusDisplay()
        {
            var prefs = _preferencesStore.Current;
            bool isEnabled = prefs.Enabled;
            string defaultModifier = prefs.DragModifier;
            WheelStatusLed.Fill = isEnabled ? new SolidColorBrush(Color.FromRgb(16, 185, 129)) : new SolidColorBrush(Color.FromRgb(156, 163, 175));
            WheelStatusLabel.Text = isEnabled ? $"Çark: {defaultModifier} (Aktif)" : "Çark: Kapalı";
        }

        /// <summary>
        /// Runs on a pool thread so that resolving or installing FFmpeg does not block the UI.
        /// Nothing is shown when MediaEngine already resolves a path. Otherwise the footer reports
        /// each step of the install. On success, the installed path is saved only if the user has
        /// not set a custom path. Every footer update goes through BeginInvoke because this code is
        /// not on the UI thread.
        /// </summary>
        private void CheckAndEnsureFfmpegOnStartup()
        {
            Task.Run(async () =>
            {
                var engine = new MediaEngine(_preferencesStore.Current.CustomFfmpegPath);
                if (engine.ResolveFfmpegPath() == null)
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        FooterStatusLabel.Text = "ℹ Video & ses dönüşümleri için FFmpeg taranıyor / indiriliyor...";
                    });

                    // This Progress is created on a pool thread, where no UI synchronization
                    // context is captured. Its callback therefore does not run on the UI thread,
                    // and the inner BeginInvoke is needed.
                    var progress = new Progress<string>(msg =>
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            FooterStatusLabel.Text = $"📥 {msg}";
                        });
                    });

                    var installedPath = await FfmpegInstaller.EnsureOrInstallFfmpegAsync(engine, progress);

                    Dispatcher.BeginInvoke(() =>
                    {
                        if (installedPath != null)
                        {
                            FooterStatusLabel.Text = $"✓ FFmpeg hazırlandı ({Path.GetFileName(installedPath)}). Video ve ses dönüşümleri aktif!";
                            // A path the user entered is never overwritten. The installer's result
                            // is stored only when the setting is blank.
                            if (string.IsNullOrWhiteSpace(_preferencesStore.Current.CustomFfmpegPath))
                            {
                                var prefs = _preferencesStore.Current;
                                prefs.CustomFfmpegPath = installedPath;
                                _preferencesStore.Save(prefs);
                            }
                        }
                        else
                        {
                            FooterStatusLabel.Text = "ℹ FFmpeg otomatik kurulamadı. Ayarlar ekranından manuel yükleyebilirsiniz.";
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Only flips and saves the flag. The LED and label change through the store's Changed
        /// subscription, not here.
        /// </summary>
        private void OnToggleWheelClick(object sender, RoutedEventArgs e)
        {
            var prefs = _preferencesStore.Current;
            prefs.Enabled = !prefs.Enabled;
            _preferencesStore.Save(prefs);
        }

        private void OnOpenSettingsClick(object sender, RoutedEventArgs e)
        {
            // Owner makes the settings dialog modal to this window and centres it over the window;
            // ShowDialog blocks until it closes.
            var settingsWindow = new Windows.SettingsWindow(_preferencesStore)
            {
                Owner = this
            };
            settingsWindow.ShowDialog();
        }

        private void OnTabChanged(object sender, RoutedEventArgs e)
        {
            // Checked events can fire while the XAML is still loading, before all three views are
            // assigned, so the handler does nothing until they exist.
            if (ConvertView == null || HistoryView == null || ToolsView == null) return;

            ConvertView.Visibility = TabConvert.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            HistoryView.Visibility = TabHistory.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            ToolsView.Visibility = TabTools.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

            // History is redrawn each time its tab is opened, as well as on store changes.
            if (TabHistory.IsChecked == true)
            {
                RenderHistory();
            }
        }

        // --- Drag & Drop Ana Ekran Alanı ---
        private void OnMainDragEnter(object sender, DragEventArgs e)
        {
            // The drop zone is highlighted only when the drag carries files. Handled is set in
            // both cases so that parent elements do not also process the event.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                DropZoneBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(99, 102, 241));
                DropZoneBorder.Background = new SolidColorBrush(Color.FromArgb(25, 99, 102, 241));
            }
            e.Handled = true;
        }

        private void OnMainDragOver(object sender, DragEventArgs e)
        {
            // Keeps the cursor effect in step with the data on every move: Copy for file drops,
            // None for anything else.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnMainDragLeave(object sender, DragEventArgs e)
        {
            // Restores the drop zone's idle border and background, the same values OnMainDrop
            // sets.
            DropZoneBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(55, 65, 81));
            DropZoneBorder.Background = new SolidColorBrush(Color.FromRgb(19, 23, 34));
        }

        private void OnMainDrop(object sender, DragEventArgs e)
        {
            // The drop ends the drag without a DragLeave, so the idle look is restored here as
            // well.
            DropZoneBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(55, 65, 81));
            DropZoneBorder.Background = new SolidColorBrush(Color.FromRgb(19, 23, 34));

            if (e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] droppedFiles && droppedFiles.Length > 0)
            {
                // With a selection already present, dropped paths are appended; otherwise they
                // replace it. Both paths end in SetSelectedFiles.
                if (_selectedFiles.Count > 0)
                {
                    AddFilesToSelection(droppedFiles);
                }
                else
                {
                    SetSelectedFiles(droppedFiles);
                }
            }
        }

        private void OnSelectFilesClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Multiselect = true, Title = "Dönüştürülecek Dosyaları Seçin" };
            // Picked files always replace the current selection; OnAddMoreFilesClick is the
            // appending variant.
            if (dlg.ShowDialog() == true && dlg.FileNames.Length > 0)
            {
                SetSelectedFiles(dlg.FileNames);
            }
        }

        private void OnSelectFolderClick(object sender, RoutedEventArgs e)
        {
            // Folder paths share the selection list with files. SetSelectedFiles accepts them
            // through its Directory.Exists test.
            var dlg = new OpenFolderDialog { Multiselect = true, Title = "Arşivlenecek veya İşlenecek Klasörü Seçin" };
            if (dlg.ShowDialog() == true && dlg.FolderNames.Length > 0)
            {
                SetSelectedFiles(dlg.FolderNames);
            }
        }

        private void OnAddMoreFilesClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Multiselect = true, Title = "Listeye Eklenecek Dosyaları Seçin" };
            if (dlg.ShowDialog() == true && dlg.FileNames.Length > 0)
            {
                AddFilesToSelection(dlg.FileNames);
            }
        }

        public void AddFilesToSelection(IEnumerable<string> newFiles)
        {
            // Current items come first, followed by the new ones. Paths that no longer exist are
            // dropped, and Distinct keeps the first spelling it sees. For example, a selection of
            // a.png plus a drop of A.PNG and b.png gives a.png and b.png.
            var combinedPaths = _selectedFiles.Concat(newFiles)
                                              .Where(p => File.Exists(p) || Directory.Exists(p))
                                              .Distinct(StringComparer.OrdinalIgnoreCase)
                                              .ToList();
            SetSelectedFiles(combinedPaths);
        }

        public void SetSelectedFiles(IReadOnlyList<string> files)
        {
            // Builds a new list before assigning it. This matters when the caller passes
            // _selectedFiles itself, as the remove button does.
            _selectedFiles = files.Where(p => File.Exists(p) || Directory.Exists(p))
                                  .Distinct(StringComparer.OrdinalIgnoreCase)
                                  .ToList();
            // An empty result, for example after the last row is removed or every path has
            // vanished, resets the view through the clear handler instead of showing an empty
            // list.
            if (_selectedFiles.Count == 0)
            {
                OnClearSelectionClick(this, new RoutedEventArgs());
                return;
            }

            // Any new selection switches to the convert tab so that the list and chips are
            // visible.
            if (TabConvert.IsChecked != true)
            {
                TabConvert.IsChecked = true;
            }

            EmptyPrompt.Visibility = Visibility.Collapsed;
            SelectedFilesPanel.Visibility = Visibility.Visible;

            // Trailing separators are trimmed first, so a folder path such as C:\Photos\ shows
            // Photos instead of an empty name.
            FilesCountLabel.Text = _selectedFiles.Count == 1
                ? Path.GetFileName(_selectedFiles[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                : $"{_selectedFiles.Count} öğe seçildi";

            FilesSubLabel.Text = "Boyut hesaplanıyor...";

            RenderSelectedFileItems(); // Dosya listesi elemanlarını UI'a inşa et
            // Must follow the list update because the chips offered depend on the new selection;
            // see RebuildFormatChips.
            RebuildFormatChips();

            // Arka planda boyut hesabı yap, UI thread'i asla eritmesin.
            var filesToMeasure = _selectedFiles.ToList();
            // The pool thread works on the snapshot copy, so later edits to _selectedFiles cannot
            // change the list while it is being measured.
            Task.Run(() => {
                long totalBytes = FileUtils.CalculateTotalBytes(filesToMeasure);
                Dispatcher.BeginInvoke(() => {
                    // A late result is shown only if the current selection still has the same
                    // number of items as the snapshot that was measured.
                    if (_selectedFiles.Count == filesToMeasure.Count)
                    {
                        FilesSubLabel.Text = "Toplam Boyut: " + FileUtils.FormatBytes(totalBytes);
                    }
                });
            });
        }

        // --- Gelişmiş Dosya / Klasör Listesi Görünümü ---
        private void RenderSelectedFileItems()
        {
            // The rows are rebuilt from scratch on every selection change, so every remove
            // button's closure holds a path from the current list.
            SelectedFileItemsStack.Children.Clear();

            // At most this many rows are drawn. For example, a 30-item selection shows 25 rows and
            // a summary row reading + 5.
            const int maxVisibleItems = 25;
            var visibleItems = _selectedFiles.Take(maxVisibleItems).ToList();

            foreach (var path in visibleItems)
            {
                var itemBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(22, 27, 40)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(0, 0, 0, 4)
                };

                var dockPanel = new DockPanel();

                // Sağ taraf: Silme butonu
                var removeBtn = new Button
                {
                    Content = "✕",
                    Background = Brushes.Transparent,
                    Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                    BorderThickness = new Thickness(0),
                    FontSize = 11,
                    Padding = new Thickness(6, 0, 2, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Bu öğeyi listeden çıkar"
                };
                // Each button captures the path of its own row.
                var capturedPath = path;
                removeBtn.Click += (_, _) => {
                    // Removes the path case-insensitively and then runs the whole selection
                    // pipeline again. That redraws the rows, chips and size, and clears the view
                    // if nothing is left.
                    _selectedFiles.RemoveAll(p => string.Equals(p, capturedPath, StringComparison.OrdinalIgnoreCase));
                    SetSelectedFiles(_selectedFiles);
                };
                // In a DockPanel, the right-docked children must be added before the last child,
                // which fills the remaining width. The name label therefore gets the leftover
                // space and is trimmed with an ellipsis.
                DockPanel.SetDock(removeBtn, Dock.Right);
                dockPanel.Children.Add(removeBtn);

                // Sağ taraf: Boyut bilgisi
                var isFolder = Directory.Exists(path);
                string sizeStr;
                // Reading the file length can throw if the file disappears or cannot be accessed;
                // a dash is shown in that case. Folders show a label instead of a size.
                try
                {
                    sizeStr = !isFolder && File.Exists(path)
                        ? FileUtils.FormatBytes(new FileInfo(path).Length)
                        : "Klasör";
                }
                catch { sizeStr = "-"; }

                var sizeLabel = new TextBlock
                {
                    Text = sizeStr,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 8, 0)
                };
                DockPanel.SetDock(sizeLabel, Dock.Right);
                dockPanel.Children.Add(sizeLabel);

                // Sol taraf: Dosya ikonu ve adı
                var displayName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                var pathLabel = new TextBlock
                {
                    Text = (isFolder ? "📁 " : "📄 ") + displayName,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = path
                };
                dockPanel.Children.Add(pathLabel);

                itemBorder.Child = dockPanel;
                SelectedFileItemsStack.Children.Add(itemBorder);
            }

            // The summary row counts only the items left out by the cap, not the whole selection.
            if (_selectedFiles.Count > maxVisibleItems)
            {
                var moreBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(50, 99, 102, 241)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 2, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                moreBorder.Child = new TextBlock
                {
                    Text = $"+ {_selectedFiles.Count - maxVisibleItems} dosya daha seçili",
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(165, 180, 252))
                };
                SelectedFileItemsStack.Children.Add(moreBorder);
            }
        }

        private void RebuildFormatChips()
        {
            // The previous tool's Id is captured before the panel is cleared so the same kind of
            // output can stay selected across selection changes.
            string? currentToolId = _selectedTool?.Id;
            FormatChipsPanel.Children.Clear();

            // FormatCatalog decides which target choices the current mix of paths allows. Each
            // choice becomes one chip, with the ToolChoice stored in its Tag.
            var choices = FormatCatalog.GetChoicesForFiles(_selectedFiles);
            RadioButton? toSelect = null;

            foreach (var choice in choices)
            {
                var chip = new RadioButton
                {
                    Content = choice.DisplayName,
                    Tag = choice,
                    ToolTip = choice.Description,
                    Style = (Style)FindResource("ChipButton")
                };
                // Checking a chip is the only place _selectedTool is set. The RadioButtons share a
                // parent panel and no GroupName, so WPF keeps at most one of them checked.
                chip.Checked += (s, _) =>
                {
                    if (s is RadioButton rb && rb.Tag is ToolChoice tc)
                    {
                        _selectedTool = tc;
                        SelectedToolDescriptionLabel.Text = tc.Description;
                    }
                };

                FormatChipsPanel.Children.Add(chip);

                // The first chip is the default, but a later chip whose Id matches the previous
                // tool replaces it. If the previous Id is absent, the first choice is used.
                if (toSelect == null || string.Equals(choice.Id, currentToolId, StringComparison.OrdinalIgnoreCase))
                {
                    toSelect = chip;
                }
            }

            if (toSelect != null)
            {
                // Setting IsChecked raises Checked, which sets _selectedTool and the description
                // label through the handler above. If the catalog returned no choices, no chip is
                // checked.
                toSelect.IsChecked = true;
            }
        }

        /// <summary>
        /// Used by the clear button, by SetSelectedFiles when nothing valid remains, and after a
        /// successful conversion. It resets the list and the tool and switches back to the empty
        /// prompt.
        /// </summary>
        private void OnClearSelectionClick(object sender, RoutedEventArgs e)
        {
            _selectedFiles.Clear();
            _selectedTool = null;
            SelectedFileItemsStack.Children.Clear();
            SelectedFilesPanel.Visibility = Visibility.Collapsed;
            EmptyPrompt.Visibility = Visibility.Visible;
        }

        private void OnCancelConvertClick(object sender, RoutedEventArgs e)
        {
            // Only signals the token. The running OnStartConvertClick sees the result afterwards
            // through task.Status.
            _activeCts?.Cancel();
        }

        /// <summary>
        /// Async void event handler that runs a single dispatcher task for the whole selection and
        /// keeps the UI responsive while it awaits. The start button stays disabled until the task
        /// returns, and a success clears the selection.
        /// </summary>
        private async void OnStartConvertClick(object sender, RoutedEventArgs e)
        {
            if (_selectedFiles.Count == 0 || _selectedTool == null) return;
            // The progress and success messages use this copy, because clearing or changing the
            // selection while the run awaits resets _selectedTool.
            var tool = _selectedTool;

            // The previous run's source is disposed before a new one is created. The cancel button
            // and window closing always reach the current run through this field.
            _activeCts?.Dispose();
            _activeCts = new CancellationTokenSource();

            StartConvertButton.IsEnabled = false;
            ProgressGrid.Visibility = Visibility.Visible;
            MainProgressBar.Value = 0;
            CurrentTaskStatusLabel.Text = _selectedTool.DisplayName + " işleniyor...";

            // Created on the UI thread, so its callback runs there and can update the controls
            // directly. F0 rounds the value, so 42.6 is shown as %43.
            var progress = new Progress<double>(val =>
            {
                MainProgressBar.Value = val;
                CurrentTaskStatusLabel.Text = $"{tool.DisplayName} işleniyor (%{val:F0})...";
            });

            // ToList copies the selection, so edits made while the task runs do not change its
            // inputs. Image quality comes from the preferences as they are at start time.
            var task = new ConversionTask
            {
                InputFiles = _selectedFiles.ToList(),
                TargetActionId = _selectedTool.Id,
                TargetDisplayName = _selectedTool.DisplayName,
                Options = new ConversionOptions
                {
                    ImageQuality = _preferencesStore.Current.DefaultImageQuality
                }
            };

            // Passes the preferences object as it is now, together with the progress reporter and
            // the token for this run.
            var result = await _dispatcher.ExecuteTaskAsync(task, _preferencesStore.Current, progress, _activeCts.Token);

            // The progress area and start button are restored whatever the outcome, before the
            // result is examined.
            ProgressGrid.Visibility = Visibility.Collapsed;
            StartConvertButton.IsEnabled = true;

            if (result.Success)
            {
                // For QR reading, the decoded text is read from task.CurrentStatusMessage after
                // the run. It is both copied to the clipboard and shown in a dialog.
                if (task.TargetActionId == "qr_read" && !string.IsNullOrWhiteSpace(task.CurrentStatusMessage))
                {
                    // The clipboard can be held open by another process, and SetText then throws.
                    // Copying is only a convenience, so the failure only drops the copied note.
                    string copiedNote = " (Panoya kopyalandı)";
                    try { Clipboard.SetText(task.CurrentStatusMessage); } catch { copiedNote = ""; }
                    FooterStatusLabel.Text = $"✓ QR Okundu{copiedNote}: {task.CurrentStatusMessage}";
                    MessageBox.Show($"Okunan QR Kod İçeriği{copiedNote}:\n\n{task.CurrentStatusMessage}",
                                    "QR Kod Sonucu", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    FooterStatusLabel.Text = $"✓ {tool.DisplayName} işlemi tamamlandı ({result.OutputFiles.Count} öğe hazırlandı).";
                }

                if (_preferencesStore.Current.SoundEffectsEnabled)
                {
                    SoundFeedback.PlaySuccess();
                }
                // Only the first output is revealed, even when the task produced several.
                if (_preferencesStore.Current.AutoOpenOutputFolder && result.OutputFiles.Count > 0)
                {
                    DesktopGeometry.RevealInExplorer(result.OutputFiles[0]);
                }
                // Only a success clears the selection, so after a failure or cancellation the same
                // files and tool are still chosen for another attempt.
                OnClearSelectionClick(sender, e);
            }
            else
            {
                // A cancellation is told apart from a failure by the task's status and is reported
                // in the footer only, with no dialog.
                if (task.Status == ConversionTaskStatus.Canceled)
                {
                    FooterStatusLabel.Text = "ℹ İşlem iptal edildi.";
                }
                else
                {
                    FooterStatusLabel.Text = "✕ Hata: " + result.ErrorMessage;
                    // A null error message falls back to a generic text in the dialog, while the
                    // footer shows the prefix alone.
                    MessageBox.Show(result.ErrorMessage ?? "Dönüştürme başarısız oldu.", "LD Converter Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // --- Geçmiş Görünümü (History) ---
        private void RenderHistory()
        {
            // The list is fully redrawn each time, from the Changed subscription and on entering
            // the history tab, so every card reflects the store's current entries.
            HistoryItemsList.Children.Clear();
            var entries = _historyStore.Entries;

            // An empty store shows a single placeholder text instead of cards.
            if (entries.Count == 0)
            {
                var emptyLbl = new TextBlock
                {
                    Text = "Henüz dönüştürülmüş dosya yok. İlk dosyanızı sürükleyip dönüştürün!",
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 40, 0, 0)
                };
                HistoryItemsList.Children.Add(emptyLbl);
                return;
            }

            foreach (var entry in entries)
            {
                var card = CreateHistoryCard(entry);
                HistoryItemsList.Children.Add(card);
            }
        }

        private Border CreateHistoryCard(HistoryEntry entry)
        {
            var cardBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(20, 24, 36)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(37, 45, 66)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var panelRow = new Grid();
            // The star column takes the remaining width so that long titles trim, and the auto
            // column is sized to fit the action buttons.
            panelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            panelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftColumn = new StackPanel();
            var titleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var formatBadge = new Border
            {
                Background = entry.Success ? new SolidColorBrush(Color.FromRgb(99, 102, 241)) : new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = entry.FormatSummary,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White
                }
            };
            titleRow.Children.Add(formatBadge);

            var mainTitle = new TextBlock
            {
                Text = entry.Title,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            titleRow.Children.Add(mainTitle);
            leftColumn.Children.Add(titleRow);

            string tsStr = $"{entry.Timestamp:dd.MM.yyyy HH:mm}";
            string detailsStr;
            // The details line depends on the entry. A failure with a message shows the error, an
            // entry with both sizes above zero shows the size change and percentage, and any other
            // entry shows just the timestamp.
            if (!entry.Success && !string.IsNullOrWhiteSpace(entry.ErrorMessage))
            {
                detailsStr = $"{tsStr} · Hata: {entry.ErrorMessage}";
            }
            else if (entry.OriginalSizeBytes > 0 && entry.OutputSizeBytes > 0)
            {
                detailsStr = $"{tsStr} · {FileUtils.FormatBytes(entry.OriginalSizeBytes)} → {FileUtils.FormatBytes(entry.OutputSizeBytes)} ({FileUtils.FormatPercentChange(entry.OriginalSizeBytes, entry.OutputSizeBytes)})";
            }
            else
            {
                detailsStr = tsStr;
            }

            var detailsLabel = new TextBlock
            {
                Text = detailsStr,
                FontSize = 11,
                Foreground = entry.Success ? new SolidColorBrush(Color.FromRgb(156, 163, 175)) : new SolidColorBrush(Color.FromRgb(248, 113, 113)),
                Margin = new Thickness(0, 4, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            leftColumn.Children.Add(detailsLabel);
            panelRow.Children.Add(leftColumn);
            Grid.SetColumn(leftColumn, 0);

            var actionsRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };

            // The reveal button appears only when the entry records a non-blank first output.
            // Whether that path still exists is checked at click time, not while the card is
            // built.
            var firstOutput = entry.OutputFiles.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(firstOutput))
            {
                var openBtn = new Button
                {
                    Content = "Klasörde Göster",
                    Background = new SolidColorBrush(Color.FromRgb(38, 44, 61)),
                    Foreground = Brushes.White,
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 6, 0),
                    FontSize = 11.5,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    BorderThickness = new Thickness(0)
                };
                var targetPath = firstOutput;
                openBtn.Click += (_, _) => {
                    // Files or folders moved or deleted since the entry was recorded produce an
                    // information message instead of an Explorer call.
                    if (File.Exists(targetPath) || Directory.Exists(targetPath))
                    {
                        DesktopGeometry.RevealInExplorer(targetPath);
                    }
                    else
                    {
                        MessageBox.Show("Hedef dosya veya klasör artık mevcut değil.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                };
                actionsRow.Children.Add(openBtn);
            }

            var deleteBtn = new Button
            {
                Content = "✕",
                ToolTip = "Kaydı Sil",
                Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                Padding = new Thickness(8, 5, 8, 5),
                FontSize = 11.5,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(0)
            };
            var entryId = entry.Id;
            // The handler only removes the entry by its Id. It does not touch the UI; the list
            // view is refreshed through the Changed subscription set up in the constructor.
            deleteBtn.Click += (_, _) => {
                _historyStore.Remove(entryId);
            };
            actionsRow.Children.Add(deleteBtn);

            panelRow.Children.Add(actionsRow);
            Grid.SetColumn(actionsRow, 1);

            cardBorder.Child = panelRow;
            return cardBorder;
        }

        private void OnClearHistoryClick(object sender, RoutedEventArgs e)
        {
            // Like the per-card delete, this only changes the store and leaves the redraw to its
            // Changed handler.
            _historyStore.Clear();
        }

        // --- QR Araçları Etkileşimleri ---
        private void OnQrInputKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the input box runs the same path as the generate button.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                OnToolGenerateQrClick(sender, new RoutedEventArgs());
            }
        }

        private void OnToolGenerateQrClick(object sender, RoutedEventArgs e)
        {
            // Trimmed text is used for the code and the history title alike; blank input stops
            // with a prompt before any engine work.
            string content = QrInputText.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(content))
            {
                MessageBox.Show("Lütfen QR koda dönüştürülecek bir metin veya bağlantı girin.", "QR Kod Üretici", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The engine writes into the transaction, and only CommitTo moves the results into
                // the destination folder. Any exception before the commit skips it, and the catch
                // below reports the error.
                using (var transaction = new ExportTransaction())
                {
                    var engine = new QrEngine();
                    engine.GenerateQrCode(content, transaction, 600);

                    // A throwaway task carrying only the action id lets the dispatcher's folder
                    // rules choose the destination, as they would for a dispatched QR job.
                    var tempTask = new ConversionTask { TargetActionId = "qr_generate" };
                    var destFolder = ConversionDispatcher.ResolveDestinationFolder(tempTask, _preferencesStore.Current);
                    var generatedFiles = transaction.CommitTo(destFolder);

                    // A history entry, a sound and a reveal follow only when the commit produced
                    // at least one file.
                    if (generatedFiles.Count > 0)
                    {
                        long totalSize = FileUtils.CalculateTotalBytes(generatedFiles);
                        _historyStore.Add(new HistoryEntry
                        {
                            Title = content.Length > 36 ? content.Substring(0, 36) + "..." : content,
                            FormatSummary = "METİN → QR PNG",
                            OutputFiles = generatedFiles,
                            OutputSizeBytes = totalSize,
                            Timestamp = DateTime.Now,
                            Success = true
                        });

                        if (_preferencesStore.Current.SoundEffectsEnabled) SoundFeedback.PlaySuccess();

                        FooterStatusLabel.Text = $"✓ QR Kod oluşturuldu: {Path.GetFileName(generatedFiles[0])}";
                        DesktopGeometry.RevealInExplorer(generatedFiles[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                FooterStatusLabel.Text = "✕ QR oluşturma hatası: " + ex.Message;
                MessageBox.Show(ex.Message, "QR Kod Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the chosen file synchronously on the UI thread, bypassing the dispatcher, and
        /// shows the decoded text in the tools view with a copy button.
        /// </summary>
        private void OnToolReadQrClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "Görsel ve PDF Dosyaları|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tiff;*.pdf|Tüm Dosyalar (*.*)|*.*";
            dlg.Title = "QR Kodu Okunacak Görsel veya PDF Dosyasını Seçin";

            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.FileName))
            {
                try
                {
                    var engine = new QrEngine();
                    string result = engine.ReadQrCode(dlg.FileName);

                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        DecodedQrResultBox.Text = result;
                        DecodedQrResultBox.Visibility = Visibility.Visible;
                        CopyDecodedQrButton.Visibility = Visibility.Visible;
                        // The button text is reset because an earlier copy may have left it
                        // showing the copied state.
                        CopyDecodedQrButton.Content = "Metni Kopyala";

                        string copiedNote = " ve panoya kopyalandı";
                        // As in the convert path, a clipboard failure only removes the note from
                        // the footer text.
                        try { Clipboard.SetText(result); } catch { copiedNote = ""; }

                        if (_preferencesStore.Current.SoundEffectsEnabled) SoundFeedback.PlaySuccess();

                        FooterStatusLabel.Text = $"✓ QR Kod okundu{copiedNote}: {result}";
                    }
                    else
                    {
                        FooterStatusLabel.Text = "✕ Seçilen dosyada okunabilir bir QR kod bulunamadı.";
                        MessageBox.Show("Seçilen dosyada okunabilir bir QR kod veya barkod bulunamadı.", "QR Okuyucu", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch (Exception ex)
                {
                    FooterStatusLabel.Text = "✕ QR okuma hatası: " + ex.Message;
                    MessageBox.Show(ex.Message, "QR Okuma Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Copies whatever is currently in the result box. On failure the button keeps its old text
        /// and nothing is reported.
        /// </summary>
        private void OnCopyDecodedQrClick(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(DecodedQrResultBox.Text))
            {
                try
                {
                    Clipboard.SetText(DecodedQrResultBox.Text);
                    CopyDecodedQrButton.Content = "✓ Kopyalandı";
                }
                catch { }
            }
        }

        private async void OnToolMergePdfsClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();
            // Images are accepted together with PDFs; which inputs pdf_merge can handle is decided
            // by the dispatcher.
            dlg.Filter = "PDF ve Görsel Dosyaları|*.pdf;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.tiff|PDF Belgeleri (*.pdf)|*.pdf";
            dlg.Multiselect = true;
            dlg.Title = "Birleştirilecek PDF veya Görsel Dosyalarını Seçin";

            if (dlg.ShowDialog() == true && dlg.FileNames.Length > 0)
            {
                await RunQuickToolTaskAsync(dlg.FileNames, "pdf_merge", "PDF Birleştirme");
            }
        }

        private async void OnToolQuickZipClick(object sender, RoutedEventArgs e)
        {
            // Only files can be picked here. Folders reach archiving only through the main
            // selection.
            var dlg = new OpenFileDialog { Multiselect = true, Title = "ZIP Formatında Sıkıştırılacak Dosyaları Seçin" };
            if (dlg.ShowDialog() == true && dlg.FileNames.Length > 0)
            {
                await RunQuickToolTaskAsync(dlg.FileNames, "zip", "Hızlı ZIP");
            }
        }

        private async void OnToolQuickTarGzClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Multiselect = true, Title = "TAR.GZ Formatında Sıkıştırılacak Dosyaları Seçin" };
            if (dlg.ShowDialog() == true && dlg.FileNames.Length > 0)
            {
                await RunQuickToolTaskAsync(dlg.FileNames, "tar_gz", "Hızlı TAR.GZ");
            }
        }

        /// <summary>
        /// Shared by the merge and archive tools. The task runs without a progress reporter or
        /// token, so the cancel button and window closing cannot stop it, and the progress area is
        /// not shown. A success counts only if it produced at least one output. A success with no
        /// outputs takes the error branch, where a null message falls back to a generic text.
        /// </summary>
        private async Task RunQuickToolTaskAsync(IReadOnlyList<string> files, string actionId, string displayName)
        {
            FooterStatusLabel.Text = $"{displayName} işlemi yürütülüyor...";
            var task = new ConversionTask
            {
                InputFiles = files,
                TargetActionId = actionId,
                TargetDisplayName = displayName,
                Options = new ConversionOptions { ImageQuality = _preferencesStore.Current.DefaultImageQuality }
            };

            var result = await _dispatcher.ExecuteTaskAsync(task, _preferencesStore.Current);

            if (result.Success && result.OutputFiles.Count > 0)
            {
                if (_preferencesStore.Current.SoundEffectsEnabled) SoundFeedback.PlaySuccess();
                FooterStatusLabel.Text = $"✓ {displayName} tamamlandı: {Path.GetFileName(result.OutputFiles[0])}";
                DesktopGeometry.RevealInExplorer(result.OutputFiles[0]);
            }
            else
            {
                FooterStatusLabel.Text = $"✕ {displayName} hatası: {result.ErrorMessage}";
                MessageBox.Show(result.ErrorMessage ?? "İşlem başarısız oldu.", "Hızlı Araç Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            // With tray mode on, closing only hides the window, and a running conversion
            // continues.
            if (_preferencesStore.Current.MinimizeToTray)
            {
                e.Cancel = true;
                Hide();
            }
            else
            {
                // A real exit first signals any running main conversion. It then hands control to
                // the creator's exit callback when one was given, or shuts the application down.
                _activeCts?.Cancel();
                if (_onExitRequested != null)
                {
                    _onExitRequested();
                }
                else
                {
                    System.Windows.Application.Current?.Shutdown();
                }
            }
        }
    }
}
