/*
 * Keeps named file and folder paths in a JSON file under the roaming application-data folder and
 * lists them as items. GetItemsAsync reads "add <name> <path>", "del <name>" or a search, and
 * returns preview items only. Add and delete items carry tagged tuples in Data, which ExecuteAsync
 * carries out, while a plain path string is opened. The list lives in _cache, which EnsureLoaded
 * loads on first use and Save writes back whole after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PrideVio.SDK;

namespace PrideVio.Handlers;

/// <summary>
/// 즐겨찾기 관리 핸들러. fav [add/del/목록]
/// </summary>
public class FavoriteHandler : IActionHandler
{
    /// <summary>
    /// Resolves to PrideVio\favorites.json under roaming AppData. Save creates the folder when it
    /// is missing.
    /// </summary>
    private static readonly string FavFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PrideVio", "favorites.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public string Prefix => "fav";

    public PluginMetadata Metadata => new("Favorite", "즐겨찾기 관리 — fav", "1.0", "AX");

    /// <summary>
    /// _cache holds the entries newest first, and _loaded marks that the file was read or found
    /// missing.
    /// </summary>
    private List<FavEntry> _cache = new();
    private bool _loaded;

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        EnsureLoaded();
        // Because of the trim, "add " or "del " with nothing after it falls through to a plain
        // search for "add" or "del".
        var q = query.Trim();

        // "add 이름 경로" / "del 이름"
        if (q.StartsWith("add ", StringComparison.OrdinalIgnoreCase))
        {
            var rest = q[4..].Trim();
            // Only the first space splits name from path, so a name cannot hold spaces but a path
            // can: "add report C:\my docs\r.xlsx" gives name "report" and path "C:\my
            // docs\r.xlsx". With no space, the usage hint is returned.
            var sp = rest.IndexOf(' ');
            if (sp > 0)
            {
                var addName = rest[..sp].Trim();
                var addPath = rest[(sp + 1)..].Trim();
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem($"즐겨찾기 추가: {addName}",
                        $"경로: {addPath}  ·  Enter로 추가",
                        Data: ("__ADD__", addName, addPath), IconGlyph: "\uE74E")
                });
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                { new LauncherItem("사용법: fav add [이름] [경로]",
                    "예: fav add 보고서 C:\\work\\report.xlsx", IconGlyph: "\uE946") });
        }

        if (q.StartsWith("del ", StringComparison.OrdinalIgnoreCase))
        {
            var delName = q[4..].Trim();
            // Takes the first entry whose name contains the text, ignoring case. The item carries
            // that entry's full name, so the delete matches the exact name.
            var entry = _cache.FirstOrDefault(b => b.Name.Contains(delName, StringComparison.OrdinalIgnoreCase));
            if (entry is not null)
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem($"즐겨찾기 삭제: {entry.Name}",
                        $"경로: {entry.Path}  ·  Enter로 삭제",
                        Data: ("__DEL__", entry.Name), IconGlyph: "\uE74D")
                });

            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                { new LauncherItem($"'{delName}'에 해당하는 즐겨찾기 없음",
                    "fav으로 전체 목록 확인", IconGlyph: "\uE7BA") });
        }

        // 전체 목록 or 검색
        var filtered = string.IsNullOrWhiteSpace(q)
            ? _cache
            : _cache.Where(b => b.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                             || b.Path.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        // The empty result tells an empty store apart from a search that found nothing.
        if (!filtered.Any())
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    _cache.Count == 0 ? "즐겨찾기가 없습니다" : $"'{q}'에 해당하는 즐겨찾기 없음",
                    "fav add [이름] [경로]로 추가하세요", IconGlyph: "\uE946")
            });

        return Task.FromResult<IEnumerable<LauncherItem>>(filtered.Select(b =>
        {
            // Each listed path is checked on disk on every query to choose its icon and text.
            bool isDir = Directory.Exists(b.Path);
            bool isFile = File.Exists(b.Path);
            var glyph = isDir ? "\uE8B7" : isFile ? "\uE8A5" : "\uE7BA";
            var desc = isDir ? "폴더 열기" : isFile ? "파일 열기" : "경로를 찾을 수 없음";
            return new LauncherItem(b.Name, $"{b.Path}  ·  {desc}", Data: b.Path, IconGlyph: glyph);
        }).ToList());
    }

    /// <summary>
    /// The tagged tuples are tested before the string case, so add and delete items are never
    /// opened as paths.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // 추가 커맨드
        if (item.Data is ValueTuple<string, string, string> add && add.Item1 == "__ADD__")
        {
            AddFav(add.Item2, add.Item3);
            Services.NotificationService.Notify("PrideVio", "즐겨찾기 추가: " + add.Item2);
            return Task.CompletedTask;
        }

        // 삭제 커맨드
        if (item.Data is ValueTuple<string, string> del && del.Item1 == "__DEL__")
        {
            RemoveFav(del.Item2);
            Services.NotificationService.Notify("PrideVio", "즐겨찾기 삭제: " + del.Item2);
            return Task.CompletedTask;
        }

        // 즐겨찾기 열기
        if (item.Data is string path)
        {
            // Paths that exist open through the shell, and a failure is logged. Any other path is
            // copied to the clipboard on the UI thread through the application's Dispatcher; with
            // no current Application, nothing happens.
            if (Directory.Exists(path) || File.Exists(path))
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
                        { UseShellExecute = true });
                }
                catch (Exception ex) { Services.LogService.Warn("즐겨찾기 열기 실패: " + ex.Message); }
            }
            else
            {
                // 경로가 네트워크/드라이브 없음 → 클립보드에 복사
                try { System.Windows.Application.Current?.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(path)); }
                catch { }
            }
        }
        return Task.CompletedTask;
    }

    private void EnsureLoaded()
    {
        if (_loaded) return;
        // Set only once the file is read or found missing, so an unreadable file is read again on
        // the next use, and Save never writes over favorites that were not read.
        try
        {
            // JSON null yields an empty list. A missing file leaves _cache empty and still counts
            // as loaded.
            if (File.Exists(FavFile))
                _cache = JsonSerializer.Deserialize<List<FavEntry>>(File.ReadAllText(FavFile), JsonOpts) ?? new();
            _loaded = true;
        }
        catch (Exception ex) { Services.LogService.Warn("즐겨찾기 로드 실패: " + ex.Message); }
    }

    private void AddFav(string name, string path)
    {
        EnsureLoaded();
        // Dropping same-named entries, ignoring case, before inserting at the front keeps names
        // unique and newest first. Adding "Report" when "report" exists replaces it.
        _cache.RemoveAll(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        _cache.Insert(0, new FavEntry { Name = name, Path = path });
        Save();
    }

    private void RemoveFav(string name)
    {
        EnsureLoaded();
        _cache.RemoveAll(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        Save();
    }

    private void Save()
    {
        // After a failed load, changes stay in memory only. A later load that reads the file
        // overwrites them.
        if (!_loaded) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FavFile)!);
            File.WriteAllText(FavFile, JsonSerializer.Serialize(_cache, JsonOpts));
        }
        catch (Exception ex) { Services.LogService.Warn("즐겨찾기 저장 실패: " + ex.Message); }
    }

    private class FavEntry
    {
        /// <summary>
        /// Entries are stored as "name" and "path" properties.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("path")]
        public string Path { get; set; } = "";
    }
}
