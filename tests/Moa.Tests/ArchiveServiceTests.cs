/*
 * Drives the real ArchiveService against files in a per-test folder, reached through TestFolder's
 * At, Root, Sources and LeftTemp. The round trip creates an archive in each format, then lists,
 * tests and extracts it and compares the results with the sources. Other tests pin the refusal
 * messages, the overwrite policies and size limit, the rejection of hostile entries, the reasons
 * given for damaged archives, and that cancelling leaves no archive or temporary folder behind.
 * Many messages are compared word for word, so a changed core message must be changed here too.
 */
using System.Formats.Tar;
using System.IO.Compression;
using Moa.Core;

namespace Moa.Tests;

public sealed class ArchiveServiceTests : TestFolder
{
    private readonly ArchiveService _service = new();

    [Fact]
    public void GetEngines_lists_the_four_engines_with_7zip_ready_and_none_from_the_working_directory()
    {
        var engines = _service.GetEngines();
        // The engine order is fixed; the window and command tests read 7-Zip at index 2.
        Assert.Equal(["Moa / .NET", "Zstandard", "7-Zip", "RAR"], engines.Select(x => x.Name));
        Assert.True(engines[2].Available);
        Assert.Equal("7zz", Path.GetFileName(engines[2].Path));

        var working = Environment.CurrentDirectory;
        // A fake 7zz placed in a folder that becomes the working directory must not be reported by
        // a fresh service. The finally puts the directory back because other tests run in the same
        // process.
        File.WriteAllText(At("7zz"), "#!/bin/sh\n");
        try { Environment.CurrentDirectory = Root; Assert.NotEqual(At("7zz"), new ArchiveService().GetEngines()[2].Path); }
        finally { Environment.CurrentDirectory = working; }
    }

    [Theory]
    [InlineData("out.zip", ArchiveFormat.Zip, CompressionPreset.Fast, null, null)]
    [InlineData("out.tar", ArchiveFormat.Tar, CompressionPreset.Balanced, null, null)]
    [InlineData("out.tar.gz", ArchiveFormat.TarGZip, CompressionPreset.Maximum, null, null)]
    [InlineData("out.tar.zst", ArchiveFormat.TarZstd, CompressionPreset.Fast, null, null)]
    [InlineData("out.7z", ArchiveFormat.SevenZip, CompressionPreset.Maximum, "비밀", null)]
    [InlineData("out.zip", ArchiveFormat.Zip, CompressionPreset.Balanced, "secret", null)]
    [InlineData("out.zip", ArchiveFormat.Zip, CompressionPreset.Fast, null, 200L)]
    public async Task Create_list_test_and_extract_round_trip(string name, ArchiveFormat format, CompressionPreset preset, string? password, long? split)
    {
        var result = await _service.CreateAsync(new CreateRequest { Sources = Sources(), Destination = At(name), Format = format, Preset = preset, Password = password, SplitSizeBytes = split });
        // A split archive is named by its first volume: out.zip becomes out.zip.001, and a second
        // volume out.zip.002 must exist.
        var archive = split is null ? At(name) : At(name + ".001");
        Assert.Equal(archive, result.OutputPath);
        Assert.Equal(5, result.EntryCount);
        if (split is not null) Assert.True(File.Exists(At(name + ".002")));
        // Creation must leave no temporary files or folders beside the archive.
        Assert.False(LeftTemp(Root));

        var entries = await _service.ListAsync(archive, password);
        // Directory entries may end in '/', so paths are trimmed before being compared in ordinal
        // order.
        Assert.Equal(SourceEntries, entries.Select(x => x.Path.TrimEnd('/')).Order(StringComparer.Ordinal));
        Assert.Equal(3, entries.Single(x => x.Path == "c.txt").Size);
        Assert.True(entries.Single(x => x.Path.TrimEnd('/') == "docs/sub").IsDirectory);
        // An entry reports encryption exactly when a password was used.
        Assert.Equal(password is not null, entries.Single(x => x.Path == "c.txt").IsEncrypted);

        // Only the 7z case expects listing with a wrong password to fail.
        if (format == ArchiveFormat.SevenZip) await Assert.ThrowsAsync<ArchiveException>(() => _service.ListAsync(archive, "wrong"));
        var test = await _service.TestAsync(archive, password);
        Assert.True(test.IsValid, test.Message);
        Assert.Equal(5, test.EntryCount);

        var extracted = await _service.ExtractAsync(new ExtractRequest { ArchivePath = archive, Destination = At("out"), Password = password, CreateSubfolder = true });
        // The subfolder is named after the archive without its format suffix: out.tar.gz, out.7z
        // and out.zip.001 all extract into out/out.
        Assert.Equal(At("out", "out"), extracted.OutputPath);
        Assert.Equal(File.ReadAllText(At("docs", "a.txt")), File.ReadAllText(At("out", "out", "docs", "a.txt")));
        Assert.Equal("b", File.ReadAllText(At("out", "out", "docs", "sub", "b.txt")));
        Assert.False(LeftTemp(At("out")));
        if (password is not null)
            await Assert.ThrowsAsync<ArchiveException>(() => _service.ExtractAsync(new ExtractRequest { ArchivePath = archive, Destination = At("wrong"), Password = "wrong" }));
    }

