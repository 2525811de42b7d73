using Moa.Core;

namespace Moa.Tests;

public sealed class ArchiveRulesTests
{
    [Theory]
    [InlineData("a.ZIP", ArchiveFormat.Zip)]
    [InlineData("a.tar", ArchiveFormat.Tar)]
    [InlineData("a.tgz", ArchiveFormat.TarGZip)]
    [InlineData("a.tar.gz", ArchiveFormat.TarGZip)]
    [InlineData("a.tar.zstd", ArchiveFormat.TarZstd)]
    [InlineData("a.7z", null)]
    [InlineData("a.zip.001", null)]
    [InlineData("a.rar", null)]
    public void DetectFormat_reads_the_suffix_and_leaves_the_rest_to_7zip(string name, ArchiveFormat? expected) =>
        Assert.Equal(expected, ArchiveService.DetectFormat(name));

    [Theory]
    [InlineData("../x")]
    [InlineData("/etc/passwd")]
    [InlineData("a/./b")]
    [InlineData("NUL.txt")]
    [InlineData("a:b")]
    [InlineData("name.")]
    public void EntryName_refuses_unsafe_paths(string name) =>
        Assert.Throws<ArchiveException>(() => ArchiveSafety.EntryName(name));

    [Fact]
    public void ValidateEntries_refuses_duplicates_clashes_and_totals_over_the_limit()
    {
        static ArchiveEntryInfo Entry(string path, long size, bool directory = false) => new(path, size, null, directory, false, null);
        Assert.Equal("docs/a.txt", ArchiveSafety.EntryName(@".\docs\a.txt/"));
        ArchiveSafety.ValidateEntries([Entry("a", 0, true), Entry("a/b", 60), Entry("a/c", 40)], 100);
        Assert.Contains("크기 제한", Assert.Throws<ArchiveException>(() => ArchiveSafety.ValidateEntries([Entry("a", 60), Entry("b", 41)], 100)).Message);
        Assert.Contains("중복", Assert.Throws<ArchiveException>(() => ArchiveSafety.ValidateEntries([Entry("a", 1), Entry("A", 1)], 100)).Message);
        Assert.Contains("충돌", Assert.Throws<ArchiveException>(() => ArchiveSafety.ValidateEntries([Entry("a", 1), Entry("a/b/c", 1)], 100)).Message);
    }

    [Fact]
    public void Streams_enforce_their_limit_and_the_gzip_trailer()
    {
        using var limited = new LimitedReadStream(new MemoryStream(new byte[10]), 9);
        Assert.Throws<ArchiveException>(() => limited.CopyTo(Stream.Null));

        using var gzip = new MemoryStream();
        using (var writer = new System.IO.Compression.GZipStream(gzip, System.IO.Compression.CompressionLevel.NoCompression, true)) writer.Write("moa"u8);
        using (var reader = VerifiedGzipStream.Open(new MemoryStream(gzip.ToArray()))) Assert.Equal("moa", new StreamReader(reader).ReadToEnd());
        var data = gzip.ToArray(); data[^1] ^= 1;
        Assert.Throws<InvalidDataException>(() => VerifiedGzipStream.Open(new MemoryStream(data)).CopyTo(Stream.Null));
    }
}
