using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrideVio.Services;
using PrideVio.ViewModels;

namespace PrideVio.Views;

public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _vm;

    public Action<bool>? SuspendHotkeyCallback { get; set; }

    public SettingsWindow(SettingsViewModel vm, Action<string> onThemeChanged, Action onThemeRevert)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        HotkeyLabel.Text   = L10n.Get("settings_hotkey");
        ThemeTab.Header    = L10n.Get("settings_theme");
        LanguageLabel.Text = L10n.Get("settings_language");

        vm.ThemePreviewRequested += (_, _) => onThemeChanged(vm.SelectedThemeKey);
        Closed += (_, _) =>
        {
            // The hotkey box may still hold focus when the window closes.
            SuspendHotkeyCallback?.Invoke(false);
            // 저장했든 안 했든 닫으면 설정에 저장된 테마를 적용 (미리보기는 되돌림)
            onThemeRevert();
        };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        _vm.Save();
        Close();
    }

    // IsCancel alone closes only a ShowDialog window; this one is shown modeless, and Esc clicks it.
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    // ── 단축키 입력 상자 ──────────────────────────────────

    private void HotkeyBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        => SuspendHotkeyCallback?.Invoke(true);

    private void HotkeyBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        => SuspendHotkeyCallback?.Invoke(false);

    /// <summary>
    /// Writes the pressed combination in the form InputListener parses, e.g. "Ctrl+Shift+K":
    /// modifiers first, then the WinForms Keys name of the key.
    /// </summary>
    private void HotkeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = true;
        // Alt combinations arrive as Key.System and keys typed under the IME as Key.ImeProcessed.
        var key = e.Key switch { Key.System => e.SystemKey, Key.ImeProcessed => e.ImeProcessedKey, _ => e.Key };
        // A modifier alone is not a hotkey; wait for the key pressed with it.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;

        var mods = Keyboard.Modifiers;
        var parts = new List<string>();
        if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(ModifierKeys.Alt))     parts.Add("Alt");
        if (mods.HasFlag(ModifierKeys.Shift))   parts.Add("Shift");
        if (mods.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(((System.Windows.Forms.Keys)KeyInterop.VirtualKeyFromKey(key)).ToString());
        ((TextBox)sender).Text = string.Join("+", parts);
    }

    // ── 테마 ──────────────────────────────────────────────

    private void ThemeCard_Click(object sender, RoutedEventArgs e)
        => _vm.SelectTheme(((ThemeCardModel)((FrameworkElement)sender).DataContext).Key);

    private void PickColor_Click(object sender, RoutedEventArgs e)
        => _vm.PickColor((ColorRowModel)((FrameworkElement)sender).DataContext);

    // ── 바로가기 ──────────────────────────────────────────

    private void BrowseTarget_Click(object sender, RoutedEventArgs e) => _vm.BrowseTarget();

    private void AddShortcut_Click(object sender, RoutedEventArgs e) => _vm.AddShortcut();

    private void RemoveShortcut_Click(object sender, RoutedEventArgs e)
        => _vm.RemoveShortcut((AppShortcutModel)((FrameworkElement)sender).DataContext);

    private void AddBatch_Click(object sender, RoutedEventArgs e) => _vm.AddBatchCommand();

    private void RemoveBatch_Click(object sender, RoutedEventArgs e)
        => _vm.RemoveBatchCommand((BatchCommandModel)((FrameworkElement)sender).DataContext);

    // ── 인덱스 ────────────────────────────────────────────

    private void AddIndexPath_Click(object sender, RoutedEventArgs e)
    {
        _vm.AddIndexPath(IndexPathBox.Text);
        IndexPathBox.Text = "";
    }

    private void BrowseIndexPath_Click(object sender, RoutedEventArgs e) => _vm.BrowseIndexPath();

    private void RemoveIndexPath_Click(object sender, RoutedEventArgs e)
        => _vm.RemoveIndexPath((string)((FrameworkElement)sender).DataContext);

    // ── 스니펫 ────────────────────────────────────────────

    private void AddSnippet_Click(object sender, RoutedEventArgs e) => _vm.AddSnippet();

    private void RemoveSnippet_Click(object sender, RoutedEventArgs e)
        => _vm.RemoveSnippet((SnippetRowModel)((FrameworkElement)sender).DataContext);

    // ── 캡처 / 시스템 ─────────────────────────────────────

    private void ResetCapPrefix_Click(object sender, RoutedEventArgs e) => _vm.ResetCapPrefix();

    private void ResetCapGlobalHotkey_Click(object sender, RoutedEventArgs e) => _vm.ResetCapGlobalHotkey();

    private void ResetAliases_Click(object sender, RoutedEventArgs e) => _vm.ResetSystemCommandAliases();
}
