using Donustur.Core.Catalog;
using Donustur.Core.Transactions;
using Donustur.Engine.Images;
using ImageMagick;
using UglyToad.PdfPig;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace Donustur.Engine.Qr;

/// <summary>Writes QR codes as PNG and reads codes from images, or from the images inside a PDF (ZXing.Net).</summary>
public sealed class QrEngine
{
    /// <summary>Writes a size × size PNG of the content into the transaction and returns its staged path.</summary>
    public string GenerateQrCode(string content, ExportTransaction transaction, int size)
    {
        var hints = new Dictionary<EncodeHintType, object>
        {
            // UTF-8 keeps Turkish letters intact; readers see it through the ECI marker.
            [EncodeHintType.CHARACTER_SET] = "UTF-8",
            [EncodeHintType.MARGIN] = 2
        };
        BitMatrix matrix = new QRCodeWriter().encode(content, BarcodeFormat.QR_CODE, size, size, hints);

        var rgb = new byte[matrix.Width * matrix.Height * 3];
        for (int y = 0; y < matrix.Height; y++)
            for (int x = 0; x < matrix.Width; x++)
                rgb.AsSpan((y * matrix.Width + x) * 3, 3).Fill(matrix[x, y] ? (byte)0 : (byte)255);

        using var image = new MagickImage(rgb, new PixelReadSettings((uint)matrix.Width, (uint)matrix.Height, StorageType.Char, PixelMapping.RGB));
        var path = transaction.GetStagingPath($"QR_{DateTime.Now:yyyyMMdd_HHmmss}.png");
        image.Write(path, MagickFormat.Png);
        return path;
    }

    /// <summary>The text of the first code found, or blank when there is none.</summary>
    public string ReadQrCode(string path)
    {
        if (FormatCatalog.GetExtension(path) != "pdf")
        {
            using var image = new MagickImage(path);
            return Decode(image) ?? string.Empty;
        }

        using var document = PdfDocument.Open(path);
        foreach (var page in document.GetPages())
        {
            foreach (var pdfImage in page.GetImages())
            {
                // Flate images come back as PNG; DCT images are JPEG as they are stored.
                var bytes = pdfImage.TryGetPng(out var png) ? png : pdfImage.RawBytes.ToArray();
                try
                {
                    using var image = new MagickImage(bytes);
                    var text = Decode(image);
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
                catch (MagickException)
                {
                    // An image in a filter Magick cannot read holds no code we can find.
                }
            }
        }
        return string.Empty;
    }

    private static string? Decode(MagickImage image)
    {
        ImageEngine.FlattenOnWhite(image);
        var rgb = image.GetPixels().ToByteArray(PixelMapping.RGB)!;
        var source = new RGBLuminanceSource(rgb, (int)image.Width, (int)image.Height, RGBLuminanceSource.BitmapFormat.RGB24);
        var reader = new BarcodeReaderGeneric { AutoRotate = true, Options = { TryHarder = true } };
        return reader.Decode(source)?.Text;
    }
}
