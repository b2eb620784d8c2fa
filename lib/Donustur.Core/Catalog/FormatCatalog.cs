using Donustur.Core.Models;

namespace Donustur.Core.Catalog;

/// <summary>
/// The conversions the program offers, in the order chips and wheel segments show them. The ids
/// are the dispatcher's action ids.
/// </summary>
public static class FormatCatalog
{
    /// <summary>
    /// The sets ignore case and GetExtension lower-cases anyway, so "JPG" and "jpg" match alike.
    /// </summary>
    private static readonly IReadOnlySet<string> ImageExtensions = Set("png", "jpg", "jpeg", "webp", "bmp", "gif", "tiff", "tif");
    private static readonly IReadOnlySet<string> PdfExtensions = Set("pdf");
    private static readonly IReadOnlySet<string> OfficeExtensions = Set("doc", "docx", "odt", "rtf", "txt", "html", "htm", "ppt", "pptx", "odp", "xls", "xlsx", "ods");
    private static readonly IReadOnlySet<string> MarkupExtensions = Set("md", "markdown", "tex");
    private static readonly IReadOnlySet<string> VideoExtensions = Set("mp4", "mkv", "avi", "mov", "webm", "wmv", "flv");
    private static readonly IReadOnlySet<string> AudioExtensions = Set("mp3", "wav", "flac", "ogg", "m4a", "aac", "wma");
    private static readonly IReadOnlySet<string> ArchiveExtensions = Set("zip", "7z", "rar", "tar", "gz", "tgz");

    /// <summary>A null extension set means anything, folders included.</summary>
    private static readonly (ToolChoice Choice, IReadOnlySet<string>? Extensions)[] Entries =
    {
        (Choice("img_png", "PNG", "Görsel", "Görselleri kayıpsız PNG biçimine dönüştürür."), ImageExtensions),
        (Choice("img_jpg", "JPG", "Görsel", "Görselleri seçilen kalitede JPG olarak kaydeder."), ImageExtensions),
        (Choice("img_webp", "WEBP", "Görsel", "Görselleri küçük boyutlu WEBP biçimine dönüştürür."), ImageExtensions),
        (Choice("pdf_merge", "PDF Birleştir", "PDF", "PDF'leri ve görselleri sırasıyla tek bir PDF'te birleştirir."), Union(ImageExtensions, PdfExtensions)),
        (Choice("qr_read", "QR Oku", "QR", "Görseldeki veya PDF'teki QR kodu okuyup metnini panoya kopyalar."), Union(ImageExtensions, PdfExtensions)),
        (Choice("doc_pdf", "PDF'e Dönüştür", "Belge", "Ofis belgesini PDF'e dönüştürür."), OfficeExtensions),
        (Choice("md_docx", "DOCX", "Belge", "Markdown veya LaTeX belgesini denklemleriyle Word belgesine dönüştürür."), MarkupExtensions),
        (Choice("md_html", "HTML", "Belge", "Markdown veya LaTeX belgesini tek parça bir HTML sayfasına dönüştürür."), MarkupExtensions),
        (Choice("md_pdf", "PDF", "Belge", "Markdown veya LaTeX belgesini PDF'e dönüştürür."), MarkupExtensions),
        (Choice("vid_mp4", "MP4", "Video", "Videoyu her yerde oynatılan MP4 biçimine dönüştürür."), VideoExtensions),
        (Choice("media_mp3", "MP3", "Ses", "Videonun veya ses dosyasının sesini MP3 olarak çıkarır."), Union(VideoExtensions, AudioExtensions)),
        (Choice("aud_wav", "WAV", "Ses", "Ses dosyasını sıkıştırılmamış WAV biçimine dönüştürür."), AudioExtensions),
        (Choice("extract", "Arşivi Aç", "Arşiv", "Arşivi, adını taşıyan bir klasöre çıkarır."), ArchiveExtensions),
        (Choice("zip", "ZIP", "Arşiv", "Seçilen dosya ve klasörleri tek bir ZIP arşivinde toplar."), null),
        (Choice("tar_gz", "TAR.GZ", "Arşiv", "Seçilen dosya ve klasörleri tek bir TAR.GZ arşivinde toplar."), null),
    };

    /// <summary>The choices that fit every selected item, in the table's order; the first is the default.</summary>
    public static IReadOnlyList<ToolChoice> GetChoicesForFiles(IEnumerable<string> paths)
    {
        // Copied once because the filter below walks the paths again for every entry. An empty
        // selection gives no choices; without this check All would pass every entry.
        var items = paths.ToList();
        if (items.Count == 0) return Array.Empty<ToolChoice>();

        // An entry stays only if every selected item fits it, so a PNG together with an MP4 leaves
        // just zip and tar_gz.
        return Entries
            .Where(entry => items.All(path => Fits(path, entry.Extensions)))
            .Select(entry => entry.Choice)
            .ToList();
    }

    /// <summary>The extension without its dot, lower case: "photo.JPG" gives "jpg".</summary>
    public static string GetExtension(string path) => Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

    private static bool Fits(string path, IReadOnlySet<string>? extensions)
    {
        // A null set takes files with any extension or none, and folders.
        if (extensions == null) return true;
        // A folder never fits a typed entry, even one named like "photos.zip".
        if (Directory.Exists(path)) return false;
        // A file without an extension gives "", which no set holds.
        return extensions.Contains(GetExtension(path));
    }

    private static ToolChoice Choice(string id, string displayName, string category, string description) =>
        new() { Id = id, DisplayName = displayName, Category = category, Description = description };

    private static IReadOnlySet<string> Set(params string[] extensions) => new HashSet<string>(extensions, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The union keeps the case-insensitive comparer, and extensions found in both sets count once.
    /// </summary>
    private static IReadOnlySet<string> Union(IReadOnlySet<string> first, IReadOnlySet<string> second) =>
        new HashSet<string>(first.Concat(second), StringComparer.OrdinalIgnoreCase);
}
