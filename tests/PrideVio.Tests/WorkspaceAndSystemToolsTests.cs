/*
 * Drives the launcher through typed queries, the way a user would. The workspace test checks both
 * the in-memory settings and the saved file after delete and rename commands. The other tests
 * check snap filtering, the service listing and the monitor output, with separate expectations off
 * Windows.
 */
using PrideVio.Core;
using PrideVio.Models;
using PrideVio.Services;
using Xunit;

namespace PrideVio.Tests;

public class WorkspaceAndSystemToolsTests
{
    /// <summary>
    /// Each name becomes a profile holding a single notepad window snapshot. The profiles are added
    /// through the configure callback, so they are saved before the handlers are registered.
    /// </summary>
    private static TestLauncher WithProfiles(params string[] names) => new(s =>
    {
        foreach (var n in names)
            s.Profiles.Add(new WorkspaceProfile { Name = n, Windows = { new WindowSnapshot { ProcessName = "notepad" } } });
    });

    /// <summary>
    /// Loading a new SettingsService from disk shows whether a change was persisted and not only
    /// held in memory.
    /// </summary>
    private static List<string> SavedProfiles()
    {
        var saved = new SettingsService();
        saved.Load();
        return saved.Settings.Profiles.Select(p => p.Name).ToList();
    }

    [Fact]
    public async Task WorkspaceListsDeletesRenamesAndRefusesUnknownProfiles()
    {
        var launcher = WithProfiles("x", "업무", "z");
        Assert.Equal(new[] { "!x", "!업무", "!z" }, (await launcher.QueryAsync("!")).Select(i => i.Title));

        // Assert.Single requires the input to resolve to exactly one item, which is then executed.
        async Task Run(string input) => await launcher.Resolver.ExecuteAsync(Assert.Single(await launcher.QueryAsync(input)), default);

        await Run("!delete x");
        await Run("!rename 업무 y");
        await Run("!rename y Z");        // onto an existing name (case-insensitive): refused
        await Run("!delete nothere");    // unknown: nothing changes
        // Trace: x, 업무, z; deleting x leaves 업무, z; the rename gives y, z. Renaming y to Z is
        // refused because z already exists, and deleting nothere changes nothing.
        Assert.Equal(new[] { "y", "z" }, launcher.Settings.Settings.Profiles.Select(p => p.Name));
        Assert.Equal(new[] { "y", "z" }, SavedProfiles());

        var result = await launcher.Context.RestoreProfileAsync("nothere", default);
        Assert.False(result.Success);
        Assert.Contains("nothere", result.Message);
    }

    [Fact]
    public async Task SnapFiltersLayoutsByKey()
    {
        var items = await new TestLauncher().QueryAsync("snap t");
        // Every expected key starts with t, and the keys must come back in this order.
        Assert.Equal(new[] { "top", "tl", "tr" }, items.Select(i => i.Data));
    }

    [Fact]
    public async Task ServiceOffersClipboardRestartEvenWithoutServiceApi()
    {
        var items = await new TestLauncher().QueryAsync("svc restart clipboard");
        Assert.Equal("클립보드 히스토리 서비스 재시작", items[0].Title);
        // Linux has no service API: exactly one error item besides the clipboard item.
        if (!OperatingSystem.IsWindows())
            Assert.Equal("서비스 목록을 가져올 수 없습니다", Assert.Single(items.Skip(1)).Title);
    }

    [Fact]
    public async Task MonitorListsDrivesAndAnswersWhenPartsCannotBeRead()
    {
        var launcher = new TestLauncher();
        var drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.Name).ToList();
        var disk = await launcher.QueryAsync("monitor disk");
        Assert.NotEmpty(drives);
        Assert.Equal(drives.Count, disk.Count);
        // Drives are paired by position, so the disk items must follow the order
        // DriveInfo.GetDrives returns.
        Assert.All(drives.Zip(disk), p => Assert.StartsWith($"디스크 {p.First}  ", p.Second.Title));

        var all = (await launcher.QueryAsync("monitor")).Select(i => i.Title).ToList();
        Assert.StartsWith("CPU", all[0]);
        Assert.StartsWith("메모리", all[1]);
        Assert.Equal(disk.Count, all.Count(t => t.StartsWith("디스크")));
        // What remains after the CPU line, the memory line and the disk lines are the process
        // rows, between 1 and 5.
        Assert.InRange(all.Count - 2 - disk.Count, 1, 5);   // the top processes
        if (!OperatingSystem.IsWindows())
            Assert.All(all.Take(2), t => Assert.Contains("알 수 없음", t));
    }
}