    [Fact]
    public async Task Create_refuses_with_the_core_messages()
    {
        var sources = Sources();
        File.WriteAllText(At("exists.zip"), "");
        // Returns the message of the ArchiveException a request raises; the lines below check each
        // refusal in turn.
        async Task<string> Refused(CreateRequest request) => (await Assert.ThrowsAsync<ArchiveException>(() => _service.CreateAsync(request))).Message;
        Assert.StartsWith("대상 파일이 이미 존재합니다", await Refused(new() { Sources = sources, Destination = At("exists.zip") }));
        Assert.Equal("압축할 파일 또는 폴더를 선택해 주세요.", await Refused(new() { Sources = [], Destination = At("new.zip") }));
        // Encryption on TAR is refused with the same message that covers splitting.
        Assert.Equal("암호화와 분할 압축은 ZIP, 7z, RAR에서 지원합니다.", await Refused(new() { Sources = sources, Destination = At("new.tar"), Format = ArchiveFormat.Tar, Password = "p" }));
        Assert.Equal("복구 레코드는 RAR에서만 지원합니다.", await Refused(new() { Sources = sources, Destination = At("new.zip"), RecoveryPercent = 5 }));
        Assert.Equal("분할 크기는 0보다 커야 합니다.", await Refused(new() { Sources = sources, Destination = At("new.zip"), SplitSizeBytes = 0 }));
        Assert.StartsWith("원본이 없습니다", await Refused(new() { Sources = [At("missing")], Destination = At("new.zip") }));
        // None of the refused requests may have created the archive.
        Assert.False(File.Exists(At("new.zip")));
    }

    [Fact]
    public async Task Extract_follows_the_overwrite_policy_and_the_size_limit()
    {
        await _service.CreateAsync(new CreateRequest { Sources = Sources(), Destination = At("x.tar.gz"), Format = ArchiveFormat.TarGZip });
        // c.txt already exists in Root, where extraction without a subfolder writes, so every run
        // below meets a conflict.
        File.WriteAllText(At("c.txt"), "old");
        ExtractRequest Request(OverwritePolicy policy, long limit = ExtractRequest.DefaultMaximumTotalBytes) =>
            new() { ArchivePath = At("x.tar.gz"), Destination = Root, Overwrite = policy, CreateSubfolder = false, MaxExtractedBytes = limit };

        // Ask refuses the whole extraction when a file exists.
        var ask = await Assert.ThrowsAsync<ArchiveException>(() => _service.ExtractAsync(Request(OverwritePolicy.Ask)));
        Assert.StartsWith("기존 파일이 있습니다", ask.Message);
        await _service.ExtractAsync(Request(OverwritePolicy.Skip));
        Assert.Equal("old", File.ReadAllText(At("c.txt")));
        await _service.ExtractAsync(Request(OverwritePolicy.Replace));
        Assert.Equal("ccc", File.ReadAllText(At("c.txt")));

        // Ask would refuse here too, yet the size message comes back, so the size limit is checked
        // before existing files.
        var limit = await Assert.ThrowsAsync<ArchiveException>(() => _service.ExtractAsync(Request(OverwritePolicy.Ask, 100)));
        Assert.Equal("압축 해제 크기 제한을 초과했습니다.", limit.Message);
        Assert.False(LeftTemp(Root));
    }

