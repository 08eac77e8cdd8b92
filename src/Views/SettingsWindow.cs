using System.Windows;
using PrideVio.ViewModels;

namespace PrideVio.Views;

public class SettingsWindow : Window
{
    public SettingsWindow(SettingsViewModel vm, Action<string> onThemeChanged, Action onThemeRevert) => throw new NotImplementedException();

    public Action<bool>? SuspendHotkeyCallback { get; set; }
}
