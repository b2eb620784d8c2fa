using Donustur.Engine.Services;

namespace Donustur.Engine.Documents;

public static class PandocInstaller
{
    /// <summary>The Windows release zip; settable so a test can serve its own.</summary>
    public static string DownloadUrl { get; set; } =
        "https://github.com/jgm/pandoc/releases/download/3.6.4/pandoc-3.6.4-windows-x86_64.zip";

    /// <summary>The resolved path when Pandoc is there; else downloads it into the tools folder. Null on failure, never a throw.</summary>
    public static async Task<string?> EnsureOrInstallPandocAsync(PandocEngine engine, IProgress<string> progress)
    {
        return engine.ResolvePandocPath()
            ?? await ExternalTools.InstallFromZipAsync("Pandoc", DownloadUrl, "pandoc", "pandoc.exe", progress);
    }
}
