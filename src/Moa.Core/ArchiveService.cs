/*
 * Implements archive creation, extraction, listing, testing and RAR repair. Each public method
 * wraps a core routine in Run, which runs it on the thread pool and rethrows I/O and format
 * exceptions as ArchiveException. ZIP, TAR, TAR.GZ and TAR.ZST are handled in managed code. 7z,
 * RAR, password-protected, split, encrypted and non-stored/deflate ZIP work goes to the shared
 * ExternalEngines instance. Output is built in a uniquely named temp folder beside the
 * destination, then moved into place, and the temp folder is removed in a finally block.
 * Extraction runs in a fixed order: list, validate, preflight, extract into a payload folder,
 * preflight again, then commit with rollback.
 */
namespace Moa.Core;

using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.IO.Hashing;
using ZstdSharp;

public sealed partial class ArchiveService : IArchiveService {
    /// <summary>
    /// One shared engine locator. GetEngines reports the 7-Zip and RAR engines as available only
    /// when its SevenZip or Rar path is non-null.
    /// </summary>
    private readonly ExternalEngines _external = new();

    /// <summary>
    /// A new array is built on every call, so availability reflects the current _external values.
    /// </summary>
    public IReadOnlyList<EngineInfo> GetEngines() => new[] {
        new EngineInfo("Moa / .NET", null, true, "ZIP · TAR · TAR.GZ — 기본 제공"),
        new EngineInfo("Zstandard", null, true, "TAR.ZST — ZstdSharp.Port 기본 제공"),
        new EngineInfo("7-Zip", _external.SevenZip, _external.SevenZip is not null, "7z / LZMA2 · AES-256 ZIP · 분할 압축 · RAR 읽기"),
        new EngineInfo("RAR", _external.Rar, _external.Rar is not null, "설치된 라이선스 RAR: 생성 · 복구 레코드 · 복구")
    };
    /// <summary>
    /// All five public operations go through Run, so callers see OperationCanceledException,
    /// ArchiveException or an unwrapped unexpected exception.
    /// </summary>
    public Task<ArchiveResult> CreateAsync(CreateRequest request, IProgress<ArchiveProgress>? progress = null, CancellationToken cancellationToken = default) =>
        Run(() => CreateCoreAsync(request, progress, cancellationToken), cancellationToken);
    public Task<ArchiveResult> ExtractAsync(ExtractRequest request, IProgress<ArchiveProgress>? progress = null, CancellationToken cancellationToken = default) =>
        Run(() => ExtractCoreAsync(request, progress, cancellationToken), cancellationToken);
    public Task<IReadOnlyList<ArchiveEntryInfo>> ListAsync(string archivePath, string? password = null, CancellationToken cancellationToken = default) =>
        Run(() => ListCoreAsync(archivePath, password, cancellationToken), cancellationToken);
    public Task<TestResult> TestAsync(string archivePath, string? password = null, IProgress<ArchiveProgress>? progress = null, CancellationToken cancellationToken = default) =>
        Run(async () => {
            try {
                var path = ExistingArchive(archivePath);
                var entries = await ListCoreAsync(path, password, cancellationToken);
                progress?.Report(new("검사 중", Path.GetFileName(path), 0, 0, 0));
                if (NeedsExternalRead(path)) await _external.TestAsync(path, password, cancellationToken);
                else await ReadManagedAsync(path, entries, null, ArchiveSafety.DefaultLimit, progress, cancellationToken);
                progress?.Report(new("검사 완료", Path.GetFileName(path), 100, 0, 0));
                return new TestResult(true, entries.Count,
                    DetectFormat(path) == ArchiveFormat.Tar ? "TAR 구조와 모든 항목 읽기를 확인했습니다. TAR 형식에는 데이터 체크섬이 없습니다." : "모든 항목 읽기 및 압축 형식의 무결성 검사를 통과했습니다.");
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception exception) when (exception is ArchiveException or IOException or InvalidDataException or UnauthorizedAccessException or ZstdSharp.ZstdException) {
                return new TestResult(false, 0, exception.Message);
            }
        }, cancellationToken);
    public Task<ArchiveResult> RepairAsync(string archivePath, string destination, IProgress<ArchiveProgress>? progress = null, CancellationToken cancellationToken = default) =>
        Run(async () => {
            var watch = Stopwatch.StartNew();
            var path = ExistingArchive(archivePath);
            // The RAR-only check looks at the file extension alone, case-insensitively.
            if (!path.EndsWith(".rar", StringComparison.OrdinalIgnoreCase))
                throw new ArchiveException("RAR 복구는 .rar 파일에서만 지원합니다.");
            var target = ArchiveSafety.FullPath(destination);
            ArchiveSafety.NoLinks(target);
            if (File.Exists(target))
                throw new ArchiveException("복구 대상은 폴더여야 합니다.");
            Directory.CreateDirectory(target);
            // The engine writes into a unique hidden subfolder of the target. PublishFiles then
            // moves the results up into the target, and the finally block deletes the subfolder
            // whether or not publishing succeeds.
            var temp = Path.Combine(target, ".moa-repair-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try {
                progress?.Report(new("RAR 복구 중", Path.GetFileName(path), null, 0, 0));
                var files = PublishFiles(await _external.RepairAsync(path, temp, cancellationToken), target, cancellationToken);
                // files[0] is reported as the output path, and the output size is the sum of every
                // published file.
                return new ArchiveResult(files[0], files.Count, new FileInfo(path).Length,
                    files.Sum(x => new FileInfo(x).Length), watch.Elapsed, "복구본을 새 파일로 저장했습니다. 복구본을 검사한 뒤 사용하세요.");
            } finally {
                Cleanup(temp);
            }
        }, cancellationToken);

