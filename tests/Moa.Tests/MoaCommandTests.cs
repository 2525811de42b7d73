/*
 * Runs MoaCommand.RunAsync in process with the console redirected and checks each subcommand's
 * exit code and printed text. The tests bear out three codes: 0 for success, 2 for a usage error
 * and 1 for an operation that fails. Refusals are printed to standard error after "오류: ". With
 * --json, results go to standard output and errors go to standard error as JSON.
 */
using System.Text.Json;

namespace Moa.Tests;

public sealed class MoaCommandTests : TestFolder
{
    /// <summary>
    /// Swaps the process-wide console writers and restores them in finally, so a throwing command
    /// leaves later output going to the real console.
    /// </summary>
    private static async Task<(int Code, string Out, string Error)> Moa(params string[] args)
    {
        var (output, error) = (Console.Out, Console.Error);
        using StringWriter stdout = new(), stderr = new();
        Console.SetOut(stdout); Console.SetError(stderr);
        try { return (await MoaCommand.RunAsync(args), stdout.ToString(), stderr.ToString()); }
        finally { Console.SetOut(output); Console.SetError(error); }
    }

    [Fact]
    public async Task Help_and_usage_errors()
    {
        // No arguments prints the same help as --help and exits 0.
        foreach (var args in new[] { Array.Empty<string>(), ["--help"] }) {
            var help = await Moa(args);
            Assert.Equal(0, help.Code);
            Assert.StartsWith("Moa Archive 0.1.0", help.Out);
        }
        // Each case is a usage error. They cover an unknown command, an unknown option, an option
        // before the archive, a missing value and a repeated option. They also cover create
        // without sources, an unknown extension without --format, and an option that hash doesn't
        // take.
        string[][] usage = [["frob"], ["list", "a.zip", "--bogus"], ["list", "-x", "a.zip"], ["create", "a.zip", "--level"],
            ["create", "a.zip", "b", "--level", "fast", "--level", "fast"], ["create", "a.zip"], ["create", At("a.foo"), At("b")], ["hash", "--output", "x", "a"]];
        foreach (var args in usage) {
            var result = await Moa(args);
            Assert.Equal(2, result.Code);
            Assert.Contains("사용법:", result.Error);
        }
        // With --json, even a usage error goes to standard error as an object whose code is
        // "usage", and standard output stays empty.
        var json = await Moa("frob", "--json");
        Assert.Equal("usage", JsonDocument.Parse(json.Error).RootElement.GetProperty("code").GetString());
        Assert.Empty(json.Out);
    }

    [Fact]
    public async Task Create_infers_the_format_or_takes_it_from_the_options()
    {
        var sources = Sources();
        // The password reaches the command through the named environment variable.
        Environment.SetEnvironmentVariable("MOA_TEST_PASSWORD", "secret");
        Assert.Equal(0, (await Moa("create", At("a.tar.zst"), sources[0], sources[1], "--level", "fast", "--quiet")).Code);
        // With no extension on the target, --format picks the format.
        Assert.Equal(0, (await Moa("create", At("b"), sources[0], "--format", "tar.gz", "--level", "maximum")).Code);
        Assert.Equal(0, (await Moa("create", At("c.7z"), sources[0], "--split", "200B")).Code);
        Assert.Equal(0, (await Moa("create", At("d.zip"), sources[0], "--password-env", "MOA_TEST_PASSWORD")).Code);
        // Compares each file's first bytes with a fixed signature, showing that the format came
        // from the extension or from --format.
        Assert.Equal([0x28, 0xB5, 0x2F, 0xFD], File.ReadAllBytes(At("a.tar.zst"))[..4]);
        Assert.Equal([0x1F, 0x8B], File.ReadAllBytes(At("b"))[..2]);
        Assert.True(File.Exists(At("c.7z.002")));
        var list = await Moa("list", At("d.zip"), "--json");
        Assert.Contains("\"isEncrypted\": true", list.Out);
        // An unset variable is a usage error (2), not a failed operation.
        var missing = await Moa("create", At("e.zip"), sources[0], "--password-env", "MOA_TEST_UNSET");
        Assert.Equal(2, missing.Code);
        var exists = await Moa("create", At("a.tar.zst"), sources[0]);
        // An existing destination is a refusal from the core, so the command exits 1 with the
        // core's message.
        Assert.Equal(1, exists.Code);
        Assert.StartsWith("오류: 대상 파일이 이미 존재합니다", exists.Error);
    }

