using System.Runtime.InteropServices;

namespace PrideVio.Services;

/// <summary>포그라운드 창 핸들 캡처/추적 서비스 (런처 열기 전 활성 창 저장)</summary>
internal static class WindowTracker
{
    public static nint PreviousWindow { get; private set; } = IntPtr.Zero;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    public static void Capture()
    {
        // A zero handle is ignored so an earlier captured window is not lost when no window has
        // focus.
        var hwnd = GetForegroundWindow();
        if (hwnd != IntPtr.Zero)
            PreviousWindow = hwnd;
    }
}
