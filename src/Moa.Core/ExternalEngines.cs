/*
 * Runs external 7-Zip and RAR command-line executables to list, create, extract, test and repair
 * archives. Engine paths are looked up once, when an instance is constructed, and each operation
 * starts a process through Start. It reads stdout and stderr under size caps and kills the process
 * tree on cancellation or failure. A nonzero exit code becomes an ArchiveException with password
 * text removed. ListAsync parses 7-Zip's technical listing into ArchiveEntryInfo records, which
 * ExtractAsync takes back to pull each file out separately through stdout. CreateAsync copies
 * sources into a temp "input" folder, runs the engine there, and returns the files written to
 * "output".
 */
using System.Diagnostics;
using System.Text;
using System.Globalization;

namespace Moa.Core;

internal sealed class ExternalEngines
{
    /// <summary>
    /// Null when no candidate path exists; the Require methods turn that into an error only when an
    /// operation actually needs the engine.
    /// </summary>
    internal string? SevenZip { get; } = FindEngine("MOA_7ZIP_PATH", "7zip",
        OperatingSystem.IsWindows() ? ["7z.exe", "7za.exe"] : ["7zz", "7z", "7za"]);
    internal string? Rar { get; } = FindEngine("MOA_RAR_PATH", "rar",
        OperatingSystem.IsWindows() ? ["Rar.exe", "rar.exe"] : ["rar"]);

    private string RequireSevenZip() => SevenZip ?? throw new ArchiveException(
        "이 형식은 7-Zip 엔진이 필요합니다. scripts/bootstrap-windows.ps1을 실행하거나 MOA_7ZIP_PATH를 설정해 주세요.");
    private string RequireRar() => Rar ?? throw new ArchiveException(
        "RAR 생성/복구에는 별도 라이선스 RAR 설치가 필요합니다. MOA_RAR_PATH에 rar 실행 파일 경로를 설정해 주세요.");