    [Theory]
    [InlineData("escape.zip", "../x")]
    [InlineData("link.tar", "link")]
    [InlineData("big.zip", "big")]
    public async Task Extract_refuses_unsafe_entries_and_leaves_nothing(string name, string entry)
    {
        // Builds each hostile archive by hand: a ZIP entry climbing out with "..", a TAR symbolic
        // link pointing outside, and a ZIP whose 2000-byte entry exceeds the 1000-byte limit set
        // below.
        using (var file = File.Create(At(name)))
            if (name.EndsWith(".zip")) {
                using var zip = new ZipArchive(file, ZipArchiveMode.Create);
                using var stream = zip.CreateEntry(entry).Open();
                stream.Write(new byte[name == "big.zip" ? 2000 : 1]);
            } else {
                using var tar = new TarWriter(file);
                tar.WriteEntry(new PaxTarEntry(TarEntryType.SymbolicLink, entry) { LinkName = "/etc/passwd" });
            }
        var error = await Assert.ThrowsAsync<ArchiveException>(() => _service.ExtractAsync(new ExtractRequest { ArchivePath = At(name), Destination = At("out"), MaxExtractedBytes = 1000 }));
        Assert.Contains(name switch { "escape.zip" => "안전하지 않", "link.tar" => "링크", _ => "크기 제한" }, error.Message);
        // Refusal happens before anything is written, so not even the destination folder may
        // exist.
        Assert.False(Directory.Exists(At("out")));
    }

    [Theory]
    [InlineData("d.zip")]
    [InlineData("d.tar.gz")]
    [InlineData("d.tar.zst")]
    public async Task Test_reports_a_damaged_archive_with_its_reason(string name)
    {
        // 5000 identical characters compress well, so the damage below lands in a small archive.
        File.WriteAllText(At("same.txt"), new string('a', 5000));
        await _service.CreateAsync(new CreateRequest { Sources = [At("same.txt")], Destination = At(name), Format = ArchiveService.DetectFormat(name)!.Value, Preset = CompressionPreset.Fast });
        var bytes = File.ReadAllBytes(At(name));
        switch (name) {
            // The ZIP is rebuilt with a stored entry so that one data byte can be changed at a
            // known offset.
            case "d.zip": bytes = Rezip(); break;
            // In gzip the last 8 bytes are the CRC-32 and the uncompressed size; flipping a bit of
            // the CRC makes verification fail.
            case "d.tar.gz": bytes[^8] ^= 1; break;
            // Cutting off the last 12 bytes leaves a truncated stream.
            default: bytes = bytes[..^12]; break;
        }
        File.WriteAllBytes(At(name), bytes);
        var result = await _service.TestAsync(At(name));
        Assert.False(result.IsValid);
        // Only the ZIP case must name CRC; for the others the empty string always matches, and the
        // next line just requires some reason.
        Assert.Contains(name == "d.zip" ? "CRC" : "", result.Message);
        Assert.NotEmpty(result.Message);

        // A stored entry's data sits right after its 30-byte local header and name.
        byte[] Rezip() {
            using var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            using (var stream = zip.CreateEntry("same.txt", CompressionLevel.NoCompression).Open()) stream.Write(new byte[5000]);
            // The offset is 30 + 8 + 10 = 48, ten bytes into the stored zeros. Setting that byte
            // to 1 leaves the recorded CRC wrong.
            var data = memory.ToArray(); data[30 + "same.txt".Length + 10] = 1; return data;
        }
    }

    [Fact]
    public async Task Repair_refuses_an_archive_that_is_not_rar()
    {
        File.WriteAllText(At("x.zip"), "");
        // An empty .zip is enough, because the refusal needs no archive content.
        var error = await Assert.ThrowsAsync<ArchiveException>(() => _service.RepairAsync(At("x.zip"), At("out")));
        Assert.Equal("RAR 복구는 .rar 파일에서만 지원합니다.", error.Message);
    }

    [Fact]
    public async Task Cancelling_ends_the_operation_and_leaves_no_temp_folder()
    {
        using var cancellation = new CancellationTokenSource();
        var progress = new CancelOnCopy(cancellation);
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException. Cancelling
        // mid-compression must remove both the partial archive and the temporary folder.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _service.CreateAsync(new CreateRequest { Sources = Sources(), Destination = At("x.7z"), Format = ArchiveFormat.SevenZip }, progress, cancellation.Token));
        Assert.False(File.Exists(At("x.7z")));
        Assert.False(LeftTemp(Root));
    }

    /// <summary>
    /// Cancels as soon as copying starts; a report arrives at once, unlike through Progress&lt;T&gt;.
    /// </summary>
    private sealed class CancelOnCopy(CancellationTokenSource cancellation) : IProgress<ArchiveProgress>
    {
        /// <summary>
        /// Runs synchronously on the reporting thread, so the token is cancelled while compression
        /// itself is under way.
        /// </summary>
        public void Report(ArchiveProgress value) { if (value.Stage == "압축 중") cancellation.Cancel(); }
    }
}
