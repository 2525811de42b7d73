/*
 * Runs a command-line front end that parses the arguments, hands one subcommand to a shared
 * ArchiveService and prints the result as text or as JSON. RunAsync treats the first argument as
 * the command and parses the rest with Options.Parse. Each command then limits the options it
 * accepts with Allow and checks how many positional arguments it got before it builds a request.
 * Progress goes to standard error through the throttling InlineProgress, and Ctrl+C is turned into
 * a cancellation token. Usage errors end with exit code 2, cancellation with 130 and other
 * failures with 1.
 */
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Moa.Core;

// The integer returned by RunAsync becomes the process exit code.
return await MoaCommand.RunAsync(args);

internal static class MoaCommand
{
    /// <summary>
    /// One service instance serves the single command that each process runs.
    /// </summary>
    private static readonly ArchiveService ArchiveService = new();

    /// <summary>
    /// Printed for no arguments, -h or --help, and appended to every usage error message.
    /// </summary>
    private const string Help = """
Moa Archive 0.1.0 — 모아 아카이브
GUI와 같은 엔진으로 압축하고, 풀고, 검사합니다.

사용법:
  moa create <archive> <source> [source ...] [옵션]
  moa extract <archive> [-o <directory>] [옵션]
  moa list <archive> [--json]
  moa test <archive>
  moa repair <archive.rar> [-o <directory>]
  moa hash <file> [file ...]
  moa engines [--json]

압축 옵션:
  --format zip|7z|tar|tar.gz|tar.zst|rar   기본값: 출력 확장자
  --level fast|balanced|maximum          기본값: balanced
  --password                            암호를 숨겨서 입력
  --password-env <name>                  환경 변수에서 암호 읽기
  --no-encrypt-names                     7z 파일명 암호화 끄기
  --split <size>                        분할 크기 (예: 100M, 2G)
  --recovery <0..100>                    RAR 복구 레코드 비율

해제 옵션:
  -o, --output <directory>               기본값: 현재 폴더
  --overwrite fail|skip|replace          기본값: fail
  --no-subfolder                         아카이브 이름 폴더 생략
  --max-size <size>                      최대 해제 용량 (기본 100G)
  --password / --password-env <name>     목록·검사에서도 사용 가능

공통: --json (구조화된 결과), --quiet (진행 숨김), -- (경로 구분)
단축 명령: a=create, x=extract, l=list, t=test
종료 코드: 0 성공, 1 작업 실패, 2 사용법 오류, 130 취소

예:
  moa create backup.7z .\Documents --level maximum --password
  moa create source.tar.zst .\src --level fast
  moa extract backup.7z -o .\restored --password
  moa list backup.zip --json

ZIP / TAR / TAR.GZ / TAR.ZST는 내장 지원합니다.
7z·암호 ZIP·분할·RAR 읽기는 7-Zip, RAR 생성·복구는 정식 RAR 엔진이 필요합니다.
암호는 기록하지 않으며 외부 엔진 실행 중에는 OS 프로세스 인자에 전달됩니다.
""";