    internal async Task<IReadOnlyList<ArchiveEntryInfo>> ListAsync(string archive, string? password, CancellationToken token)
    {
        // -slt prints one "Key = Value" line per property with a blank line between entries, and
        // -ba drops the header. The UTF-8 console charset matches the UTF-8 decoding set in Start.
        // "--" ends switch parsing, so an archive name starting with '-' is not read as a switch.
        var output = await RunTextAsync(RequireSevenZip(), ["l", "-slt", "-ba", "-sccUTF-8", "-bsp0", Password(password), "--", archive], null, token);
        var rows = new List<Dictionary<string, string>>();
        var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in output.Split('\n'))
        {
            token.ThrowIfCancellationRequested();
            var line = rawLine.TrimEnd('\r');
            // A blank line closes the current record; a new dictionary is needed because the old
            // one is now held in rows.
            if (line.Length == 0)
            {
                if (current.Count > 0) rows.Add(current);
                current = new(StringComparer.OrdinalIgnoreCase);
                continue;
            }
            var separator = line.IndexOf(" = ", StringComparison.Ordinal);
            // Rejects lines without " = " and lines whose key would be empty. For example, "Path =
            // a/b.txt" splits into key "Path" and value "a/b.txt", with separator + 3 skipping the
            // " = ".
            if (separator <= 0) throw new ArchiveException("7-Zip 항목 정보를 안전하게 해석할 수 없습니다.");
            var key = line[..separator];
            // Keys compare case-insensitively, so "path" and "Path" in one record count as a
            // duplicate.
            if (!current.TryAdd(key, line[(separator + 3)..])) throw new ArchiveException("중복된 7-Zip 항목 정보입니다.");
            // Parsing stops as soon as the stored records exceed ArchiveSafety.EntryLimit, before
            // all of a large listing is read.
            if (rows.Count > ArchiveSafety.EntryLimit) throw new ArchiveException("압축 항목 수 제한을 초과했습니다.");
        }
        if (current.Count > 0) rows.Add(current);
        var result = new List<ArchiveEntryInfo>();
        foreach (var fields in rows)
        {
            if (!fields.TryGetValue("Path", out var rawPath)) throw new ArchiveException("압축 항목 경로가 없습니다.");
            // Any link field holding something other than blank or "-" rejects the whole listing,
            // not just that entry.
            foreach (var forbidden in new[] { "Symbolic Link", "Hard Link", "Reparse", "Reparse Point" })
                if (fields.TryGetValue(forbidden, out var value) && !string.IsNullOrWhiteSpace(value) && value != "-")
                    throw new ArchiveException($"링크는 압축 해제하지 않습니다: {rawPath}");
            fields.TryGetValue("Attributes", out var attributes);
            // A 10-character token is read as a Unix mode string, where a leading l, s, b, c or p
            // rejects the entry. For example, "-rw-r--r--" passes and "lrwxrwxrwx" throws.
            if (attributes is not null && attributes.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(x => x.Length == 10 && (x[0] is 'l' or 's' or 'b' or 'c' or 'p')))
                throw new ArchiveException($"링크 또는 특수 파일은 지원하지 않습니다: {rawPath}");
            // An entry counts as a directory if either Folder is "+" or Attributes starts with
            // 'D'.
            var isDirectory = fields.GetValueOrDefault("Folder") == "+" || (attributes?.StartsWith('D') ?? false);
            // A missing Size counts as 0. NumberStyles.None rejects signs and spaces, so "-5"
            // fails instead of yielding a negative size.
            if (!long.TryParse(fields.GetValueOrDefault("Size", "0"), NumberStyles.None, CultureInfo.InvariantCulture, out var size))
                throw new ArchiveException($"항목 크기를 읽을 수 없습니다: {rawPath}");
            // Packed Size and Modified are optional: a missing or unparsable value becomes null
            // rather than an error. A time without an offset is taken as local.
            long? packed = long.TryParse(fields.GetValueOrDefault("Packed Size"), out var p) ? p : null;
            DateTimeOffset? modified = DateTimeOffset.TryParse(fields.GetValueOrDefault("Modified"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var m) ? m : null;
            result.Add(new(ArchiveSafety.EntryName(rawPath), size, packed, isDirectory,
                fields.GetValueOrDefault("Encrypted") == "+", modified));
        }
        return result;
    }

