/*
 * Tests creating and repairing RAR archives through ArchiveService, using the stubs/rar executable
 * found next to the test output and passed in through MOA_RAR_PATH. Each test builds its own
 * service, runs create or repair in its temporary folder, then checks the output paths, the
 * messages and that no ".moa-*" working folder is left behind.
 */
using Moa.Core;

namespace Moa.Tests;

/// <summary>
/// RAR creation and repair through stubs/rar, found through MOA_RAR_PATH as a user sets it.
/// </summary>
public sealed class RarStandInTests : TestFolder
{
    /// <summary>
    /// MOA_RAR_PATH is set only while the service is constructed and is cleared in finally, even if
    /// the constructor throws, so later tests never inherit it.
    /// </summary>
    private static ArchiveService Service(string? rar)
    {
        Environment.SetEnvironmentVariable("MOA_RAR_PATH", rar);
        try { return new ArchiveService(); }
        finally { Environment.SetEnvironmentVariable("MOA_RAR_PATH", null); }
    }

    private static string StandIn()
    {
        // Walks up parent folders from the test output directory until one contains stubs/rar.
        for (var folder = AppContext.BaseDirectory; ; folder = Path.GetDirectoryName(folder)!)
            if (File.Exists(Path.Combine(folder, "stubs", "rar"))) return Path.Combine(folder, "stubs", "rar");
    }

    [Fact]
    public async Task Create_publishes_the_archive_and_its_volumes()
    {
        var service = Service(StandIn());
        // The fourth engine reported by the service must carry the path set through MOA_RAR_PATH.
        Assert.Equal(StandIn(), service.GetEngines()[3].Path);
        var sources = Sources();
        var single = await service.CreateAsync(new CreateRequest { Sources = sources, Destination = At("x.rar"), Format = ArchiveFormat.Rar, RecoveryPercent = 5 });
        Assert.Equal(At("x.rar"), single.OutputPath);
        var split = await service.CreateAsync(new CreateRequest { Sources = sources, Destination = At("v.rar"), Format = ArchiveFormat.Rar, SplitSizeBytes = 4096 });
        // A split archive reports its first volume, v.part1.rar, as the output.
        Assert.Equal(At("v.part1.rar"), split.OutputPath);
        // All the volumes together must be exactly as large as the unsplit archive.
        Assert.Equal(new FileInfo(At("x.rar")).Length, Directory.GetFiles(Root, "v.part*.rar").Sum(x => new FileInfo(x).Length));
        Assert.False(LeftTemp(Root));
    }

    [Fact]
    public async Task Repair_writes_the_fixed_copy_into_the_folder()
    {
        var service = Service(StandIn());
        await service.CreateAsync(new CreateRequest { Sources = Sources(), Destination = At("x.rar"), Format = ArchiveFormat.Rar });
        var result = await service.RepairAsync(At("x.rar"), At("out"));
        // The repaired copy goes into the given folder as "fixed." plus the original file name.
        Assert.Equal(At("out", "fixed.x.rar"), result.OutputPath);
        Assert.Equal("복구본을 새 파일로 저장했습니다. 복구본을 검사한 뒤 사용하세요.", result.Message);
        Assert.False(LeftTemp(At("out")));
    }

    [Fact]
    public async Task Without_rar_create_and_repair_ask_for_an_installed_rar()
    {
        var service = Service(At("missing-rar"));
        // An empty x.rar gives repair an existing input file to work on.
        File.WriteAllText(At("x.rar"), "");
        var create = await Assert.ThrowsAsync<ArchiveException>(() => service.CreateAsync(new CreateRequest { Sources = Sources(), Destination = At("y.rar"), Format = ArchiveFormat.Rar }));
        var repair = await Assert.ThrowsAsync<ArchiveException>(() => service.RepairAsync(At("x.rar"), At("out")));
        // StartsWith lets either message add more text after the shared install notice.
        Assert.All([create.Message, repair.Message], message => Assert.StartsWith("RAR 생성/복구에는 별도 라이선스 RAR 설치가 필요합니다.", message));
        Assert.False(LeftTemp(Root));
    }
}
