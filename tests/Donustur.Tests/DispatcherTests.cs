/*
 * Runs real conversions through ConversionDispatcher end to end: images through ImageMagick, PDF
 * merging checked with PdfPig, archive round trips, QR generation and reading, and the cancel,
 * failure and unknown-action paths. xUnit builds a new instance for every test, so each test gets
 * its own temp folder, history file, preferences object and dispatcher, and changes a test makes
 * to the preferences stay within it. Results are checked both on the returned ConversionResult and
 * on the entries the dispatcher writes to the history store.
 */
using Donustur.Core.Models;
using Donustur.Core.Services;
using Donustur.Core.Transactions;
using Donustur.Engine;
using Donustur.Engine.Qr;
using ImageMagick;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;

namespace Donustur.Tests;

public class DispatcherTests : IDisposable
{
    private readonly TempFolder _temp = new();
    /// <summary>
    /// Shared with the dispatcher, so every run's history entry can be read back here.
    /// </summary>
    private readonly HistoryStore _history;
    private readonly AppPreferences _preferences = new();
    private readonly ConversionDispatcher _dispatcher;

    public DispatcherTests()
    {
        _history = new HistoryStore(Path.Combine(_temp.Path, "history.json"));
        _dispatcher = new ConversionDispatcher(_preferences, _history);
    }

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Uses the action id as the display name and no cancellation; the third dispatcher argument is
    /// left null.
    /// </summary>
    private Task<ConversionResult> Run(string actionId, params string[] inputs) => Run(actionId, CancellationToken.None, inputs);

    private Task<ConversionResult> Run(string actionId, CancellationToken ct, params string[] inputs) =>
        _dispatcher.ExecuteTaskAsync(new ConversionTask { InputFiles = inputs, TargetActionId = actionId, TargetDisplayName = actionId }, _preferences, null, ct);

    private string MakePng(string name)
    {
        var path = Path.Combine(_temp.Path, name);
        // A solid 40 by 30 image is enough input for every converter and keeps the tests fast.
        using var image = new MagickImage(MagickColors.Orange, 40, 30);
        image.Write(path, MagickFormat.Png);
        return path;
    }

    [Fact]
    public async Task ImagesConvertToJpgAndWebp()
    {
        var png = MakePng("photo.png");
        var jpg = await Run("img_jpg", png);
        var webp = await Run("img_webp", png);

        Assert.True(jpg.Success, jpg.ErrorMessage);
        // With default preferences the output goes beside the input, named after it with the new
        // extension.
        Assert.Equal(Path.Combine(_temp.Path, "photo.jpg"), jpg.OutputFiles.Single());
        Assert.Equal(MagickFormat.Jpeg, new MagickImageInfo(jpg.OutputFiles[0]).Format);
        Assert.Equal(MagickFormat.WebP, new MagickImageInfo(webp.OutputFiles.Single()).Format);
        var entry = _history.Entries[0];
        // Entries[0] is the newest entry, the WebP run; the summary pairs the upper-case input
        // extension with the name Run passed for the action.
        Assert.Equal("PNG → img_webp", entry.FormatSummary);
        Assert.True(entry.Success && entry.OriginalSizeBytes > 0 && entry.OutputSizeBytes > 0);
    }

    [Fact]
    public async Task PdfMergeAddsImagesAsPages()
    {
        var pdf = Path.Combine(_temp.Path, "one.pdf");
        using (var builder = new PdfDocumentBuilder())
        {
            builder.AddPage(PageSize.A4);
            File.WriteAllBytes(pdf, builder.Build());
        }

        // Mixed input: one blank A4 PDF page followed by a PNG, which must become the second page
        // holding one image.
        var result = await Run("pdf_merge", pdf, MakePng("page.png"));

        Assert.True(result.Success, result.ErrorMessage);
        using var merged = PdfDocument.Open(result.OutputFiles.Single());
        Assert.Equal(2, merged.NumberOfPages);
        Assert.Single(merged.GetPage(2).GetImages());
    }

    [Theory]
    [InlineData("zip")]
    [InlineData("tar_gz")]
    public async Task ArchivesHoldEveryEntryAndExtractBack(string actionId)
    {
        var source = _temp.Sub("source");
        var a = _temp.File("source/a.txt", "alfa");
        var b = _temp.File("source/b.txt", "beta");
        var folder = _temp.Sub("source/klasör");
        // A nested file and an empty folder check that both deep paths and empty directories
        // survive the pack and extract round trip.
        _temp.File("source/klasör/iç/c.txt", "gama");
        _temp.Sub("source/klasör/boş");
        // Custom output keeps the archive and the extracted folder out of the source tree being
        // compared.
        _preferences.OutputDirectoryMode = "Custom";
        _preferences.CustomOutputDirectory = Path.Combine(_temp.Path, "out");

        var packed = await Run(actionId, a, b, folder);
        Assert.True(packed.Success, packed.ErrorMessage);
        var unpacked = await Run("extract", packed.OutputFiles.Single());
        Assert.True(unpacked.Success, unpacked.ErrorMessage);

        var extracted = unpacked.OutputFiles.Single();
        Assert.Equal("Arşiv", Path.GetFileName(extracted));
        // Comparing full relative trees catches any entry added, lost or renamed on the way.
        Assert.Equal(Tree(source), Tree(extracted));
        Assert.True(Directory.Exists(Path.Combine(extracted, "klasör", "boş")));
        Assert.Equal("gama", File.ReadAllText(Path.Combine(extracted, "klasör", "iç", "c.txt")));
    }