    [Fact]
    public async Task Extract_takes_output_overwrite_subfolder_and_size_options()
    {
        await Moa("create", At("a.zip"), Sources()[1]);
        Assert.Equal(0, (await Moa("extract", At("a.zip"), "-o", At("out"))).Code);
        Assert.Equal("ccc", File.ReadAllText(At("out", "a", "c.txt")));
        File.WriteAllText(At("out", "a", "c.txt"), "old");
        // fail is the command's name for Ask, so the existing c.txt makes the extraction fail.
        Assert.Equal(1, (await Moa("extract", At("a.zip"), "-o", At("out"), "--overwrite", "fail")).Code);
        Assert.Equal(0, (await Moa("extract", At("a.zip"), "-o", At("out"), "--overwrite", "skip")).Code);
        Assert.Equal("old", File.ReadAllText(At("out", "a", "c.txt")));
        Assert.Equal(0, (await Moa("extract", At("a.zip"), "--output", At("out"), "--overwrite", "replace")).Code);
        Assert.Equal("ccc", File.ReadAllText(At("out", "a", "c.txt")));
        Assert.Equal(0, (await Moa("extract", At("a.zip"), "-o", At("flat"), "--no-subfolder")).Code);
        Assert.True(File.Exists(At("flat", "c.txt")));
        // 2B is below c.txt's 3 bytes, so the core's limit refuses it.
        var limit = await Moa("extract", At("a.zip"), "-o", At("small"), "--max-size", "2B");
        Assert.Equal(1, limit.Code);
        Assert.Contains("압축 해제 크기 제한을 초과했습니다.", limit.Error);
        // A fractional size and an unknown overwrite name are usage errors, not failures.
        Assert.Equal(2, (await Moa("extract", At("a.zip"), "--max-size", "1.5K")).Code);
        Assert.Equal(2, (await Moa("extract", At("a.zip"), "--overwrite", "never")).Code);
    }

    [Fact]
    public async Task List_and_test_report_entries_and_damage()
    {
        await Moa("create", At("a.zip"), Sources()[0]);
        var table = await Moa("list", At("a.zip"));
        Assert.Contains("<DIR>", table.Out);
        Assert.Contains("docs/sub/b.txt", table.Out);
        // The text table ends with the entry count, and the JSON form is an array with one element
        // per entry.
        Assert.Contains("4개 항목", table.Out);
        var json = JsonDocument.Parse((await Moa("list", At("a.zip"), "--json")).Out).RootElement;
        Assert.Equal(4, json.GetArrayLength());
        var good = await Moa("test", At("a.zip"));
        Assert.Equal(0, good.Code);
        Assert.StartsWith("정상", good.Out);
        var bytes = File.ReadAllBytes(At("a.zip"));
        // Inverts one byte; test must then print its failure on standard output and exit 1.
        bytes[80] ^= 0xFF;
        File.WriteAllBytes(At("a.zip"), bytes);
        var bad = await Moa("test", At("a.zip"));
        Assert.Equal(1, bad.Code);
        Assert.StartsWith("검사 실패", bad.Out);
    }

    [Fact]
    public async Task Hash_prints_sha256_bytes_and_path()
    {
        File.WriteAllText(At("m.txt"), "moa");
        var text = await Moa("hash", At("m.txt"));
        // The text form is the lowercase SHA-256 hex, then the size, then the path, each on its
        // own line, with the last two indented by two spaces.
        Assert.Equal([Hash(), "  3 B", "  " + At("m.txt")], text.Out.TrimEnd().Split(Environment.NewLine));
        var json = JsonDocument.Parse((await Moa("hash", At("m.txt"), "--json")).Out).RootElement[0];
        Assert.Equal(Hash(), json.GetProperty("sha256").GetString());
        Assert.Equal(3, json.GetProperty("bytes").GetInt64());
        // A missing file exits 1.
        Assert.Equal(1, (await Moa("hash", At("missing"))).Code);
        static string Hash() => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData("moa"u8));
    }

    [Fact]
    public async Task Engines_prints_text_and_json()
    {
        var text = await Moa("engines");
        Assert.Contains("준비됨  7-Zip", text.Out);
        var json = JsonDocument.Parse((await Moa("engines", "--json")).Out).RootElement;
        // JSON keeps the engine order, so 7-Zip is at index 2.
        Assert.Equal("7-Zip", json[2].GetProperty("name").GetString());
        Assert.True(json[2].GetProperty("available").GetBoolean());
    }

    [Fact]
    public async Task Repair_of_a_file_that_is_not_rar_fails_with_the_core_message()
    {
        File.WriteAllText(At("a.zip"), "");
        var result = await Moa("repair", At("a.zip"), "-o", At("out"));
        Assert.Equal(1, result.Code);
        // The core's message is printed on standard error after "오류: ".
        Assert.Equal("오류: RAR 복구는 .rar 파일에서만 지원합니다.", result.Error.Trim());
    }
}
