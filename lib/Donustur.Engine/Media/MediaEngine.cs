using Donustur.Core.Transactions;
using Donustur.Engine.Services;

namespace Donustur.Engine.Media;

/// <summary>vid_mp4, media_mp3 and aud_wav through FFmpeg.</summary>
public sealed class MediaEngine
{
    private readonly string? _customFfmpegPath;

    public MediaEngine(string? customFfmpegPath)
    {
        _customFfmpegPath = customFfmpegPath;
    }

    public bool IsAvailable => ResolveFfmpegPath() != null;

    public string? ResolveFfmpegPath() =>
        ExternalTools.FindExecutable("ffmpeg", _customFfmpegPath, ExternalTools.ProgramFolders(Path.Combine("ffmpeg", "bin")));

    public async Task ConvertAsync(string input, string actionId, ExportTransaction transaction, CancellationToken ct)
    {
        var ffmpeg = ResolveFfmpegPath()
            ?? throw new InvalidOperationException("FFmpeg bulunamadı. Ayarlar ekranından kurabilir veya ffmpeg.exe dosyasını seçebilirsiniz.");

        var (extension, codec) = actionId switch
        {
            // yuv420p and faststart make the MP4 play in browsers and on phones.
            "vid_mp4" => (".mp4", new[] { "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-movflags", "+faststart" }),
            "media_mp3" => (".mp3", new[] { "-vn", "-c:a", "libmp3lame", "-q:a", "2" }),
            "aud_wav" => (".wav", new[] { "-vn", "-c:a", "pcm_s16le" }),
            _ => throw new NotSupportedException($"Bilinmeyen medya işlemi: {actionId}")
        };

        var output = transaction.GetStagingPath(Path.GetFileNameWithoutExtension(input) + extension);
        await ExternalTools.RunAsync(ffmpeg, new[] { "-hide_banner", "-nostdin", "-y", "-i", input }.Concat(codec).Append(output), ct);
    }
}
