/*
 * Captures the whole virtual screen, the window that was active before the launcher opened, a
 * scrolled window joined into one tall image, or a dragged region, then puts the image on the
 * clipboard and shows a notice. GetItemsAsync offers the four modes as launcher items whose Data
 * is the mode string. ExecuteAsync waits briefly and hands that mode to CaptureDirectAsync, which
 * picks the capture method and turns any exception into a log entry and a failure notice. The
 * window and scroll modes act on WindowTracker.PreviousWindow. Scroll capture gathers frames,
 * stops when AreSimilar sees no change, and places them with StitchFrames and FindOverlap; every
 * successful path ends in CopyToClipboard on the WPF dispatcher.
 */
using PrideVio.SDK;
using PrideVio.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PrideVio.Handlers;

/// <summary>
/// 화면 캡처를 직접 수행합니다.
///   cap screen   — 전체 화면(모든 모니터) 캡처
///   cap window   — 포그라운드 창 캡처
///   cap scroll   — 포그라운드 창을 끝까지 스크롤하며 캡처 후 이어붙임
///   cap region   — 마우스로 드래그해 영역 선택
/// 캡처 결과는 클립보드에 복사되고,
/// 완료 시 알림을 표시합니다.
/// </summary>
public class ScreenCaptureHandler : IActionHandler
{
    /// <summary>
    /// Read again on every access of Prefix and ScrollDelayMs, so changed settings take effect
    /// without building a new handler.
    /// </summary>
    private readonly SettingsService _settings;

    public ScreenCaptureHandler(SettingsService settings) => _settings = settings;

    /// <summary>
    /// A blank or whitespace prefix falls back to "cap"; any other value is trimmed, so " shot "
    /// becomes "shot".
    /// </summary>
    public string Prefix => string.IsNullOrWhiteSpace(_settings.Settings.ScreenCapture.Prefix)
        ? "cap"
        : _settings.Settings.ScreenCapture.Prefix.Trim();

    public PluginMetadata Metadata => new("ScreenCapture", "화면 캡처 — cap screen/window/scroll/region", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // The query is lowercased, then matched against Mode by prefix and against Title by
        // substring, so "sc" lists both screen and scroll. An empty query lists all four options
        // in their declared order.
        var q = query.Trim().ToLowerInvariant();
        var saveHint = "클립보드에 복사";

        var filtered = string.IsNullOrWhiteSpace(q)
            ? _options
            : _options.Where(o => o.Mode.StartsWith(q) || o.Title.Contains(q));

        var results = filtered.Select(o => new LauncherItem(
            Title: o.Title,
            Subtitle: $"{o.Desc}  ·  {saveHint}",
            Data: o.Mode,
            IconGlyph: "\uE722")).ToList();

        // When nothing matches, one hint item is returned that is built without a Data value, so
        // ExecuteAsync has no mode to run for it.
        if (!results.Any())
            results.Add(new LauncherItem(
                Title: "알 수 없는 캡처 모드: " + q,
                Subtitle: "screen / window / scroll / region",
                IconGlyph: "\uE7BA"));

        return Task.FromResult<IEnumerable<LauncherItem>>(results);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Data that is not a string returns quietly. A cancellation during the delay throws out of
        // this method, because it sits outside CaptureDirectAsync's try.
        if (item.Data is not string mode) return;
        // 런처 창이 먼저 숨겨지도록 잠깐 대기
        await Task.Delay(150, ct);
        await CaptureDirectAsync(mode, ct);
    }

