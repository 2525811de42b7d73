/*
 * Runs tests one at a time, since the RAR tests change a process-wide environment variable. Each
 * test gets its own fresh temporary folder, a fixed set of source files and a check for leftover
 * working folders.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Moa.Tests;

/// <summary>
/// A temporary folder a test, with a source folder "docs" (a.txt, sub/b.txt) and a file c.txt.
/// </summary>
public abstract class TestFolder : IDisposable
{
    /// <summary>
    /// A new unique folder for each test-class instance.
    /// </summary>
    protected readonly string Root = Directory.CreateTempSubdirectory("moa-test-").FullName;
    protected string At(params string[] parts) => Path.Combine([Root, .. parts]);

    protected string[] Sources()
    {
        Directory.CreateDirectory(At("docs", "sub"));
        File.WriteAllText(At("docs", "a.txt"), string.Concat(Enumerable.Repeat("모아 아카이브 ", 400)));
        File.WriteAllText(At("docs", "sub", "b.txt"), "b");
        File.WriteAllText(At("c.txt"), "ccc");
        // Returns the folder and the loose file, not their contents; SourceEntries lists the
        // entries they should produce.
        return [At("docs"), At("c.txt")];
    }

    protected static readonly string[] SourceEntries = ["c.txt", "docs", "docs/a.txt", "docs/sub", "docs/sub/b.txt"];

    /// <summary>
    /// Only direct subfolders are checked, not nested ones.
    /// </summary>
    protected static bool LeftTemp(string folder) => Directory.EnumerateDirectories(folder, ".moa-*").Any();

    /// <summary>
    /// Deletes the whole folder recursively.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);
}
