/*
 * Loads handlers through PluginHost from two sources: JSON skill files in AppData's skills folder
 * that call an HTTP API, and IActionHandler types from an assembly named in the settings. The
 * skills folder is emptied on construction and on disposal, and the token variable is restored, so
 * each test starts clean. StartApi serves a loopback API on a free port with HttpListener, which
 * the skill's request and response mapping is checked against.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PrideVio.Core;
using PrideVio.Models;
using PrideVio.SDK;
using Xunit;

namespace PrideVio.Tests;

/// <summary>The plugin PluginAndSkillTests loads from this test assembly.</summary>
public class EchoPlugin : IActionHandler
{
    /// <summary>
    /// Public so it can be found in this assembly. The title echo:hi shows the query arrives
    /// without the prefix.
    /// </summary>
    public string? Prefix => "echo ";
    public PluginMetadata Metadata => new("echo");
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
        => Task.FromResult<IEnumerable<LauncherItem>>([new LauncherItem("echo:" + query, "")]);
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct) => Task.CompletedTask;
}

public class PluginAndSkillTests : IDisposable
{
    private static readonly string Skills = Path.Combine(TestEnvironment.AppData, "skills");
    private readonly string? _token = Environment.GetEnvironmentVariable("PRIDEVIO_TEST_TOKEN");
    private readonly HttpListener _api = new();

    public PluginAndSkillTests()
    {
        Directory.CreateDirectory(Skills);
        foreach (var file in Directory.GetFiles(Skills)) File.Delete(file);
    }

    public void Dispose()
    {
        _api.Close();
        foreach (var file in Directory.GetFiles(Skills)) File.Delete(file);
        Environment.SetEnvironmentVariable("PRIDEVIO_TEST_TOKEN", _token);
    }

    internal static int FreePort()
    {
        // Binding port 0 has the system choose a free port, which is released for the caller to
        // bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A search API that answers only with the right bearer token and echoes the query in a title.</summary>
    private int StartApi()
    {
        var port = FreePort();
        _api.Prefixes.Add($"http://127.0.0.1:{port}/");
        _api.Start();
        _ = Task.Run(async () =>
        {
            while (_api.IsListening)
            {
                var ctx = await _api.GetContextAsync();
                // Only the token set in PRIDEVIO_TEST_TOKEN passes; any other request gets 401 and
                // an empty object.
                var authorized = ctx.Request.Headers["Authorization"] == "Bearer s3cret";
                // In this $$$ raw string, single braces are literal JSON and {{{ }}} interpolates
                // the q parameter into the hit's name.
                var json = $$$"""{"data":{"hits":[{"name":"hit:{{{ctx.Request.QueryString["q"]}}}","desc":"설명","id":"a b"}]}}""";
                var bytes = Encoding.UTF8.GetBytes(authorized ? json : "{}");
                ctx.Response.StatusCode = authorized ? 200 : 401;
                ctx.Response.OutputStream.Write(bytes);
                ctx.Response.Close();
            }
        });
        return port;
    }

    [Fact]
    public async Task SkillFileIsLoadedMappedAndReloadedOnce()
    {
        Environment.SetEnvironmentVariable("PRIDEVIO_TEST_TOKEN", "s3cret");
        // {query}, {id} and {name} are skill placeholders, not interpolations. StartApi runs while
        // the string is built and supplies the port.
        var skill = $$$"""
            {"id":"docs","name":"문서 검색","prefix":"doc ",
             "credential":{"type":"bearer_token","credentialKey":"PRIDEVIO_TEST_TOKEN"},
             "request":{"url":"http://127.0.0.1:{{{StartApi()}}}/search?q={query}"},
             "response":{"resultsPath":"data.hits","titleField":"name","subtitleField":"desc",
                         "actionUrl":"https://example.com/{id}?n={name}"}}
            """;
        File.WriteAllText(Path.Combine(Skills, "docs.json"), skill);
        // A malformed skill must not stop the valid one from loading.
        File.WriteAllText(Path.Combine(Skills, "broken.json"), "{ \"prefix\": ");
        var launcher = new TestLauncher();
        var host = new PluginHost(launcher.Settings, launcher.Resolver);
        host.LoadAll();

        var item = Assert.Single(await launcher.QueryAsync("doc 서울 날씨"));
        Assert.Equal("hit:서울 날씨", item.Title);
        Assert.Equal("설명", item.Subtitle);
        // The action URL percent-encodes its values: the id's space, and the colon, space and
        // Korean letters in the name.
        Assert.Equal("https://example.com/a%20b?n=hit%3A%EC%84%9C%EC%9A%B8%20%EB%82%A0%EC%94%A8", item.Data);

        // After a new prefix and Reload, the copy of the first load no longer answers.
        File.WriteAllText(Path.Combine(Skills, "docs.json"), skill.Replace("\"doc \"", "\"wiki \""));
        // Reload replaces the first load's handler rather than adding to it, so doc x stops
        // answering.
        host.Reload();
        Assert.DoesNotContain(await launcher.QueryAsync("doc x"), i => i.Title == "hit:x");
        Assert.Equal("hit:x", Assert.Single(await launcher.QueryAsync("wiki x")).Title);
    }

    [Fact]
    public async Task PluginEntryLoadsTheHandlersOfItsAssembly()
    {
        // The plugin path is this test assembly, so EchoPlugin is among its handlers.
        var launcher = new TestLauncher(s => s.Plugins.Add(new PluginEntry { Path = typeof(EchoPlugin).Assembly.Location }));
        new PluginHost(launcher.Settings, launcher.Resolver).LoadAll();

        Assert.Equal("echo:hi", Assert.Single(await launcher.QueryAsync("echo hi")).Title);
    }
}
