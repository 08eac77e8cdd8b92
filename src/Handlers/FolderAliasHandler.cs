/*
 * Lists aliases of Type "folder" whose key contains the query, ignoring case, and shows each
 * target with its environment variables expanded. Choosing one opens the expanded path in
 * Explorer.
 */
using System.Diagnostics;
using PrideVio.Models;
using PrideVio.Services;
using PrideVio.SDK;

namespace PrideVio.Handlers;

public class FolderAliasHandler : IActionHandler
{
    private readonly SettingsService _settings;

    public FolderAliasHandler(SettingsService settings) => _settings = settings;

    public string Prefix => "~";
    public PluginMetadata Metadata => new("folder-alias", "폴더 별칭", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // The query is used untrimmed, so a trailing space narrows the matches. An empty query
        // lists every folder alias.
        var items = _settings.Settings.Aliases
            .Where(a => a.Type == "folder" && (string.IsNullOrEmpty(query) || a.Key.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .Select(a => new LauncherItem(a.Key, Environment.ExpandEnvironmentVariables(a.Target), Data: a, IconGlyph: "\uE8B7"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is AliasEntry alias)
        {
            // Data holds the stored AliasEntry, whose target is not expanded, so the expansion is
            // done again here before launching.
            var path = Environment.ExpandEnvironmentVariables(alias.Target);
            Process.Start(new ProcessStartInfo("explorer.exe", path) { UseShellExecute = true });
        }
        return Task.CompletedTask;
    }
}
