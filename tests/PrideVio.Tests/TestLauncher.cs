/*
 * Builds a launcher over a fresh temporary profile: it clears any saved settings, loads defaults,
 * lets the caller adjust them, and saves them before any service or handler exists. Every service
 * and handler then shares the one SettingsService, and the clipboard history service is shared by
 * two handlers. Tests send text through QueryAsync and run a chosen item through
 * Resolver.ExecuteAsync.
 */
using PrideVio.Core;
using PrideVio.Handlers;
using PrideVio.Models;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Tests;

/// <summary>
/// Settings, index and a CommandResolver holding the handlers as App.OnStartup registers them,
/// over a fresh temporary profile.
/// </summary>
internal sealed class TestLauncher
{
    public SettingsService Settings { get; } = new();
    public IndexService Index { get; }
    public CommandResolver Resolver { get; }
    public ContextManager Context { get; }
    public ClipboardHistoryService ClipboardHistory { get; }

    public TestLauncher(Action<AppSettings>? configure = null)
    {
        // Without the reset, a settings.json saved by an earlier test would be loaded here, and
        // its profiles or options would leak into this launcher.
        TestEnvironment.ResetSettings();
        Settings.Load();
        // The callback edits the loaded settings object in place. It runs before the services
        // below are built, so they see the configured values.
        configure?.Invoke(Settings.Settings);
        // Saving writes the configured state to disk, so a separate SettingsService that loads the
        // file later starts from the same values.
        Settings.Save();

        Index = new IndexService(Settings);
        Resolver = new CommandResolver(new FuzzyEngine(Index), Settings);
        Context = new ContextManager(Settings);
        ClipboardHistory = new ClipboardHistoryService(Settings);

        var settings = Settings;
        Resolver.RegisterHandler(new CalculatorHandler());
        Resolver.RegisterHandler(new SystemCommandHandler(settings));
        Resolver.RegisterHandler(new SnippetHandler(settings));
        // The same ClipboardHistory instance is also handed to ServiceHandler below, so both
        // handlers work on one history.
        Resolver.RegisterHandler(new ClipboardHistoryHandler(ClipboardHistory));
        Resolver.RegisterHandler(new WorkspaceHandler(Context, settings));
        Resolver.RegisterHandler(new UrlAliasHandler(settings));
        Resolver.RegisterHandler(new FolderAliasHandler(settings));
        Resolver.RegisterHandler(new BatchHandler(settings));
        Resolver.RegisterHandler(new ClipboardHandler(settings));
        Resolver.RegisterHandler(new BookmarkHandler());
        Resolver.RegisterHandler(new WebSearchHandler(settings));
        Resolver.RegisterHandler(new ProcessHandler());
        Resolver.RegisterHandler(new MediaHandler());
        Resolver.RegisterHandler(new SystemInfoHandler());
        Resolver.RegisterHandler(new StarInfoHandler());
        Resolver.RegisterHandler(new EmojiHandler());
        Resolver.RegisterHandler(new ColorHandler());
        Resolver.RegisterHandler(new RecentFilesHandler());
        Resolver.RegisterHandler(new NoteHandler());
        Resolver.RegisterHandler(new UninstallHandler());
        Resolver.RegisterHandler(new PortHandler());
        Resolver.RegisterHandler(new EnvHandler());
        Resolver.RegisterHandler(new JsonHandler());
        Resolver.RegisterHandler(new EncodeHandler());
        Resolver.RegisterHandler(new SnapHandler());
        Resolver.RegisterHandler(new ScreenCaptureHandler(settings));
        Resolver.RegisterHandler(new ColorPickHandler());
        Resolver.RegisterHandler(new DateCalcHandler());
        Resolver.RegisterHandler(new ServiceHandler(ClipboardHistory));
        Resolver.RegisterHandler(new TextStatsHandler());
        Resolver.RegisterHandler(new FavoriteHandler());
        Resolver.RegisterHandler(new RenameHandler());
        Resolver.RegisterHandler(new MonitorHandler());
        Resolver.RegisterHandler(new ScaffoldHandler());
        Resolver.RegisterHandler(new HelpHandler());
    }

    /// <summary>
    /// ToList materializes the resolved items so tests can index, count and enumerate them more
    /// than once. No cancellation is possible with CancellationToken.None.
    /// </summary>
    public async Task<List<LauncherItem>> QueryAsync(string input)
        => (await Resolver.ResolveAsync(input, CancellationToken.None)).ToList();
}
