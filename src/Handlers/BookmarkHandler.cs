/*
 * Answers every query, with no prefix, by matching the text against bookmark names and URLs from
 * Chrome and Edge profiles and returning at most eight items. Bookmarks come from each profile's
 * Bookmarks JSON file and go into one shared list. That list is rebuilt only when it is missing or
 * at least five minutes old, so the files are read at most once per interval. Parsing walks three
 * root folders recursively and keeps only url nodes that have a non-blank name and URL. Opening an
 * item hands its URL to the shell, and any failure is logged rather than thrown.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers;

/// <summary>
/// Chrome / Edge 북마크 빠른 검색.
/// 접두사 없이 동작 — 입력하는 순간 매칭. 설치된 Chromium 브라우저의 프로필 전부에서 긁어온다.
///
/// 북마크 파일은 크고 자주 안 바뀌므로 5분간 캐시한다.
/// Brave/Vivaldi 등 다른 Chromium 브라우저는 경로만 추가하면 됨.
/// </summary>
public class BookmarkHandler : IActionHandler
{
    /// <summary>
    /// Null until the first load. After that it holds the last result, which may be an empty list,
    /// until the TTL runs out.
    /// </summary>
    private List<BookmarkEntry>? _cache;
    private DateTime _cacheTime = DateTime.MinValue;
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

    public string? Prefix => null;  // 전역 검색 (어떤 쿼리에도 응답)

    public PluginMetadata Metadata => new(
        Id: "Bookmarks",
        Name: "Chrome / Edge 북마크 검색",
        Version: "1.0",
        Author: "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Blank input returns early, before the cache is checked, so it never causes a file read.
        if (string.IsNullOrWhiteSpace(query))
            return Task.FromResult<IEnumerable<LauncherItem>>(Array.Empty<LauncherItem>());

        RefreshCacheIfNeeded();
        if (_cache == null || _cache.Count == 0)
            return Task.FromResult<IEnumerable<LauncherItem>>(Array.Empty<LauncherItem>());

        // Both sides are lowercased with the invariant culture, so the query "git" matches a
        // bookmark named "GitHub". A null Url makes the URL test false, so such an entry can match
        // on its name only.
        var q = query.Trim().ToLowerInvariant();
        // Take(8) keeps the first eight matches in load order: Chrome roots before Edge roots, and
        // bookmark_bar before other and synced. These are not ranked by quality.
        var hits = _cache
            .Where(b => b.Name.ToLowerInvariant().Contains(q)
                     || (b.Url?.ToLowerInvariant().Contains(q) ?? false))
            .Take(8)  // 결과 과다 방지
            .Select(b => new LauncherItem(
                Title: b.Name,
                Subtitle: b.Url ?? "",
                Data: b.Url,
                IconGlyph: "\uE774"))  // 🌐
            .ToList();

        return Task.FromResult<IEnumerable<LauncherItem>>(hits);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string url && !string.IsNullOrWhiteSpace(url))
        {
            try
            {
                // With UseShellExecute the system opens the URL in whatever handler is registered
                // for its scheme.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogService.Warn($"북마크 열기 실패: {ex.Message}");
            }
        }
        return Task.CompletedTask;
    }

    // ==================== 파싱 ====================

    private void RefreshCacheIfNeeded()
    {
        // A list loaded four minutes ago is reused. At five minutes or more the files are read
        // again. MinValue as the starting time, together with a null cache, forces a load on the
        // first call.
        if (_cache != null && DateTime.Now - _cacheTime < CacheTtl) return;

        var entries = new List<BookmarkEntry>();
        // A file that fails to read or parse is logged and skipped, so the other profiles still
        // load.
        foreach (var path in GetBookmarkFiles())
        {
            try
            {
                var json = File.ReadAllText(path);
                ParseChromeBookmarks(json, entries);
            }
            catch (Exception ex)
            {
                LogService.Warn($"북마크 파일 읽기 실패: {path} — {ex.Message}");
            }
        }
        // The cache is replaced only after every file has been tried. The time is stamped even
        // when nothing was found, so an empty result is kept for the whole TTL.
        _cache = entries;
        _cacheTime = DateTime.Now;
        LogService.Info($"북마크 로드 완료: {entries.Count}개");
    }

    /// <summary>
    /// Yields paths lazily. For each Chrome or Edge channel root that exists, it gives the Default
    /// profile's file first, then the file in every subfolder whose name starts with "Profile ".
    /// </summary>
    private static IEnumerable<string> GetBookmarkFiles()
    {
        // 각 브라우저 프로필의 User Data 루트 — Default + Profile 1..N 모두 커버
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var chromeRoots = new[]
        {
            Path.Combine(localAppData, "Google", "Chrome", "User Data"),
            Path.Combine(localAppData, "Google", "Chrome Beta", "User Data"),
            Path.Combine(localAppData, "Google", "Chrome Dev", "User Data"),
            Path.Combine(localAppData, "Google", "Chrome SxS", "User Data"),
        };
        var edgeRoots = new[]
        {
            Path.Combine(localAppData, "Microsoft", "Edge", "User Data"),
            Path.Combine(localAppData, "Microsoft", "Edge Beta", "User Data"),
            Path.Combine(localAppData, "Microsoft", "Edge Dev", "User Data"),
            Path.Combine(localAppData, "Microsoft", "Edge Canary", "User Data"),
        };

        foreach (var profileRoot in chromeRoots.Concat(edgeRoots))
        {
            if (!Directory.Exists(profileRoot)) continue;

            // Default 프로필
            var defaultBm = Path.Combine(profileRoot, "Default", "Bookmarks");
            if (File.Exists(defaultBm)) yield return defaultBm;

            // Profile 1 / Profile 2 / ... (여러 프로필 사용자)
            foreach (var dir in Directory.GetDirectories(profileRoot, "Profile *"))
            {
                var bm = Path.Combine(dir, "Bookmarks");
                if (File.Exists(bm)) yield return bm;
            }
        }
    }

    /// <summary>Chrome Bookmarks JSON 포맷 — roots.bookmark_bar / roots.other / roots.synced 재귀.</summary>
    private static void ParseChromeBookmarks(string json, List<BookmarkEntry> result)
    {
        var root = JsonNode.Parse(json);
        var roots = root?["roots"];
        if (roots == null) return;

        foreach (var key in new[] { "bookmark_bar", "other", "synced" })
        {
            // Missing roots are skipped. The `is not { } node` pattern also rules out a null
            // value.
            if (roots[key] is not { } node) continue;
            WalkNode(node, result);
        }
    }

    private static void WalkNode(JsonNode? node, List<BookmarkEntry> result)
    {
        // A node with no "type" falls through both branches and is ignored, and so does any type
        // other than url or folder.
        var type = node?["type"]?.GetValue<string>();
        if (type == "url")
        {
            var name = node?["name"]?.GetValue<string>() ?? "";
            var url = node?["url"]?.GetValue<string>() ?? "";
            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(url))
                result.Add(new BookmarkEntry(name, url));
        }
        else if (type == "folder")
        {
            // A folder with no children array ends that branch. Otherwise each child is walked the
            // same way, to any depth.
            var children = node?["children"]?.AsArray();
            if (children == null) return;
            foreach (var child in children)
                WalkNode(child, result);
        }
    }

    private record BookmarkEntry(string Name, string? Url);
}
