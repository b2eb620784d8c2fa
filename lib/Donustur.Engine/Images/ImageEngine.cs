using Donustur.Core.Transactions;
using ImageMagick;

namespace Donustur.Engine.Images;

/// <summary>img_png, img_jpg and img_webp through Magick.NET.</summary>
public static class ImageEngine
{
    public static void Convert(string input, MagickFormat format, string extension, int quality, ExportTransaction transaction)
    {
        // An animated GIF or a multi-page TIFF gives its first frame.
        using var image = new MagickImage(input);
        image.Quality = (uint)System.Math.Clamp(quality, 1, 100);
        if (format == MagickFormat.Jpeg) FlattenOnWhite(image);
        image.Write(transaction.GetStagingPath(Path.GetFileNameWithoutExtension(input) + extension), format);
    }

    /// <summary>JPEG has no alpha, and transparent pixels would otherwise come out black.</summary>
    internal static void FlattenOnWhite(MagickImage image)
    {
        if (!image.HasAlpha) return;
        image.BackgroundColor = MagickColors.White;
        image.Alpha(AlphaAction.Remove);
    }
}