    /// <summary>글로벌 캡처 단축키(App) 등 외부에서 직접 호출</summary>
    public async Task CaptureDirectAsync(string mode, CancellationToken ct = default)
    {
        // Every exception is caught here, including a cancellation raised inside scroll or region
        // capture, and each ends in the same "캡처 실패" notice. A mode string matching no case does
        // nothing and shows no notice.
        try
        {
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            switch (mode)
            {
                case "screen": await CaptureScreenAsync(timestamp); break;
                case "window": await CaptureWindowAsync(timestamp); break;
                case "scroll": await CaptureScrollAsync(timestamp, ct); break;
                case "region": await CaptureRegionAsync(timestamp, ct); break;
            }
        }
        catch (Exception ex)
        {
            LogService.Error($"캡처 실패: {ex.Message}");
            NotificationService.Notify("PrideVio", $"캡처 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// A floor of 50 ms: a setting of 0 or below becomes 50, while 300 stays 300.
    /// </summary>
    internal int ScrollDelayMs => Math.Max(50, _settings.Settings.ScreenCapture.ScrollDelayMs);

    // ── 캡처 구현 ────────────────────────────────────────────────────────────

    private async Task CaptureScreenAsync(string timestamp)
    {
        // The origin can be negative when a monitor sits left of or above the primary one; copying
        // from bounds.X, bounds.Y to 0, 0 maps that corner to the bitmap's top-left.
        var bounds = GetAllScreenBounds();

        using var bmp = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size, CopyPixelOperation.SourceCopy);
        CopyToClipboard(bmp);
        await Task.Delay(10);
        NotificationService.Notify("화면 캡처 완료", "클립보드에 복사되었습니다");
    }

    private async Task CaptureWindowAsync(string timestamp)
    {
        // IsWindow rejects a handle whose window has been closed since it was recorded.
        var hwnd = WindowTracker.PreviousWindow;
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            NotificationService.Notify("PrideVio", "캡처할 창이 없습니다. 런처 호출 전 창을 확인하세요.");
            return;
        }

        // 창 복원
        ShowWindow(hwnd, SW_RESTORE);
        // Gives the restored window time to settle before its rectangle is read.
        await Task.Delay(100);

        if (!GetWindowRect(hwnd, out var rect)) return;
        int w = rect.right  - rect.left;
        int h = rect.bottom - rect.top;
        // An empty or inverted rectangle ends the capture without a notice.
        if (w <= 0 || h <= 0) return;

        using var bmp = CaptureWindow(hwnd, w, h, rect);
        CopyToClipboard(bmp);
        NotificationService.Notify("창 캡처 완료", "클립보드에 복사되었습니다");
    }

    private async Task CaptureScrollAsync(string timestamp, CancellationToken ct)
    {
        var hwnd = WindowTracker.PreviousWindow;
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            NotificationService.Notify("PrideVio", "캡처할 창이 없습니다.");
            return;
        }

        // 창 복원 및 포커스
        ShowWindow(hwnd, SW_RESTORE);
        // The fallback path in CaptureWindow copies visible screen pixels, so the target needs to
        // be on top for those pixels to be its own.
        SetForegroundWindow(hwnd);
        await Task.Delay(200, ct);

        if (!GetWindowRect(hwnd, out var rect)) return;
        int w = rect.right  - rect.left;
        int h = rect.bottom - rect.top;
        if (w <= 0 || h <= 0) return;

        // 스크롤 가능한 자식 창 탐색
        var scrollTarget = FindScrollableChild(hwnd);

        // 현재 화면 캡처
        var frames = new List<Bitmap>();
        // The first frame is taken before any scrolling. Every later frame reuses this w and h;
        // only its screen position is taken from the new rectangle.
        frames.Add(CaptureWindow(hwnd, w, h, rect));

        // At most 14 scroll steps, so at most 15 frames reach StitchFrames.
        const int maxFrames = 14; // 최대 캡처 횟수

        try
        {
            for (int i = 0; i < maxFrames; i++)
            {
                // A cancellation throws from here; the frames are still released by the finally
                // block.
                ct.ThrowIfCancellationRequested();

                // VK_NEXT(Page Down) 또는 스크롤
                if (scrollTarget != IntPtr.Zero)
                    SendMessage(scrollTarget, WM_VSCROLL, (IntPtr)SB_PAGEDOWN, IntPtr.Zero);
                else
                    SendPageDown(hwnd);

                // Waits for the scrolled content to render before it is captured.
                await Task.Delay(ScrollDelayMs, ct);

                // Scrolling goes to the first scrollable child found, or else as Page Down key
                // messages to the top window.
                if (!GetWindowRect(hwnd, out var newRect)) break;
                var next = CaptureWindow(hwnd, w, h, newRect);

                // 이전 프레임과 비교 → 더 이상 스크롤되지 않으면 중단
                if (frames.Count > 0 && AreSimilar(frames[^1], next))
                {
                    // When the new frame's bottom band matches the last stored frame, the page did
                    // not move, so the duplicate frame is dropped and the loop ends.
                    next.Dispose();
                    break;
                }
                frames.Add(next);
            }

            // StitchFrames returns a new bitmap, so disposing the source frames afterwards leaves
            // it intact.
            using var stitched = StitchFrames(frames, h);
            CopyToClipboard(stitched);
            NotificationService.Notify("스크롤 캡처 완료", $"{stitched.Height}px  ·  클립보드에 복사되었습니다");
        }
        finally
        {
            // The source frames are released here, after stitching has drawn them into the
            // result, and also when the capture is cancelled or fails part way.
            foreach (var f in frames) f.Dispose();
        }
    }

