using Donustur.Core.Catalog;
using Donustur.Engine.Services;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Writers;
using SharpCompress.Writers.Zip;

namespace Donustur.Engine.Archives;

/// <summary>zip, tar_gz and extract.</summary>
public sealed class ArchiveEngine
{
    /// <summary>7z.exe in Program Files\7-Zip, or 7z on PATH; null when neither is there.</summary>
    public static string? Resolve7ZipPath() => ExternalTools.FindExecutable("7z", null, ExternalTools.ProgramFolders("7-Zip"));

    /// <summary>
    /// Packs files under their own names and folders under their own name as the top entry, so
    /// extracting gives back what was selected.
    /// </summary>
    public void CreateArchive(IReadOnlyList<string> inputs, string outputPath, ArchiveType type, CompressionType compression, CancellationToken ct)
    {
        using var stream = File.Create(outputPath);
        // Without a forced UTF-8 the zip entries lack the UTF-8 flag, and Explorer garbles Turkish names.
        var encoding = new ArchiveEncoding { Default = System.Text.Encoding.UTF8, Forced = System.Text.Encoding.UTF8 };
        var options = new WriterOptions(compression) { ArchiveEncoding = encoding };
        // The zip writer's folder entry claims the writer's method in its local header and stored in the
        // central one, which 7-Zip rejects; so a zip stores by default and each file asks for the compression.
        if (type == ArchiveType.Zip)
            options.CompressionType = CompressionType.None;
        using var writer = WriterFactory.Open(stream, type, options);
        foreach (var input in inputs)
        {
            ct.ThrowIfCancellationRequested();
            if (File.Exists(input))
            {
                WriteFile(writer, Path.GetFileName(input), input, compression);
                continue;
            }

            var root = input.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var top = Path.GetFileName(root);
            foreach (var entry in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories).Prepend(root))
            {
                ct.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(root, entry).Replace('\\', '/');
                var entryPath = relative == "." ? top : top + "/" + relative;
                if (File.Exists(entry))
                    WriteFile(writer, entryPath, entry, compression);
                else if (!Directory.EnumerateFileSystemEntries(entry).Any())
                    writer.WriteDirectory(entryPath);
            }
        }
    }

    /// <summary>Extracts into the given folder, through 7-Zip when it is found, else SharpCompress.</summary>
    public async Task ExtractAsync(string archivePath, string folderPath, CancellationToken ct)
    {
        Directory.CreateDirectory(folderPath);
        var sevenZip = Resolve7ZipPath();
        // 7-Zip opens only the gzip layer of a .tar.gz and would leave the .tar behind.
        bool tarGz = archivePath.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) || archivePath.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase);
        if (sevenZip != null && !tarGz)
        {
            await ExternalTools.RunAsync(sevenZip, new[] { "x", Path.GetFullPath(archivePath), "-o" + folderPath, "-y" }, ct);
            return;
        }

        var options = new ExtractionOptions { ExtractFullPath = true, Overwrite = true };
        if (FormatCatalog.GetExtension(archivePath) == "7z")
        {
            // 7z can only be read through the archive API; the reader streams everything else,
            // and unlike the archive API it sees through the gzip layer of a .tar.gz.
            using var archive = ArchiveFactory.Open(archivePath, null);
            using var reader = archive.ExtractAllEntries();
            WriteAll(reader, folderPath, options, ct);
        }
        else
        {
            using var reader = ReaderFactory.Open(archivePath, null);
            WriteAll(reader, folderPath, options, ct);
        }
    }

    private static void WriteFile(IWriter writer, string entryPath, string filePath, CompressionType compression)
    {
        if (writer is not ZipWriter zip)
        {
            writer.Write(entryPath, filePath);
            return;
        }
        using var source = File.OpenRead(filePath);
        zip.Write(entryPath, source, new ZipWriterEntryOptions { CompressionType = compression, ModificationDateTime = File.GetLastWriteTime(filePath) });
    }

    /// <summary>"photos.zip" and "photos.tar.gz" both give "photos".</summary>
    public static string GetArchiveStem(string archivePath)
    {
        var name = Path.GetFileName(archivePath);
        return name.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) ? name[..^7] : Path.GetFileNameWithoutExtension(name);
    }

    private static void WriteAll(IReader reader, string folderPath, ExtractionOptions options, CancellationToken ct)
    {
        while (reader.MoveToNextEntry())
        {
            ct.ThrowIfCancellationRequested();
            reader.WriteEntryToDirectory(folderPath, options);
        }
    }
}
