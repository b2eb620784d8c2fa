using Donustur.Core.Catalog;
using Donustur.Core.Transactions;
using Donustur.Engine.Services;

namespace Donustur.Engine.Documents;

/// <summary>doc_pdf: LibreOffice when it is found; without it TXT, DOCX and HTML go through Pandoc.</summary>
public sealed class OfficeDocumentEngine
{
    private static readonly string[] PandocFormats = { "txt", "docx", "html", "htm" };

    private readonly string? _customLibreOfficePath;
    private readonly PandocEngine _pandoc;

    public OfficeDocumentEngine(string? customLibreOfficePath, string? customPandocPath)
    {
        _customLibreOfficePath = customLibreOfficePath;
        _pandoc = new PandocEngine(customPandocPath);
    }

    /// <summary>LibreOffice is found.</summary>
    public bool IsAvailable => ResolveSofficePath() != null;

    public string? ResolveSofficePath() =>
        ExternalTools.FindExecutable("soffice", _customLibreOfficePath, ExternalTools.ProgramFolders(Path.Combine("LibreOffice", "program")));

    public async Task ConvertToPdfAsync(string input, ExportTransaction transaction, CancellationToken ct)
    {
        var soffice = ResolveSofficePath();
        var extension = FormatCatalog.GetExtension(input);
        if (soffice == null)
        {
            if (!PandocFormats.Contains(extension))
                throw new InvalidOperationException($"{extension.ToUpperInvariant()} belgelerini PDF'e dönüştürmek için LibreOffice gereklidir. Ayarlar ekranından soffice.exe dosyasını seçebilirsiniz.");
            await _pandoc.ConvertAsync(input, "pdf", transaction, ct);
            return;
        }

        // A private profile lets it run beside an open LibreOffice, and a private output folder
        // keeps it from meeting another input's PDF of the same name.
        var work = Directory.CreateTempSubdirectory("ldconverter-soffice-").FullName;
        try
        {
            var outputFolder = Path.Combine(work, "out");
            await ExternalTools.RunAsync(soffice, new[]
            {
                "-env:UserInstallation=" + new Uri(Path.Combine(work, "profile")).AbsoluteUri,
                "--headless", "--convert-to", "pdf", "--outdir", outputFolder, Path.GetFullPath(input)
            }, ct);

            var stem = Path.GetFileNameWithoutExtension(input);
            var produced = Path.Combine(outputFolder, stem + ".pdf");
            // soffice exits with 0 even when it could not read the document.
            if (!File.Exists(produced)) throw new InvalidOperationException($"LibreOffice {Path.GetFileName(input)} dosyasından PDF üretemedi.");
            File.Move(produced, transaction.GetStagingPath(stem + ".pdf"));
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch (IOException) { }
        }
    }
}
