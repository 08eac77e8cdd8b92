/*
 * Lists recently used files by reading the shortcut files in the user's Windows Recent folder, and
 * opens the chosen one through the shell. GetItemsAsync gets up to 100 of the newest shortcuts
 * from GetRecentFiles, filters them by name and returns at most 20 of them. Each returned item
 * carries the shortcut's full path as Data. GetRecentFiles keeps its list in a static cache for
 * ten seconds, shared by every instance. ExecuteAsync only starts the path stored in Data, so an
 * item must come from a listing before it can be opened.
 */
using System.Diagnostics;
using System.IO;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers;

/// <summary>
/// 최근 파일을 검색하는 핸들러.
/// recent [검색어] → Windows Recent 폴더에서 최근 파일 검색
/// </summary>
public class RecentFilesHandler : IActionHandler
{
    public string Prefix => "recent";
    public PluginMetadata Metadata => new("RecentFiles", "최근 파일 — recent 뒤에 검색어 입력", "1.0", "AX");

    private static readonly string RecentFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft", "Windows", "Recent");

    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Null until the first scan. Its timestamp is compared with CacheTtl, so queries typed within
    /// ten seconds of each other reuse one directory scan.
    /// </summary>
    private static (DateTime At, List<(string Name, string Path, DateTime LastAccessed)> Items)? _cache;

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();

        var files = GetRecentFiles();
        // Filtering runs only over the 100 newest cached shortcuts, so an older shortcut never
        // matches any query.
        var filtered = string.IsNullOrWhiteSpace(q)
            ? files
            : files.Where(f => f.Name.Contains(q, StringComparison.OrdinalIgnoreCase));

        var items = filtered.Take(20).Select(f => new LauncherItem(
            f.Name,
            $"{f.LastAccessed:yyyy-MM-dd HH:mm}  ·  Enter로 열기",
            Data: f.Path,
            IconGlyph: GetSymbol(f.Name))).ToList();

        // The placeholder carries no Data, so choosing it makes ExecuteAsync do nothing.
        if (!items.Any())
            items.Add(new LauncherItem(
                string.IsNullOrWhiteSpace(q) ? "최근 파일 없음" : "검색 결과 없음",
                string.IsNullOrWhiteSpace(q) ? "Windows Recent 폴더가 비어 있습니다" : $"'{q}' 파일을 최근 목록에서 찾을 수 없습니다",
                IconGlyph: "\uE946"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Data is the shortcut's path, not its target, and the shell resolves the shortcut when it
        // is started. A shortcut deleted since the listing is skipped without any message.
        if (item.Data is string path && File.Exists(path))
        {
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { LogService.Warn($"최근 파일 열기 실패: {ex.Message}"); }
        }
        return Task.CompletedTask;
    }

    private static List<(string Name, string Path, DateTime LastAccessed)> GetRecentFiles()
    {
        if (_cache.HasValue && DateTime.Now - _cache.Value.At < CacheTtl)
            return _cache.Value.Items;

        var list = new List<(string, string, DateTime)>();
        try
        {
            if (!Directory.Exists(RecentFolder)) return list;

            // Shortcuts are ranked by their own write time, which is the value later stored as
            // LastAccessed and shown in the subtitle.
            foreach (var f in Directory.GetFiles(RecentFolder, "*.lnk")
                .Select(p => new FileInfo(p))
                .OrderByDescending(f => f.LastWriteTime)
                .Take(100))
            {
                var name = Path.GetFileNameWithoutExtension(f.Name);
                list.Add((name, f.FullName, f.LastWriteTime));
            }
        }
        catch (Exception ex) { LogService.Warn($"최근 파일 목록 읽기 실패: {ex.Message}"); }

        // The result is cached even when the scan failed, so a failing read is retried only after
        // the TTL. A missing folder returns above without caching and is checked on every call.
        _cache = (DateTime.Now, list);
        return list;
    }

    private static string GetSymbol(string name)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext switch
        {
            ".exe" or ".msi" => "\uECAA",
            ".xls" or ".xlsx" or ".csv" => "\uE8A5",
            ".doc" or ".docx" => "\uE8A5",
            ".ppt" or ".pptx" => "\uE8A5",
            ".pdf" => "\uE8A5",
            ".txt" or ".log" or ".md" => "\uE8D2",
            ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" or ".webp" => "\uEB9F",
            _ => "\uE8A5"
        };
    }
}
