/*
 * Checks the core services with no conversion engine involved: the preferences and history stores
 * persisting to JSON, folder sizes and byte formatting, the staging-and-commit export transaction,
 * which actions the catalog offers for a set of inputs, and the wheel hit test. Every test that
 * touches disk works inside its own TempFolder. Stores are re-read through fresh instances to show
 * the data reached the file and not only memory.
 */
using System.Globalization;
using Donustur.Core.Catalog;
using Donustur.Core.Math;
using Donustur.Core.Models;
using Donustur.Core.Services;
using Donustur.Core.Transactions;
using Donustur.Core.Utils;

namespace Donustur.Tests;

public class CoreTests
{
    [Fact]
    public void PreferencesAreSavedReadBackAndAnnounced()
    {
        using var temp = new TempFolder();
        var file = Path.Combine(temp.Path, "prefs", "preferences.json");
        // The "prefs" subfolder does not exist yet, so the first assertion shows a missing file
        // yields defaults and Save must create the folder.
        var store = new PreferencesStore(file);
        Assert.Equal("Shift", store.Current.DragModifier);

        AppPreferences? announced = null;
        store.Changed += p => announced = p;
        var prefs = store.Current;
        prefs.DragModifier = "Alt";
        prefs.WheelScale = 1.25;
        prefs.CustomFfmpegPath = "/opt/ffmpeg";
        // Save both writes the file and raises Changed with the very object passed in, which
        // Assert.Same checks below.
        store.Save(prefs);

        Assert.Same(prefs, announced);
        var reloaded = new PreferencesStore(file).Current;
        Assert.Equal("Alt", reloaded.DragModifier);
        Assert.Equal(1.25, reloaded.WheelScale);
        Assert.Equal("/opt/ffmpeg", reloaded.CustomFfmpegPath);

        // A file that is not valid JSON must not throw; the store falls back to defaults, whose
        // image quality the test expects to be 90.
        File.WriteAllText(file, "{ not json");
        Assert.Equal(90, new PreferencesStore(file).Current.DefaultImageQuality);
    }

    [Fact]
    public void HistoryIsNewestFirstAndPersistsEveryChange()
    {
        using var temp = new TempFolder();
        var file = Path.Combine(temp.Path, "history.json");
        var store = new HistoryStore(file);
        int changes = 0;
        store.Changed += () => changes++;

        var first = new HistoryEntry { Title = "a.png", OutputFiles = new[] { "/x/a.jpg" }, Success = true };
        var second = new HistoryEntry { Title = "b.png", ErrorMessage = "bozuk" };
        store.Add(first);
        store.Add(second);
        // Entries come back newest first, so the second entry added sits at index 0.
        Assert.Equal(new[] { "b.png", "a.png" }, new HistoryStore(file).Entries.Select(e => e.Title));
        Assert.Equal("/x/a.jpg", new HistoryStore(file).Entries[1].OutputFiles.Single());

        store.Remove(second.Id);
        Assert.Equal(first.Id, new HistoryStore(file).Entries.Single().Id);

        store.Clear();
        Assert.Empty(new HistoryStore(file).Entries);
        // Four events: two Adds, one Remove and one Clear, each raising Changed once.
        Assert.Equal(4, changes);
    }

    [Fact]
    public void FileUtilsMeasuresFolderTreesAndFormats()
    {
        using var temp = new TempFolder();
        var file = temp.File("a.txt", new string('a', 100));
        temp.File("dir/b.txt", new string('b', 200));
        temp.File("dir/deep/c.txt", new string('c', 300));
        // 100 + 200 + 300 = 600: the folder is summed recursively including its deep subfolder,
        // and the missing path adds nothing instead of throwing.
        Assert.Equal(600, FileUtils.CalculateTotalBytes(new[] { file, Path.Combine(temp.Path, "dir"), Path.Combine(temp.Path, "missing") }));

        // Invariant culture pins the decimal separator to a dot for the "1.5 KB" check.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("512 B", FileUtils.FormatBytes(512));
        Assert.Equal("1.5 KB", FileUtils.FormatBytes(1536));
        Assert.Equal("3 MB", FileUtils.FormatBytes(3L * 1024 * 1024));
        // (580 - 1000) / 1000 = -0.42, shown as -42%; a zero original gives 0% rather than
        // dividing by zero.
        Assert.Equal("-42%", FileUtils.FormatPercentChange(1000, 580));
        Assert.Equal("+50%", FileUtils.FormatPercentChange(1000, 1500));
        Assert.Equal("0%", FileUtils.FormatPercentChange(0, 10));
    }

