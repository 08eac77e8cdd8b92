/*
 * Keeps a list of recent clipboard copies by registering a hidden message-only window as a
 * clipboard format listener and turning each WM_CLIPBOARDUPDATE into a new entry at the front of
 * the list. Initialize loads the saved list first and then creates the window on the UI
 * dispatcher, while Reinitialize and Dispose remove the listener again. Every change to the list
 * happens under _lock, raises HistoryChanged and starts a background save; Dispose writes
 * synchronously instead. Only text entries are persisted, as JSON encrypted with DPAPI for the
 * current user, and an older plain JSON file is converted once during load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace PrideVio.Services;

/// <summary>
/// 클립보드 모니터링 + 히스토리 관리.
/// P/Invoke로 AddClipboardFormatListener 등록.
/// </summary>
public class ClipboardHistoryService : IDisposable
{
    /// <summary>
    /// Registers a window handle so Windows sends it WM_CLIPBOARDUPDATE on every clipboard change.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    /// <summary>
    /// Undoes the registration before the window is disposed in Reinitialize and Dispose.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    private const int WM_CLIPBOARDUPDATE = 0x031D;

    private readonly SettingsService _settings;
    private readonly object _lock = new();
    /// <summary>
    /// Allows one save at a time and is shared by the async and the synchronous save, so the two
    /// never write the file concurrently.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    /// <summary>
    /// Newest entry sits at index 0; guarded by _lock because saves read it from thread-pool
    /// threads while captures change it on the UI thread.
    /// </summary>
    private readonly List<ClipboardEntry> _history = new();
    private HwndSource? _msgSource;
    /// <summary>
    /// Set from any thread by SuppressNextCapture and read on the window's thread, hence volatile;
    /// it is a single flag, so several suppressions before one update still skip only that one
    /// update.
    /// </summary>
    private volatile bool _ignoreNext;
    private bool _disposed;

    /// <summary>
    /// Encrypted store read by LoadHistory and overwritten by both saves, under the user's roaming
    /// application data folder.
    /// </summary>
    private static readonly string HistoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PrideVio", "clipboard_history.dat");

    /// <summary>
    /// Plain JSON file from before encryption; only the migration reads it, and it deletes the file
    /// once the encrypted copy is written.
    /// </summary>
    private static readonly string LegacyPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PrideVio", "clipboard_history.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Raised after every list change, outside _lock, on the thread that made the change; for
    /// captures that is the UI thread.
    /// </summary>
    public event EventHandler? HistoryChanged;

    public IReadOnlyList<ClipboardEntry> History
    {
        // Returns a copy taken under the lock, so callers can enumerate it while captures keep
        // changing the list.
        get { lock (_lock) return _history.ToList(); }
    }

    public ClipboardHistoryService(SettingsService settings)
    {
        _settings = settings;
    }

    public void Initialize()
    {
        // These guards make repeated calls harmless: nothing happens after Dispose, when a window
        // already exists, or when history is turned off in settings.
        if (_disposed) return;
        if (_msgSource is not null) return;
        if (!_settings.Settings.ClipboardHistory.Enabled) return;

        // Loading before the listener exists puts the saved entries in place ahead of any new
        // capture.
        LoadHistory();

        Application.Current.Dispatcher.Invoke(() =>
        {
            // A zero-sized message-only window receives messages but is never shown; creating it
            // inside the dispatcher call ties its hook to the UI thread.
            var parameters = new HwndSourceParameters("axClipboardMonitor")
            {
                Width = 0,
                Height = 0,
                ParentWindow = (IntPtr)(-3), // HWND_MESSAGE
                WindowStyle = 0,
                ExtendedWindowStyle = 0,
            };

            _msgSource = new HwndSource(parameters);
            _msgSource.AddHook(WndProc);
            AddClipboardFormatListener(_msgSource.Handle);

            LogService.Info("클립보드 히스토리 서비스 시작");
        });
    }

    /// <summary>내부 클립보드 조작 전 호출. 다음 1회 캡처를 억제.</summary>
    public void SuppressNextCapture() => _ignoreNext = true;

    /// <summary>특정 항목을 맨 앞으로 승격.</summary>
    public void PromoteEntry(ClipboardEntry entry)
    {
        lock (_lock)
        {
            // The old entry is removed and a copy stamped with the current time goes to index 0;
            // an entry not found in the list is simply added at the front.
            _history.Remove(entry);
            var copy = new ClipboardEntry(entry.Text, DateTime.Now) { Image = entry.Image };
            _history.Insert(0, copy);
        }
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        // The save is started without awaiting; SaveHistoryAsync catches and logs its own
        // failures.
        _ = SaveHistoryAsync();
    }

    public void ClearHistory()
    {
        // The empty list is saved as well, so the cleared history replaces the file contents.
        lock (_lock) _history.Clear();
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        _ = SaveHistoryAsync();
    }

    /// <summary>서비스 핸들 재생성.</summary>
    public void Reinitialize()
    {
        // Removes the old listener and window, then clears state so Initialize does not return early.
        _disposed = false;
        if (_msgSource is not null)
        {
            RemoveClipboardFormatListener(_msgSource.Handle);
            _msgSource.Dispose();
        }
        _msgSource = null;
        // Initialize still checks the setting, so with history disabled the service stays without
        // a window after this.
        Initialize();
        LogService.Info("클립보드 히스토리 서비스 재초기화 완료");
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before cleanup so a second Dispose returns at once.
        _disposed = true;

        if (_msgSource is not null)
        {
            RemoveClipboardFormatListener(_msgSource.Handle);
            _msgSource.Dispose();
            _msgSource = null;
        }

        // Dispose에서도 동기 저장 필요 — 프로세스 종료 직전에 호출될 수 있음
        SaveHistorySync();
    }

    // ── 히스토리 영속화 (DPAPI 암호화) ───────────────────────

    private void LoadHistory()
    {
        try
        {
            // 마이그레이션: 평문 JSON → DPAPI
            if (!File.Exists(HistoryPath) && File.Exists(LegacyPath))
                MigrateLegacyFile();

            // On first run neither file exists and the list stays empty.
            if (!File.Exists(HistoryPath)) return;

            var encrypted = File.ReadAllBytes(HistoryPath);
            // DPAPI with CurrentUser scope means only the same Windows user can decrypt the file;
            // a failure here goes to the catch and the list is left as it was.
            var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var json = System.Text.Encoding.UTF8.GetString(plain);
            var entries = JsonSerializer.Deserialize<List<SavedClipEntry>>(json, JsonOpts);
            if (entries is null) return;

            var maxItems = _settings.Settings.ClipboardHistory.MaxItems;
            lock (_lock)
            {
                // A filled list is already newer than the file (and holds the images), so a reload
                // keeps it instead of appending the saved entries again.
                if (_history.Count > 0) return;
                // The file is stored newest first, so Take keeps the most recent entries; e.g. 50
                // saved with MaxItems 20 keeps the first 20. Loaded entries have no image.
                foreach (var e in entries.Take(maxItems))
                    _history.Add(new ClipboardEntry(e.Text, e.CopiedAt));
            }
            LogService.Info($"클립보드 히스토리 {_history.Count}개 복원 (암호화)");
        }
        catch (Exception ex)
        {
            // Errors are only logged, so Initialize goes on to create the listener with whatever
            // the list holds.
            LogService.Warn("클립보드 히스토리 로드 실패: " + ex.Message);
        }
    }

    /// <summary>평문 JSON → DPAPI 암호화 파일로 1회 마이그레이션</summary>
    private void MigrateLegacyFile()
    {
        try
        {
            // The JSON text is encrypted as is, without parsing, so LoadHistory then reads it
            // through its normal path.
            var json = File.ReadAllText(LegacyPath);
            var plain = System.Text.Encoding.UTF8.GetBytes(json);
            var encrypted = System.Security.Cryptography.ProtectedData.Protect(
                plain, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
            File.WriteAllBytes(HistoryPath, encrypted);
            // Deletion comes only after the encrypted file is written; if an earlier step throws,
            // the plain file stays and the migration is tried again on the next load.
            File.Delete(LegacyPath);
            LogService.Info("클립보드 히스토리 평문→암호화 마이그레이션 완료");
        }
        catch (Exception ex)
        {
            LogService.Warn("클립보드 히스토리 마이그레이션 실패: " + ex.Message);
        }
    }

    private async Task SaveHistoryAsync()
    {
        // Saves run one at a time and each takes its snapshot once it may write, so the newest
        // history lands last.
        await _saveLock.WaitAsync().ConfigureAwait(false);
        try
        {
            List<SavedClipEntry> entries;
            // Only entries with IsText are saved, so images last for the session only; the
            // snapshot is copied under _lock and serialization and encryption run outside it.
            lock (_lock)
                entries = _history
                    .Where(e => e.IsText)
                    .Select(e => new SavedClipEntry { Text = e.Text, CopiedAt = e.CopiedAt })
                    .ToList();

            var json = JsonSerializer.Serialize(entries, JsonOpts);
            var plain = System.Text.Encoding.UTF8.GetBytes(json);
            var encrypted = System.Security.Cryptography.ProtectedData.Protect(
                plain, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
            // Each save overwrites the whole file with the full current list.
            await File.WriteAllBytesAsync(HistoryPath, encrypted).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogService.Warn("클립보드 히스토리 저장 실패: " + ex.Message);
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>
    /// Same steps as SaveHistoryAsync but blocking on the calling thread, for use from Dispose.
    /// </summary>
    private void SaveHistorySync()
    {
        // Waits for an async save still writing the file.
        _saveLock.Wait();
        try
        {
            List<SavedClipEntry> entries;
            lock (_lock)
                entries = _history
                    .Where(e => e.IsText)
                    .Select(e => new SavedClipEntry { Text = e.Text, CopiedAt = e.CopiedAt })
                    .ToList();

            var json = JsonSerializer.Serialize(entries, JsonOpts);
            var plain = System.Text.Encoding.UTF8.GetBytes(json);
            var encrypted = System.Security.Cryptography.ProtectedData.Protect(
                plain, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
            File.WriteAllBytes(HistoryPath, encrypted);
        }
        catch (Exception ex)
        {
            LogService.Warn("클립보드 히스토리 저장 실패: " + ex.Message);
        }
        finally
        {
            _saveLock.Release();
        }
    }

    // ── 클립보드 캡처 ────────────────────────────────────────

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE)
        {
            OnClipboardUpdate();
            // handled stays false so other hooks on the same window still see the message.
            handled = false;
        }
        return IntPtr.Zero;
    }

    private void OnClipboardUpdate()
    {
        // The flag is consumed by the first update after it is set, whatever that update contains.
        if (_ignoreNext)
        {
            _ignoreNext = false;
            return;
        }

        if (!_settings.Settings.ClipboardHistory.Enabled) return;

        // Clipboard reads and the list change run through the dispatcher on the UI thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            try
            {
                ClipboardEntry? entry = null;

                // Text takes precedence when the clipboard holds both text and an image.
                if (Clipboard.ContainsText())
                {
                    var text = Clipboard.GetText();
                    if (string.IsNullOrWhiteSpace(text)) return;
                    // Empty, whitespace-only or over-10,000-character text is dropped with no
                    // event and no save.
                    if (text.Length > 10_000) return;

                    // 제외 패턴: 200ms 타임아웃 보호 (ReDoS 방지)
                    foreach (var pattern in _settings.Settings.ClipboardHistory.ExcludePatterns)
                    {
                        try
                        {
                            // Patterns are tested against the trimmed text and any match drops the
                            // copy; an invalid pattern or one that hits the 200 ms timeout throws,
                            // is caught, and counts as no match.
                            if (System.Text.RegularExpressions.Regex.IsMatch(text.Trim(), pattern,
                                System.Text.RegularExpressions.RegexOptions.None,
                                TimeSpan.FromMilliseconds(200)))
                                return;
                        }
                        catch { /* 잘못된 패턴 무시 */ }
                    }

                    entry = new ClipboardEntry(text, DateTime.Now);
                }
                else if (Clipboard.ContainsImage())
                {
                    var img = Clipboard.GetImage();
                    if (img is null) return;

                    // 썸네일 생성 (80px 폭)
                    var thumb = CreateThumbnail(img, 80);
                    // Image entries carry empty text and only the scaled thumbnail.
                    entry = new ClipboardEntry("", DateTime.Now) { Image = thumb };
                }

                if (entry is null) return;

                lock (_lock)
                {
                    // 중복 제거 (텍스트만): 마지막 항목과 같으면 스킵
                    if (entry.IsText && _history.Count > 0 && _history[0].Text == entry.Text)
                        return;

                    // 텍스트 중복이면 기존 항목 제거 후 맨 앞에
                    if (entry.IsText)
                        _history.RemoveAll(e => e.IsText && e.Text == entry.Text);

                    _history.Insert(0, entry);

                    // MaxItems 제한
                    var max = _settings.Settings.ClipboardHistory.MaxItems;
                    // Trimming from the end drops the oldest entries; e.g. with MaxItems 3 and
                    // three entries, the insert makes four and the last one is removed.
                    while (_history.Count > max)
                        _history.RemoveAt(_history.Count - 1);
                }

                HistoryChanged?.Invoke(this, EventArgs.Empty);
                _ = SaveHistoryAsync();
            }
            catch (Exception ex)
            {
                LogService.Warn("클립보드 캡처 실패: " + ex.Message);
            }
        });
    }

    private static BitmapSource CreateThumbnail(BitmapSource src, int maxWidth)
    {
        // Images up to maxWidth pixels wide are returned unscaled.
        if (src.PixelWidth <= maxWidth) return src;
        // The same factor on both axes keeps the aspect ratio; e.g. a 400×300 image with maxWidth
        // 80 gives scale 0.2 and an 80×60 thumbnail.
        double scale = (double)maxWidth / src.PixelWidth;
        var transform = new System.Windows.Media.ScaleTransform(scale, scale);
        return new TransformedBitmap(src, transform);
    }

    /// <summary>
    /// Stored form of one text entry in the JSON array; it has no field for images.
    /// </summary>
    private class SavedClipEntry
    {
        public string Text { get; set; } = "";
        public DateTime CopiedAt { get; set; }
    }
}
