/*
 * Drives the launcher through TestLauncher queries, checking what each input returns and, for some
 * jobs, what executing an item does to files, processes or later ranking. Index tests get their
 * own temporary folder from IndexedAsync, and it is indexed before the first query.
 * TestEnvironment.Root and AppData are shared, so any file, environment variable, PATH or culture
 * a test changes gets a unique name or is restored in finally. Some checks run only off Windows,
 * where they start shell scripts and sleep processes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using PrideVio.Handlers;
using PrideVio.Models;
using PrideVio.SDK;
using PrideVio.Services;
using Xunit;

namespace PrideVio.Tests;

public class LauncherTests
{
    /// <summary>A launcher whose index is built from a temporary folder holding these files.</summary>
    internal static async Task<TestLauncher> IndexedAsync(string[] files, Action<AppSettings>? configure = null)
    {
        var dir = Path.Combine(TestEnvironment.Root, "index-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (var f in files) File.WriteAllText(Path.Combine(dir, f), "");
        var launcher = new TestLauncher(s => { s.IndexPaths = [dir]; configure?.Invoke(s); });
        await launcher.Index.BuildAsync();
        return launcher;
    }

    /// <summary>
    /// Creates the nested folder under TestEnvironment.Root if it is missing and returns it, ready
    /// for writing.
    /// </summary>
    private static string Dir(params string[] parts)
    {
        var dir = Path.Combine([TestEnvironment.Root, .. parts]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public async Task AppsAndFilesAreFoundByNameAndKoreanInitials()
    {
        var launcher = await IndexedAsync(["Calculator.exe", "보고서.lnk", "설정.exe", "MyCalc.lnk"]);

        // Titles drop extensions, and both calc matches come back as apps, with Calculator first.
        var apps = await launcher.QueryAsync("calc");
        Assert.Equal(["Calculator", "MyCalc"], apps.Select(i => i.Title));
        Assert.Equal(IndexEntryType.App, Assert.IsType<IndexEntry>(apps[0].Data).Type);
        Assert.Equal("\uECAA", apps[0].IconGlyph);

        // Korean initial consonants match: those of 보고서 find the .lnk, typed as a file, and those
        // of 설정 rank that app first.
        var file = Assert.Single(await launcher.QueryAsync("ㅂㄱㅅ"));
        Assert.Equal(IndexEntryType.File, Assert.IsType<IndexEntry>(file.Data).Type);
        Assert.Equal("설정", (await launcher.QueryAsync("ㅅㅈ"))[0].Title);
    }

    [Fact]
    public async Task PrefixJobsAnswerThroughTheResolver()
    {
        var launcher = new TestLauncher(s =>
        {
            s.Aliases.Add(new AliasEntry { Key = "@docs", Type = "url", Target = "https://example.com/docs" });
            s.Aliases.Add(new AliasEntry { Key = "~work", Type = "folder", Target = "/tmp/work" });
            s.Aliases.Add(new AliasEntry { Key = ">echo-saved", Type = "batch", Target = "echo saved" });
        });
        async Task<LauncherItem> First(string input) => (await launcher.QueryAsync(input))[0];

        // Precedence gives 7; 100 km / 1.609344 ≈ 62.1371 miles; 10 m2 × 10.7639 = 107.639 ft2; an
        // unbalanced expression gives a message item.
        Assert.Equal("7", (await First("= 1+2*3")).Data);
        Assert.Equal("62.1371 miles", (await First("= 100 km in miles")).Title);
        Assert.Equal("107.639 ft2", (await First("= 10 m2 in ft2")).Title);
        Assert.Equal("계산할 수 없습니다", (await First("= 1/(")).Title);

        Assert.Equal("https://www.google.com/search?q=python", (await First("?g python")).Data);
        // @doc is only part of an alias key, and Data is the AliasEntry itself.
        Assert.Equal("https://example.com/docs", Assert.IsType<AliasEntry>((await First("@doc")).Data).Target);
        Assert.Equal("/tmp/work", (await First("~work")).Subtitle);
        // The typed command comes first as a run item, followed by the saved batch alias.
        Assert.Equal(["실행: echo", ">echo-saved"], (await launcher.QueryAsync("> echo")).Select(i => i.Title));

        Assert.StartsWith("2030-01-01 (화요일)", (await First("date 2030-01-01")).Title);
        Assert.Equal("SGVsbG8=", (await First("encode base64 Hello")).Data);
        Assert.Equal(["#FF5500", "rgb(255, 85, 0)"], (await launcher.QueryAsync("color #ff5500")).Take(2).Select(i => i.Data));
        Assert.Equal("😀", (await First("emoji smile")).Data);
        Assert.Equal("__HELP_OVERVIEW__", (await First("help")).Data);
        Assert.Contains(await launcher.QueryAsync("help 계산"), i => i.Title.Contains("계산기"));
        Assert.Equal(("__ADD__", "보고서", "/tmp/r.xlsx"), (await First("fav add 보고서 /tmp/r.xlsx")).Data);
        Assert.Contains(await launcher.QueryAsync("scaffold"), i => i.Title.StartsWith("[webapi]"));
        Assert.Equal("클립보드 히스토리가 없습니다", Assert.Single(await launcher.QueryAsync("#")).Title);

        // The bare prefix lists four capture modes in a fixed order, and a partial mode name
        // narrows them to one.
        Assert.Equal(["screen", "window", "scroll", "region"], (await launcher.QueryAsync("cap")).Select(i => i.Data));
        Assert.Equal("region", Assert.Single(await launcher.QueryAsync("cap reg")).Data);
        Assert.Equal("__PICK__", Assert.Single(await launcher.QueryAsync("pick")).Data);
    }

    [Fact]
    public async Task EnvNotesRecentAndBookmarksReadTheirSources()
    {
        var launcher = new TestLauncher();
        Environment.SetEnvironmentVariable("PRIDEVIO_TEST_VAR", "xyz");
        // Cleared in finally so the variable cannot leak into other tests.
        try { Assert.Equal("xyz", (await launcher.QueryAsync("env PRIDEVIO_TEST"))[0].Data); }
        finally { Environment.SetEnvironmentVariable("PRIDEVIO_TEST_VAR", null); }

        // The title leaves out the bracketed timestamp, and an item for deleting every note
        // follows the notes.
        File.WriteAllText(Path.Combine(TestEnvironment.AppData, "notes.txt"), "[2026-01-02 03:04:05] 회의 메모\n");
        var notes = await launcher.QueryAsync("note");
        Assert.Equal(["회의 메모", "전체 메모 삭제"], notes.Select(i => i.Title));

        var recent = Dir("config", "Microsoft", "Windows", "Recent");
        File.WriteAllText(Path.Combine(recent, "report.xlsx.lnk"), "");
        Assert.Equal("report.xlsx", Assert.Single(await launcher.QueryAsync("recent report")).Title);

        // The file holds one bookmark-bar url, and the lowercase query matches its mixed-case
        // name.
        File.WriteAllText(Path.Combine(Dir("data", "Google", "Chrome", "User Data", "Default"), "Bookmarks"),
            """{"roots":{"bookmark_bar":{"type":"folder","children":[{"type":"url","name":"PrideVio Docs","url":"https://example.com/pv"}]}}}""");
        Assert.Equal("https://example.com/pv", Assert.Single(await launcher.QueryAsync("pridevio do")).Data);
    }

    [Fact]
    public async Task RenamePreviewsThenRenamesTheFiles()
    {
        var launcher = new TestLauncher();
        var dir = Dir("rename-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(Path.Combine(dir, "a.txt"), "");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "");

        // {n} counts from 1 in name order, so a.txt becomes r_1.txt and b.txt becomes r_2.txt.
        // Item 0 is the summary and the rest are previews. Doubled braces keep {n} literal in the
        // interpolated string.
        var items = await launcher.QueryAsync($"rename {dir}/*.txt r_{{n}}");
        Assert.Equal("총 2개 파일 이름변경 실행", items[0].Title);
        Assert.Equal(["a.txt  →  r_1.txt", "b.txt  →  r_2.txt"], items.Skip(1).Select(i => i.Title));

        // Only executing the summary item renames anything. The names are sorted because GetFiles
        // guarantees no order.
        await launcher.Resolver.ExecuteAsync(items[0], CancellationToken.None);
        Assert.Equal(["r_1.txt", "r_2.txt"], Directory.GetFiles(dir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task KillAndPortListOnlyWhatIsRunning()
    {
        var launcher = new TestLauncher();
        var self = Process.GetCurrentProcess();
        var kill = await launcher.QueryAsync("kill " + self.ProcessName);
        Assert.Contains(kill, i => i.Subtitle.Contains(self.Id.ToString()));

        // A listed PID that another program holds by the time Enter is pressed is left running.
        if (!OperatingSystem.IsWindows())
        {
            using var other = Process.Start("sleep", "30");
            // Keeps the same name but uses the PID of a sleep process; the Data type's constructor
            // takes a name and a PID list.
            var data = Activator.CreateInstance(kill[0].Data!.GetType(), self.ProcessName, new List<int> { other.Id });
            await new ProcessHandler().ExecuteAsync(kill[0] with { Data = data }, default);
            // Still alive after 500 ms means the PID was skipped; the sleep is killed either way.
            try { Assert.False(other.WaitForExit(500)); } finally { other.Kill(); }
        }

        // Port 0 lets the system choose a port, and the listener and the connected client hold it
        // while it is queried.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        Assert.Contains(await launcher.QueryAsync($"port {port}"), i => i.Title.StartsWith($":{port}"));
    }

    [Fact]
    public async Task ClipboardTransformsAreListedAndTransform()
    {
        var launcher = new TestLauncher();
        Assert.Equal(12, (await launcher.QueryAsync("$")).Count);
        Assert.Equal("$upper", Assert.Single(await launcher.QueryAsync("$upp")).Title);
        Assert.Equal("ABC", ClipboardHandler.ExecuteBuiltin("$upper", "abc"));
        Assert.Equal("YQ==", ClipboardHandler.ExecuteBuiltin("$b64e", "a"));
        // $lines trims each line, drops blank ones and joins the rest with Environment.NewLine; an
        // unknown name gives null.
        Assert.Equal("a\nb".Replace("\n", Environment.NewLine), ClipboardHandler.ExecuteBuiltin("$lines", " a \n\n b"));
        Assert.Null(ClipboardHandler.ExecuteBuiltin("$nope", "a"));

        // The paste's INPUT has the size of the Win32 structure, whose union holds the larger mouse member.
        Assert.Equal(IntPtr.Size == 8 ? 40 : 28, Marshal.SizeOf(typeof(ClipboardHistoryHandler).GetNestedType("INPUT", BindingFlags.NonPublic)!));
        // The layout check above runs on every platform, while the script checks below need sh,
        // cat and touch.
        if (OperatingSystem.IsWindows()) return;

        // TransformAsync is private and static, so reflection calls it with a script transformer,
        // the input and a token.
        var transform = typeof(ClipboardHandler).GetMethod("TransformAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        Task<string?> Script(string command, string input, int timeout) => (Task<string?>)transform.Invoke(null,
            [new ClipboardTransformer { Key = "s", Type = "script", Command = command, Timeout = timeout }, input, CancellationToken.None])!;

        // A script that writes while it still reads gets text larger than the pipe buffer through.
        var big = new string('a', 1 << 20);
        // 1 << 20 = 1,048,576 characters. WaitAsync fails the test after 20 seconds instead of
        // letting it hang.
        Assert.Equal(big, await Script("cat", big, 10000).WaitAsync(TimeSpan.FromSeconds(20)));

        // A script past its timeout is killed, so it never reaches its next step.
        var marker = Path.Combine(TestEnvironment.Root, "script-" + Guid.NewGuid().ToString("N"));
        // A 100 timeout against a 1 second sleep gives null. The 1.5 second wait gives touch the
        // time it would have needed had the script survived.
        Assert.Null(await Script($"sh -c \"sleep 1; touch {marker}\"", "", 100));
        await Task.Delay(1500);
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public async Task ExecutedIndexEntryRanksFirstAfterwards()
    {
        // Schemes the url alias handler refuses, so running them starts nothing.
        var launcher = await IndexedAsync([], s =>
        {
            s.Aliases.Add(new AliasEntry { Key = "@rank1", Type = "url", Target = "x-none:one" });
            s.Aliases.Add(new AliasEntry { Key = "@rank2", Type = "url", Target = "x-none:two" });
        });
        var before = await launcher.QueryAsync("rank");
        Assert.Equal("@rank1", before[0].Title);

        // Executing @rank2 once lifts it above @rank1.
        await launcher.Resolver.ExecuteAsync(before[1], CancellationToken.None);
        Assert.Equal("@rank2", (await launcher.QueryAsync("rank"))[0].Title);
    }

    [Fact]
    public async Task ColorFormsUseThePointWhateverTheLocale()
    {
        var launcher = new TestLauncher();
        var culture = CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma, so the points expected below show that the color
        // forms ignore the culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var items = await launcher.QueryAsync("color rgba(10,20,30,0.5)");
            // Alpha 0.5 × 255 = 127.5 gives 127, which is 7F in hex and 127/255 ≈ 0.498. For
            // 10,20,30: lightness (10+30)/2/255 ≈ 7.84%, saturation 20/40 = 50%, hue 60 ×
            // ((10−20)/20 + 4) = 210; HSV value 30/255 ≈ 11.8% and saturation 20/30 ≈ 66.7%.
            Assert.Equal(["#7F0A141E", "rgba(10, 20, 30, 0.498)", "hsl(210, 50%, 7.84%)", "hsv(210, 66.7%, 11.8%)"], items.Select(i => i.Data));
            Assert.StartsWith("rgba(10,20,30,0.5)", items[0].Subtitle);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task ScaffoldListsUserTemplatesWithMissingKeys()
    {
        var dir = Dir("config", "PrideVio", "templates");
        File.WriteAllText(Path.Combine(dir, "mini.json"), """{"name":"mini","paths":["src/"]}""");
        File.WriteAllText(Path.Combine(dir, "nopaths.json"), """{"name":"nopaths"}""");
        var launcher = new TestLauncher();

        Assert.Contains(await launcher.QueryAsync("scaffold"), i => i.Title.StartsWith("[mini]"));
        // mini gives only a name and paths, and its title is its bracketed name followed by two
        // spaces.
        Assert.Equal("[mini]  ", Assert.Single(await launcher.QueryAsync("scaffold min")).Title);
        // A template without paths is not listed.
        Assert.DoesNotContain(await launcher.QueryAsync("scaffold"), i => i.Title.Contains("nopaths"));
    }

    [Fact]
    public async Task FavoritesUnreadableAtFirstAreReadLater()
    {
        var file = Path.Combine(TestEnvironment.AppData, "favorites.json");
        File.WriteAllText(file, """[{"name":"보고서","path":"/tmp/r.xlsx"}]""");
        var launcher = new TestLauncher();

        // FileShare.None blocks reads while the stream is open, so no favorites show. The next
        // query rereads the file, so the failed read was not kept.
        using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal("즐겨찾기가 없습니다", Assert.Single(await launcher.QueryAsync("fav")).Title);
        Assert.Equal("보고서", Assert.Single(await launcher.QueryAsync("fav")).Title);
        // Deleted so that other tests sharing AppData see no favorites.
        File.Delete(file);
    }

    [Fact]
    public async Task UninstallRunsMsiexecAndUnquotedPathsWithSpaces()
    {
        // Scripts named like the uninstall programs log their arguments to args.txt. They are
        // found first on PATH, which finally restores.
        if (OperatingSystem.IsWindows()) return;
        // Stand-in programs record the arguments they are given.
        var bin = Dir("uninstall-" + Guid.NewGuid().ToString("N"), "Program Files");
        var log = Path.Combine(bin, "args.txt");
        foreach (var name in new[] { "msiexec.exe", "app uninst.exe" })
        {
            File.WriteAllText(Path.Combine(bin, name), $"#!/bin/sh\necho \"$*\" >> \"{log}\"\n");
            File.SetUnixFileMode(Path.Combine(bin, name), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var handler = new UninstallHandler();
            // MsiExec.exe must reach the script named msiexec.exe. The unquoted path with a space
            // must run as one program given only /S.
            await handler.ExecuteAsync(new LauncherItem("a", "", Data: new InstalledApp { Name = "a", UninstallString = "MsiExec.exe /X{1234}" }), default);
            await handler.ExecuteAsync(new LauncherItem("b", "", Data: new InstalledApp { Name = "b", UninstallString = Path.Combine(bin, "app uninst.exe") + " /S" }), default);
            // Polls for up to 50 × 100 ms = 5 seconds because the scripts may still be running
            // after ExecuteAsync returns; sorting allows either finishing order.
            for (int i = 0; i < 50 && (!File.Exists(log) || File.ReadAllLines(log).Length < 2); i++) await Task.Delay(100);
            Assert.Equal(["/S", "/X{1234}"], File.ReadAllLines(log).Order());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    /// <summary>
    /// Fails every GetItemsAsync call, with or without a prefix.
    /// </summary>
    private sealed class Throwing(string? prefix) : IActionHandler
    {
        public string? Prefix => prefix;
        public PluginMetadata Metadata => new("throwing");
        public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct) => throw new InvalidOperationException();
        public Task ExecuteAsync(LauncherItem item, CancellationToken ct) => Task.CompletedTask;
    }

    [Fact]
    public async Task ResolverRules()
    {
        // Longest prefix wins, case-insensitively, and a prefix from the settings is read on each call.
        var launcher = await IndexedAsync(["alpha1.exe", "alpha2.exe", "alpha3.exe", "alpha4.exe"],
            s => { s.ScreenCapture.Prefix = "co"; s.Launcher.MaxResults = 3; });
        // COLOR red reaches the color handler even though co is also a prefix of it, while co scr
        // reaches capture.
        Assert.Equal("#FF0000", (await launcher.QueryAsync("COLOR red"))[0].Data);
        Assert.Equal("screen", (await launcher.QueryAsync("co scr"))[0].Data);
        Assert.Empty(await launcher.QueryAsync("  "));

        // MaxResults caps the list, and a throwing handler leaves the others' items.
        launcher.Resolver.RegisterHandler(new Throwing(null));
        // alpha matches only the longer alp prefix, so that handler's throw leaves nothing. lpha
        // has no prefix and still gets 3 of the four index entries.
        launcher.Resolver.RegisterHandler(new Throwing("alp"));
        Assert.Empty(await launcher.QueryAsync("alpha"));
        Assert.Equal(3, (await launcher.QueryAsync("lpha")).Count);
    }
}