    /// <summary>
    /// Each source is copied into temp/input under its planned name, so the engine only sees that
    /// working copy, and the archive is written into temp/output.
    /// </summary>
    internal async Task<IReadOnlyList<string>> CreateAsync(CreateRequest request, SourcePlan plan, string temp, IProgress<ArchiveProgress>? progress, CancellationToken token)
    {
        var engine = request.Format == ArchiveFormat.Rar ? RequireRar() : RequireSevenZip();
        var inputRoot = Path.Combine(temp, "input");
        var outputRoot = Path.Combine(temp, "output");
        Directory.CreateDirectory(inputRoot); Directory.CreateDirectory(outputRoot);
        var processed = 0L;
        foreach (var source in plan.Entries)
        {
            token.ThrowIfCancellationRequested();
            // Each source is checked for links before it is opened.
            ArchiveSafety.NoLinks(source.FullPath);
            var path = ArchiveSafety.Resolve(inputRoot, source.Name);
            if (source.IsDirectory) Directory.CreateDirectory(path);
            else
            {
                using (var input = File.OpenRead(source.FullPath))
                using (var output = ArchiveService.OpenOutput(path))
                {
                    // processed accumulates across all files, so progress reports overall bytes
                    // against plan.TotalBytes rather than per-file bytes.
                    await ArchiveService.CopyExactlyAsync(input, output, source.Length,
                        null,
                        count =>
                        {
                            processed += count;
                            ArchiveService.Report(progress, "안전한 작업 사본 준비 중", source.Name, processed, plan.TotalBytes);
                        }, token);
                }
                // Runs after the output stream is disposed, so the copied file keeps the source's
                // modification time instead of the copy time.
                ArchiveService.SetModified(path, source.Modified);
            }
        }
        // Only the file name of the destination is used; the archive and any volumes land in
        // outputRoot.
        var target = Path.Combine(outputRoot, Path.GetFileName(request.Destination));
        var args = new List<string>();
        if (request.Format == ArchiveFormat.Rar)
        {
            // The presets map to -m1, -m5 and -m3 (any other preset), and -ma5 selects the RAR5
            // format.
            args.AddRange(["a", "-r", "-y", "-idq", "-ma5", "-m" + (request.Preset switch { CompressionPreset.Fast => 1, CompressionPreset.Maximum => 5, _ => 3 })]);
            // -hp also encrypts the headers, so file names are hidden; the password is appended
            // directly to the switch.
            if (!string.IsNullOrEmpty(request.Password)) args.Add((request.EncryptFileNames ? "-hp" : "-p") + request.Password);
            else args.Add("-p-");
            // Invariant formatting keeps group separators out of the number; 104857600 becomes
            // "-v104857600b".
            if (request.SplitSizeBytes is { } rarSplit) args.Add("-v" + rarSplit.ToString(CultureInfo.InvariantCulture) + "b");
            // A RecoveryPercent of 3 becomes "-rr3%"; zero or less adds no recovery record.
            if (request.RecoveryPercent > 0) args.Add("-rr" + request.RecoveryPercent + "%");
            // With inputRoot as the working directory, "*" archives the folder's contents rather
            // than the input folder itself.
            args.AddRange(["--", target, "*"]);
        }
        else
        {
            args.AddRange(["a", request.Format == ArchiveFormat.Zip ? "-tzip" : "-t7z", "-y", "-bd", "-bsp0", "-sccUTF-8"]);
            // The presets map to levels 1, 9 and 5 (any other preset).
            var level = request.Preset switch { CompressionPreset.Fast => 1, CompressionPreset.Maximum => 9, _ => 5 };
            args.Add("-mx=" + level); args.Add("-mmt=on");
            if (request.Format == ArchiveFormat.SevenZip) args.Add("-m0=LZMA2");
            if (!string.IsNullOrEmpty(request.Password))
            {
                args.Add("-p" + request.Password);
                // ZIP gets AES-256 and ignores EncryptFileNames; 7z uses -mhe to choose whether
                // file names are encrypted too.
                if (request.Format == ArchiveFormat.Zip) args.Add("-mem=AES256");
                else args.Add(request.EncryptFileNames ? "-mhe=on" : "-mhe=off");
            }
            if (request.SplitSizeBytes is { } split) args.Add("-v" + split.ToString(CultureInfo.InvariantCulture) + "b");
            args.AddRange(["--", target, "."]);
        }
        // Reports a zero byte count during the single engine run, which gives no per-byte updates.
        progress?.Report(new ArchiveProgress("압축 중", Path.GetFileName(target), null, 0, 0));
        await RunTextAsync(engine, args, inputRoot, token);
        // Sorted by name so split volumes come back in name order.
        return Directory.GetFiles(outputRoot).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Each file entry is extracted by its own 7-Zip run streaming to stdout, and that output is
    /// capped at the entry's listed size.
    /// </summary>
    internal async Task ExtractAsync(string archive, string? password, IReadOnlyList<ArchiveEntryInfo> entries, string destination, long limit, IProgress<ArchiveProgress>? progress, CancellationToken token)
    {
        long processed = 0, total = entries.Sum(x => x.Size);
        foreach (var entry in entries)
        {
            token.ThrowIfCancellationRequested();
            var path = ArchiveSafety.Resolve(destination, entry.Path);
            if (entry.IsDirectory) { Directory.CreateDirectory(path); continue; }
            // Written as a subtraction so processed + Size cannot overflow. With limit 100,
            // processed 90 and Size 20, 20 > 10 throws.
            if (entry.Size > limit - processed) throw new ArchiveException("압축 해제 크기 제한을 초과했습니다.");
            // -i! selects the single entry, and -spd turns off wildcard matching so a name
            // containing '*' or '?' matches literally. -bso0 keeps messages off stdout, which
            // carries only file data.
            var arguments = new[] { "x", "-so", "-y", "-spd", "-bsp0", "-bso0", "-bse2", "-sccUTF-8", Password(password), "-i!" + entry.Path, "--", archive };
            using (var output = ArchiveService.OpenOutput(path))
            {
                await RunBinaryAsync(RequireSevenZip(), arguments, output, entry.Size,
                    count =>
                    {
                        processed += count;
                        ArchiveService.Report(progress, "압축 해제 중", entry.Path, processed, total);
                    }, token);
            }
            if (entry.Modified is { } modified) ArchiveService.SetModified(path, modified);
        }
    }

    internal async Task TestAsync(string archive, string? password, CancellationToken token) =>
        await RunTextAsync(RequireSevenZip(), ["t", "-y", "-bsp0", "-sccUTF-8", Password(password), "--", archive], null, token);

    /// <summary>
    /// The path ends in a separator so RAR treats it as a destination folder. The result is every
    /// .rar file at temp's top level.
    /// </summary>
    internal async Task<IReadOnlyList<string>> RepairAsync(string archive, string temp, CancellationToken token)
    {
        var engine = RequireRar();
        await RunTextAsync(engine, ["r", "-y", "-idq", "-p-", "--", archive, temp + Path.DirectorySeparatorChar], temp, token);
        return Directory.GetFiles(temp, "*.rar", SearchOption.TopDirectoryOnly).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// A null or empty password gives "-p-"; "abc" gives "-pabc".
    /// </summary>
    private static string Password(string? password) => "-p" + (string.IsNullOrEmpty(password) ? "-" : password);

    private static Process Start(string executable, IEnumerable<string> arguments, string? workingDirectory)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory
        };
        // ArgumentList passes each argument as-is, so spaces and quotes in paths or passwords need
        // no escaping.
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        // Stdin is closed at once, so an engine that tries to read input, such as a password
        // prompt, gets end of input instead of waiting.
        try { var process = Process.Start(info) ?? throw new ArchiveException("압축 엔진을 시작할 수 없습니다."); process.StandardInput.Close(); return process; }
        catch (System.ComponentModel.Win32Exception exception) { throw new ArchiveException("압축 엔진 실행에 실패했습니다: " + exception.Message, exception); }
    }

