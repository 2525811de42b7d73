/*
 * Checks archive entry names, extraction targets and size or count limits, and builds the ordered
 * list of files and folders to compress. Resolve, ValidateEntries and SourcePlan.Build all pass
 * names through EntryName, so its '/'-separated output is the key compared with the
 * case-insensitive PathComparer. SourcePlan.Build walks the chosen sources depth first, then runs
 * ValidateEntries to catch duplicate names and file/folder clashes.
 */
using System.Text.RegularExpressions;

namespace Moa.Core;

internal static class ArchiveSafety
{
    /// <summary>
    /// The L suffixes keep the product, 107,374,182,400 bytes, in long arithmetic.
    /// </summary>
    internal const long DefaultLimit = 100L * 1024L * 1024L * 1024L;
    internal const int EntryLimit = 250_000;
    internal static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// Matches a device name as a whole segment or followed by a dot, so "con.txt" is rejected but
    /// "console" is not.
    /// </summary>
    static readonly Regex Reserved = new("^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Converts backslashes, strips leading "./" and trailing slashes, then checks each segment;
    /// for example ".\\a\\b/" becomes "a/b". Empty segments as in "a//b", trailing dots or spaces,
    /// control characters and characters Windows forbids all throw.
    /// </summary>
    internal static string EntryName(string name)
    {
        var n = name.Replace('\\', '/');
        while (n.StartsWith("./", StringComparison.Ordinal)) n = n[2..];
        n = n.TrimEnd('/');
        if (n.Length == 0 || n.StartsWith('/') || Path.IsPathRooted(n)) throw new ArchiveException("안전하지 않은 압축 경로입니다: " + name);
        foreach (var part in n.Split('/'))
            if (part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || part.Any(c => c < ' ' || "<>:\"|?*".Contains(c)) || Reserved.IsMatch(part))
                throw new ArchiveException("안전하지 않거나 Windows에서 사용할 수 없는 압축 경로입니다: " + name);
        return n;
    }
    internal static string FullPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArchiveException("경로를 입력해 주세요.");
        return Path.GetFullPath(path);
    }
    /// <summary>
    /// Compares strings only, so callers pass full paths. For root "C:\\data", "C:\\data" and
    /// "C:\\data\\x" are within but "C:\\database" is not, because the prefix test adds a
    /// separator.
    /// </summary>
    internal static bool IsWithin(string path, string root)
    {
        var fullPath = path.TrimEnd(Path.DirectorySeparatorChar);
        var fullRoot = root.TrimEnd(Path.DirectorySeparatorChar);
        var prefix = Path.TrimEndingDirectorySeparator(root);
        if (!Path.EndsInDirectorySeparator(prefix)) prefix += Path.DirectorySeparatorChar;
        return PathComparer.Equals(fullPath, fullRoot) || path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
    internal static string Resolve(string root, string entry)
    {
        // GetFullPath collapses the joined path before the containment check.
        var path = Path.GetFullPath(Path.Combine(root, EntryName(entry).Replace('/', Path.DirectorySeparatorChar)));
        if (!IsWithin(path, root)) throw new ArchiveException("압축 경로가 대상 폴더를 벗어납니다: " + entry);
        return path;
    }
    /// <summary>
    /// Walks from the path up to its filesystem root and throws at the first reparse point; levels
    /// that do not exist yet are skipped, so a target can be checked before it is created.
    /// </summary>
    internal static void NoLinks(string path)
    {
        for (string? current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(current)))
        {
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new ArchiveException("심볼릭 링크/재분석 지점은 지원하지 않습니다: " + current); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }
    internal static void ValidateEntries(IReadOnlyList<ArchiveEntryInfo> entries, long limit)
    {
        if (limit <= 0) throw new ArchiveException("압축 해제 크기 제한은 0보다 커야 합니다.");
        if (entries.Count > EntryLimit) throw new ArchiveException($"항목 수 제한({EntryLimit:N0})을 초과했습니다.");
        var names = new Dictionary<string, bool>(PathComparer);
        long total = 0;
        foreach (var entry in entries)
        {
            var name = EntryName(entry.Path);
            if (!names.TryAdd(name, entry.IsDirectory)) throw new ArchiveException("중복된 압축 경로입니다: " + name);
            // Comparing against limit - total instead of total + Size cannot overflow, since total
            // never exceeds limit. Directory sizes are checked but not counted.
            if (entry.Size < 0 || entry.Size > limit - total) throw new ArchiveException("압축 해제 크기 제한을 초과했습니다.");
            if (!entry.IsDirectory) total += entry.Size;
        }
        // Rejects a name whose ancestor is recorded as a file, such as file "a" alongside "a/b";
        // ancestors with no entry of their own are allowed.
        foreach (var name in names.Keys)
        {
            var i = name.LastIndexOf('/');
            while (i > 0) { var parent = name[..i]; if (names.TryGetValue(parent, out var isDir) && !isDir) throw new ArchiveException("파일과 폴더 경로가 충돌합니다: " + parent); i = parent.LastIndexOf('/'); }
        }
    }
    internal static void DeleteOwnedDirectory(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, true);
    }
}