    // ── 캡처 헬퍼 ────────────────────────────────────────────────────────────

    private static Bitmap CaptureWindow(IntPtr hwnd, int w, int h, RECT rect)
    {
        // The caller owns the returned bitmap. Flag 2 asks PrintWindow to render the window's full
        // content even where other windows cover it.
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        var hdc = g.GetHdc();
        bool captured = PrintWindow(hwnd, hdc, 2); // PW_RENDERFULLCONTENT
        // The device context is released before the Graphics object is used again by the
        // CopyFromScreen fallback.
        g.ReleaseHdc(hdc);
        if (!captured)
            g.CopyFromScreen(rect.left, rect.top, 0, 0, new System.Drawing.Size(w, h), CopyPixelOperation.SourceCopy);
        return bmp;
    }

    /// <summary>모든 모니터를 포함하는 가상 화면 영역</summary>
    private static System.Drawing.Rectangle GetAllScreenBounds()
    {
        // Union of all monitors: with one at (0,0) sized 1920×1080 and one at (-1280,0) sized
        // 1280×1024, left is -1280 and right is 1920, giving 3200×1080.
        var screens = System.Windows.Forms.Screen.AllScreens;
        int left   = screens.Min(s => s.Bounds.X);
        int top    = screens.Min(s => s.Bounds.Y);
        int right  = screens.Max(s => s.Bounds.Right);
        int bottom = screens.Max(s => s.Bounds.Bottom);
        return new System.Drawing.Rectangle(left, top, right - left, bottom - top);
    }

    /// <summary>브라우저/에디터/Office 창 내부의 스크롤 가능한 자식 핸들 반환 (없으면 Zero)</summary>
    private static IntPtr FindScrollableChild(IntPtr hwnd)
    {
        // Class names are tried in this order and the first hit wins; FindWindowEx with a parent
        // searches only direct children.
        string[] targets = ["Internet Explorer_Server", "Chrome_RenderWidgetHostHWND",
                             "MozillaWindowClass", "RichEdit20W", "RICHEDIT50W",
                             "TextBox", "EDIT"];
        foreach (var cls in targets)
        {
            var child = FindWindowEx(hwnd, IntPtr.Zero, cls, null);
            if (child != IntPtr.Zero) return child;
        }
        return IntPtr.Zero;
    }

    private static void SendPageDown(IntPtr hwnd)
    {
        // Sent to the top-level window itself, not to any focused child inside it.
        SendMessage(hwnd, WM_KEYDOWN, (IntPtr)VK_NEXT, IntPtr.Zero);
        SendMessage(hwnd, WM_KEYUP, (IntPtr)VK_NEXT, IntPtr.Zero);
    }