    /// <summary>
    /// Used for both results and error objects, so property names and enum values come out in
    /// camelCase, for example an enum member Fail becomes "fail".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public static async Task<int> RunAsync(string[] args)
    {
        // Checked on the raw arguments rather than the parsed options, so usage errors thrown
        // during parsing are also reported as JSON.
        var json = args.Contains("--json");
        try
        {
            // Help is recognised only in the command position; --help given after a command is an
            // unknown option and gives a usage error.
            if (args.Length == 0 || args[0] is "-h" or "--help")
            {
                Console.WriteLine(Help);
                return 0;
            }

            // Command names match without regard to case, and the options are parsed from
            // everything after the command.
            var command = args[0].ToLowerInvariant();
            var options = Options.Parse(args.Skip(1).ToArray());
            // Progress lines go to standard error so that standard output holds only results. With
            // --json or --quiet, every report is dropped.
            var progress = new InlineProgress(p =>
            {
                if (json || options.Has("quiet"))
                    return;
                // The percentage is shown rounded to a whole number, and it is left out when the
                // report has none.
                var percent = p.Percent.HasValue ? $" {p.Percent:0}%" : "";
                var current = string.IsNullOrEmpty(p.CurrentFile) ? "" : " · " + p.CurrentFile;
                Console.Error.WriteLine($"[{p.Stage}]{percent}{current}");
            });

            using var cancellation = new CancellationTokenSource();
            // Setting e.Cancel keeps the process alive after Ctrl+C, so the cancelled token can
            // unwind the awaited work and end with exit code 130 instead of a sudden stop.
            var interruptHandler = new ConsoleCancelEventHandler((_, e) =>
            {
                e.Cancel = true;
                cancellation.Cancel();
            });
            Console.CancelKeyPress += interruptHandler;
            try
            {
                switch (command)
                {
                    case "create":
                    case "a":
                    {
                        // Allow must run before any value is read, so that an option meant for
                        // another command is rejected rather than silently ignored.
                        options.Allow("format", "level", "password", "password-env", "no-encrypt-names", "split",
                            "recovery");
                        // The first positional is the archive to write and the rest are sources,
                        // so at least two are needed.
                        options.RequirePositionals(2, int.MaxValue,
                            "create <archive> <source> [source ...]");
                        // The password is read before the request is built, so the prompt appears
                        // before any archive work starts.
                        var password = ReadPassword(options);
                        var request = new CreateRequest
                        {
                            Destination = options.Positionals[0],
                            Sources = options.Positionals.Skip(1).ToList(),
                            Format = options.Has("format")
                                ? ParseFormat(options.Get("format")!)
                                : ParseFormat(InferFormat(options.Positionals[0])),
                            Preset = options.Has("level")
                                ? ParseEnum<CompressionPreset>(options.Get("level")!, "level")
                                : CompressionPreset.Balanced,
                            Password = password,
                            EncryptFileNames = !options.Has("no-encrypt-names"),
                            SplitSizeBytes = options.Has("split")
                                ? ParseSize(options.Get("split")!)
                                : null,
                            RecoveryPercent = options.Has("recovery")
                                ? ParseInteger(options.Get("recovery")!, "recovery", 0, 100)
                                : 0
                        };
                        // Exceptions from the service are not caught here; they reach the outer
                        // handlers and give exit code 1, or 130 if cancelled.
                        var result = await ArchiveService.CreateAsync(request,
                            progress,
                            cancellation.Token);
                        Print(result, json);
                        return 0;
                    }

                    case "extract":
                    case "x":
                    {
                        options.Allow("output", "overwrite", "password", "password-env", "no-subfolder",
                            "max-size");
                        // The archive path is the only positional. Destination defaults to the
                        // current directory, existing files make the extraction fail unless
                        // --overwrite says otherwise, and the size limit defaults to
                        // ExtractRequest.DefaultMaximumTotalBytes.
                        options.RequirePositionals(1, 1, "extract <archive> [-o <directory>]");
                        var archive = options.Positionals[0];
                        var result = await ArchiveService.ExtractAsync(new ExtractRequest
                        {
                            ArchivePath = archive,
                            Destination = options.Get("output") ?? Directory.GetCurrentDirectory(),
                            Overwrite = options.Has("overwrite")
                                ? ParseEnum<OverwritePolicy>(options.Get("overwrite")!, "overwrite")
                                : OverwritePolicy.Fail,
                            Password = ReadPassword(options),
                            CreateSubfolder = !options.Has("no-subfolder"),
                            MaxExtractedBytes = options.Has("max-size")
                                ? ParseSize(options.Get("max-size")!)
                                : ExtractRequest.DefaultMaximumTotalBytes
                        }, progress,
                            cancellation.Token);
                        Print(result, json);
                        return 0;
                    }

                    case "list":
                    case "l":
                    {
                        options.Allow("password", "password-env");
                        options.RequirePositionals(1, 1, "list <archive>");
                        // Listing takes no progress reporter, so it prints no stage lines.
                        var result = await ArchiveService.ListAsync(options.Positionals[0], ReadPassword(options),
                            cancellation.Token);
                        Print(result, json);
                        return 0;
                    }

                    case "test":
                    case "t":
                    {
                        options.Allow("password", "password-env");
                        options.RequirePositionals(1, 1, "test <archive>");
                        var result = await ArchiveService.TestAsync(options.Positionals[0], ReadPassword(options),
                            progress, cancellation.Token);
                        Print(result, json);
                        // A test that runs but finds the archive invalid returns exit code 1
                        // without throwing, after the result has been printed.
                        return result.IsValid ? 0 : 1;
                    }

                    case "repair":
                    {
                        options.Allow("output", "password", "password-env", "quiet");
                        options.RequirePositionals(1, 1, "repair <archive.rar> [-o <directory>]");
                        // The output folder defaults to the current directory, as it does for
                        // extract.
                        var result = await ArchiveService.RepairAsync(
                            options.Positionals[0],
                            options.Get("output") ?? Directory.GetCurrentDirectory(),
                            progress,
                            cancellation.Token);
                        Print(result, json);
                        return 0;
                    }

                    case "hash":
                    {
                        // With no names, Allow accepts only --json and --quiet.
                        options.Allow();
                        options.RequirePositionals(1, int.MaxValue, "hash <file> [file ...]");
                        // Results are gathered as anonymous objects so that JSON mode prints a
                        // single array after all files are done.
                        var result = new List<object>();
                        foreach (var path in options.Positionals)
                        {
                            // Each file is hashed as a stream, and its Length is read while the
                            // stream is still open. A missing file throws and ends the command
                            // with exit code 1.
                            await using var file = File.OpenRead(path);
                            var hash = await SHA256.HashDataAsync(file, cancellation.Token);
                            // For example, the hash bytes 0xAB 0x01 give "AB01" from ToHexString
                            // and "ab01" after lowercasing.
                            var sha256 = Convert.ToHexString(hash).ToLowerInvariant();
                            result.Add(new
                            {
                                path,
                                bytes = file.Length,
                                sha256
                            });

                            if (!json)
                            {
                                Console.WriteLine(sha256);
                                Console.WriteLine($"  {file.Length:N0} B");
                                Console.WriteLine($"  {path}");
                            }
                        }

                        if (json)
                        {
                            Console.WriteLine(JsonSerializer.Serialize(result, JsonOptions));
                        }

                        return 0;
                    }

                    case "engines":
                    {
                        // No positional count is checked here, so extra positional arguments are
                        // accepted and ignored.
                        options.Allow();
                        var engines = ArchiveService.GetEngines();
                        Print(engines, json);
                        return 0;
                    }

                    default:
                        // An unknown command is a usage error, so the help text follows the
                        // message and the exit code is 2.
                        throw new UsageException("알 수 없는 명령: " + command);
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Only cancellation set off by Ctrl+C reaches this branch. Other
                // OperationCanceledExceptions, such as Escape at the password prompt, go on to the
                // outer handlers, which also return 130.
                Error("작업이 취소되었습니다.", json, "cancelled");
                return 130;
            }
            finally
            {
                // Removes the handler on every exit path so it no longer intercepts Ctrl+C once
                // the command has finished.
                Console.CancelKeyPress -= interruptHandler;
            }
        }
        catch (UsageException ex)
        {
            // In JSON mode, the help text is embedded in the message string of the error object.
            Error(ex.Message + "\n\n" + Help, json, "usage");
            return 2;
        }
        catch (Exception ex) when (!json)
        {
            // The two general handlers differ only in the output format. Both map cancellation to
            // 130 and every other exception to 1.
            Error(ex.Message, false, "error");
            return ex is OperationCanceledException ? 130 : 1;
        }
        catch (Exception ex)
        {
            Error(ex.Message, true, "error");
            return ex is OperationCanceledException ? 130 : 1;
        }
    }

    /// <summary>
    /// Marks argument mistakes so they can be told apart from operation failures and given exit
    /// code 2 with the help text.
    /// </summary>
    private sealed class UsageException(string message) : Exception(message);

    /// <summary>
    /// Throttles progress: a report is passed on only if at least 200 ms have passed since the last
    /// one passed on, or if it reports 100 percent, so completion is always shown. For example,
    /// reports at 1000, 1150 and 1260 ms pass on the first and third.
    /// </summary>
    private sealed class InlineProgress(Action<ArchiveProgress> action) : IProgress<ArchiveProgress>
    {
        /// <summary>
        /// Holds the Environment.TickCount64 value, in milliseconds, at the last report passed on.
        /// It starts at 0, so the first report normally passes.
        /// </summary>
        private long _lastUpdate;

        public void Report(ArchiveProgress value)
        {
            var now = Environment.TickCount64;
            if (now - _lastUpdate >= 200 || value.Percent == 100)
            {
                _lastUpdate = now;
                action(value);
            }
        }
    }

    /// <summary>
    /// JSON mode serializes any object. Text mode chooses a layout by runtime type (archive result,
    /// test result, entry list or engine list), and any other type prints nothing.
    /// </summary>
    private static void Print(object result, bool json)
    {
        if (json)
        {
            Console.WriteLine(JsonSerializer.Serialize(result, JsonOptions));
            return;
        }

        if (result is ArchiveResult archive)
        {
            Console.WriteLine(archive.Message);
            Console.WriteLine("결과: " + archive.OutputPath);
            Console.WriteLine($"항목 {archive.EntryCount:N0} · 원본 {FormatSize(archive.InputBytes)} · " +
                              $"결과 {FormatSize(archive.OutputBytes)} · {archive.Elapsed.TotalSeconds:0.00}초");
            return;
        }

        if (result is TestResult test)
        {
            Console.WriteLine($"{(test.IsValid ? "정상" : "검사 실패")}: " +
                              $"{test.Message} (항목 {test.EntryCount:N0})");
            return;
        }

        if (result is IReadOnlyList<ArchiveEntryInfo> entries)
        {
            // Right-aligns the size column to 14 characters and the encryption column to 4, so the
            // rows below line up under the headers.
            Console.WriteLine($"{"크기",14}  {"암호",4}  경로");
            foreach (var entry in entries)
                Console.WriteLine($"{(entry.IsDirectory ? "<DIR>" : FormatSize(entry.Size)),14}  " +
                                  $"{(entry.IsEncrypted ? "YES" : "-"),4}  {entry.Path}");

            // Numbers use the N0 format with group separators, so 12345 entries print as "12,345"
            // under an English culture.
            Console.WriteLine($"{entries.Count:N0}개 항목");
            return;
        }

        if (result is IReadOnlyList<EngineInfo> engines)
        {
            // Each engine takes three lines: its availability and name, its description, and its
            // path or a fallback text when Path is null.
            foreach (var engine in engines)
                Console.WriteLine($"{(engine.Available ? "준비됨" : "미설치")}  {engine.Name}\n  " +
                                  $"{engine.Description}\n  {engine.Path ?? "내장 엔진 또는 경로 없음"}");
        }
    }

    /// <summary>
    /// Always writes to standard error. In JSON mode it writes an object whose code is "usage",
    /// "cancelled" or "error", so scripts can branch without parsing the text.
    /// </summary>
    private static void Error(string message, bool json, string code)
    {
        if (json)
        {
            Console.Error.WriteLine(JsonSerializer.Serialize(new { code, message }, JsonOptions));
            return;
        }

        Console.Error.WriteLine("오류: " + message);
    }

    /// <summary>
    /// Maps option names, without the leading dashes, to values; flags are stored with a null
    /// value, so Has tests presence and Get returns the value.
    /// </summary>
    private sealed class Options
    {
        private readonly Dictionary<string, string?> _values = new(StringComparer.Ordinal);

        public List<string> Positionals { get; } = new();

        /// <summary>
        /// Flags take no value; names in Values below consume the next argument. A name in neither
        /// set is an unknown option.
        /// </summary>
        private static readonly HashSet<string> Flags = new(StringComparer.Ordinal)
        {
            "json", "quiet", "password", "no-encrypt-names", "no-subfolder"
        };

        private static readonly HashSet<string> Values = new(StringComparer.Ordinal)
        {
            "format", "level", "password-env", "split", "recovery", "output", "overwrite", "max-size"
        };

        public bool Has(string name)
        {
            return _values.ContainsKey(name);
        }

        public string? Get(string name)
        {
            return _values.GetValueOrDefault(name);
        }

        /// <summary>
        /// Example: backup.7z -o out -- -x gives the positionals backup.7z and -x, and output set
        /// to out.
        /// </summary>
        public static Options Parse(string[] args)
        {
            var result = new Options();
            var afterSeparator = false;
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                // Only the first "--" is a separator; after it, even a second "--" is kept as a
                // positional.
                if (arg == "--" && !afterSeparator)
                {
                    afterSeparator = true;
                    continue;
                }

                // Arguments that do not start with '-' are positionals. A lone "-" falls through
                // and is rejected as an unknown option.
                if (afterSeparator || !arg.StartsWith('-'))
                {
                    result.Positionals.Add(arg);
                    continue;
                }

                // -o is the only short alias. It is renamed before the duplicate check, so giving
                // both -o and --output is reported as a duplicate.
                if (arg == "-o")
                    arg = "--output";
                if (!arg.StartsWith("--"))
                    throw new UsageException("알 수 없는 옵션: " + arg);
                var name = arg[2..];
                if (result.Has(name))
                    throw new UsageException("옵션이 중복되었습니다: " + arg);
                if (Flags.Contains(name))
                {
                    result._values[name] = null;
                    continue;
                }

                if (!Values.Contains(name))
                    throw new UsageException("알 수 없는 옵션: " + arg);
                // A value may not begin with "--" but may begin with one dash, so --output -dir is
                // accepted.
                if (i + 1 >= args.Length || args[i + 1].StartsWith("--"))
                    throw new UsageException(arg + "에 값이 필요합니다.");
                // The pre-increment consumes the value, so the loop does not see it again as an
                // argument.
                result._values[name] = args[++i];
            }

            return result;
        }

        /// <summary>
        /// Checks only options that are present; --json and --quiet are allowed for every command.
        /// </summary>
        public void Allow(params string[] names)
        {
            foreach (var key in _values.Keys)
                if (key is not ("json" or "quiet") && !names.Contains(key, StringComparer.Ordinal))
                    throw new UsageException("이 명령에서 --" + key + " 옵션을 사용할 수 없습니다.");
        }

        /// <summary>
        /// Both bounds are inclusive; the commands pass int.MaxValue when there is no upper limit.
        /// </summary>
        public void RequirePositionals(int min, int max, string usage)
        {
            if (Positionals.Count < min || Positionals.Count > max)
                throw new UsageException("사용법: moa " + usage);
        }
    }

