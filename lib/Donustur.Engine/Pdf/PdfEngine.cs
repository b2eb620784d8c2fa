using Donustur.Core.Catalog;
using Donustur.Engine.Images;
using ImageMagick;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Donustur.Engine.Pdf;

/// <summary>pdf_merge: PDFs and images, in the given order, into one PDF.</summary>
public static class PdfEngine
{
    public static void Merge(IReadOnlyList<string> inputs, string outputPath, CancellationToken ct)
    {
        // The source documents stay open until Build, which still reads the pages they gave.
        var sources = new List<PdfDocument>();
        try
        {
            using var builder = new PdfDocumentBuilder();
            foreach (var input in inputs)
            {
                ct.ThrowIfCancellationRequested();
                if (FormatCatalog.GetExtension(input) == "pdf")
                {
                    var document = PdfDocument.Open(input);
                    sources.Add(document);
                    for (int page = 1; page <= document.NumberOfPages; page++)
                        builder.AddPage(document, page);
                }
                else
                {
                    AddImagePage(builder, input);
                }
            }
            File.WriteAllBytes(outputPath, builder.Build());
        }
        finally
        {
            sources.ForEach(d => d.Dispose());
        }
    }

    /// <summary>
    /// The image fills a page of its own size at 96 dpi. PdfPig's AddPng rejects some PNGs, so every
    /// image goes in as JPEG.
    /// </summary>
    private static void AddImagePage(PdfDocumentBuilder builder, string imagePath)
    {
        using var image = new MagickImage(imagePath);
        ImageEngine.FlattenOnWhite(image);
        image.Quality = 92;
        double width = image.Width * 72.0 / 96.0;
        double height = image.Height * 72.0 / 96.0;
        var page = builder.AddPage(width, height);
        page.AddJpeg(image.ToByteArray(MagickFormat.Jpeg), new PdfRectangle(0, 0, width, height));
    }
}