    private async Task<ArchiveResult> CreateCoreAsync(CreateRequest request, IProgress<ArchiveProgress>? progress, CancellationToken token) {
        var watch = Stopwatch.StartNew();
        // Every option is validated before anything touches the file system, so a rejected request
        // leaves no temp folder behind.
        if (!Enum.IsDefined(request.Format) || !Enum.IsDefined(request.Preset)) throw new ArchiveException("지원하지 않는 압축 옵션입니다.");
        // SplitSizeBytes is nullable. Null means no splitting and passes this check, while 0 or a
        // negative value is rejected.
        if (request.SplitSizeBytes is <= 0) throw new ArchiveException("분할 크기는 0보다 커야 합니다.");
        if (request.RecoveryPercent is < 0 or > 100) throw new ArchiveException("복구 레코드는 0~100%로 지정해 주세요.");
        if (request.RecoveryPercent != 0 && request.Format != ArchiveFormat.Rar) throw new ArchiveException("복구 레코드는 RAR에서만 지원합니다.");
        // A password or split size is accepted only for ZIP, 7z or RAR. For example, TAR.GZ with a
        // password throws here.
        if ((!string.IsNullOrEmpty(request.Password) || request.SplitSizeBytes is not null) && request.Format is not (ArchiveFormat.Zip or ArchiveFormat.SevenZip or ArchiveFormat.Rar))
            throw new ArchiveException("암호화와 분할 압축은 ZIP, 7z, RAR에서 지원합니다.");
        var destination = ArchiveSafety.FullPath(request.Destination);
        ArchiveSafety.NoLinks(destination);
        // The destination must not exist at all, because the managed branch publishes with
        // File.Move, which does not overwrite.
        if (File.Exists(destination) || Directory.Exists(destination)) throw new ArchiveException("대상 파일이 이미 존재합니다: " + destination);

        progress?.Report(new("파일 확인 중", null, null, 0, 0));
        var plan = SourcePlan.Build(request.Sources, token);
        var parent = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(parent);
        // The temp folder sits in the destination's parent, so the final File.Move is a move
        // within the same directory tree.
        var temp = Path.Combine(parent, ".moa-create-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
        try {
            string output; long outputBytes;
            // 7z and RAR always use the external engine. ZIP does too as soon as a password or
            // split size is set, which is how AES-256 ZIP gets produced. Plain ZIP and the TAR
            // family stay managed.
            if (request.Format is ArchiveFormat.SevenZip or ArchiveFormat.Rar || !string.IsNullOrEmpty(request.Password) || request.SplitSizeBytes is not null) {
                var files = PublishFiles(await _external.CreateAsync(request, plan, temp, progress, token), parent, token);
                output = files[0]; outputBytes = files.Sum(x => new FileInfo(x).Length);
            } else {
                var outputPath = Path.Combine(temp, Path.GetFileName(destination));
                await WriteManagedAsync(request, plan, outputPath, progress, token);
                // Checking for cancellation before the move means a cancelled run leaves nothing
                // at the destination. The link check is repeated because time has passed since the
                // first check.
                token.ThrowIfCancellationRequested();
                ArchiveSafety.NoLinks(destination);
                File.Move(outputPath, destination);
                output = destination; outputBytes = new FileInfo(destination).Length;
            }
            progress?.Report(new("압축 완료", Path.GetFileName(output), 100, plan.TotalBytes, plan.TotalBytes));
            return new ArchiveResult(output, plan.Entries.Count, plan.TotalBytes, outputBytes, watch.Elapsed,
                request.Format == ArchiveFormat.Zip && !string.IsNullOrEmpty(request.Password) ? "AES-256 ZIP 생성 완료. ZIP 형식은 파일 이름을 암호화하지 않습니다." : "압축 파일을 생성했습니다.");
        } finally { Cleanup(temp); }
    }
    private async Task<ArchiveResult> ExtractCoreAsync(ExtractRequest request, IProgress<ArchiveProgress>? progress, CancellationToken token) {
        var watch = Stopwatch.StartNew();
        if (!Enum.IsDefined(request.Overwrite)) throw new ArchiveException("지원하지 않는 덮어쓰기 옵션입니다.");
        var archive = ExistingArchive(request.ArchivePath);
        var destination = ArchiveSafety.FullPath(request.Destination);
        // With CreateSubfolder, the archive's stem is appended. For example, "photos.tar.gz"
        // extracts into a "photos" folder.
        if (request.CreateSubfolder) destination = Path.Combine(destination, ArchiveStem(archive));
        ArchiveSafety.NoLinks(destination);
        if (File.Exists(destination)) throw new ArchiveException("압축 해제 대상이 파일입니다.");
        progress?.Report(new("압축 파일 확인 중", Path.GetFileName(archive), null, 0, 0));
        // The request's own size limit is passed in, so TAR listing enforces it while scanning and
        // not only afterwards.
        var entries = await ListCoreAsync(archive, request.Password, token, request.MaxExtractedBytes);
        ArchiveSafety.ValidateEntries(entries, request.MaxExtractedBytes);
        // This first preflight fails fast before any decoding. The second call after extraction
        // catches destination changes made while data was being written.
        PreflightDestination(entries, destination, archive, request.Overwrite);
        // The trailing separator is trimmed first. Otherwise "C:\out\" would yield "C:\out" as its
        // own parent instead of "C:\". The fallback covers a root destination, where there is no
        // parent.
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(destination)) ?? destination;
        Directory.CreateDirectory(parent);
        // The payload folder is a sibling of the destination, so CommitExtraction can move it
        // there with one Directory.Move when the destination is absent.
        var temp = Path.Combine(parent, ".moa-extract-" + Guid.NewGuid().ToString("N"));
        var payload = Path.Combine(temp, "payload"); Directory.CreateDirectory(payload);
        try {
            if (NeedsExternalRead(archive))
                await _external.ExtractAsync(archive, request.Password, entries, payload, request.MaxExtractedBytes, progress, token);
            else await ReadManagedAsync(archive, entries, payload, request.MaxExtractedBytes, progress, token);
            token.ThrowIfCancellationRequested();
            PreflightDestination(entries, destination, archive, request.Overwrite);
            CommitExtraction(payload, destination, temp, entries, request.Overwrite, token);
            var extractedBytes = entries.Where(x => !x.IsDirectory).Sum(x => x.Size);
            progress?.Report(new("압축 해제 완료", destination, 100, extractedBytes, extractedBytes));
            return new ArchiveResult(destination, entries.Count, new FileInfo(archive).Length, extractedBytes, watch.Elapsed,
                request.Overwrite == OverwritePolicy.Skip ? "압축 해제 완료. 기존 파일은 건너뛰었습니다." : "압축 해제를 완료했습니다.");
        } finally { Cleanup(temp); }
    }
    private async Task<IReadOnlyList<ArchiveEntryInfo>> ListCoreAsync(string archivePath, string? password, CancellationToken token, long limit = ArchiveSafety.DefaultLimit) {
        // A non-positive limit is rejected up front because every size check below subtracts from
        // it.
        if (limit <= 0) throw new ArchiveException("압축 해제 크기 제한은 0보다 커야 합니다.");
        var path = ExistingArchive(archivePath);
        if (NeedsExternalRead(path)) {
            var list = await _external.ListAsync(path, password, token);
            ArchiveSafety.ValidateEntries(list, limit); return list;
        }
        var format = DetectFormat(path); var entries = new List<ArchiveEntryInfo>();
        if (format == ArchiveFormat.Zip) {
            using var zip = ZipFile.OpenRead(path);
            foreach (var item in zip.Entries) {
                token.ThrowIfCancellationRequested(); ValidateZipType(item);
                // ZIP directories are recognised only by a trailing '/' or '\' in the entry name.
                var directory = item.FullName.EndsWith('/') || item.FullName.EndsWith('\\');
                entries.Add(new(item.FullName, item.Length, item.CompressedLength, directory, false, item.LastWriteTime));
            }
        } else {
            // OpenTarRead caps how many decompressed bytes can be read. The TarReader does not
            // copy entry data, so unread data is skipped when advancing to the next entry.
            using var stream = OpenTarRead(path, format, limit); using var tar = new TarReader(stream, false); long total = 0;
            while (await tar.GetNextEntryAsync(false, token) is { } item) {
                ValidateTarType(item);
                // Root "." entries are excluded from the listing. ReadManagedAsync skips them the
                // same way, so indexes stay aligned.
                if (!IsTarRoot(item)) {
                    // The check is written as a subtraction so that total plus length cannot
                    // overflow. For example, with limit 100 and total 90, an entry of 20 fails
                    // because 20 > 10. Negative lengths are rejected as well.
                    if (item.Length < 0 || item.Length > limit - total) throw new ArchiveException("압축 해제 크기 제한을 초과했습니다.");
                    total += item.Length;
                    entries.Add(new(item.Name, item.Length, null, item.EntryType == TarEntryType.Directory, false, item.ModificationTime));
                    // The count is checked after adding, so the list holds EntryLimit + 1 entries
                    // at the moment it throws.
                    if (entries.Count > ArchiveSafety.EntryLimit) throw new ArchiveException("압축 항목 수 제한을 초과했습니다.");
                }
            }
            // Reading past the end-of-archive marker makes sure nothing but zero padding follows
            // it.
            await DrainTarTrailerAsync(stream, token);
        }
        ArchiveSafety.ValidateEntries(entries, limit); return entries;
    }

