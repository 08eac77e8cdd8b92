/*
 * Checks the items returned for system-command, timer, snippet, media and info queries, using Data
 * to tell actionable items from usage or disabled ones. Settings given to TestLauncher decide
 * which commands show and which extra names they answer to.
 */
using PrideVio.Handlers;
using PrideVio.Models;
using Xunit;

namespace PrideVio.Tests;

/// <summary>"/", ";", "media", "info" and "*" through the resolver. Nothing here is run on the machine.</summary>
public class SystemHandlersTests
{
    [Fact]
    public async Task SystemCommandsFollowShowFlagsAndAliases()
    {
        var launcher = new TestLauncher(s =>
        {
            s.SystemCommands.ShowShutdown = false;
            s.SystemCommands.CommandAliases["lock"] = ["잠금", "lk"];
        });

        var all = await launcher.QueryAsync("/");
        Assert.Contains(all, i => (string?)i.Data == "lock");
        Assert.DoesNotContain(all, i => (string?)i.Data == "shutdown");
        // A hidden command typed in full yields no item with Data, so it cannot be run.
        Assert.DoesNotContain(await launcher.QueryAsync("/shutdown"), i => i.Data is not null);

        // lk is a configured alias of lock, so it matches just that command.
        var byAlias = Assert.Single(await launcher.QueryAsync("/lk"));
        Assert.Equal("lock", byAlias.Data);
    }

    [Fact]
    public async Task TimerParsesDurationOrGivesUsage()
    {
        var launcher = new TestLauncher();

        // 5m parses to an item with Data and a title in minutes, while unparseable text gives
        // usage with null Data.
        var timer = Assert.Single(await launcher.QueryAsync("/timer 5m"));
        Assert.NotNull(timer.Data);
        Assert.Contains("5분", timer.Title);

        var usage = Assert.Single(await launcher.QueryAsync("/timer abc"));
        Assert.Null(usage.Data);
    }

    [Fact]
    public async Task SnippetIsListedAndExpansionFillsDate()
    {
        var launcher = new TestLauncher(s =>
        {
            s.Snippets.Add(new SnippetEntry { Key = "addr", Name = "주소", Content = "서울시 {date}" });
            s.Snippets.Add(new SnippetEntry { Key = "sig", Name = "서명", Content = "감사합니다" });
        });

        var item = Assert.Single(await launcher.QueryAsync(";addr"));
        var snippet = Assert.IsType<SnippetEntry>(item.Data);
        // Expand fills {date} with today's date as yyyy-MM-dd.
        Assert.Equal($"서울시 {DateTime.Today:yyyy-MM-dd}", SnippetHandler.Expand(snippet.Content));
        // The bare prefix lists both snippets.
        Assert.Equal(2, (await launcher.QueryAsync(";")).Count);
    }

    [Fact]
    public async Task MediaVolKeepsTheTwoVolumeItems()
    {
        var items = await new TestLauncher().QueryAsync("media vol");
        // Both volume items match vol, in this order.
        Assert.Equal(["볼륨 올리기", "볼륨 내리기"], items.Select(i => i.Title));
    }

    [Fact]
    public async Task InfoListsIpAndDisksAndStarFiltersToIp()
    {
        var launcher = new TestLauncher();

        // A part that cannot be read (the volume off Windows) still gives its item.
        var all = await launcher.QueryAsync("info");
        // The IP and disk items carry string Data, while the volume item is only required to
        // appear.
        Assert.Contains(all, i => i.Title.StartsWith("IP 주소: ") && i.Data is string);
        Assert.Contains(all, i => i.Title.StartsWith("디스크 ") && i.Data is string);
        Assert.Contains(all, i => i.Title.StartsWith("볼륨: "));

        // * ip keeps only the items whose title starts with the IP label.
        var ip = await launcher.QueryAsync("* ip");
        Assert.NotEmpty(ip);
        Assert.All(ip, i => Assert.StartsWith("IP 주소", i.Title));
    }
}
