/*
 * Keeps an in-memory list of launchable files found under the configured folders, plus the
 * configured aliases, and rebuilds it when those folders change. BuildAsync scans each existing
 * folder, appends alias entries, swaps the list in and raises IndexRebuilt. StartWatchers attaches
 * a watcher per folder. File-name events for watched extensions go through ScheduleRebuild, which
 * restarts a one-shot timer so a burst of changes ends in a single BuildAsync call. A semaphore
 * keeps rebuilds from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrideVio.Models;

namespace PrideVio.Services;

public class IndexService : IDisposable
{
    private readonly SettingsService _settings;

    /// <summary>
    /// Returns the list swapped in by the last BuildAsync. A rebuild replaces the reference rather
    /// than changing the old list, so a caller holding it keeps a stable snapshot.
    /// </summary>
    public IReadOnlyList<IndexEntry> Entries => _index;

    public event EventHandler? IndexRebuilt;
    private List<IndexEntry> _index = new();
    private readonly List<FileSystemWatcher> _watchers = new();
    private Timer? _debounceTimer;
    private readonly object _timerLock = new();
    /// <summary>
    /// Allows one BuildAsync at a time; a timer-fired rebuild that starts while another runs waits
    /// for it.
    /// </summary>
    private readonly SemaphoreSlim _rebuildLock = new(1, 1);
    /// <summary>
    /// Each qualifying event restarts this wait, so twenty files created over one second give one
    /// rebuild three seconds after the last.
    /// </summary>
    private const int DebounceMs = 3000;
    /// <summary>
    /// Matches the extension test in ScanDirectoryAsync, so the files that are indexed are the same
    /// ones that trigger a rebuild.
    /// </summary>
    private static readonly string[] WatchedExtensions = { ".exe", ".lnk", ".bat", ".ps1", ".url" };

    public IndexService(SettingsService settings)
    {
        _settings = settings;
    }

    public async Task BuildAsync(CancellationToken ct = default)
    {
        await _rebuildLock.WaitAsync(ct);
        try
        {
            var entries = new List<IndexEntry>();
            var paths = _settings.Settings.IndexPaths.Select(p => Environment.ExpandEnvironmentVariables(p));

            foreach (var path in paths)
            {
                if (!Directory.Exists(path)) continue;
                await ScanDirectoryAsync(path, entries, ct);
            }

            // Alias entries come after scanned files with Score 100, while scanned files keep 0.
            // Types other than "app" and "folder", such as "url", map to Alias, and the raw type
            // is kept in AliasType.
            foreach (var alias in _settings.Settings.Aliases)
            {
                entries.Add(new IndexEntry
                {
                    Name = alias.Key,
                    DisplayName = alias.Description ?? alias.Key,
                    Path = alias.Target,
                    Type = alias.Type switch
                    {
                        "app" => IndexEntryType.App,
                        "folder" => IndexEntryType.Folder,
                        _ => IndexEntryType.Alias
                    },
                    AliasType = alias.Type,
                    Score = 100
                });
            }

            // The list is assigned only after every scan finishes; if cancellation throws first,
            // the previous index stays and IndexRebuilt is not raised.
            _index = entries;
            LogService.Info($"인덱싱 완료: {entries.Count}개 항목");
            IndexRebuilt?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _rebuildLock.Release();
        }
    }

    public void StartWatchers()
    {
        // Stopping first lets StartWatchers run again after the folder list changes without
        // doubling the watchers.
        StopWatchers();
        foreach (var rawPath in _settings.Settings.IndexPaths)
        {
            var path = Environment.ExpandEnvironmentVariables(rawPath);
            if (!Directory.Exists(path)) continue;
            try
            {
                // With only FileName notifications, content edits raise nothing; the *.* filter
                // passes every name and the handlers test the extension.
                var w = new FileSystemWatcher(path)
                {
                    Filter = "*.*",
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName,
                    EnableRaisingEvents = true
                };
                w.Created += OnWatcherEvent;
                w.Deleted += OnWatcherEvent;
                w.Renamed += OnWatcherRenamed;
                _watchers.Add(w);
            }
            catch (Exception ex)
            {
                LogService.Warn($"FileSystemWatcher 생성 실패: {path} - {ex.Message}");
            }
        }

        LogService.Info($"파일 감시 시작: {_watchers.Count}개 경로");
    }

    private void StopWatchers()
    {
        foreach (var w in _watchers)
        {
            w.EnableRaisingEvents = false;
            w.Dispose();
        }
        _watchers.Clear();
    }

    private void OnWatcherEvent(object sender, FileSystemEventArgs e)
    {
        var ext = Path.GetExtension(e.FullPath).ToLowerInvariant();
        if (!WatchedExtensions.Contains(ext)) return;
        ScheduleRebuild(e.FullPath);
    }

    private void OnWatcherRenamed(object sender, RenamedEventArgs e)
    {
        var ext = Path.GetExtension(e.FullPath).ToLowerInvariant();
        // The old name counts too, so renaming an indexed file away from a watched extension
        // still drops its entry.
        var oldExt = Path.GetExtension(e.OldFullPath).ToLowerInvariant();
        if (!WatchedExtensions.Contains(ext) && !WatchedExtensions.Contains(oldExt)) return;
        ScheduleRebuild(e.FullPath);
    }

    private void ScheduleRebuild(string triggerPath)
    {
        LogService.Info($"파일 변경 감지: {triggerPath} — {DebounceMs}ms 후 재빌드 예약");
        // The lock keeps two watcher threads from each creating a timer. Disposing the old timer
        // drops a pending rebuild that has not fired, and an Infinite period makes the new one
        // fire once.
        lock (_timerLock)
        {
            _debounceTimer?.Dispose();
            _debounceTimer = new Timer(
                _ => BuildAsync(),
                null,
                DebounceMs,
                Timeout.Infinite);
        }
    }

    public void Dispose()
    {
        _debounceTimer?.Dispose();
        StopWatchers();
    }

    private static async Task ScanDirectoryAsync(string dir, List<IndexEntry> entries, CancellationToken ct)
    {
        // Runs the enumeration on a pool thread and checks ct per file. EnumerateFiles is lazy, so
        // an access error in any subfolder ends this root's scan at that point, keeping the
        // entries already added.
        await Task.Run(() =>
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    var ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext is ".exe" or ".lnk" or ".bat" or ".ps1" or ".url")
                    {
                        entries.Add(new IndexEntry
                        {
                            Name = Path.GetFileNameWithoutExtension(file),
                            DisplayName = Path.GetFileNameWithoutExtension(file),
                            Path = file,
                            Type = ext == ".exe" ? IndexEntryType.App : IndexEntryType.File
                        });
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                LogService.Warn($"폴더 접근 불가 (건너뜀): {dir} - {ex.Message}");
            }
        }, ct);
    }
}

public class IndexEntry
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Path { get; set; } = "";
    public IndexEntryType Type { get; set; }
    public int Score { get; set; }
    /// <summary>alias 항목의 원본 하위 유형 (e.g. "app", "url", "folder")</summary>
    public string? AliasType { get; set; }
}
