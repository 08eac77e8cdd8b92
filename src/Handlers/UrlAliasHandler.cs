/*
 * Lists URL aliases whose key contains the query, ignoring case, and shows the description when
 * there is one, or else the target. On selection the target is expanded for environment variables.
 * It opens through the shell only if it parses as an absolute URI whose scheme is in a fixed set;
 * otherwise it is logged and skipped.
 */
using System.Diagnostics;
using PrideVio.Models;
using PrideVio.Services;
using PrideVio.SDK;

namespace PrideVio.Handlers;

public class UrlAliasHandler : IActionHandler
{
    private readonly SettingsService _settings;

    public UrlAliasHandler(SettingsService settings) => _settings = settings;

    public string Prefix => "@";
    public PluginMetadata Metadata => new("url-alias", "URL 별칭", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var items = _settings.Settings.Aliases
            .Where(a => a.Type == "url" && (string.IsNullOrEmpty(query) || a.Key.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .Select(a => new LauncherItem(a.Key, a.Description ?? a.Target, null, a, a.Target, "\uE774"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    // 허용 스킴 — 로컬 파일로 helper를 실행하는 .url 악용 방지.
    private static readonly System.Collections.Generic.HashSet<string> AllowedSchemes =
        new(StringComparer.OrdinalIgnoreCase) { "http", "https", "ftp", "ftps", "ms-settings", "mailto", "file" };

    private static bool IsAllowedUrl(string url)
    {
        // A string with no scheme, such as "example.com", is not an absolute URI and is refused.
        // The scheme set compares without regard to case.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        return AllowedSchemes.Contains(uri.Scheme);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is AliasEntry alias)
        {
            // Expansion runs before the check, so the scheme that is tested is the one that is
            // actually launched.
            var url = Environment.ExpandEnvironmentVariables(alias.Target);
            if (!IsAllowedUrl(url))
            {
                LogService.Warn($"허용되지 않는 URL 스킴: {url}");
                return Task.CompletedTask;
            }
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        return Task.CompletedTask;
    }
}