    /// <summary>
    /// Returns null when no password option is given. Otherwise it reads the named environment
    /// variable or prompts without echo, and it rejects giving both options.
    /// </summary>
    private static string? ReadPassword(Options options)
    {
        if (options.Has("password") && options.Has("password-env"))
            throw new UsageException("--password와 --password-env는 함께 사용할 수 없습니다.");
        var environment = options.Get("password-env");
        if (environment is not null)
        {
            var value = Environment.GetEnvironmentVariable(environment);
            // An unset variable and an empty one are both usage errors, so an empty password can
            // never reach the service.
            if (string.IsNullOrEmpty(value))
                throw new UsageException("암호 환경 변수 '" + environment + "'가 비어 있습니다.");
            return value;
        }

        if (!options.Has("password"))
            return null;
        // ReadKey needs a real console, so redirected input must use --password-env instead.
        if (Console.IsInputRedirected)
            throw new UsageException("입력이 리디렉션된 환경에서는 --password-env <변수명>을 사용하세요.");
        Console.Error.Write("암호: ");
        var builder = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter) break;
            // Escape cancels through a plain OperationCanceledException that is not tied to the
            // token, so the outer handler gives exit code 130.
            if (key.Key == ConsoleKey.Escape) throw new OperationCanceledException();
            if (key.Key == ConsoleKey.Backspace)
            {
                // Backspace removes the last character typed and does nothing on an empty buffer.
                if (builder.Length > 0) builder.Length--;
                continue;
            }