    // 두 비트맵이 거의 같으면 (스크롤이 더 이상 안 됨) true
    private static unsafe bool AreSimilar(Bitmap a, Bitmap b)
    {
        // Frames of different size count as different, so scrolling continues.
        if (a.Width != b.Width || a.Height != b.Height) return false;
        // 하단 20%를 샘플링해 비교
        int startY   = (int)(a.Height * 0.8);
        // The bottom 20% is compared: at height 1000, startY is 800 and the band is 200 rows.
        var rectA    = new System.Drawing.Rectangle(0, startY, a.Width, a.Height - startY);
        var rectB    = new System.Drawing.Rectangle(0, startY, b.Width, b.Height - startY);
        var dataA    = a.LockBits(rectA, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var dataB    = b.LockBits(rectB, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            int same = 0, total = 0;
            int stride = dataA.Stride;
            int pw = a.Width;
            int ph = a.Height - startY;
            // Samples every 16th column and every 8th row of the band. At width 1000 that is x =
            // 0…992 (63 columns); for 200 rows it is 25 rows. A's stride is used for both, since
            // both are locked with the same width and format.
            int cols  = pw / 16 + 1;
            int rows  = ph / 8 + 1;
            byte* pA = (byte*)dataA.Scan0;
            byte* pB = (byte*)dataB.Scan0;
            for (int row = 0; row < rows; row++)
            {
                int y = row * 8;
                if (y >= ph) break;
                for (int col = 0; col < cols; col++)
                {
                    int x = col * 16;
                    if (x >= pw) break;
                    int offset = y * stride + x * 4;
                    // In 32bppArgb memory the bytes run B, G, R, A, so alpha is ignored; each
                    // colour channel must differ by less than 5.
                    if (Math.Abs(pA[offset]   - pB[offset])   < 5
                     && Math.Abs(pA[offset+1] - pB[offset+1]) < 5
                     && Math.Abs(pA[offset+2] - pB[offset+2]) < 5)
                        same++;
                    total++;
                }
            }
            // The frames count as similar when more than 97% of the sampled points match.
            return total > 0 && (double)same / total > 0.97;
        }
        finally
        {
            a.UnlockBits(dataA);
            b.UnlockBits(dataB);
        }
    }

    /// <summary>중복 영역을 제거하며 프레임을 세로로 이어붙임</summary>
    private static Bitmap StitchFrames(List<Bitmap> frames, int windowHeight)
    {
        // No frames gives a 1×1 bitmap. One frame is copied, so the caller can still dispose the
        // source.
        if (frames.Count == 0) return new Bitmap(1, 1);
        if (frames.Count == 1) return new Bitmap(frames[0]);

        int w          = frames[0].Width;
        int[] yOffsets = new int[frames.Count];
        yOffsets[0]    = 0;
        // Each next frame starts `overlap` rows above the current end and adds windowHeight −
        // overlap rows. With h = 800 and an overlap of 200, frame 1 starts at 600 and the height
        // grows to 1400; an overlap of 0 appends it straight after the previous frame.
        int totalH     = windowHeight;

        for (int i = 1; i < frames.Count; i++)
        {
            int overlap = FindOverlap(frames[i - 1], frames[i]);
            int newH    = windowHeight - overlap;
            if (newH <= 0) newH = windowHeight / 4;
            yOffsets[i] = totalH - overlap;
            totalH += newH;
        }

        var result = new Bitmap(w, totalH, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(result);
        for (int i = 0; i < frames.Count; i++)
        {
            // Every frame is drawn at full height, so a later frame paints over the overlapping
            // rows of the frame before it.
            g.DrawImage(frames[i], 0, yOffsets[i], w, windowHeight);
        }
        return result;
    }

    /// <summary>prev 하단부와 next 상단부가 겹치는 픽셀 수를 탐색</summary>
    private static unsafe int FindOverlap(Bitmap prev, Bitmap next)
    {
        // Frames under 8 px wide or high report no overlap. The search goes no higher than half of
        // prev's height.
        int w     = Math.Min(prev.Width, next.Width);
        int h     = prev.Height;
        int maxOverlap = h / 2; // 최대 절반까지만 탐색
        if (h < 8 || w < 8) return 0;

        var dataP = prev.LockBits(new System.Drawing.Rectangle(0, 0, prev.Width, prev.Height),
                                  ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        // Only row 0 of next is read, so only its top rows are locked.
        var dataN = next.LockBits(new System.Drawing.Rectangle(0, 0, next.Width, Math.Min(next.Height, maxOverlap)),
                                  ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            int stride = dataP.Stride;
            int best   = 0;

            // 큰 겹침부터 시도 (maxOverlap→4씩 줄임)
            for (int overlap = maxOverlap; overlap > 4; overlap -= 4)
            {
                int matched = 0, total = 0;
                // Overlaps are tried from the largest down in steps of 4 while above 4 (for h =
                // 800: 400, 396, …, 8), so the first accepted value is the largest. Each try
                // compares a single row: prev's row h − overlap against next's row 0.
                int pRow = h - overlap;
                if (pRow < 0) continue;

                byte* pp = (byte*)dataP.Scan0;
                byte* pn = (byte*)dataN.Scan0;
                int step = 20;

                for (int x = 0; x < w; x += step)
                {
                    int oP = pRow   * stride + x * 4;
                    int oN = 0      * stride + x * 4;
                    // Skips sample offsets that would fall outside either locked region.
                    if (oP + 2 >= dataP.Height * stride || oN + 2 >= dataN.Height * stride) continue;

                    if (Math.Abs(pp[oP]   - pn[oN])   < 8
                     && Math.Abs(pp[oP+1] - pn[oN+1]) < 8
                     && Math.Abs(pp[oP+2] - pn[oN+2]) < 8)
                        matched++;
                    total++;
                }

                // Accepted when more than 85% of the samples, taken every 20 px, match within 8
                // per channel.
                if (total > 0 && (double)matched / total > 0.85)
                {
                    best = overlap;
                    break;
                }
            }
            // Returns 0 when no overlap is accepted, which makes StitchFrames append the frame
            // without overlap.
            return best;
        }
        finally
        {
            prev.UnlockBits(dataP);
            next.UnlockBits(dataN);
        }
    }

    private async Task CaptureRegionAsync(string timestamp, CancellationToken ct)
    {
        // 가상 화면 전체를 bitmap으로 캡처 → 선택창 표시 → 선택 영역 잘라내기
        var bounds = GetAllScreenBounds();
        // The screen is captured before the selection window opens, so the window does not appear
        // in the image and the user drags over a frozen picture.
        using var fullBmp = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(fullBmp))
            g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size, CopyPixelOperation.SourceCopy);

        // Stays null if Application.Current is null, because the dialog is then never shown; that
        // case ends in the cancellation notice.
        System.Drawing.Rectangle? selected = null;

        // RegionSelectWindow: 캡처한 화면을 배경으로 드래그 선택
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Invoke blocks until the dialog closes. The selection is used below as a source
            // rectangle in fullBmp's pixels, so it must be relative to the bitmap's top-left, not
            // in screen coordinates.
            var selWin = new Views.RegionSelectWindow(fullBmp, bounds);
            selWin.ShowDialog();
            selected = selWin.SelectedRect;
        });

