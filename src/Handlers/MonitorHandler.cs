/*
 * Builds launcher rows for CPU load, physical memory, fixed-disk use and the five processes with
 * the largest working sets, and copies a chosen row's text to the clipboard. GetItemsAsync picks
 * which readers to run from the query. Each reader turns Windows or .NET data into display strings
 * and falls back to an unknown text when it fails. Line wraps each string into an item whose Data
 * is that same string, which ExecuteAsync copies. The CPU reader waits about a quarter second
 * between two samples, so any query that includes cpu takes at least that long.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers;

/// <summary>
/// monitor — CPU·메모리·디스크 사용량과 메모리를 많이 쓰는 프로세스. Enter로 그 줄을 복사
/// </summary>
public class MonitorHandler : IActionHandler
{
    public string Prefix => "monitor";
    public PluginMetadata Metadata => new("ResourceMonitor", "시스템 리소스 모니터 — monitor 뒤에 cpu · mem · disk", "1.0", "AX");

    private const string Unknown = "알 수 없음";

    public async Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Wants matches in both directions. An empty query matches every part, "m" matches mem,
        // and text such as "disk c" still matches disk because it starts with the part.
        var q = query.Trim().ToLowerInvariant();
        // 빈 입력은 전부, 그 밖에는 앞부분이 맞는 항목만 ("m" → mem)
        bool Wants(string part) => part.StartsWith(q) || q.StartsWith(part);

        var items = new List<LauncherItem>();
        if (Wants("cpu"))  items.Add(Line(await ReadCpuAsync(ct), "\uE9D9"));
        if (Wants("mem"))  items.Add(Line(ReadMemory(), "\uE950"));
        if (Wants("disk")) items.AddRange(ReadDisks().Select(l => Line(l, "\uEDA2")));
        // Process rows appear only for an empty query and never for a filter word.
        if (q.Length == 0) items.AddRange(ReadTopProcesses().Select(l => Line(l, "\uE9F5")));

        // Reached for text that matches none of the three words, e.g. "net".
        if (items.Count == 0)
            items.Add(new LauncherItem($"'{q}' 항목이 없습니다", "monitor cpu  ·  monitor mem  ·  monitor disk", Icon: "\uE946"));
        return items;
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only rows built by Line carry a string. The no-match hint has no Data and is ignored.
        if (item.Data is string line) CopyLine(line);
        return Task.CompletedTask;
    }

    private static void CopyLine(string line)
    {
        // Clipboard errors are logged as warnings and swallowed.
        try { System.Windows.Clipboard.SetText(line); }
        catch (Exception ex) { LogService.Warn($"클립보드 복사 실패: {ex.Message}"); }
    }

    private static LauncherItem Line(string line, string glyph) => new(line, "Enter로 복사", Icon: glyph, Data: line);

    /// <summary>GetSystemTimes를 약 250ms 간격으로 두 번 읽어 사용률 계산.</summary>
    private static async Task<string> ReadCpuAsync(CancellationToken ct)
    {
        var cores = $"{Environment.ProcessorCount}코어";
        try
        {
            if (!GetSystemTimes(out var idle1, out var kernel1, out var user1)) return $"CPU {Unknown}  ·  {cores}";
            // Cancellation during this wait leaves the method as an exception, because the catch
            // below excludes OperationCanceledException.
            await Task.Delay(250, ct);
            if (!GetSystemTimes(out var idle2, out var kernel2, out var user2)) return $"CPU {Unknown}  ·  {cores}";

            // 커널 시간에 유휴 시간이 포함된다
            long total = (kernel2 - kernel1) + (user2 - user1);
            // Busy share is total minus idle, over total. For example, a kernel delta of 600
            // (including an idle delta of 500) plus a user delta of 400 gives a total of 1000, and
            // (1000 - 500) * 100 / 1000 = 50%. A zero total, from two identical samples, reports
            // 0%.
            double used = total > 0 ? (total - (idle2 - idle1)) * 100.0 / total : 0;
            return $"CPU {used:0}%  ·  {cores}";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogService.Debug($"CPU 사용률 조회 실패: {ex.Message}");
            return $"CPU {Unknown}  ·  {cores}";
        }
    }

    private static string ReadMemory()
    {
        try
        {
            // dwLength must hold the struct size before the call, because GlobalMemoryStatusEx
            // requires it.
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            // A zero total counts as unknown, so the percentage below never divides by zero.
            if (!GlobalMemoryStatusEx(ref m) || m.ullTotalPhys == 0) return $"메모리 {Unknown}";
            var used = m.ullTotalPhys - m.ullAvailPhys;
            // The percentage is an integer and truncates: 6 GB used of 16 GB shows 37%.
            return $"메모리 {Gb(used)} / {Gb(m.ullTotalPhys)} GB ({used * 100 / m.ullTotalPhys}%)";
        }
        catch (Exception ex)
        {
            LogService.Debug($"메모리 조회 실패: {ex.Message}");
            return $"메모리 {Unknown}";
        }
    }

    private static List<string> ReadDisks()
    {
        try
        {
            // Only fixed drives that report ready are listed. Removable and network drives are
            // skipped.
            return DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .Select(d =>
                {
                    // 드라이브 하나를 못 읽어도 나머지는 표시
                    try
                    {
                        // Used space is total size minus TotalFreeSpace, which counts all free
                        // space regardless of per-user quota.
                        ulong total = (ulong)d.TotalSize, used = total - (ulong)d.TotalFreeSpace;
                        return $"디스크 {d.Name}  {Gb(used)} / {Gb(total)} GB ({(total > 0 ? used * 100 / total : 0)}%)";
                    }
                    catch { return $"디스크 {d.Name}  {Unknown}"; }
                })
                .ToList();
        }
        catch (Exception ex)
        {
            LogService.Debug($"디스크 조회 실패: {ex.Message}");
            // If enumerating the drives fails as a whole, a single unknown row replaces the list.
            return [$"디스크 {Unknown}"];
        }
    }

    private static List<string> ReadTopProcesses()
    {
        try
        {
            // A process whose name or working set cannot be read becomes an empty-named tuple and
            // is filtered out before sorting. Every Process object from this array is disposed in
            // the finally block, including those whose reads failed.
            var procs = Process.GetProcesses();
            try
            {
                // 조회 중 종료됐거나 접근할 수 없는 프로세스는 건너뛴다
                return procs
                    .Select(p => { try { return (Name: p.ProcessName, Bytes: p.WorkingSet64); } catch { return (Name: "", Bytes: 0L); } })
                    .Where(p => p.Name.Length > 0)
                    .OrderByDescending(p => p.Bytes)
                    .Take(5)
                    .Select(p => $"{p.Name}  {p.Bytes / 1024 / 1024} MB")
                    .ToList();
            }
            finally
            {
                foreach (var p in procs) p.Dispose();
            }
        }
        catch (Exception ex)
        {
            // A failure to enumerate processes yields one unknown row instead of an exception.
            LogService.Debug($"프로세스 조회 실패: {ex.Message}");
            return [$"프로세스 {Unknown}"];
        }
    }

    /// <summary>
    /// Converts bytes to gibibytes with one decimal: 8,589,934,592 bytes shows 8.0.
    /// </summary>
    private static string Gb(ulong bytes) => (bytes / 1024d / 1024 / 1024).ToString("0.0");

    // ── WinAPI ───────────────────────────────────────────────────────────────

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    /// <summary>
    /// Field order and types must match the native MEMORYSTATUSEX layout, because the call fills it
    /// by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint  dwLength;
        public uint  dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }
}
