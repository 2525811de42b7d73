/*
 * Declares the shared vocabulary of the archive core. It defines the error type every refusal is
 * raised as, the format, level and overwrite choices, the request objects callers fill, and the
 * records the service hands back. It also defines the IArchiveService contract that the desktop
 * window, the command and the tests all call through. Requests go in as CreateRequest or
 * ExtractRequest, progress comes out through IProgress<ArchiveProgress>, and results return as
 * ArchiveResult, TestResult or an entry list.
 */
namespace Moa.Core;

/// <summary>
/// Callers catch this type to show a refusal's message as it stands; the window puts Message
/// straight into its result area.
/// </summary>
public sealed class ArchiveException : Exception
{
    public ArchiveException(string message) : base(message) { }
    public ArchiveException(string message, Exception inner) : base(message, inner) { }
}

public enum ArchiveFormat { Zip, SevenZip, Tar, TarGZip, TarZstd, Rar }

public enum CompressionPreset { Fast, Balanced, Maximum }

/// <summary>
/// Fail is the command's name for Ask: an existing file stops the extraction.
/// </summary>
public enum OverwritePolicy { Ask, Skip, Replace, Fail = Ask }

/// <summary>
/// Path is null when there is no executable to show; the window prints a placeholder in its place.
/// </summary>
public sealed record EngineInfo(string Name, string? Path, bool Available, string Description);

public sealed record ArchiveResult(string OutputPath, int EntryCount, long InputBytes, long OutputBytes, TimeSpan Elapsed, string Message);

public sealed record TestResult(bool IsValid, int EntryCount, string Message);

/// <summary>
/// A null Percent means progress can't be measured, and the window shows an indeterminate bar for
/// it. Stage text is matched by the tests, so renaming a stage can break them.
/// </summary>
public sealed record ArchiveProgress(string Stage, string? CurrentFile, double? Percent, long ProcessedBytes, long TotalBytes);

public sealed record ArchiveEntryInfo(string Path, long Size, long? PackedSize, bool IsDirectory, bool IsEncrypted, DateTimeOffset? Modified);

public sealed class CreateRequest
{
    public IReadOnlyList<string> Sources { get; init; } = [];
    public string Destination { get; init; } = "";
    /// <summary>
    /// Defaults to Zip, the enum's zero value, so a request that names no format builds a ZIP.
    /// </summary>
    public ArchiveFormat Format { get; init; }
    public CompressionPreset Preset { get; init; } = CompressionPreset.Balanced;
    /// <summary>
    /// Null means no encryption; the window maps an empty box to null. The tests show that a
    /// password with a TAR format is refused.
    /// </summary>
    public string? Password { get; init; }
    public bool EncryptFileNames { get; init; } = true;
    /// <summary>
    /// Null means no split.
    /// </summary>
    public long? SplitSizeBytes { get; init; }
    /// <summary>
    /// 0 means no recovery record.
    /// </summary>
    public int RecoveryPercent { get; init; }
}

public sealed class ExtractRequest
{
    /// <summary>
    /// Ties the default to the safety limit, so callers that never set MaxExtractedBytes get the
    /// same cap.
    /// </summary>
    public const long DefaultMaximumTotalBytes = ArchiveSafety.DefaultLimit;
    public string ArchivePath { get; init; } = "";
    public string Destination { get; init; } = "";
    public OverwritePolicy Overwrite { get; init; } = OverwritePolicy.Ask;
    public string? Password { get; init; }
    public bool CreateSubfolder { get; init; } = true;
    /// <summary>
    /// Extraction is refused with an ArchiveException once the entries would exceed this many
    /// bytes. The tests show this check comes before overwrite conflicts are reported.
    /// </summary>
    public long MaxExtractedBytes { get; init; } = DefaultMaximumTotalBytes;
}

public interface IArchiveService
{
    IReadOnlyList<EngineInfo> GetEngines();
    Task<ArchiveResult> CreateAsync(CreateRequest request, IProgress<ArchiveProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<ArchiveResult> ExtractAsync(ExtractRequest request, IProgress<ArchiveProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ArchiveEntryInfo>> ListAsync(string archivePath, string? password = null, CancellationToken cancellationToken = default);
    Task<TestResult> TestAsync(string archivePath, string? password = null, IProgress<ArchiveProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<ArchiveResult> RepairAsync(string archivePath, string destination, IProgress<ArchiveProgress>? progress = null, CancellationToken cancellationToken = default);
}