    private static async Task<string> RunTextAsync(string executable, IEnumerable<string> arguments, string? workingDirectory, CancellationToken token)
    {
        var args = arguments.ToArray();
        using var process = Start(executable, args, workingDirectory);
        using var registration = token.Register(() => Kill(process));
        try
        {
            // Both streams are drained while waiting for exit, so a full pipe cannot stall the
            // engine. Stdout is capped at 32 MiB and stderr at 1 MiB.
            var stdoutTask = ReadBoundedAsync(process.StandardOutput, 32 * 1024 * 1024, process, token);
            var stderrTask = ReadBoundedAsync(process.StandardError, 1024 * 1024, process, token);
            await Task.WhenAll(stdoutTask, stderrTask, process.WaitForExitAsync(token));
            token.ThrowIfCancellationRequested();
            // On failure both stderr and stdout go into the message, since engines may report
            // errors on either.
            if (process.ExitCode != 0) throw EngineError(process.ExitCode, await stderrTask, await stdoutTask, args);
            return await stdoutTask;
        }
        catch { Kill(process); throw; }
    }

    /// <summary>
    /// Copies the engine's raw stdout bytes into output and expects exactly the given byte count.
    /// Stderr is read at the same time.
    /// </summary>
    private static async Task RunBinaryAsync(string executable, IEnumerable<string> arguments, Stream output, long expected, Action<int>? copied, CancellationToken token)
    {
        var args = arguments.ToArray();
        using var process = Start(executable, args, null);
        using var registration = token.Register(() => Kill(process));
        var stderrTask = ReadBoundedAsync(process.StandardError, 1024 * 1024, process, token);
        try
        {
            await ArchiveService.CopyExactlyAsync(process.StandardOutput.BaseStream, output, expected, null, copied, token);
            await process.WaitForExitAsync(token);
            var stderr = await stderrTask;
            token.ThrowIfCancellationRequested();
            if (process.ExitCode != 0) throw EngineError(process.ExitCode, stderr, "", args);
        }
        catch (Exception)
        {
            Kill(process);
            var stderr = "";
            try { await process.WaitForExitAsync(CancellationToken.None); stderr = await stderrTask; } catch { }
            token.ThrowIfCancellationRequested();
            if (!string.IsNullOrWhiteSpace(stderr)) throw EngineError(process.HasExited ? process.ExitCode : -1, stderr, "", args);
            throw;
        }
    }

