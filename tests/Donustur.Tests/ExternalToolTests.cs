/*
 * Exercises the converters that call external programs, using the copies under /usr/bin, then
 * checks the failure paths when those programs cannot be found and the installers that download a
 * tool archive. Outputs are checked by signature bytes or content markers rather than by comparing
 * whole files. MissingToolTests replaces PATH and the shared tools folder for the whole process,
 * so it sits in a non-parallel collection and restores both on dispose; its installer test serves
 * a zip from a loopback HTTP listener instead of the network.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using Donustur.Core.Models;
using Donustur.Core.Services;
using Donustur.Engine;
using Donustur.Engine.Archives;
using Donustur.Engine.Documents;
using Donustur.Engine.Media;
using Donustur.Engine.Services;

namespace Donustur.Tests;

/// <summary>Runs Debian's ffmpeg, pandoc, wkhtmltopdf, LibreOffice and 7z through the dispatcher.</summary>
public class ExternalToolTests : IDisposable
{
    private readonly TempFolder _temp = new();
    /// <summary>
    /// Explicit paths point the engines at these binaries rather than leaving them to search.
    /// </summary>
    private readonly AppPreferences _preferences = new()
    {
        CustomFfmpegPath = "/usr/bin/ffmpeg",
        CustomPandocPath = "/usr/bin/pandoc",
        CustomLibreOfficePath = "/usr/bin/soffice"
    };

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Builds a new dispatcher and a history store over the history file in the given folder, so
    /// callers can check what was recorded; MissingToolTests reuses it with its own preferences.
    /// </summary>
    internal static async Task<(ConversionResult Result, HistoryStore History)> Run(TempFolder temp, AppPreferences preferences, string actionId, string input)
    {
        var history = new HistoryStore(Path.Combine(temp.Path, "history.json"));
        var task = new ConversionTask { InputFiles = new[] { input }, TargetActionId = actionId };
        return (await new ConversionDispatcher(preferences, history).ExecuteTaskAsync(task, preferences), history);
    }

    private async Task<string> Convert(string actionId, string input)
    {
        var (result, _) = await Run(_temp, _preferences, actionId, input);
        Assert.True(result.Success, result.ErrorMessage);
        return result.OutputFiles.Single();
    }

    /// <summary>
    /// Reads bytes at a fixed offset as ASCII, used to check the signature of each output format.
    /// </summary>
    private static string Header(string path, int offset, int length) =>
        Encoding.ASCII.GetString(File.ReadAllBytes(path), offset, length);

    [Fact]
    public async Task WavBecomesMp3()
    {
        // Half a second of a 440 Hz tone, 8 kHz mono 16-bit PCM.
        var samples = Enumerable.Range(0, 4000).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 8000))).ToArray();
        var wav = Path.Combine(_temp.Path, "ton.wav");
        using (var writer = new BinaryWriter(File.Create(wav)))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after this field: 36 header bytes plus 4000 samples
            // × 2 bytes = 8036.
            writer.Write(36 + samples.Length * 2);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // fmt chunk of 16 bytes, format 1 (PCM), one channel.
            writer.Write(16); writer.Write((short)1); writer.Write((short)1);
            // 8000 samples per second, byte rate 8000 × 2 = 16000, block align 2, 16 bits per
            // sample.
            writer.Write(8000); writer.Write(16000); writer.Write((short)2); writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(samples.Length * 2);
            foreach (var sample in samples) writer.Write(sample);
        }

        var mp3 = await Convert("media_mp3", wav);
        Assert.Equal("ton.mp3", Path.GetFileName(mp3));
        // The test expects the MP3 to begin with an ID3 tag.
        Assert.Equal("ID3", Header(mp3, 0, 3));
    }

    [Fact]
    public async Task VideoBecomesMp4()
    {
        var avi = Path.Combine(_temp.Path, "klip.avi");
        // ffmpeg's lavfi sources make a one-second 128×96 clip at 10 frames per second with a sine
        // tone; -shortest stops at the shorter stream.
        await ExternalTools.RunAsync("/usr/bin/ffmpeg", new[]
        {
            "-nostdin", "-f", "lavfi", "-i", "testsrc=duration=1:size=128x96:rate=10",
            "-f", "lavfi", "-i", "sine=duration=1", "-shortest", avi
        }, CancellationToken.None);

        var mp4 = await Convert("vid_mp4", avi);
        // In MP4 the first box type, "ftyp", sits at bytes 4 to 7, after the 4-byte box size.
        Assert.Equal("ftyp", Header(mp4, 4, 4));
    }

    [Fact]
    public async Task MarkdownWithEquationBecomesDocxHtmlAndPdf()
    {
        // The $…$ span is inline TeX math, so each output is checked for a real equation, not
        // plain text.
        var md = _temp.File("not.md", "# Başlık\n\nEnerji: $E = mc^2$\n");

        using (var docx = ZipFile.OpenRead(await Convert("md_docx", md)))
        using (var reader = new StreamReader(docx.GetEntry("word/document.xml")!.Open()))
            Assert.Contains("<m:oMath", reader.ReadToEnd());
        var html = File.ReadAllText(await Convert("md_html", md));
        // In HTML the equation must come out as MathML.
        Assert.Contains("<math", html);
        Assert.Contains("Başlık", html);
        Assert.Equal("%PDF", Header(await Convert("md_pdf", md), 0, 4));
    }

    [Fact]
    public async Task TextBecomesPdfThroughLibreOffice()
    {
        // With a custom path set, the engine resolves soffice to that path.
        Assert.Equal("/usr/bin/soffice", new OfficeDocumentEngine(_preferences.CustomLibreOfficePath, null).ResolveSofficePath());
        var pdf = await Convert("doc_pdf", _temp.File("mektup.txt", "Merhaba dünya\n"));
        Assert.Equal("mektup.pdf", Path.GetFileName(pdf));
        Assert.Equal("%PDF", Header(pdf, 0, 4));
    }

    [Fact]
    public async Task SevenZipArchiveExtractsThrough7Zip()
    {
        var sevenZip = ArchiveEngine.Resolve7ZipPath();
        Assert.Equal("/usr/bin/7z", sevenZip);
        _temp.File("paket/a.txt", "alfa");
        _temp.File("paket/alt/b.txt", "beta");
        var archive = Path.Combine(_temp.Path, "paket.7z");
        // 7z runs inside the paket folder so the archive holds a.txt and alt at its root, not
        // under paket.
        await ExternalTools.RunAsync(sevenZip!, new[] { "a", archive, "a.txt", "alt" }, CancellationToken.None, Path.Combine(_temp.Path, "paket"));

        _preferences.OutputDirectoryMode = "Custom";
        _preferences.CustomOutputDirectory = Path.Combine(_temp.Path, "out");
        var folder = await Convert("extract", archive);
        // The extracted folder is named after the archive without its extension, under the custom
        // output folder.
        Assert.Equal(Path.Combine(_temp.Path, "out", "paket"), folder);
        Assert.Equal("beta", File.ReadAllText(Path.Combine(folder, "alt", "b.txt")));
    }
}

/// <summary>
/// DisableParallelization keeps this collection from running alongside any other test, since PATH
/// is shared by the whole process.
/// </summary>
[CollectionDefinition("PATH", DisableParallelization = true)]
public class PathCollection { }

/// <summary>These tests change PATH and the tools folder for the whole process, so they run alone.</summary>
[Collection("PATH")]
public class MissingToolTests : IDisposable
{
    private readonly TempFolder _temp = new();
    /// <summary>
    /// Field initializers run before the constructor body, so these keep the real PATH and tools
    /// folder for Dispose to restore.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly string _toolsDirectory = ExternalTools.ToolsDirectory;

    /// <summary>PATH holds only links to the named tools; the tools folder is empty.</summary>
    public MissingToolTests()
    {
        // bin starts empty, so no tool is on PATH unless a test links it in with KeepOnPath.
        var bin = _temp.Sub("bin");
        ExternalTools.ToolsDirectory = _temp.Sub("tools");
        Environment.SetEnvironmentVariable("PATH", bin);
    }

    private void KeepOnPath(string tool) =>
        File.CreateSymbolicLink(Path.Combine(_temp.Path, "bin", tool), "/usr/bin/" + tool);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        ExternalTools.ToolsDirectory = _toolsDirectory;
        _temp.Dispose();
    }

    [Fact]
    public async Task MissingFfmpegFailsWithAMessage()
    {
        // The custom path points into a folder that does not exist, and neither PATH nor the tools
        // folder offers ffmpeg.
        var preferences = new AppPreferences { CustomFfmpegPath = Path.Combine(_temp.Path, "yok", "ffmpeg.exe") };
        var (result, history) = await ExternalToolTests.Run(_temp, preferences, "media_mp3", _temp.File("a.wav"));
        Assert.False(result.Success);
        Assert.Contains("FFmpeg bulunamadı", result.ErrorMessage);
        // The same message is written to the history entry.
        Assert.Equal(result.ErrorMessage, history.Entries.Single().ErrorMessage);
    }

    [Fact]
    public async Task WithoutLibreOfficeHtmlGoesThroughPandocAndOtherFormatsFail()
    {
        KeepOnPath("wkhtmltopdf");
        // soffice points at a file that is never created, so LibreOffice is unavailable while
        // pandoc and the linked wkhtmltopdf remain.
        var preferences = new AppPreferences { CustomPandocPath = "/usr/bin/pandoc", CustomLibreOfficePath = Path.Combine(_temp.Path, "soffice") };
        Assert.False(new OfficeDocumentEngine(preferences.CustomLibreOfficePath, null).IsAvailable);

        // HTML still converts to PDF without LibreOffice.
        var (html, _) = await ExternalToolTests.Run(_temp, preferences, "doc_pdf", _temp.File("sayfa.html", "<html><body><h1>Merhaba</h1></body></html>"));
        Assert.True(html.Success, html.ErrorMessage);
        Assert.Equal("sayfa.pdf", Path.GetFileName(html.OutputFiles.Single()));

        // A PPTX has no such route, so the run fails with a message naming LibreOffice.
        var (pptx, _) = await ExternalToolTests.Run(_temp, preferences, "doc_pdf", _temp.File("sunum.pptx"));
        Assert.False(pptx.Success);
        Assert.Contains("LibreOffice", pptx.ErrorMessage);
    }

    [Fact]
    public async Task InstallersExtractTheServedZipAndGiveNullOn404()
    {
        // One zip serves both installers; each is expected to find its own executable inside it.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var entry in new[] { "ffmpeg-build/bin/ffmpeg.exe", "pandoc-3/pandoc.exe" })
            {
                using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
                writer.Write("exe");
            }
        }
        using var server = new LoopbackServer("/tool.zip", zip.ToArray());
        var messages = new List<string>();
        var progress = new ListProgress(messages);
        // DownloadUrl is static, so the old values are saved here and restored in finally even if
        // an assertion fails.
        var (ffmpegUrl, pandocUrl) = (FfmpegInstaller.DownloadUrl, PandocInstaller.DownloadUrl);
        try
        {
            FfmpegInstaller.DownloadUrl = PandocInstaller.DownloadUrl = server.Url + "tool.zip";
            var ffmpeg = await FfmpegInstaller.EnsureOrInstallFfmpegAsync(new MediaEngine(null), progress);
            var pandoc = await PandocInstaller.EnsureOrInstallPandocAsync(new PandocEngine(null), progress);
            // The archive is unpacked into a per-tool folder under the tools folder, keeping the
            // paths it has inside the zip.
            Assert.Equal(Path.Combine(ExternalTools.ToolsDirectory, "ffmpeg", "ffmpeg-build", "bin", "ffmpeg.exe"), ffmpeg);
            Assert.Equal(Path.Combine(ExternalTools.ToolsDirectory, "pandoc", "pandoc-3", "pandoc.exe"), pandoc);
            Assert.Contains("✓ FFmpeg kuruldu.", messages);

            // Any path other than /tool.zip gets a 404, so both installers must return null and
            // report the failure.
            FfmpegInstaller.DownloadUrl = PandocInstaller.DownloadUrl = server.Url + "yok.zip";
            Assert.Null(await FfmpegInstaller.EnsureOrInstallFfmpegAsync(new MediaEngine(null), progress));
            Assert.Null(await PandocInstaller.EnsureOrInstallPandocAsync(new PandocEngine(null), progress));
            Assert.Contains(messages, m => m.StartsWith("✕ Pandoc kurulamadı"));
        }
        finally
        {
            (FfmpegInstaller.DownloadUrl, PandocInstaller.DownloadUrl) = (ffmpegUrl, pandocUrl);
        }
    }

    /// <summary>
    /// Collects every progress message so the test can look for the success and failure lines.
    /// </summary>
    private sealed class ListProgress(List<string> messages) : IProgress<string>
    {
        public void Report(string value)
        {
            // The lock stops adds from different threads from interleaving on the unsynchronized
            // list.
            lock (messages) messages.Add(value);
        }
    }

    /// <summary>Serves one file on 127.0.0.1 and answers 404 to anything else.</summary>
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LoopbackServer(string path, byte[] body)
        {
            // Binding to port 0 lets the OS pick a free port; the probe is stopped so HttpListener
            // can take that port.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Background loop answering requests until the listener is closed.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once Dispose closes the listener, which ends the
                    // loop.
                    try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
                    if (context.Request.Url!.AbsolutePath == path)
                        await context.Response.OutputStream.WriteAsync(body);
                    else
                        context.Response.StatusCode = 404;
                    // Closing the response sends it, along with the 404 status when one was set.
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        /// <summary>
        /// Stops the listener, which also ends the background loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
