using System.Runtime.InteropServices;
using PrideVio.Services;

namespace PrideVio.Core;

/// <summary>
/// 저수준 키보드 훅(WH_KEYBOARD_LL)으로 전역 단축키를 감지하고, 모든 키를 KeyFilter에 먼저 넘깁니다.
/// 훅은 Start를 부른 스레드(UI 스레드)의 메시지 루프에서 돌아갑니다.
/// </summary>
public class InputListener : IDisposable
{
    public event EventHandler? HotkeyTriggered;
    public event EventHandler? CaptureHotkeyTriggered;
    public event EventHandler? HookFailed;

    /// <summary>가상 키 코드를 받아 true를 돌려주면 그 키를 삼킵니다.</summary>
    public Func<int, bool>? KeyFilter { get; set; }
    /// <summary>true인 동안 단축키가 발동하지 않습니다 (설정 창이 새 단축키를 입력받는 중).</summary>
    public bool SuspendHotkey { get; set; }

    [Flags]
    private enum Modifiers { None = 0, Ctrl = 1, Alt = 2, Shift = 4, Win = 8 }

    // A class, so the hook thread always reads a whole hotkey while the settings replace it.
    private sealed record Hotkey(Modifiers Modifiers, int Key);

    private Hotkey? _hotkey;
    private Hotkey? _captureHotkey;
    private bool _captureEnabled;

    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const uint LLKHF_INJECTED = 0x10;
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;

    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandle(string? lpModuleName);

    private nint _hook;
    // Kept in a field so the delegate outlives the native hook that calls it.
    private LowLevelKeyboardProc? _proc;

    public void UpdateHotkey(string hotkey)
    {
        if (TryParse(hotkey, out var parsed)) _hotkey = parsed;
        else LogService.Warn($"단축키 해석 실패, 이전 단축키 유지: {hotkey}");
    }

    public void UpdateCaptureHotkey(string hotkey, bool enabled)
    {
        _captureEnabled = enabled;
        if (TryParse(hotkey, out var parsed)) _captureHotkey = parsed;
        else LogService.Warn($"캡처 단축키 해석 실패, 이전 단축키 유지: {hotkey}");
    }

    public void Start()
    {
        if (_hook != 0) return;
        _proc = HookCallback;
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
        if (_hook == 0)
        {
            LogService.Error($"키보드 훅 설치 실패 (오류 {Marshal.GetLastWin32Error()})");
            Raise(HookFailed);
        }
    }

    public void Dispose()
    {
        // App disposes twice on exit from the tray; the second call finds no hook.
        if (_hook == 0) return;
        UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    /// <summary>"Ctrl+Shift+K", "Alt+Space", "Win+Z", "PrintScreen": modifiers, then one WinForms Keys name.</summary>
    private static bool TryParse(string text, out Hotkey? hotkey)
    {
        hotkey = null;
        var parts = (text ?? "").Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;

        var modifiers = Modifiers.None;
        foreach (var part in parts[..^1])
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": modifiers |= Modifiers.Ctrl; break;
                case "alt": modifiers |= Modifiers.Alt; break;
                case "shift": modifiers |= Modifiers.Shift; break;
                case "win": modifiers |= Modifiers.Win; break;
                default: return false;
            }
        }

        // Modifier flags such as Keys.Control are not keys of their own.
        if (!Enum.TryParse<System.Windows.Forms.Keys>(parts[^1], true, out var key)
            || key == System.Windows.Forms.Keys.None
            || (key & System.Windows.Forms.Keys.Modifiers) != 0)
            return false;

        hotkey = new Hotkey(modifiers, (int)key);
        return true;
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN))
        {
            var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            if ((info.flags & LLKHF_INJECTED) == 0)
            {
                var vk = (int)info.vkCode;
                if (Filter(vk)) return 1;

                if (!SuspendHotkey)
                {
                    if (Matches(_hotkey, vk)) { Raise(HotkeyTriggered); return 1; }
                    if (_captureEnabled && Matches(_captureHotkey, vk)) { Raise(CaptureHotkeyTriggered); return 1; }
                }
            }
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private bool Filter(int vk)
    {
        // An exception must not leave the hook callback, or the process goes down.
        try { return KeyFilter?.Invoke(vk) == true; }
        catch (Exception ex)
        {
            LogService.Error($"키 필터 오류: {ex.Message}");
            return false;
        }
    }

    private static bool Matches(Hotkey? hotkey, int vk)
        => hotkey is not null && hotkey.Key == vk && CurrentModifiers() == hotkey.Modifiers;

    private static Modifiers CurrentModifiers()
    {
        var m = Modifiers.None;
        if (IsDown(VK_CONTROL)) m |= Modifiers.Ctrl;
        if (IsDown(VK_MENU)) m |= Modifiers.Alt;
        if (IsDown(VK_SHIFT)) m |= Modifiers.Shift;
        if (IsDown(VK_LWIN) || IsDown(VK_RWIN)) m |= Modifiers.Win;
        return m;
    }

    private static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    // Handlers run on the thread pool, so the hook returns at once.
    private void Raise(EventHandler? handler)
    {
        if (handler is not null)
            ThreadPool.QueueUserWorkItem(_ => handler(this, EventArgs.Empty));
    }
}