        // A selection under 4 px in either direction is treated as cancelled.
        if (selected == null || selected.Value.Width < 4 || selected.Value.Height < 4)
        {
            NotificationService.Notify("PrideVio", "영역 선택이 취소되었습니다.");
            return;
        }

        var sel  = selected.Value;
        using var crop = new Bitmap(sel.Width, sel.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(crop))
            g.DrawImage(fullBmp, new System.Drawing.Rectangle(0, 0, sel.Width, sel.Height),
                        sel, GraphicsUnit.Pixel);

        CopyToClipboard(crop);
        NotificationService.Notify("영역 캡처 완료", $"{sel.Width}×{sel.Height}  ·  클립보드에 복사되었습니다");
        // Nothing else in the method awaits; this keeps the async Task signature that
        // CaptureDirectAsync awaits.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Runs on the WPF dispatcher thread. If Application.Current is null, nothing is copied and no
    /// error is raised.
    /// </summary>
    private static void CopyToClipboard(Bitmap bmp)
    {
        try
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // The GDI+ bitmap is converted to a WPF image through a BMP stream.
                using var ms = new MemoryStream();
                bmp.Save(ms, ImageFormat.Bmp);
                ms.Position = 0;
                var src = new BitmapImage();
                src.BeginInit();
                src.StreamSource = ms;
                // OnLoad reads the whole stream during EndInit, so the stream can be disposed when
                // the lambda ends; Freeze makes the image usable from other threads.
                src.CacheOption  = BitmapCacheOption.OnLoad;
                src.EndInit();
                src.Freeze();
                System.Windows.Clipboard.SetImage(src);
            });
        }
        // Rethrown so the caller's "캡처 실패" notice replaces the one that says the image was copied.
        catch (Exception ex) { LogService.Warn($"클립보드 이미지 복사 실패: {ex.Message}"); throw; }
    }

    // ── WinAPI ───────────────────────────────────────────────────────────────

    private const int  SW_RESTORE   = 9;
    /// <summary>
    /// Standard Win32 values: SW_RESTORE restores a minimised or maximised window, VK_NEXT is Page
    /// Down, and WM_VSCROLL with SB_PAGEDOWN scrolls one page down.
    /// </summary>
    private const byte VK_NEXT      = 0x22;
    private const uint WM_VSCROLL   = 0x0115;
    private const uint WM_KEYDOWN   = 0x0100;
    private const uint WM_KEYUP     = 0x0101;
    private const int  SB_PAGEDOWN  = 3;

    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr child, string? className, string? windowText);

    // ── Data ─────────────────────────────────────────────────────────────────

    private static readonly (string Mode, string Title, string Desc)[] _options =
    [
        ("screen", "전체 화면 캡처",  "모든 모니터를 포함한 전체 화면"),
        ("window", "활성 창 캡처",    "런처 호출 전 활성 창만 캡처"),
        ("scroll", "스크롤 캡처",     "활성 창을 끝까지 스크롤하며 페이지 전체 캡처"),
        ("region", "영역 선택 캡처",  "마우스로 드래그하여 원하는 영역만 캡처"),
    ];

    /// <summary>
    /// Matches the Win32 RECT layout; right and bottom lie just past the edge, so width is right −
    /// left.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int left, top, right, bottom; }
}
