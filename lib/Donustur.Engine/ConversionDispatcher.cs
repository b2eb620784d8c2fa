using Donustur.Core.Catalog;
using Donustur.Core.Models;
using Donustur.Core.Services;
using Donustur.Core.Transactions;
using Donustur.Core.Utils;
using Donustur.Engine.Archives;
using Donustur.Engine.Documents;
using Donustur.Engine.Images;
using Donustur.Engine.Media;
using Donustur.Engine.Pdf;
using Donustur.Engine.Qr;
using ImageMagick;
using SharpCompress.Common;

namespace Donustur.Engine;

/// <summary>
/// Runs a task's action off the UI thread inside an ExportTransaction, commits the outputs to the
/// destination folder, sets the task's status and records one history entry.
/// </summary>
public sealed class ConversionDispatcher
{
    private readonly AppPreferences _preferences;
    private readonly HistoryStore _historyStore;

    public ConversionDispatcher(AppPreferences preferences, HistoryStore historyStore)
    {
        _preferences = preferences;
        _historyStore = historyStore;
    }

    /// <summary>The call's own preferences are the ones the task uses; progress runs from 0 to 100.</summary>
    public async Task<ConversionResult> ExecuteTaskAsync(ConversionTask task, AppPreferences preferences, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // A null argument falls back to the preferences given to the constructor.
        preferences ??= _preferences;
        task.Status = ConversionTaskStatus.Running;
        progress?.Report(0);

        IReadOnlyList<string> outputs = Array.Empty<string>();
        string? error = null;
        // Staging is deleted when this block ends, on success or failure. Committed outputs were
        // already moved out.
        using (var transaction = new ExportTransaction())
        {
            try
            {
                // Task.Run keeps the synchronous engines (archives, PDF merge) off the caller's
                // thread. With a token already cancelled, the action never starts.
                await Task.Run(() => RunActionAsync(task, preferences, transaction, progress, ct), ct);
                // A cancel that arrives after the last step still stops the commit, so a cancelled
                // task leaves no outputs.
                ct.ThrowIfCancellationRequested();
                // Outputs are committed only after every input has succeeded; one failing input
                // discards everything staged. A failure in resolving or creating the folder ends
                // up in the Failed branch.
                outputs = transaction.CommitTo(ResolveDestinationFolder(task, preferences));
                task.Status = ConversionTaskStatus.Completed;
                progress?.Report(100);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                task.Status = ConversionTaskStatus.Canceled;
                error = "İşlem iptal edildi.";
            }
            catch (Exception ex)
            {
                task.Status = ConversionTaskStatus.Failed;
                error = ex.Message;
            }
        }

        // Measuring a large folder takes a while, and the caller is usually the UI thread.
        var (originalBytes, outputBytes) = await Task.Run(() => (FileUtils.CalculateTotalBytes(task.InputFiles), FileUtils.CalculateTotalBytes(outputs)));
        // Exactly one entry per call, failures and cancels included.
        _historyStore.Add(new HistoryEntry
        {
            Title = task.InputFiles.Count switch
            {
                0 => task.TargetDisplayName,
                1 => DisplayName(task.InputFiles[0]),
                _ => $"{DisplayName(task.InputFiles[0])} +{task.InputFiles.Count - 1}"
            },
            FormatSummary = FormatSummary(task),
            OutputFiles = outputs,
            OriginalSizeBytes = originalBytes,
            OutputSizeBytes = outputBytes,
            Timestamp = DateTime.Now,
            Success = error == null,
            ErrorMessage = error
        });
        return new ConversionResult { Success = error == null, OutputFiles = outputs, ErrorMessage = error };
    }

