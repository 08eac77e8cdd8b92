/*
 * Keeps one DailyUsageStats for the current date in memory, loaded from or started as
 * stats/<date>.json. The three recording methods change it under _lock and each starts an
 * unawaited save, which takes the semaphore and writes a clone, so only one write runs at a time.
 * Every public method first calls EnsureInitialized, which reloads when the calendar date changes
 * and deletes old day files. GetStats builds a list from oldest to newest: today comes from the
 * in-memory record, other days from their files, and a zeroed record stands in for any day that is
 * missing or unreadable.
 */
using PrideVio.Models;
using System.IO;
using System.Text.Json;

namespace PrideVio.Services;

/// <summary>
/// 날짜별 명령어 사용 횟수, 런처 오픈 횟수, 활성 시간 통계 정적 서비스입니다.
/// </summary>
internal static class UsageStatisticsService
{
    private static readonly string _statsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PrideVio", "stats");

    /// <summary>
    /// Holds the current day; EnsureInitialized starts a new record when the date changes, so
    /// records after midnight go to the new day's file.
    /// </summary>
    private static DailyUsageStats _today = new();

    private static readonly object _lock = new();
    private static readonly SemaphoreSlim _saveLock = new(1, 1);
    private static bool _initialized;
    /// <summary>
    /// The cutoff is today minus 30 days and the test is strictly earlier, so a file 31 days old is
    /// deleted and one exactly 30 days old is kept.
    /// </summary>
    private const int RetentionDays = 30;

    /// <summary>런처 창을 열 때 호출합니다.</summary>
    public static void RecordLauncherOpen()
    {
        EnsureInitialized();
        lock (_lock)
        {
            _today.LauncherOpens++;
        }
        _ = SaveTodayAsync();
    }

    /// <summary>명령어 실행 시 호출합니다.</summary>
    public static void RecordCommandUsage(string commandKey)
    {
        if (string.IsNullOrWhiteSpace(commandKey)) return;
        EnsureInitialized();
        lock (_lock)
        {
            _today.CommandUsage[commandKey] = _today.CommandUsage.TryGetValue(commandKey, out var count) ? count + 1 : 1;
        }
        _ = SaveTodayAsync();
    }

    /// <summary>앱 활성 상태에서 누적된 시간을 추가합니다.</summary>
    public static void AddActiveSeconds(int seconds)
    {
        // Zero or negative amounts are ignored, so the total never goes down.
        if (seconds <= 0) return;
        EnsureInitialized();
        lock (_lock)
        {
            _today.ActiveSeconds += seconds;
        }
        _ = SaveTodayAsync();
    }

    /// <summary>지정된 일수만큼의 통계 컬렉션(오늘 포함)을 돌려줍니다.</summary>
    public static List<DailyUsageStats> GetStats(int days = 30)
    {
        EnsureInitialized();
        var result = new List<DailyUsageStats>();
        var today = DateTime.Today;

        // Counts down so the list runs oldest first: days = 3 gives today-2, today-1, today. With
        // days at 0 or below, the loop does not run and the list is empty.
        for (int i = days - 1; i >= 0; i--)
        {
            var date = today.AddDays(-i);
            var dateStr = date.ToString("yyyy-MM-dd");

            // Today's entry is a clone taken under the lock, so the caller cannot change the live
            // counts and cannot see them change mid-read.
            if (dateStr == _today.Date)
            {
                lock (_lock)
                {
                    result.Add(CloneToday());
                }
            }
            else
            {
                var filePath = GetFilePath(dateStr);
                if (File.Exists(filePath))
                {
                    try
                    {
                        var json = File.ReadAllText(filePath);
                        var loaded = JsonSerializer.Deserialize<DailyUsageStats>(json);
                        if (loaded != null)
                        {
                            result.Add(loaded);
                        }
                        else
                        {
                            // A missing, null or unreadable file still adds a dated zero record,
                            // so for positive days the list always has exactly days entries with
                            // no gaps.
                            result.Add(new DailyUsageStats { Date = dateStr });
                        }
                    }
                    catch
                    {
                        result.Add(new DailyUsageStats { Date = dateStr });
                    }
                }
                else
                {
                    result.Add(new DailyUsageStats { Date = dateStr });
                }
            }
        }

        return result;
    }

    private static void EnsureInitialized()
    {
        // The date test makes the first call after midnight start the new day's record. The old
        // day's counts have already been written by earlier saves.
        if (_initialized && _today.Date == DateTime.Today.ToString("yyyy-MM-dd")) return;
        lock (_lock)
        {
            if (_initialized && _today.Date == DateTime.Today.ToString("yyyy-MM-dd")) return;
            try
            {
                Directory.CreateDirectory(_statsDir);
                var today = DateTime.Today.ToString("yyyy-MM-dd");
                var filePath = GetFilePath(today);
                if (File.Exists(filePath))
                {
                    var json = File.ReadAllText(filePath);
                    // Reading an existing file lets today's counts carry over across restarts of
                    // the app. A file holding JSON null starts a fresh record.
                    _today = JsonSerializer.Deserialize<DailyUsageStats>(json) ?? new DailyUsageStats { Date = today };
                }
                else
                {
                    _today = new DailyUsageStats { Date = today };
                }
                // Purging happens only here, so it runs once at startup and again at each change
                // of day.
                PurgeOldFiles();
            }
            catch (Exception ex)
            {
                LogService.Warn($"통계 서비스 초기화 실패: {ex.Message}");
                // After a failed load or purge, recording goes on from zero for today.
                _today = new DailyUsageStats { Date = DateTime.Today.ToString("yyyy-MM-dd") };
            }
            _initialized = true;
        }
    }

    private static void PurgeOldFiles()
    {
        try
        {
            var cutOff = DateTime.Today.AddDays(-RetentionDays);
            // The name pattern skips files that are not day files, and any name that fails to
            // parse as a date is left alone.
            var files = Directory.GetFiles(_statsDir, "????-??-??.json");
            foreach (var file in files)
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (DateTime.TryParse(name, out var date) && date < cutOff)
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception ex)
        {
            LogService.Warn($"통계 파일 정리 실패: {ex.Message}");
        }
    }

    private static async Task SaveTodayAsync()
    {
        // Saves run one at a time and each takes its snapshot once it may write, so the newest
        // counts land last.
        await _saveLock.WaitAsync();
        try
        {
            DailyUsageStats snapshot;
            lock (_lock)
            {
                snapshot = CloneToday();
            }
            // The path comes from the snapshot's own Date, so the file name always matches the
            // counts written, even when a save runs after the day has changed. The directory was
            // created by EnsureInitialized.
            var filePath = GetFilePath(snapshot.Date);
            var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = false });
            await File.WriteAllTextAsync(filePath, json);
        }
        catch (Exception ex)
        {
            LogService.Warn($"통계 저장 실패: {ex.Message}");
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>
    /// Callers must hold _lock; copying CommandUsage detaches the clone so later increments cannot
    /// alter a snapshot during serialization.
    /// </summary>
    private static DailyUsageStats CloneToday()
    {
        return new DailyUsageStats
        {
            Date = _today.Date,
            LauncherOpens = _today.LauncherOpens,
            ActiveSeconds = _today.ActiveSeconds,
            CommandUsage = new Dictionary<string, int>(_today.CommandUsage)
        };
    }

    private static string GetFilePath(string dateStr) =>
        Path.Combine(_statsDir, $"{dateStr}.json");
}
