/*
 * Lists settings aliases of Type "batch" whose key contains the trimmed query, ignoring case. When
 * text is typed, it puts one extra item first that runs that text through PowerShell. Choosing any
 * item expands environment variables in the stored command, splits it into a program and its
 * arguments, and starts it either visibly or hidden, as the alias's ShowWindow says.
 */
using System.Diagnostics;
using PrideVio.Models;
using PrideVio.Services;
using PrideVio.SDK;

namespace PrideVio.Handlers;

public class BatchHandler : IActionHandler
{
    private readonly SettingsService _settings;

    public BatchHandler(SettingsService settings) => _settings = settings;

    public string Prefix => ">";
    public PluginMetadata Metadata => new("batch", "명령 실행", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // query가 있으면 PowerShell 직접 실행 항목도 추가
        var items = new List<LauncherItem>();
        // Trimming first means a query of only spaces counts as empty, so every batch alias is
        // listed and no PowerShell item is added.
        query = query.Trim();

        var existing = _settings.Settings.Aliases
            .Where(a => a.Type == "batch" && (string.IsNullOrEmpty(query) || a.Key.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .Select(a => new LauncherItem(a.Key, a.Target, Data: a, IconGlyph: "\uE756"));

        items.AddRange(existing);

        if (!string.IsNullOrEmpty(query))
        {
            // PowerShell 직접 실행 옵션
            var safeQuery = query.Replace("\"", "\\\"");
            items.Insert(0, new LauncherItem($"실행: {query}", "PowerShell에서 직접 실행",
                Data: new AliasEntry { Type = "batch", Target = $"powershell -NoProfile -Command \"{safeQuery}\"", ShowWindow = true },
                IconGlyph: "\uE756"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is AliasEntry alias)
        {
            // Splits only at the first space: "notepad C:\a.txt b" runs "notepad" with arguments
            // "C:\a.txt b", and a command with no space runs with empty arguments.
            var parts = Environment.ExpandEnvironmentVariables(alias.Target).Split(' ', 2);
            Process.Start(new ProcessStartInfo(parts[0])
            {
                Arguments = parts.Length > 1 ? parts[1] : "",
                UseShellExecute = alias.ShowWindow,
                CreateNoWindow = !alias.ShowWindow,
                WindowStyle = alias.ShowWindow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
            });
        }
        return Task.CompletedTask;
    }
}
