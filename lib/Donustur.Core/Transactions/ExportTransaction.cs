namespace Donustur.Core.Transactions;

/// <summary>
/// A staging folder under the temp folder. Engines write their outputs (files or folders) into it,
/// CommitTo moves them to the destination without overwriting anything there, and Dispose removes
/// whatever is left, so a failed or cancelled conversion leaves no partial output behind.
/// </summary>
public sealed class ExportTransaction : IDisposable
{
    public ExportTransaction()
    {
        StagingDirectory = Path.Combine(Path.GetTempPath(), "LDConverter", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(StagingDirectory);
    }

    public string StagingDirectory { get; }

    /// <summary>
    /// A free path inside the staging folder for an output with this name, so two inputs that
    /// give the same output name ("a.png" and "a.jpg" to WEBP) both keep their result.
    /// </summary>
    public string GetStagingPath(string fileName) => GetFreePath(StagingDirectory, fileName);

    /// <summary>Moves every staged item into the folder under a free name and returns their final paths.</summary>
    public IReadOnlyList<string> CommitTo(string destinationFolder)
    {
        Directory.CreateDirectory(destinationFolder);
        var committed = new List<string>();
        foreach (var item in Directory.EnumerateFileSystemEntries(StagingDirectory).Order(StringComparer.Ordinal))
        {
            var target = GetFreePath(destinationFolder, Path.GetFileName(item));
            if (File.Exists(item))
            {
                File.Move(item, target);
            }
            else
            {
                MoveDirectory(item, target);
            }
            committed.Add(target);
        }
        return committed;
    }

    /// <summary>"a.png", then "a (1).png", "a (2).png"; ".tar.gz" stays whole at the end.</summary>
    public static string GetFreePath(string folder, string name)
    {
        var candidate = Path.Combine(folder, name);
        var extension = name.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) ? ".tar.gz" : Path.GetExtension(name);
        var stem = name[..^extension.Length];
        for (int i = 1; File.Exists(candidate) || Directory.Exists(candidate); i++)
        {
            candidate = Path.Combine(folder, $"{stem} ({i}){extension}");
        }
        return candidate;
    }

    /// <summary>Directory.Move cannot cross volumes (temp on C:, output on D:), so it falls back to a copy.</summary>
    private static void MoveDirectory(string source, string target)
    {
        try
        {
            Directory.Move(source, target);
        }
        catch (IOException)
        {
            Directory.CreateDirectory(target);
            foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, dir)));
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)));
        }
    }

    public void Dispose()
    {
        try
        {
            if (Directory.Exists(StagingDirectory)) Directory.Delete(StagingDirectory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file still held open stays in the temp folder; the conversion itself is done.
        }
    }
}
