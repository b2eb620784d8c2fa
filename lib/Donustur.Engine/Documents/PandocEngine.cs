using Donustur.Core.Catalog;
using Donustur.Core.Transactions;
using Donustur.Engine.Services;

namespace Donustur.Engine.Documents;

/// <summary>md_docx, md_html and md_pdf through Pandoc; also the office engine's fallback for TXT, DOCX and HTML.</summary>
public sealed class PandocEngine
{
    private static readonly string[] PdfEngines = { "wkhtmltopdf", "weasyprint", "xelatex", "pdflatex" };

    private readonly string? _customPandocPath;

    public PandocEngine(string? customPandocPath)
    {
        _customPandocPath = customPandocPath;
    }

    public bool IsAvailable => ResolvePandocPath() != null;

    public string? ResolvePandocPath() =>
        ExternalTools.FindExecutable("pandoc", _customPandocPath,
            ExternalTools.ProgramFolders("Pandoc").Prepend(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pandoc")));

    /// <summary>The first of wkhtmltopdf, weasyprint, xelatex and pdflatex found, or null.</summary>
    public string? ResolvePdfEngine() =>
        PdfEngines
            .Select(name => ExternalTools.FindExecutable(name, null, ExternalTools.ProgramFolders(Path.Combine(name, "bin"))))
            .FirstOrDefault(path => path != null);

    /// <summary>Converts to "docx", "html" or "pdf"; equations become Word equations, MathML, or what the PDF engine draws.</summary>
    public async Task ConvertAsync(string input, string targetFormat, ExportTransaction transaction, CancellationToken ct)
    {
        var pandoc = ResolvePandocPath()
            ?? throw new InvalidOperationException("Pandoc bulunamadı. Ayarlar ekranından kurabilir veya pandoc.exe dosyasını seçebilirsiniz.");

        var stem = Path.GetFileNameWithoutExtension(input);
        var output = transaction.GetStagingPath(stem + "." + targetFormat);
        var arguments = new List<string>
        {
            Path.GetFullPath(input), "-o", output, "--standalone",
            "-f", FormatCatalog.GetExtension(input) switch
            {
                "tex" => "latex",
                "docx" => "docx",
                "html" or "htm" => "html",
                _ => "markdown"
            },
            // The page title only; without it Pandoc warns on every HTML and PDF.
            "--metadata", "pagetitle=" + stem
        };
        if (targetFormat != "docx") arguments.Add("--mathml");
        if (targetFormat == "pdf")
        {
            var engine = ResolvePdfEngine()
                ?? throw new InvalidOperationException("PDF için Pandoc'un kullanabileceği bir PDF motoru (wkhtmltopdf, weasyprint, xelatex veya pdflatex) bulunamadı.");
            arguments.Add("--pdf-engine=" + engine);
        }

        // Run beside the input so that images it names by relative path are found.
        await ExternalTools.RunAsync(pandoc, arguments, ct, Path.GetDirectoryName(Path.GetFullPath(input)));
    }
}