internal sealed record SourceEntry(string FullPath, string Name, bool IsDirectory, long Length, DateTimeOffset Modified);

internal sealed class SourcePlan
{
    internal required IReadOnlyList<SourceEntry> Entries { get; init; }
    /// <summary>
    /// Recomputed on each read; directories add 0.
    /// </summary>
    internal long TotalBytes => Entries.Sum(x => x.Length);
    internal static SourcePlan Build(IReadOnlyList<string> sources, CancellationToken token)
    {
        if (sources.Count == 0) throw new ArchiveException("압축할 파일 또는 폴더를 선택해 주세요.");
        // Sorting by length puts any folder before the paths inside it, which the filter below
        // relies on.
        var roots = sources.Select(ArchiveSafety.FullPath).Select(Path.TrimEndingDirectorySeparator).Distinct(ArchiveSafety.PathComparer).OrderBy(x => x.Length).ToList();
        foreach (var root in roots) { ArchiveSafety.NoLinks(root); if (!File.Exists(root) && !Directory.Exists(root)) throw new ArchiveException("원본이 없습니다: " + root); if (Path.GetDirectoryName(root) is null) throw new ArchiveException("드라이브 전체 대신 하위 폴더를 선택해 주세요."); }
        // Drops a root lying inside an earlier directory root, so its contents are listed once.
        roots = roots.Where((root, i) => !roots.Take(i).Any(p => Directory.Exists(p) && ArchiveSafety.IsWithin(root, p))).ToList();
        var parent = Path.GetDirectoryName(roots[0])!;
        // Widens the parent until every root's folder is inside it: roots "C:\\w\\b" and
        // "C:\\w\\a\\x.txt" give parent "C:\\w" and names "b" and "a/x.txt". Reaching null means
        // the roots are on different drives.
        foreach (var root in roots.Skip(1)) { var dir = Path.GetDirectoryName(root)!; while (!ArchiveSafety.IsWithin(dir, parent)) parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(parent)) ?? throw new ArchiveException("서로 다른 드라이브의 원본은 한 번에 압축할 수 없습니다."); }
        var entries = new List<SourceEntry>();
        // Roots are pushed in reverse so the first pops first; children pushed in descending
        // ordinal order pop in ascending order.
        var stack = new Stack<string>(roots.AsEnumerable().Reverse());
        while (stack.TryPop(out var path))
        {
            token.ThrowIfCancellationRequested();
            ArchiveSafety.NoLinks(path);
            var attr = File.GetAttributes(path);
            var isDir = attr.HasFlag(FileAttributes.Directory);
            var name = ArchiveSafety.EntryName(Path.GetRelativePath(parent, path));
            var info = new FileInfo(path);
            entries.Add(new SourceEntry(path, name, isDir, isDir ? 0 : info.Length, File.GetLastWriteTimeUtc(path)));
            // Checked during the walk so a huge tree stops early.
            if (entries.Count > ArchiveSafety.EntryLimit) throw new ArchiveException("압축 항목 수가 너무 많습니다.");
            if (isDir) foreach (var child in Directory.EnumerateFileSystemEntries(path).OrderByDescending(x => x, StringComparer.Ordinal)) stack.Push(child);
        }
        // With a long.MaxValue limit this pass mainly catches duplicate names and file/folder
        // clashes.
        ArchiveSafety.ValidateEntries(entries.Select(x => new ArchiveEntryInfo(x.Name, x.Length, null, x.IsDirectory, false, null)).ToList(), long.MaxValue);
        return new SourcePlan { Entries = entries };
    }
}
