/*
 * Calls the ArchiveSafety rules directly. Each unsafe name must raise ArchiveException, and a
 * messy name must come back normalized. ValidateEntries must refuse case-insensitive duplicates, a
 * file used as a folder and totals over the limit, while accepting a total exactly at it.
 */
using Moa.Core;

namespace Moa.Tests;

public sealed class ArchiveRulesTests
{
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
        // 60 + 40 = 100 equals the limit and passes, while 60 + 41 = 101 on the next line goes
        // over.
        ArchiveSafety.ValidateEntries([Entry("a", 0, true), Entry("a/b", 60), Entry("a/c", 40)], 100);
        Assert.Contains("크기 제한", Assert.Throws<ArchiveException>(() => ArchiveSafety.ValidateEntries([Entry("a", 60), Entry("b", 41)], 100)).Message);
        // "a" and "A" count as the same name.
        Assert.Contains("중복", Assert.Throws<ArchiveException>(() => ArchiveSafety.ValidateEntries([Entry("a", 1), Entry("A", 1)], 100)).Message);
        Assert.Contains("충돌", Assert.Throws<ArchiveException>(() => ArchiveSafety.ValidateEntries([Entry("a", 1), Entry("a/b/c", 1)], 100)).Message);
    }
}