    [Fact]
    public void ExportTransactionCommitsUnderFreeNamesAndCleansUp()
    {
        using var temp = new TempFolder();
        var destination = temp.Sub("out");
        File.WriteAllText(Path.Combine(destination, "a.txt"), "old");
        Directory.CreateDirectory(Path.Combine(destination, "folder"));

        string staging;
        IReadOnlyList<string> committed;
        using (var transaction = new ExportTransaction())
        {
            staging = transaction.StagingDirectory;
            File.WriteAllText(transaction.GetStagingPath("a.txt"), "new");
            File.WriteAllText(transaction.GetStagingPath("b.tar.gz"), "gz");
            var folder = transaction.GetStagingPath("folder");
            Directory.CreateDirectory(Path.Combine(folder, "inner"));
            File.WriteAllText(Path.Combine(folder, "inner", "c.txt"), "c");
            // Names already taken in the destination get " (1)" before the extension, while
            // "b.tar.gz" keeps its name because nothing clashes; the existing a.txt is left
            // untouched.
            committed = transaction.CommitTo(destination);
        }

        Assert.Equal(new[] { "a (1).txt", "b.tar.gz", "folder (1)" }, committed.Select(Path.GetFileName));
        Assert.Equal("old", File.ReadAllText(Path.Combine(destination, "a.txt")));
        Assert.Equal("new", File.ReadAllText(committed[0]));
        Assert.True(File.Exists(Path.Combine(committed[2], "inner", "c.txt")));
        // For a double extension the counter goes before ".tar.gz", not before ".gz".
        Assert.Equal(Path.Combine(destination, "b (1).tar.gz"), ExportTransaction.GetFreePath(destination, "b.tar.gz"));
        // Disposing the transaction removes the staging folder after the commit.
        Assert.False(Directory.Exists(staging));
    }

    [Theory]
    [InlineData("a.png|b.JPG", "img_png img_jpg img_webp pdf_merge qr_read zip tar_gz")]
    [InlineData("a.pdf", "pdf_merge qr_read zip tar_gz")]
    [InlineData("a.png|b.pdf", "pdf_merge qr_read zip tar_gz")]
    [InlineData("a.docx", "doc_pdf zip tar_gz")]
    [InlineData("a.md", "md_docx md_html md_pdf zip tar_gz")]
    [InlineData("a.mkv", "vid_mp4 media_mp3 zip tar_gz")]
    [InlineData("a.flac", "media_mp3 aud_wav zip tar_gz")]
    [InlineData("a.7z", "extract zip tar_gz")]
    [InlineData("<folder>", "zip tar_gz")]
    [InlineData("a.png|b.mp3|<folder>", "zip tar_gz")]
    public void CatalogOffersWhatFitsEveryItem(string items, string expectedIds)
    {
        using var temp = new TempFolder();
        // The folder is named "klasör.png" so the test shows folders are not judged by their
        // extension; the other items are real files the catalog can inspect.
        var paths = items.Split('|').Select(i => i == "<folder>" ? temp.Sub("klasör.png") : temp.File(i));
        // The expected ids are those that fit every item, in catalog order: PNG plus PDF keeps
        // only the actions a PDF also allows, a folder in the mix leaves just the two archive
        // formats, and the upper-case ".JPG" still counts as an image.
        Assert.Equal(expectedIds, string.Join(' ', FormatCatalog.GetChoicesForFiles(paths).Select(c => c.Id)));
    }

    [Fact]
    public void WheelHitTestFindsEachSegmentAtItsCentreAngle()
    {
        for (int count = 1; count <= 7; count++)
        {
            for (int i = 0; i < count; i++)
            {
                // For counts 1 to 7, each segment's centre angle placed at radius 100 must map
                // back to that same segment.
                var point = WheelMath.GetPointOnCircle(0, 0, 100, WheelMath.GetSegmentCenterAngle(i, count));
                Assert.Equal(i, WheelMath.GetSegmentIndexAt(point.X, point.Y, count, 48, 175));
            }
        }
        // Segment 0 sits at the top and the angle grows clockwise on screen (y down).
        Assert.Equal(0, WheelMath.GetSegmentIndexAt(0, -100, 4, 48, 175));
        // (100, 0) is a quarter turn clockwise from the top, which with four segments is segment
        // 1.
        Assert.Equal(1, WheelMath.GetSegmentIndexAt(100, 0, 4, 48, 175));
        // (10, 10) is about 14 from the centre and (0, 200) is 200, outside the 48 to 175 ring
        // passed in, so both give -1.
        Assert.Equal(-1, WheelMath.GetSegmentIndexAt(10, 10, 4, 48, 175));
        Assert.Equal(-1, WheelMath.GetSegmentIndexAt(0, 200, 4, 48, 175));
    }
}
