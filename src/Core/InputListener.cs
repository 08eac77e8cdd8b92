namespace PrideVio.Core;

public class InputListener : IDisposable
{
    public event EventHandler? HotkeyTriggered;
    public event EventHandler? CaptureHotkeyTriggered;
    public event EventHandler? HookFailed;

    public Func<int, bool>? KeyFilter { get; set; }
    public bool SuspendHotkey { get; set; }

    public void UpdateHotkey(string hotkey) => throw new NotImplementedException();

    public void UpdateCaptureHotkey(string hotkey, bool enabled) => throw new NotImplementedException();

    public void Start() => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
