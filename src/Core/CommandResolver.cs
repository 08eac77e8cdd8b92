using System.Diagnostics;
using System.Runtime.CompilerServices;
using PrideVio.Models;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Core;

/// <summary>
/// 입력을 접두어로 핸들러에 보내거나, 접두어가 없으면 인덱스 퍼지 검색과 전역 핸들러의 결과를 모읍니다.
/// </summary>
public class CommandResolver
{
    private readonly FuzzyEngine _fuzzy;
    private readonly SettingsService _settings;
    private readonly List<IActionHandler> _handlers = new();
    private readonly object _lock = new();

    // LauncherItem is a record with value equality, so the producer is remembered per instance.
    private readonly ConditionalWeakTable<LauncherItem, IActionHandler> _producers = new();

    public CommandResolver(FuzzyEngine fuzzy, SettingsService settings)
    {
        _fuzzy = fuzzy;
        _settings = settings;
    }

    public void RegisterHandler(IActionHandler handler)
    {
        lock (_lock) _handlers.Add(handler);
    }

    public void UnregisterHandler(IActionHandler handler)
    {
        lock (_lock) _handlers.Remove(handler);
    }

    public async Task<IEnumerable<LauncherItem>> ResolveAsync(string input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input)) return [];

        // The prefix is read on every call, since some come from the settings; a handler whose
        // prefix cannot be read is skipped.
        List<(IActionHandler Handler, string Prefix)> handlers;
        lock (_lock)
            handlers = _handlers.Select(h => (Handler: h, Prefix: SafePrefix(h)))
                .Where(x => x.Prefix is not null).Select(x => (x.Handler, x.Prefix!)).ToList();

        // The longest matching prefix wins.
        var prefixed = handlers
            .Where(x => x.Prefix.Length > 0 && input.StartsWith(x.Prefix, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Prefix.Length)
            .FirstOrDefault();
        if (prefixed.Handler is not null)
            return (await QueryAsync(prefixed.Handler, input[prefixed.Prefix.Length..], ct)).ToList();

        var max = _settings.Settings.Launcher.MaxResults;
        var results = _fuzzy.Search(input, max).ToList();
        foreach (var (handler, _) in handlers.Where(x => x.Prefix.Length == 0))
        {
            if (results.Count >= max) break;
            results.AddRange((await QueryAsync(handler, input, ct)).Take(max - results.Count));
        }
        return results;
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        try
        {
            if (item.Data is IndexEntry entry)
            {
                await ExecuteIndexEntryAsync(entry, ct);
                UsageRankingService.RecordExecution(entry.Path);
                UsageStatisticsService.RecordCommandUsage(entry.Name);
                return;
            }

            if (!_producers.TryGetValue(item, out var handler))
            {
                LogService.Warn($"실행할 핸들러를 찾을 수 없음: {item.Title}");
                return;
            }
            await handler.ExecuteAsync(item, ct);
            var key = SafePrefix(handler)?.Trim();
            UsageStatisticsService.RecordCommandUsage(string.IsNullOrEmpty(key) ? SafeName(handler) : key);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            LogService.Error($"실행 실패 ({item.Title}): {ex.Message}");
        }
    }

    private async Task ExecuteIndexEntryAsync(IndexEntry entry, CancellationToken ct)
    {
        // url, folder and batch aliases run as their own alias handlers run them.
        var aliasPrefix = entry.AliasType switch { "url" => "@", "folder" => "~", "batch" => ">", _ => null };
        var alias = _settings.Settings.Aliases.FirstOrDefault(a => a.Key == entry.Name && a.Type == entry.AliasType);
        if (aliasPrefix is not null && alias is not null)
        {
            IActionHandler? handler;
            lock (_lock) handler = _handlers.FirstOrDefault(h => SafePrefix(h) == aliasPrefix);
            if (handler is not null)
            {
                await handler.ExecuteAsync(new LauncherItem(alias.Key, alias.Target, Data: alias), ct);
                return;
            }
        }
        Process.Start(new ProcessStartInfo(Environment.ExpandEnvironmentVariables(entry.Path)) { UseShellExecute = true });
    }

    private async Task<IEnumerable<LauncherItem>> QueryAsync(IActionHandler handler, string query, CancellationToken ct)
    {
        try
        {
            var items = (await handler.GetItemsAsync(query, ct)).ToList();
            foreach (var item in items)
                _producers.AddOrUpdate(item, handler);
            return items;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            LogService.Error($"핸들러 오류 ({SafeName(handler)}): {ex.Message}");
            return [];
        }
    }

    /// <summary>The handler's prefix, "" for none, or null when it cannot be read.</summary>
    private static string? SafePrefix(IActionHandler handler)
    {
        try { return handler.Prefix ?? ""; }
        catch (Exception ex)
        {
            LogService.Error($"핸들러 접두어 오류 ({SafeName(handler)}): {ex.Message}");
            return null;
        }
    }

    private static string SafeName(IActionHandler handler)
    {
        try { return handler.Metadata.Name; }
        catch { return handler.GetType().Name; }
    }
}
