/*
 * Counts how often each key is executed and orders items by those counts, most used first. The
 * counts live in one case-insensitive dictionary guarded by _lock, loaded from usage.json the
 * first time any public method runs. Each RecordExecution bumps a count and starts a background
 * save of a full copy.
 */
using System.IO;
using System.Text.Json;

namespace PrideVio.Services;

/// <summary>
/// 명령어 실행 횟수를 추적하여 자주 쓰이는 명령어를 상단에 노출합니다.
/// </summary>
internal static class UsageRankingService
{
    private static readonly string _dataFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PrideVio", "usage.json");

    /// <summary>
    /// Ignores case, so "Notepad" and "notepad" share one count. EnsureLoaded copies the loaded
    /// data into a dictionary with this same comparer because the deserializer builds a
    /// case-sensitive one.
    /// </summary>
    private static Dictionary<string, int> _counts = new(StringComparer.OrdinalIgnoreCase);
    private static bool _loaded = false;
    private static readonly object _lock = new();
    private static readonly SemaphoreSlim _saveLock = new(1, 1);

    public static void RecordExecution(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        EnsureLoaded();
        lock (_lock)
        {
            _counts[key] = _counts.TryGetValue(key, out var c) ? c + 1 : 1;
        }
        // Not awaited: the caller returns at once, and a failed write is only logged inside
        // SaveAsync.
        _ = SaveAsync();
    }

    public static int GetScore(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return 0;
        EnsureLoaded();
        lock (_lock)
        {
            return _counts.TryGetValue(key, out var c) ? c : 0;
        }
    }

    public static IEnumerable<T> SortByUsage<T>(IEnumerable<T> items, Func<T, string> keySelector)
    {
        EnsureLoaded();
        // The index breaks ties, keeping input order among equal scores: scores 0, 3, 3 give the
        // items in the order two, three, one. A null key scores 0. The query is lazy, so scores
        // are read only when the result is enumerated.
        return items.Select((item, idx) => (Item: item, Idx: idx, Score: GetScore(keySelector(item) ?? "")))
                    .OrderByDescending(x => x.Score)
                    .ThenBy(x => x.Idx)
                    .Select(x => x.Item);
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        lock (_lock)
        {
            if (_loaded) return;
            try
            {
                if (File.Exists(_dataFile))
                {
                    var json = File.ReadAllText(_dataFile);
                    var loaded = JsonSerializer.Deserialize<Dictionary<string, int>>(json);
                    if (loaded != null)
                        _counts = new Dictionary<string, int>(loaded, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                LogService.Warn($"usage.json 로드 실패: {ex.Message}");
            }
            // Set even after a failed load, so the file is not read again and the counts start
            // empty. The next save then writes over the file.
            _loaded = true;
        }
    }

    private static async Task SaveAsync()
    {
        // Saves run one at a time and each copies the counts once it may write, so the newest
        // snapshot lands last.
        await _saveLock.WaitAsync();
        try
        {
            Dictionary<string, int> snapshot;
            lock (_lock)
            {
                snapshot = new Dictionary<string, int>(_counts);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_dataFile)!);
            var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = false });
            await File.WriteAllTextAsync(_dataFile, json);
        }
        catch (Exception ex)
        {
            LogService.Warn($"usage.json 저장 실패: {ex.Message}");
        }
        finally
        {
            _saveLock.Release();
        }
    }
}
