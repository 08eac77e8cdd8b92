/*
 * Moves and resizes the window that was active before the launcher opened, placing it on a half,
 * quarter, centre or maximized position within its monitor's work area. GetItemsAsync filters the
 * ten layouts and stores the layout key in each item's Data. ExecuteAsync takes the window handle
 * from WindowTracker and restores the window if it is maximized or minimized. It then reads the
 * nearest monitor's work area and the window's current size, and applies the rectangle from
 * SnapRect with SetWindowPos. The work area excludes the taskbar, so snapped windows leave it
 * uncovered.
 */
using System.Runtime.InteropServices;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers;

/// <summary>
/// snap — 런처를 열기 전 활성 창을 모니터 작업 영역의 절반·1/4·전체·가운데로 배치
/// </summary>
public class SnapHandler : IActionHandler
{
    public string Prefix => "snap";
    public PluginMetadata Metadata => new("WindowSnap", "창 분할 레이아웃 — snap 뒤에 위치 입력", "1.0", "AX");

    /// <summary>
    /// Key is what ExecuteAsync and SnapRect switch on. Title is the shown name and is also
    /// searched.
    /// </summary>
    private static readonly (string Key, string Title, string Glyph)[] Layouts =
    [
        ("left",   "왼쪽 절반",       "\uE8A0"),
        ("right",  "오른쪽 절반",     "\uE8A0"),
        ("top",    "위쪽 절반",       "\uE8A0"),
        ("bottom", "아래쪽 절반",     "\uE8A0"),
        ("tl",     "왼쪽 위 1/4",     "\uE8A9"),
        ("tr",     "오른쪽 위 1/4",   "\uE8A9"),
        ("bl",     "왼쪽 아래 1/4",   "\uE8A9"),
        ("br",     "오른쪽 아래 1/4", "\uE8A9"),
        ("full",   "전체 화면 (최대화)", "\uE740"),
        ("center", "가운데 정렬",     "\uE8E3"),
    ];

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // 위치 키의 앞부분이나 한글 제목의 일부로 거른다 ("t" → top, tl, tr)
        var q = query.Trim();
        // An empty query keeps all ten layouts, because every key starts with the empty string.
        var items = Layouts
            .Where(l => l.Key.StartsWith(q, StringComparison.OrdinalIgnoreCase) || l.Title.Contains(q))
            .Select(l => new LauncherItem(l.Title, $"snap {l.Key}  ·  이전 창을 이 위치로 배치", Icon: l.Glyph, Data: l.Key))
            .ToList();

        // This hint has no Data, so executing it does nothing.
        if (items.Count == 0)
            items.Add(new LauncherItem($"'{q}' 위치를 알 수 없습니다",
                "left · right · top · bottom · tl · tr · bl · br · full · center", Icon: "\uE946"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is not string key) return Task.CompletedTask;

        var hwnd = WindowTracker.PreviousWindow;
        // A zero handle, or one whose window has since closed, gets a notification instead of a
        // move.
        if (hwnd == 0 || !IsWindow(hwnd))
        {
            NotificationService.Notify("창 스냅", "배치할 창이 없습니다");
            return Task.CompletedTask;
        }

        // Maximizing needs no geometry, so it returns before the restore and the monitor lookup.
        if (key == "full")
        {
            ShowWindow(hwnd, SW_MAXIMIZE);
            return Task.CompletedTask;
        }

        // 최대화·최소화 상태에서는 위치를 바꿀 수 없으므로 먼저 원래 크기로
        if (IsZoomed(hwnd) || IsIconic(hwnd))
            ShowWindow(hwnd, SW_RESTORE);

        // cbSize must be set before GetMonitorInfo fills the struct.
        var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        // The window rectangle is read after the restore above, so center keeps the restored size,
        // not the maximized one.
        if (!GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref mi) || !GetWindowRect(hwnd, out var current))
        {
            LogService.Warn("창 스냅: 모니터 정보를 읽을 수 없습니다");
            return Task.CompletedTask;
        }

        var r = SnapRect(key, mi.rcWork, current.right - current.left, current.bottom - current.top);
        // SetWindowPos takes width and height, not right and bottom. NOZORDER keeps the stacking
        // order and NOACTIVATE leaves activation unchanged.
        SetWindowPos(hwnd, 0, r.left, r.top, r.right - r.left, r.bottom - r.top, SWP_NOZORDER | SWP_NOACTIVATE);
        return Task.CompletedTask;
    }

    /// <summary>작업 영역 안에서 위치 키가 가리키는 사각형 (center는 현재 크기 유지).</summary>
    private static RECT SnapRect(string key, RECT work, int width, int height)
    {
        // Halves use integer division, so an odd size gives the extra pixel to the right or bottom
        // part. For example, with left 0 and right 1921, midX is 960: the left half is 960 wide
        // and the right half is 961.
        int w = work.right - work.left, h = work.bottom - work.top;
        int midX = work.left + w / 2, midY = work.top + h / 2;
        // center keeps the window's size and offsets it by half the leftover space. A 1000×600
        // window in a 1920×1040 area at 0,0 lands at 460,220. A window larger than the area
        // overhangs evenly on both sides. An unknown key returns the whole work area.
        return key switch
        {
            "left"   => new RECT(work.left, work.top, midX, work.bottom),
            "right"  => new RECT(midX, work.top, work.right, work.bottom),
            "top"    => new RECT(work.left, work.top, work.right, midY),
            "bottom" => new RECT(work.left, midY, work.right, work.bottom),
            "tl"     => new RECT(work.left, work.top, midX, midY),
            "tr"     => new RECT(midX, work.top, work.right, midY),
            "bl"     => new RECT(work.left, midY, midX, work.bottom),
            "br"     => new RECT(midX, midY, work.right, work.bottom),
            "center" => new RECT(work.left + (w - width) / 2, work.top + (h - height) / 2,
                                 work.left + (w - width) / 2 + width, work.top + (h - height) / 2 + height),
            _        => work,
        };
    }

    // ── WinAPI ───────────────────────────────────────────────────────────────

    private const int  SW_MAXIMIZE              = 3;
    private const int  SW_RESTORE               = 9;
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const uint SWP_NOZORDER             = 0x0004;
    private const uint SWP_NOACTIVATE           = 0x0010;

    [DllImport("user32.dll")] private static extern bool IsWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool IsZoomed(nint hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd, out RECT lpRect);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hWnd, uint dwFlags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

    /// <summary>
    /// Four sequential ints match the native RECT, so this struct can be filled by GetWindowRect
    /// and embedded in MONITORINFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private record struct RECT(int left, int top, int right, int bottom);

    /// <summary>
    /// Field order matches the native MONITORINFO. rcWork is the only rectangle this class reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int  cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }
}