            // Other control characters, such as Tab, are dropped rather than stored in the
            // password.
            if (!char.IsControl(key.KeyChar)) builder.Append(key.KeyChar);
        }

        Console.Error.WriteLine();
        // Pressing Enter with nothing typed is a usage error rather than an empty password.
        if (builder.Length == 0) throw new UsageException("빈 암호는 사용할 수 없습니다.");
        return builder.ToString();
    }

    /// <summary>
    /// Accepts aliases without regard to case; both the --format value and the extension found by
    /// InferFormat pass through here.
    /// </summary>
    private static ArchiveFormat ParseFormat(string value)
    {
        return value.ToLowerInvariant() switch
        {
            "zip" => ArchiveFormat.Zip,
            "7z" or "sevenzip" => ArchiveFormat.SevenZip,
            "tar" => ArchiveFormat.Tar,
            "tgz" or "tar.gz" => ArchiveFormat.TarGZip,
            "tar.zstd" or "tar.zst" or "tzst" => ArchiveFormat.TarZstd,
            "rar" => ArchiveFormat.Rar,
            _ => throw new UsageException("지원하지 않는 형식: " + value)
        };
    }

    /// <summary>
    /// Matches a dotted suffix of the lowercased path and returns the matched text for ParseFormat,
    /// for example Backup.TAR.ZST gives "tar.zst" and then TarZstd.
    /// </summary>
    private static string InferFormat(string path)
    {
        var normalized = path.ToLowerInvariant();
        foreach (var format in new[] { "tar.zstd", "tar.zst", "tar.gz", "7z", "zip", "tar", "tgz", "tzst", "rar" })
            if (normalized.EndsWith("." + format, StringComparison.Ordinal))
                return format;

        throw new UsageException("출력 확장자로 형식을 판단할 수 없습니다. --format을 지정하세요.");
    }

    /// <summary>
    /// TryParse ignores case and also accepts numeric strings; IsDefined rejects numbers that match
    /// no named member, such as "99". The error lists the member names in lowercase.
    /// </summary>
    private static T ParseEnum<T>(string value, string option) where T : struct, Enum
    {
        if (!Enum.TryParse<T>(value, true, out var parsed) || !Enum.IsDefined(parsed))
            throw new UsageException($"--{option}: 허용값 " + string.Join(", ", Enum.GetNames<T>()).ToLowerInvariant());
        return parsed;
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and group separators, so "+5" and " 5" fail. Both
    /// bounds are inclusive.
    /// </summary>
    private static int ParseInteger(string value, string option, int min, int max)
    {
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed < min ||
            parsed > max)
            throw new UsageException($"--{option}: {min}~{max} 범위의 정수가 필요합니다.");
        return parsed;
    }

    /// <summary>
    /// Every suffix is a binary multiple, so MB equals MiB, and a bare number means bytes. Suffixes
    /// are tried longest first and the loop stops at the first match; if "B" were tried first,
    /// "2GB" would become "2G" and fail to parse.
    /// </summary>
    private static long ParseSize(string value)
    {
        var text = value.Trim().ToUpperInvariant();
        long multiplier = 1;
        foreach (var (suffix, scale) in new[]
                 {
                     ("GIB", 1024L * 1024 * 1024), ("MIB", 1024L * 1024), ("KIB", 1024), ("GB", 1024L * 1024 * 1024),
                     ("MB", 1024L * 1024), ("KB", 1024), ("G", 1024L * 1024 * 1024), ("M", 1024L * 1024), ("K", 1024), ("B", 1)
                 })
            if (text.EndsWith(suffix, StringComparison.Ordinal))
            {
                text = text[..^suffix.Length];
                multiplier = scale;
                break;
            }

        // Zero and fractions such as "1.5G" are rejected. The division check stops the
        // multiplication from overflowing: "100M" gives 100 × 1048576 = 104857600.
        if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var amount) || amount <= 0 ||
            amount > long.MaxValue / multiplier)
            throw new UsageException("올바르지 않은 크기: " + value + ". 예: 100M, 2G, 1048576");
        return amount * multiplier;
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TiB is reached, and prints at most two
    /// decimals in the current culture. For example, 1536 gives "1.5 KiB" and 1048576 gives "1
    /// MiB".
    /// </summary>
    internal static string FormatSize(long bytes)
    {
        string[] units = ["B", "KiB", "MiB", "GiB", "TiB"];
        double size = bytes;
        var index = 0;
        while (size >= 1024 && index < units.Length - 1)
        {
            size /= 1024;
            index++;
        }

        return $"{size:0.##} {units[index]}";
    }
}
