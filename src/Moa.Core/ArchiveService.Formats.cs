namespace Moa.Core;

public sealed partial class ArchiveService
{
    /// <summary>
    /// The format read in managed code, by the name's suffix. Anything else (.7z, .rar, .zip.001
    /// volumes) is null and goes to 7-Zip.
    /// </summary>
    internal static ArchiveFormat? DetectFormat(string path)
    {
        var name = Path.GetFileName(path).ToLowerInvariant();
        if (name.EndsWith(".zip", StringComparison.Ordinal)) return ArchiveFormat.Zip;
        if (name.EndsWith(".tar", StringComparison.Ordinal)) return ArchiveFormat.Tar;
        if (name.EndsWith(".tar.gz", StringComparison.Ordinal) || name.EndsWith(".tgz", StringComparison.Ordinal)) return ArchiveFormat.TarGZip;
        if (name.EndsWith(".tar.zst", StringComparison.Ordinal) || name.EndsWith(".tar.zstd", StringComparison.Ordinal) || name.EndsWith(".tzst", StringComparison.Ordinal)) return ArchiveFormat.TarZstd;
        return null;
    }
}