    private static string[] Tree(string root) =>
        Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories).Select(p => Path.GetRelativePath(root, p)).Order().ToArray();

    [Fact]
    public async Task QrCodeReadsBackFromPngAndPdf()
    {
        // Non-ASCII letters check that the text survives encoding into the code and decoding out
        // of it.
        const string text = "Şişli'de ağır çöp: İğdır ÖZÜ";
        var qr = new QrEngine();
        string png;
        using (var transaction = new ExportTransaction())
        {
            qr.GenerateQrCode(text, transaction, 600);
            // GenerateQrCode writes into the staging folder; the commit yields the single PNG
            // path.
            png = transaction.CommitTo(_temp.Path).Single();
        }
        Assert.Equal(600, (int)new MagickImageInfo(png).Width);
        Assert.Equal(text, qr.ReadQrCode(png));

        // Merging the PNG alone gives a one-page PDF, so qr_read is also tested on a PDF input.
        var pdf = (await Run("pdf_merge", png)).OutputFiles.Single();
        var task = new ConversionTask { InputFiles = new[] { pdf }, TargetActionId = "qr_read" };
        var result = await _dispatcher.ExecuteTaskAsync(task, _preferences);
        Assert.True(result.Success, result.ErrorMessage);
        // Reading a code produces no file; the decoded text is left in the task's status message.
        Assert.Empty(result.OutputFiles);
        Assert.Equal(text, task.CurrentStatusMessage);

        // A plain image holds no code, so the run fails with a message mentioning QR.
        var blank = await Run("qr_read", MakePng("blank.png"));
        Assert.False(blank.Success);
        Assert.Contains("QR", blank.ErrorMessage);
    }

    [Fact]
    public async Task CancelCorruptInputAndUnknownActionEndWithoutOutput()
    {
        var png = MakePng("a.png");
        var task = new ConversionTask { InputFiles = new[] { png }, TargetActionId = "img_jpg" };
        // The token is already canceled, so the task ends as Canceled and no output file is
        // written.
        var canceled = await _dispatcher.ExecuteTaskAsync(task, _preferences, null, new CancellationToken(canceled: true));
        Assert.False(canceled.Success);
        Assert.Equal(ConversionTaskStatus.Canceled, task.Status);
        Assert.False(File.Exists(Path.Combine(_temp.Path, "a.jpg")));

        // The file has a .png name but plain text content, so decoding fails and the task ends as
        // Failed.
        var corrupt = _temp.File("broken.png", "not an image");
        var corruptTask = new ConversionTask { InputFiles = new[] { corrupt }, TargetActionId = "img_webp" };
        var failed = await _dispatcher.ExecuteTaskAsync(corruptTask, _preferences);
        Assert.Equal(ConversionTaskStatus.Failed, corruptTask.Status);
        Assert.False(string.IsNullOrWhiteSpace(failed.ErrorMessage));
        Assert.Equal(failed.ErrorMessage, _history.Entries[0].ErrorMessage);
        Assert.False(_history.Entries[0].Success);

        var unknown = await Run("bilinmeyen", png);
        Assert.Contains("bilinmeyen", unknown.ErrorMessage);
        // The canceled, failed and unknown-action runs each add one history entry.
        Assert.Equal(3, _history.Entries.Count);
    }

    [Fact]
    public async Task SecondRunKeepsTheFirstOutput()
    {
        var png = MakePng("same.png");
        var first = (await Run("img_jpg", png)).OutputFiles.Single();
        var second = (await Run("img_jpg", png)).OutputFiles.Single();
        // A second run does not overwrite: the taken name gets " (1)" and the first file stays.
        Assert.Equal("same (1).jpg", Path.GetFileName(second));
        Assert.True(File.Exists(first));
    }

    [Fact]
    public void DestinationFollowsTheOutputMode()
    {
        var input = _temp.File("sub/in.png");
        var task = new ConversionTask { InputFiles = new[] { input } };
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var custom = Path.Combine(_temp.Path, "custom", "deeper");

        // The default mode uses the folder of the input file.
        Assert.Equal(Path.GetDirectoryName(input), ConversionDispatcher.ResolveDestinationFolder(task, new AppPreferences()));
        Assert.Equal(desktop, ConversionDispatcher.ResolveDestinationFolder(task, new AppPreferences { OutputDirectoryMode = "Desktop" }));
        // The custom folder, two levels that do not exist yet, is created when resolved.
        Assert.Equal(custom, ConversionDispatcher.ResolveDestinationFolder(task, new AppPreferences { OutputDirectoryMode = "Custom", CustomOutputDirectory = custom }));
        Assert.True(Directory.Exists(custom));
        // A whitespace-only custom path falls back to the desktop.
        Assert.Equal(desktop, ConversionDispatcher.ResolveDestinationFolder(task, new AppPreferences { OutputDirectoryMode = "Custom", CustomOutputDirectory = " " }));
        // Without inputs there is no input folder, so the default mode resolves to the desktop
        // while Custom still uses its folder.
        var qr = new ConversionTask { TargetActionId = "qr_generate" };
        Assert.Equal(custom, ConversionDispatcher.ResolveDestinationFolder(qr, new AppPreferences { OutputDirectoryMode = "Custom", CustomOutputDirectory = custom }));
        Assert.Equal(desktop, ConversionDispatcher.ResolveDestinationFolder(qr, new AppPreferences()));
    }
}
