using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Writers;

namespace Donustur.Engine.Archives;

/// <summary>zip, tar_gz and extract.</summary>
public sealed class ArchiveEngine
{
    /// <summary>
    /// Packs files under their own names and folders under their own name as the top entry, so
    /// extracting gives back what was selected.
    /// </summary>
    public void CreateArchive(IReadOnlyList<string> inputs, string outputPath, ArchiveType type, CompressionType compression, CancellationToken ct)
    {
        using var stream = File.Create(outputPath);
        using var writer = WriterFactory.Open(stream, type, new WriterOptions(compression));
        foreach (var input in inputs)
        {
            ct.ThrowIfCancellationRequested();
            if (File.Exists(input))
            {
                writer.Write(Path.GetFileName(input), input);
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
                    writer.Write(entryPath, entry);
                else if (!Directory.EnumerateFileSystemEntries(entry).Any())
                    writer.WriteDirectory(entryPath);
            }
        }
    }

    /// <summary>Extracts into a new folder named after the archive inside the given folder, and returns it.</summary>
    public string Extract(string archivePath, string folderPath, CancellationToken ct)
    {
        Directory.CreateDirectory(folderPath);
        var options = new ExtractionOptions { ExtractFullPath = true, Overwrite = true };
        if (string.Equals(Path.GetExtension(archivePath), ".7z", StringComparison.OrdinalIgnoreCase))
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
        return folderPath;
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