    /// <summary>
    /// Reads in 8192-char chunks and checks each chunk against the remaining room before appending.
    /// With maximum 1048576 and 1048000 chars held, a 1000-char chunk throws. Any failure kills the
    /// process so the other reader and the wait also end.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(StreamReader reader, int maximum, Process process, CancellationToken token)
    {
        var buffer = new char[8192]; var text = new StringBuilder();
        try
        {
            while (true) { var read = await reader.ReadAsync(buffer, token); if (read == 0) break; if (read > maximum - text.Length) throw new ArchiveException("외부 엔진 출력이 안전 제한을 초과했습니다."); text.Append(buffer, 0, read); }
            return text.ToString();
        }
        catch { Kill(process); throw; }
    }

    /// <summary>
    /// Removes password text taken from "-p" and "-hp" arguments out of the engine output; "-p-"
    /// carries no password and is skipped.
    /// </summary>
    private static ArchiveException EngineError(int code, string error, string output, IReadOnlyList<string> arguments)
    {
        var detail = (error + "\n" + output).Trim();
        foreach (var argument in arguments)
        {
            var password = argument.StartsWith("-hp", StringComparison.Ordinal) ? argument[3..] :
                           argument.StartsWith("-p", StringComparison.Ordinal) ? argument[2..] : "";
            if (password.Length > 0 && password != "-") detail = detail.Replace(password, "[REDACTED]", StringComparison.Ordinal);
        }
        // Keeps the last 2000 characters, where the final error lines usually are.
        if (detail.Length > 2000) detail = detail[^2000..];
        return new ArchiveException($"압축 엔진 오류 (종료 코드 {code}). 암호, 파일 손상, 누락된 분할 파일을 확인해 주세요.\n{detail}");
    }

    /// <summary>
    /// Ignores the exceptions raised for an exited or inaccessible process, so it can be called
    /// repeatedly from the cancellation callback and the catch blocks.
    /// </summary>
    private static void Kill(Process process) { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } }

    /// <summary>
    /// Candidates are tried in order: the environment variable, then tools/&lt;folder&gt; under the
    /// app folder and its parents, then Program Files on Windows, then each PATH entry. The first
    /// one that exists as a file wins and is returned as a full path, or null if none matches.
    /// </summary>
    private static string? FindEngine(string variable, string folder, string[] names)
    {
        var candidates = new List<string>();
        var configured = Environment.GetEnvironmentVariable(variable);
        // Surrounding quotes are stripped, so a value set as "C:\path\7z.exe" still matches.
        if (!string.IsNullOrWhiteSpace(configured)) candidates.Add(configured.Trim('"'));
        // Only the app's own folder is searched, never the working directory a user starts it from.
        string? current = AppContext.BaseDirectory;
        // Climbs at most 8 directories from the app's folder. Bare names are only tried in that
        // folder itself.
        for (var depth = 0; current is not null && depth < 8; depth++, current = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(current)))
            foreach (var name in names)
            {
                candidates.Add(Path.Combine(current, "tools", folder, name));
                if (depth == 0) candidates.Add(Path.Combine(current, name));
            }
        if (OperatingSystem.IsWindows())
            foreach (var programFiles in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            foreach (var name in names) candidates.Add(Path.Combine(programFiles, folder == "7zip" ? "7-Zip" : "WinRAR", name));
        // A missing PATH yields no candidates, and empty entries are skipped.
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        foreach (var name in names) candidates.Add(Path.Combine(directory.Trim('"'), name));
        var found = candidates.FirstOrDefault(File.Exists);
        return found is null ? null : Path.GetFullPath(found);
    }
}