    private static async Task WriteManagedAsync(CreateRequest request, SourcePlan plan, string output, IProgress<ArchiveProgress>? progress, CancellationToken token) {
        // Presets map to Fastest, SmallestSize, or Optimal for anything else.
        var level = request.Preset switch { CompressionPreset.Fast => CompressionLevel.Fastest, CompressionPreset.Maximum => CompressionLevel.SmallestSize, _ => CompressionLevel.Optimal };
        long processed = 0;
        // CreateNew fails if the temp output already exists. The buffer is 128 KiB.
        using var file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 << 10, FileOptions.Asynchronous);
        if (request.Format == ArchiveFormat.Zip) {
            // The ZIP archive leaves the file open. Disposing the archive writes the central
            // directory, and the file is disposed afterwards by its own using.
            using var zip = new ZipArchive(file, ZipArchiveMode.Create, true);
            foreach (var source in plan.Entries) {
                token.ThrowIfCancellationRequested(); ArchiveSafety.NoLinks(source.FullPath);
                var entry = zip.CreateEntry(source.Name + (source.IsDirectory ? "/" : ""), level);
                // ZIP stores DOS timestamps, which only cover the years 1980 to 2107. Outside that
                // range the entry keeps its default time.
                var local = source.Modified.ToLocalTime(); if (local.Year is >= 1980 and <= 2107) entry.LastWriteTime = local;
                // 0x10 is the DOS directory attribute. The trailing "/" added to the name marks
                // the entry as a folder for readers.
                if (source.IsDirectory) { entry.ExternalAttributes = 0x10; continue; }
                using var input = File.OpenRead(source.FullPath); using var entryStream = entry.Open();
                // CopyExactlyAsync throws if the file yields more or fewer bytes than the planned
                // length. processed is shared across all files, so progress is archive-wide.
                await CopyExactlyAsync(input, entryStream, source.Length, null, count => Report(progress, "압축 중", source.Name, processed += count, plan.TotalBytes), token);
            }
            return;
        }
        using Stream pipe = request.Format switch {
            ArchiveFormat.TarGZip => new GZipStream(file, level, true),
            ArchiveFormat.TarZstd => OpenZstdWrite(file, request.Preset),
            _ => new NonClosingStream(file)
        };
        // Using declarations dispose in reverse order. The tar writer finishes the archive first,
        // then the compressor flushes, then the file closes, so the compressed output is complete.
        using var tar = new TarWriter(pipe, TarEntryFormat.Pax, true);
        foreach (var source in plan.Entries) {
            token.ThrowIfCancellationRequested(); ArchiveSafety.NoLinks(source.FullPath);
            var entry = new PaxTarEntry(source.IsDirectory ? TarEntryType.Directory : TarEntryType.RegularFile, source.Name) { ModificationTime = source.Modified };
            if (source.IsDirectory) { await tar.WriteEntryAsync(entry, token); continue; }
            // TarWriter reads the header length from the stream, so a file whose size changed
            // since planning is rejected before its header is written.
            using var input = File.OpenRead(source.FullPath); if (input.Length != source.Length) throw new ArchiveException("작업 도중 원본 크기가 변경되었습니다: " + source.Name);
            using TrackedReadStream tracked = new(input, count => Report(progress, "압축 중", source.Name, processed += count, plan.TotalBytes));
            entry.DataStream = tracked;
            await tar.WriteEntryAsync(entry, token);
        }
    }
    private static async Task ReadManagedAsync(string archive, IReadOnlyList<ArchiveEntryInfo> entries, string? destination, long limit, IProgress<ArchiveProgress>? progress, CancellationToken token) {
        // The listing's total size drives the progress percentage. stage is the only difference
        // between test mode (null destination) and extraction.
        var format = DetectFormat(archive); long processed = 0, total = entries.Sum(x => x.Size);
        var stage = destination is null ? "검사 중" : "압축 해제 중";
        if (format == ArchiveFormat.Zip) {
            // CRCs and entry counts come from a separate metadata read and are paired with
            // zip.Entries by position.
            var metadata = ZipMetadataReader.Read(archive);
            using var zip = ZipFile.OpenRead(archive);
            // Counts and then names and sizes are compared with the earlier listing, so an archive
            // swapped or edited since listing is rejected rather than extracted unchecked.
            if (zip.Entries.Count != entries.Count || metadata.Count != entries.Count) throw new ArchiveException("작업 도중 ZIP 항목이 변경되었습니다.");
            for (int i = 0; i < zip.Entries.Count; i++) {
                token.ThrowIfCancellationRequested();
                var item = zip.Entries[i]; ValidateZipType(item);
                if (item.FullName != entries[i].Path || item.Length != entries[i].Size) throw new ArchiveException("작업 도중 ZIP 파일이 변경되었습니다.");
                var output = destination is null ? null : ArchiveSafety.Resolve(destination, item.FullName);
                if (entries[i].IsDirectory) {
                    if (item.Length != 0) throw new ArchiveException("디렉터리 항목에 데이터가 포함되어 있습니다.");
                    if (output is not null) Directory.CreateDirectory(output); continue;
                }
                // The limit covers the running total across entries, using the same overflow-free
                // subtraction as listing.
                if (item.Length > limit - processed) throw new ArchiveException("압축 해제 크기 제한을 초과했습니다.");
                using var input = item.Open(); using var outputStream = OpenOutput(output);
                Crc32 crc = new();
                await CopyExactlyAsync(input, outputStream, item.Length, crc, count => Report(progress, stage, item.FullName, processed += count, total), token);
                // The CRC is accumulated only over bytes actually written and is compared with the
                // stored value after the copy. A mismatch throws, and the payload folder is
                // discarded by the caller's cleanup.
                if (crc.GetCurrentHashAsUInt32() != metadata[i].Crc) throw new ArchiveException("CRC 검사에 실패했습니다: " + item.FullName);
                // The stream is closed before the timestamp is set, so a later flush on dispose
                // does not change the time. The second dispose from using does nothing.
                if (output is not null) { outputStream.Dispose(); SetModified(output, item.LastWriteTime); }
            }
        } else {
            using var stream = OpenTarRead(archive, format, limit); using var tar = new TarReader(stream, false); int expectedIndex = 0;
            while (await tar.GetNextEntryAsync(false, token) is { } item) {
                ValidateTarType(item);
                if (IsTarRoot(item)) continue;
                // expectedIndex walks the listing in step with the archive, skipping root entries
                // exactly as ListCoreAsync did.
                if (expectedIndex >= entries.Count || item.Name != entries[expectedIndex].Path || item.Length != entries[expectedIndex].Size)
                    throw new ArchiveException("작업 도중 TAR 파일이 변경되었습니다.");
                expectedIndex++;
                var output = destination is null ? null : ArchiveSafety.Resolve(destination, item.Name);
                if (item.EntryType == TarEntryType.Directory) { if (output is not null) Directory.CreateDirectory(output); continue; }
                if (item.Length > limit - processed) throw new ArchiveException("압축 해제 크기 제한을 초과했습니다.");
                using var outputStream = OpenOutput(output);
                if (item.DataStream is not null) await CopyExactlyAsync(item.DataStream, outputStream, item.Length, null, count => Report(progress, stage, item.Name, processed += count, total), token);
                else if (item.Length != 0) throw new ArchiveException("TAR 데이터가 없습니다: " + item.Name);
                if (output is not null) { outputStream.Dispose(); SetModified(output, item.ModificationTime); }
            }
            // Extra entries are caught above and missing ones here, so the archive must match the
            // listing exactly.
            if (expectedIndex != entries.Count) throw new ArchiveException("TAR 항목 수가 변경되었습니다.");
            await DrainTarTrailerAsync(stream, token);
        }
    }
    /// <summary>
    /// Copies in 128 KiB chunks. A chunk that would push the total past expected is rejected before
    /// it is written. For example, with 1000 expected, reads of 800 and then 300 fail on the 300,
    /// since only 200 remain. A stream that ends early fails the final equality check.
    /// </summary>
    internal static async Task CopyExactlyAsync(Stream input, Stream output, long expected, Crc32? crc, Action<int>? copied, CancellationToken token) {
        byte[] buffer = new byte[128 << 10]; long total = 0;
        while (true) {
            var count = await input.ReadAsync(buffer, token); if (count == 0) break;
            if (count > expected - total) throw new ArchiveException("항목이 선언된 크기를 초과합니다. 작업을 중단했습니다.");
            await output.WriteAsync(buffer.AsMemory(0, count), token); crc?.Append(buffer.AsSpan(0, count)); total += count; copied?.Invoke(count);
        }
        if (total != expected) throw new ArchiveException($"데이터 크기가 일치하지 않습니다 (예상 {expected:N0}, 실제 {total:N0} 바이트).");
    }
    /// <summary>
    /// A null path returns Stream.Null, which is how test mode discards data. CreateNew makes an
    /// already present path throw IOException instead of being overwritten.
    /// </summary>
    internal static Stream OpenOutput(string? path) {
        if (path is null) return Stream.Null;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 << 10, FileOptions.Asynchronous);
    }
    internal static void Report(IProgress<ArchiveProgress>? progress, string stage, string current, long processed, long total) =>
        progress?.Report(new(stage, current, total == 0 ? 0 : Math.Min(99.9, processed * 100.0 / total), processed, total));
    /// <summary>
    /// A timestamp the file system rejects is ignored, and the extracted file is kept.
    /// </summary>
    internal static void SetModified(string path, DateTimeOffset modified) { try { File.SetLastWriteTimeUtc(path, modified.UtcDateTime); } catch (ArgumentOutOfRangeException) { } }
    /// <summary>
    /// Each entry is resolved under the destination and rejected if it would hit the archive
    /// itself, clash file against folder, or meet an existing file under the Ask policy.
    /// </summary>
    private static void PreflightDestination(IReadOnlyList<ArchiveEntryInfo> entries, string destination, string archive, OverwritePolicy overwrite) {
        ArchiveSafety.NoLinks(destination);
        foreach (var entry in entries) {
            var target = ArchiveSafety.Resolve(destination, entry.Path);
            ArchiveSafety.NoLinks(target);
            if (ArchiveSafety.PathComparer.Equals(target, archive)) throw new ArchiveException("원본 압축 파일을 덮어쓰는 압축 해제 경로입니다.");
            if ((entry.IsDirectory && File.Exists(target)) || (!entry.IsDirectory && Directory.Exists(target))) throw new ArchiveException("파일과 폴더가 충돌합니다: " + target);
            if (!entry.IsDirectory && File.Exists(target) && overwrite == OverwritePolicy.Ask) throw new ArchiveException("기존 파일이 있습니다. 덮어쓰기 또는 건너뛰기를 선택하세요: " + target);
            // Ancestors are walked upward only while they stay inside the destination. An existing
            // file at any level blocks the entry.
            for (var parent = Path.GetDirectoryName(target); parent is not null && ArchiveSafety.IsWithin(parent, destination); parent = Path.GetDirectoryName(parent))
                if (File.Exists(parent)) throw new ArchiveException("상위 경로가 파일입니다: " + parent);
        }
    }
    private static void CommitExtraction(string payload, string destination, string temp, IReadOnlyList<ArchiveEntryInfo> entries, OverwritePolicy overwrite, CancellationToken token) {
        ArchiveSafety.NoLinks(destination);
        // When the destination does not exist yet, the whole payload is moved in one step and no
        // merge or rollback is needed.
        if (!Directory.Exists(destination)) {
            token.ThrowIfCancellationRequested();
            Directory.Move(payload, destination);
            return;
        }
        // These lists record every change made during a merge so the catch block can undo them.
        var createdFiles = new List<string>(); var replaced = new List<(string Original, string Backup)>();
        var createdDirectories = new List<string>();
        // Recursion creates parents before children and records them in that order, so the
        // reversed cleanup removes child folders first.
        void EnsureDirectory(string path) {
            if (Directory.Exists(path)) return;
            var parent = Path.GetDirectoryName(path); if (parent is not null) EnsureDirectory(parent);
            Directory.CreateDirectory(path); createdDirectories.Add(path);
        }
        try {
            foreach (var entry in entries) {
                token.ThrowIfCancellationRequested(); var target = ArchiveSafety.Resolve(destination, entry.Path); ArchiveSafety.NoLinks(target);
                if (entry.IsDirectory) { EnsureDirectory(target); continue; }
                // Under Skip, existing files stay as they are. Their extracted copies remain in
                // the payload folder and are deleted with temp.
                if (File.Exists(target) && overwrite == OverwritePolicy.Skip) continue;
                EnsureDirectory(Path.GetDirectoryName(target)!);
                if (File.Exists(target)) {
                    if (overwrite != OverwritePolicy.Replace) throw new ArchiveException("기존 파일이 있습니다: " + target);
                    // Replaced files are moved into temp/backup, each named by its index, so they
                    // can be restored on failure.
                    var backup = Path.Combine(temp, "backup", replaced.Count.ToString()); Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Move(target, backup); replaced.Add((target, backup));
                }
                File.Move(ArchiveSafety.Resolve(payload, entry.Path), target); createdFiles.Add(target);
            }
        } catch {
            // Rollback deletes new files, moves backups back to their original places, then
            // removes created folders, but only those left empty.
            foreach (var file in createdFiles.AsEnumerable().Reverse()) File.Delete(file);
            foreach (var (original, backup) in replaced.AsEnumerable().Reverse()) File.Move(backup, original);
            foreach (var directory in createdDirectories.AsEnumerable().Reverse()) if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
            throw;
        }
    }
    /// <summary>
    /// Every target is checked before any move, so one conflict leaves all engine output untouched.
    /// The result list keeps the engine's order, and callers use its first item as the main file.
    /// </summary>
    private static IReadOnlyList<string> PublishFiles(IReadOnlyList<string> files, string destination, CancellationToken token) {
        if (files.Count == 0) throw new ArchiveException("엔진이 결과 파일을 생성하지 않았습니다.");
        var targets = files.Select(x => Path.Combine(destination, Path.GetFileName(x))).ToList();
        foreach (var target in targets) { ArchiveSafety.NoLinks(target); if (File.Exists(target) || Directory.Exists(target)) throw new ArchiveException("대상 파일이 이미 존재합니다: " + target); }
        var created = new List<string>();
        try {
            for (int i = 0; i < files.Count; i++) { token.ThrowIfCancellationRequested(); File.Move(files[i], targets[i]); created.Add(targets[i]); }
            return created;
        } catch {
            // On failure, files already moved to the destination are deleted.
            foreach (var file in created) File.Delete(file);
            throw;
        }
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||. An unrecognised format (null) always goes external, and a
    /// ZIP goes external when any entry is encrypted or uses a method other than 0 (stored) or 8
    /// (deflate).
    /// </summary>
    private bool NeedsExternalRead(string path) => DetectFormat(path) is not { } format || format == ArchiveFormat.Zip && ZipMetadataReader.Read(path).Any(x => x.Encrypted || x.Method is not (0 or 8));
    private static Stream OpenTarRead(string path, ArchiveFormat? format, long limit) {
        // If building a decompressor throws, the file handle is disposed before rethrowing.
        FileStream file = File.OpenRead(path);
        try {
            Stream stream = format switch {
                ArchiveFormat.Tar => file,
                ArchiveFormat.TarGZip => VerifiedGzipStream.Open(file),
                ArchiveFormat.TarZstd => new DecompressionStream(file, leaveOpen: false),
                _ => throw new ArchiveException("지원하지 않는 압축 형식입니다.")
            };
            // The cap allows 512 MiB of headers and padding on top of the payload limit. For
            // example, a 1 GiB limit allows 1.5 GiB of stream. The cap saturates at long.MaxValue
            // where the addition would overflow.
            return new LimitedReadStream(stream, limit > long.MaxValue - (512L << 20) ? long.MaxValue : limit + (512L << 20));
        } catch { file.Dispose(); throw; }
    }
    private static Stream OpenZstdWrite(Stream file, CompressionPreset preset) {
        // The presets map to Zstandard levels 1, 19 and 3. Leaving the file open lets the caller's
        // using close it after the compressor is flushed.
        CompressionStream stream = new(file, preset switch { CompressionPreset.Fast => 1, CompressionPreset.Maximum => 19, _ => 3 }, leaveOpen: true);
        // Enabling the checksum flag makes each frame carry a content checksum, which is checked
        // on decompression.
        stream.SetParameter(ZstdSharp.Unsafe.ZSTD_cParameter.ZSTD_c_checksumFlag, 1);
        return stream;
    }
    private static async Task DrainTarTrailerAsync(Stream stream, CancellationToken token) {
        byte[] buffer = new byte[64 << 10]; long trailing = 0;
        while (await stream.ReadAsync(buffer, token) is var count and > 0) {
            trailing += count;
            // Only zero bytes may follow the end-of-archive marker, and at most 16 MiB of them.
            // Anything else is rejected.
            if (trailing > (16L << 20) || buffer.AsSpan(0, count).ContainsAnyExcept((byte)0)) throw new ArchiveException("TAR 종료 지점 이후에 잘못되었거나 과도한 데이터가 있습니다.");
        }
    }
    private static void ValidateZipType(ZipArchiveEntry item) {
        // The upper 16 bits of a ZIP entry's external attributes hold the Unix mode, and 0xF000
        // masks its file-type bits. Only "none", directory (0x4000) and regular file (0x8000)
        // pass; a symlink (0xA000) fails. 0x400 is the DOS reparse-point attribute.
        var type = (item.ExternalAttributes >> 16) & 0xF000;
        if (type is not (0 or 0x4000 or 0x8000) || (item.ExternalAttributes & 0x400) != 0)
            throw new ArchiveException("링크 또는 특수 파일은 압축 해제하지 않습니다: " + item.FullName);
    }
    private static void ValidateTarType(TarEntry item) {
        // Only regular files and directories pass. Links, devices and every other TAR entry type
        // are rejected.
        if (item.EntryType is not (TarEntryType.V7RegularFile or TarEntryType.RegularFile or TarEntryType.Directory))
            throw new ArchiveException("링크 또는 특수 TAR 항목은 지원하지 않습니다: " + item.Name);
        if (item.EntryType == TarEntryType.Directory && item.Length != 0)
            throw new ArchiveException("디렉터리 항목에 데이터가 포함되어 있습니다.");
    }
    /// <summary>
    /// The pattern applies to Name as a whole, so this is true only for directory entries named "."
    /// or "./".
    /// </summary>
    private static bool IsTarRoot(TarEntry item) => item.EntryType == TarEntryType.Directory && item.Name is "." or "./";
    /// <summary>
    /// The resolved full path is returned, and every caller uses it from then on.
    /// </summary>
    private static string ExistingArchive(string path) { var full = ArchiveSafety.FullPath(path); ArchiveSafety.NoLinks(full); if (!File.Exists(full)) throw new ArchiveException("압축 파일을 찾을 수 없습니다: " + full); return full; }
    private static string ArchiveStem(string path) {
        var name = Path.GetFileName(path);
        // Only the first matching suffix is removed. For example, "data.zip.001" becomes "data"
        // and "backup.tgz" becomes "backup".
        foreach (var suffix in new[] { ".tar.zstd", ".tar.zst", ".tar.gz", ".7z.001", ".zip.001", ".tar", ".tgz", ".tzst", ".zip", ".7z", ".rar" })
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) { name = name[..^suffix.Length]; break; }
        // Any name that EntryName rejects falls back to "Archive".
        try { return ArchiveSafety.EntryName(name); } catch (ArchiveException) { return "Archive"; }
    }
    /// <summary>
    /// Cleanup failures are swallowed so they do not replace the operation's result or the
    /// exception already in flight.
    /// </summary>
    private static void Cleanup(string path) { try { ArchiveSafety.DeleteOwnedDirectory(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    /// <summary>
    /// Task.Run receives the token, so a token cancelled before the work starts cancels the task
    /// without running it. Listed exception types are rewrapped with their message and kept as the
    /// inner exception.
    /// </summary>
    private static Task<T> Run<T>(Func<Task<T>> action, CancellationToken token) => Task.Run(async () => {
        try { return await action(); }
        catch (OperationCanceledException) { throw; }
        catch (ArchiveException) { throw; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException or ZstdSharp.ZstdException)
        { throw new ArchiveException(exception.Message, exception); }
    }, token);
}
