/*
 * Gives one test a unique folder under the system temp folder, with helpers that create files or
 * subfolders in it and return full paths; disposing deletes the tree.
 */
namespace Donustur.Tests;

/// <summary>A folder under the temp folder for one test, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("donustur-test-").FullName;

    public string File(string name, string content = "x")
    {
        var path = System.IO.Path.Combine(Path, name);
        // Parent folders are created first, so names like "dir/deep/c.txt" work.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    public string Sub(string name) => Directory.CreateDirectory(System.IO.Path.Combine(Path, name)).FullName;

    public void Dispose()
    {
        // An IOException, such as from a locked file, is ignored so cleanup does not fail the
        // test.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
