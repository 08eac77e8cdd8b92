/*
 * Shows a launcher window bound to a LauncherViewModel, routes its keys into the view model's
 * selection, merge, action-mode and execute calls, and swaps the application's theme dictionary.
 * The view model drives the window through two events: CloseRequested hides it and
 * NotificationRequested raises a system notification. Each Show resets the input, centres the
 * window on the work area and plays a fade-and-slide animation. The window hides whenever it loses
 * activation, so clicking elsewhere dismisses it. ApplyTheme replaces a single merged dictionary,
 * built from custom colours or loaded from a bundled theme file.
 */
using PrideVio.Models;
using PrideVio.SDK;
using PrideVio.ViewModels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PrideVio.Views
{
    public partial class LauncherWindow : Window
    {
        private readonly LauncherViewModel _vm;

        /// <summary>
        /// Invoked after Ctrl+Comma has hidden the window, so whatever it opens appears with the
        /// launcher already out of the way.
        /// </summary>
        public Action? OpenSettingsAction     { get; set; }

        public LauncherWindow(LauncherViewModel vm)
        {
            InitializeComponent();
            _vm         = vm;
            DataContext = vm;

            vm.CloseRequested += (_, _) => Hide();
            vm.NotificationRequested += (_, msg) => ShowNotification(msg);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CenterOnScreen();
            InputBox.Focus();
            ApplyTheme();
        }

        /// <summary>
        /// Declared with new, so it hides Window.Show: only calls made through a LauncherWindow
        /// reference run this reset sequence, while a call through a Window reference goes straight
        /// to base.Show.
        /// </summary>
        public new void Show()
        {
            _vm.OnShown();
            _vm.InputText = "";
            base.Show();
            // Centring runs after base.Show so that ActualWidth and ActualHeight can reflect the
            // laid-out size instead of the fallback values.
            CenterOnScreen();
            InputBox.Focus();
            InputBox.SelectAll();
            AnimateIn();
        }

        // 모니터 작업 영역 기준으로 창을 화면 중앙에 배치
        private void CenterOnScreen()
        {
            var screen = SystemParameters.WorkArea;
            // Before the first layout the actual size is 0, so 640 by 80 is used instead. With a
            // 1920 by 1040 work area at 0,0 this gives Left 640; Top is 208 by default, 480 for
            // "center" and 780 for "bottom".
            double winWidth  = ActualWidth  > 0 ? ActualWidth  : 640;
            double winHeight = ActualHeight > 0 ? ActualHeight : 80;

            Left = (screen.Width - winWidth) / 2 + screen.Left;
            // Only "center" subtracts the window height; the other positions place the top edge at
            // a fixed fraction of the work-area height.
            Top  = _vm.WindowPosition switch
            {
                "center" => (screen.Height - winHeight) / 2 + screen.Top,
                "bottom" => screen.Height * 0.75 + screen.Top,
                _        => screen.Height * 0.2  + screen.Top
            };
        }

        private static readonly HashSet<string> KnownThemes = new(StringComparer.OrdinalIgnoreCase)
            { "Dark", "Light", "OLED", "Nord", "Monokai", "Catppuccin", "Sepia", "Alfred", "AlfredLight" };

        // Apply using current VM settings
        internal void ApplyTheme()
        {
            ApplyTheme(_vm.ThemeSetting, _vm.CustomThemeColors);
        }

        // Apply using an explicit theme setting + colors
        internal void ApplyTheme(string themeKey, CustomThemeColors? customColors)
        {
            var merged = Application.Current.Resources.MergedDictionaries;
            // Only the first match is removed: a file theme is recognised by its /Themes/ source,
            // and a custom dictionary, which has no source, by its LauncherBackground key.
            var existing = merged.FirstOrDefault(d =>
                d.Source?.ToString().Contains("/Themes/") == true ||
                d.Contains("LauncherBackground"));
            if (existing != null) merged.Remove(existing);

            // A null setting becomes "system", which, like any unrecognised value, reaches the
            // default arm of GetEffectiveThemeName.
            string key = (themeKey ?? "system").ToLowerInvariant();
            // The "custom" setting with null colors, or with a malformed color, falls through to
            // GetEffectiveThemeName, where it lands on the system light or dark theme.
            if (key == "custom" && customColors != null)
            {
                try
                {
                    merged.Add(BuildCustomDictionary(customColors));
                    return;
                }
                catch (Exception ex) { Services.LogService.Warn($"사용자 지정 테마 색상 오류: {ex.Message}"); }
            }

            string name = GetEffectiveThemeName(key);
            merged.Add(new ResourceDictionary
            {
                Source = new Uri($"pack://application:,,,/Themes/{name}.xaml")
            });
        }

        private static string GetEffectiveThemeName(string setting)
        {
            // The setting is already lower-cased by ApplyTheme; anything unmatched follows the
            // system app-mode preference.
            return setting switch
            {
                "dark"        => "Dark",
                "light"       => "Light",
                "oled"        => "OLED",
                "nord"        => "Nord",
                "monokai"     => "Monokai",
                "catppuccin"  => "Catppuccin",
                "sepia"       => "Sepia",
                "alfred"      => "Alfred",
                "alfredlight" => "AlfredLight",
                _             => IsSystemDarkMode() ? "Dark" : "Light"
            };
        }

        private static ResourceDictionary BuildCustomDictionary(CustomThemeColors c)
        {
            // ConvertFromString throws on a malformed color string, so one bad entry aborts the
            // whole custom theme and ApplyTheme falls back to the system theme.
            SolidColorBrush Brush(string hex)
                => new((Color)ColorConverter.ConvertFromString(hex));

            var dict = new ResourceDictionary();
            dict.Add("LauncherBackground",       Brush(c.LauncherBackground));
            dict.Add("ItemBackground",           Brush(c.ItemBackground));
            dict.Add("ItemSelectedBackground",   Brush(c.ItemSelectedBackground));
            dict.Add("ItemHoverBackground",      Brush(c.ItemHoverBackground));
            dict.Add("PrimaryText",              Brush(c.PrimaryText));
            dict.Add("SecondaryText",            Brush(c.SecondaryText));
            dict.Add("PlaceholderText",          Brush(c.PlaceholderText));
            dict.Add("AccentColor",              Brush(c.AccentColor));
            dict.Add("SeparatorColor",           Brush(c.SeparatorColor));
            dict.Add("HintBackground",           Brush(c.HintBackground));
            dict.Add("HintText",                 Brush(c.HintText));
            dict.Add("BorderColor",              Brush(c.BorderColor));
            dict.Add("ScrollbarThumb",           Brush(c.ScrollbarThumb));
            dict.Add("ShadowColor",              (Color)ColorConverter.ConvertFromString(c.ShadowColor));
            // Radii are clamped, so a stored window radius of 45 becomes 30 and a negative item
            // radius becomes 0.
            dict.Add("WindowCornerRadius",       new CornerRadius(Math.Clamp(c.WindowCornerRadius, 0, 30)));
            dict.Add("ItemCornerRadius",         new CornerRadius(Math.Clamp(c.ItemCornerRadius,   0, 20)));
            return dict;
        }

        private static bool IsSystemDarkMode()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser
                    .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                // A value of 0 means apps use dark mode; a missing key or a non-integer value
                // gives false and so the Light theme.
                return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
            }
            catch { return true; }
        }

        // -------- 애니메이션 --------

        private void AnimateIn()
        {
            // Opacity starts at 0 before the fade begins, so the window is never drawn at full
            // opacity ahead of the animation.
            Opacity = 0;
            var easingOut = new CubicEase { EasingMode = EasingMode.EaseOut };

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160))
            { EasingFunction = easingOut };

            var slideDown = new DoubleAnimation(-10, 0, TimeSpan.FromMilliseconds(200))
            { EasingFunction = easingOut };

            BeginAnimation(OpacityProperty, fadeIn);

            if (Content is FrameworkElement root)
            {
                // A new transform is installed on every show, so each slide starts at -10 and ends
                // at 0 without carrying over an earlier offset.
                var transform = new TranslateTransform(0, -10);
                root.RenderTransform = transform;
                root.RenderTransformOrigin = new Point(0.5, 0);
                transform.BeginAnimation(TranslateTransform.YProperty, slideDown);
            }
        }

        // -------- 키 입력 --------

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            // Handled in the preview phase so these keys are caught before the input box consumes
            // them, for example Up, Down or Tab.
            switch (e.Key)
            {
                case Key.Escape:
                    // Escape first leaves action mode; only a second press, outside action mode,
                    // hides the window.
                    if (_vm.IsActionMode)
                    {
                        _vm.ExitActionMode();
                    }
                    else
                    {
                        Hide();
                    }
                    e.Handled = true;
                    break;

                case Key.Enter:
                    if (shift)
                    {
                        // Shift+Enter runs the merge when items are marked for it, and otherwise
                        // shows the selection in large type.
                        if (_vm.MergeCount > 0) _vm.ExecuteMerge();
                        else ShowLargeType();
                    }
                    else
                    {
                        _vm.ExecuteSelectedAsync();
                    }
                    e.Handled = true;
                    break;

                case Key.Down:
                    // With Shift held, the current item is toggled before the selection moves, so
                    // holding Shift and pressing Down repeatedly marks a run of items.
                    if (shift)  { _vm.ToggleMergeItem(_vm.SelectedItem); _vm.SelectNext(); }
                    else        { _vm.SelectNext(); }
                    ScrollToSelected();
                    e.Handled = true;
                    break;

                case Key.Up:
                    if (shift)  { _vm.ToggleMergeItem(_vm.SelectedItem); _vm.SelectPrev(); }
                    else        { _vm.SelectPrev(); }
                    ScrollToSelected();
                    e.Handled = true;
                    break;

                case Key.Right: // 커서가 끝이고 텍스트가 있을 때 → 액션 모드
                    // When the caret is not at the end or the box is empty, the key is left
                    // unhandled and the text box moves the caret as usual.
                    if (InputBox.CaretIndex == InputBox.Text.Length &&
                        InputBox.Text.Length > 0 &&
                        _vm.CanEnterActionMode())
                    {
                        _vm.EnterActionMode(_vm.SelectedItem);
                        e.Handled = true;
                    }
                    break;

                case Key.Tab:
                    if (_vm.SelectedItem != null)
                    {
                        _vm.InputText = _vm.SelectedItem.Title;
                        // Deferred at Input priority so the caret is moved after the new InputText
                        // has reached the box; otherwise the caret position would apply to the old
                        // text.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            InputBox.CaretIndex = InputBox.Text.Length;
                            InputBox.Focus();
                        }), System.Windows.Threading.DispatcherPriority.Input);
                    }
                    // Tab is marked handled even when nothing is selected, so focus never tabs out
                    // of the input box.
                    e.Handled = true;
                    break;
            }
        }

        // 창 레벨 KeyDown — Preview보다 늦게 호출되어 ListBox 등의 내부 핸들러 이후 처리
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // The equality test requires Control alone, so Ctrl+Shift+Comma does not open
            // settings.
            if (e.Key == Key.OemComma && Keyboard.Modifiers == ModifierKeys.Control)
            {
                this.Hide();
                OpenSettingsAction?.Invoke();
                e.Handled = true;
            }
        }

        private void ShowLargeType()
        {
            string? text = _vm.GetLargeTypeText();
            // A null, empty or whitespace-only result opens no window.
            if (string.IsNullOrWhiteSpace(text)) return;
            var largeTypeWin = new LargeTypeWindow(text);
            largeTypeWin.Show();
        }

        private void ResultList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
            => _vm.ExecuteSelectedAsync();

        private void Window_Deactivated(object sender, EventArgs e)
            => Hide();

        private void ScrollToSelected()
        {
            if (_vm.SelectedItem != null)
                ResultList.ScrollIntoView(_vm.SelectedItem);
        }

        private void ShowNotification(string message)
        {
            Services.NotificationService.Notify("PrideVio", message);
        }
    }
}