    /// <summary>
    /// SameAsSource: the first input's folder; Desktop: the desktop; Custom: the custom folder,
    /// created when missing. A blank custom folder, or SameAsSource with no input (qr_generate), gives the desktop.
    /// </summary>
    public static string ResolveDestinationFolder(ConversionTask task, AppPreferences preferences)
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        switch (preferences.OutputDirectoryMode)
        {
            case "Desktop":
                return desktop;
            case "Custom":
                if (string.IsNullOrWhiteSpace(preferences.CustomOutputDirectory)) return desktop;
                // CreateDirectory also returns a folder that already exists. FullName resolves a
                // relative setting against the current directory.
                return Directory.CreateDirectory(preferences.CustomOutputDirectory).FullName;
            default:
                if (task.InputFiles.Count == 0) return desktop;
                // The trim makes a selected folder "C:\a\b\" resolve to its parent "C:\a", not to
                // itself.
                var first = Path.GetFullPath(task.InputFiles[0]).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return Path.GetDirectoryName(first) ?? desktop;
        }
    }

    private static async Task RunActionAsync(ConversionTask task, AppPreferences preferences, ExportTransaction transaction, IProgress<double>? progress, CancellationToken ct)
    {
        var inputs = task.InputFiles;
        // Quality comes from the task's options, not from the preferences.
        int quality = task.Options.ImageQuality;
        var archives = new ArchiveEngine();
        switch (task.TargetActionId)
        {
            case "img_png":
                await ForEachInputAsync(inputs, progress, ct, input => ImageEngine.Convert(input, MagickFormat.Png, ".png", quality, transaction));
                break;
            case "img_jpg":
                await ForEachInputAsync(inputs, progress, ct, input => ImageEngine.Convert(input, MagickFormat.Jpeg, ".jpg", quality, transaction));
                break;
            case "img_webp":
                await ForEachInputAsync(inputs, progress, ct, input => ImageEngine.Convert(input, MagickFormat.WebP, ".webp", quality, transaction));
                break;
            case "pdf_merge":
                // The output is named after the first input. An empty selection throws here and
                // the task ends as Failed.
                PdfEngine.Merge(inputs, transaction.GetStagingPath(Path.GetFileNameWithoutExtension(inputs[0]) + " - Birleştirilmiş.pdf"), ct);
                break;
            case "qr_read":
                var qr = new QrEngine();
                var texts = new List<string>();
                // Blank results are dropped after the loop; the task fails only when none remain.
                await ForEachInputAsync(inputs, progress, ct, input => texts.Add(qr.ReadQrCode(input)));
                texts.RemoveAll(string.IsNullOrWhiteSpace);
                if (texts.Count == 0) throw new InvalidOperationException("Seçilen dosyalarda okunabilir bir QR kod bulunamadı.");
                // One line per text, in input order. Nothing is staged, so the result has no
                // output files.
                task.CurrentStatusMessage = string.Join(Environment.NewLine, texts);
                break;
            case "zip":
                // One archive holds every input, so progress jumps from 0 straight to 100.
                archives.CreateArchive(inputs, transaction.GetStagingPath(ArchiveName(inputs) + ".zip"), ArchiveType.Zip, CompressionType.Deflate, ct);
                break;
            case "tar_gz":
                archives.CreateArchive(inputs, transaction.GetStagingPath(ArchiveName(inputs) + ".tar.gz"), ArchiveType.Tar, CompressionType.GZip, ct);
                break;
            case "extract":
                // Each archive extracts into its own staged folder named after its stem. Two
                // archives with the same stem give "a" and "a (1)".
                await ForEachInputAsync(inputs, progress, ct, input => archives.ExtractAsync(input, transaction.GetStagingPath(ArchiveEngine.GetArchiveStem(input)), ct));
                break;
            case "vid_mp4":
            case "media_mp3":
            case "aud_wav":
                var media = new MediaEngine(preferences.CustomFfmpegPath);
                await ForEachInputAsync(inputs, progress, ct, input => media.ConvertAsync(input, task.TargetActionId, transaction, ct));
                break;
            case "md_docx":
            case "md_html":
            case "md_pdf":
                var pandoc = new PandocEngine(preferences.CustomPandocPath);
                // [3..] strips "md_", leaving "docx", "html" or "pdf".
                await ForEachInputAsync(inputs, progress, ct, input => pandoc.ConvertAsync(input, task.TargetActionId[3..], transaction, ct));
                break;
            case "doc_pdf":
                var office = new OfficeDocumentEngine(preferences.CustomLibreOfficePath, preferences.CustomPandocPath);
                await ForEachInputAsync(inputs, progress, ct, input => office.ConvertToPdfAsync(input, transaction, ct));
                break;
            default:
                // An unknown id makes the task Failed with this message.
                throw new NotSupportedException($"Bilinmeyen dönüştürme işlemi: {task.TargetActionId}");
        }
    }

    /// <summary>Runs the step for each input in turn, checking for a cancel between them and reporting up to 95%.</summary>
    private static async Task ForEachInputAsync(IReadOnlyList<string> inputs, IProgress<double>? progress, CancellationToken ct, Func<string, Task> step)
    {
        for (int i = 0; i < inputs.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            await step(inputs[i]);
            // Stops at 95 so that 100 comes only after the commit. With 4 inputs: 23.75, 47.5,
            // 71.25, 95.
            progress?.Report(95.0 * (i + 1) / inputs.Count);
        }
    }

    /// <summary>
    /// Synchronous steps run one after another on the thread Task.Run started.
    /// </summary>
    private static Task ForEachInputAsync(IReadOnlyList<string> inputs, IProgress<double>? progress, CancellationToken ct, Action<string> step) =>
        ForEachInputAsync(inputs, progress, ct, input =>
        {
            step(input);
            return Task.CompletedTask;
        });

    /// <summary>One item gives its own name; several give "Arşiv".</summary>
    private static string ArchiveName(IReadOnlyList<string> inputs) =>
        inputs.Count == 1
            ? (File.Exists(inputs[0]) ? Path.GetFileNameWithoutExtension(inputs[0]) : DisplayName(inputs[0]))
            : "Arşiv";

    /// <summary>
    /// The trim makes a folder path with a trailing separator give the folder's own name.
    /// </summary>
    private static string DisplayName(string path) =>
        Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

    /// <summary>"PNG → JPG", "PNG+PDF → PDF Birleştir", "KLASÖR → ZIP".</summary>
    private static string FormatSummary(ConversionTask task)
    {
        // Folders show as "KLASÖR" and files without an extension drop out. Distinct and then
        // Take(3) keep the first three different kinds, in input order.
        var sources = task.InputFiles
            .Select(p => Directory.Exists(p) ? "KLASÖR" : FormatCatalog.GetExtension(p).ToUpperInvariant())
            .Where(s => s.Length > 0)
            .Distinct()
            .Take(3);
        // With no display name, the upper-cased action id is shown, for example "QR_READ".
        var target = string.IsNullOrWhiteSpace(task.TargetDisplayName) ? task.TargetActionId.ToUpperInvariant() : task.TargetDisplayName;
        return $"{string.Join('+', sources)} → {target}";
    }
}
