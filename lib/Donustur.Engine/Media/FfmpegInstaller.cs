using Donustur.Engine.Services;

namespace Donustur.Engine.Media;

public static class FfmpegInstaller
{
    /// <summary>The Windows build zip; settable so a test can serve its own.</summary>
    public static string DownloadUrl { get; set; } =
        "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip";

    /// <summary>The resolved path when FFmpeg is there; else downloads it into the tools folder. Null on failure, never a throw.</summary>
    public static async Task<string?> EnsureOrInstallFfmpegAsync(MediaEngine engine, IProgress<string> progress)
    {
        return engine.ResolveFfmpegPath()
            ?? await ExternalTools.InstallFromZipAsync("FFmpeg", DownloadUrl, "ffmpeg", "ffmpeg.exe", progress);
    }
}
