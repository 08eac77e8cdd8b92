/*
 * Shows a short-lived popup with a quote, an optional author and today's usage time, placed in a
 * configured screen corner and faded in once loaded. A one-second DispatcherTimer counts down from
 * the configured display time, drives the countdown bar and closes the window at zero; Escape or
 * the close button close it sooner. Win32 extended styles keep the popup from taking focus, and
 * closing stops the timer.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PrideVio.Models;
using PrideVio.Services;

namespace PrideVio.Views
{
    public partial class ReminderPopupWindow : Window
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        [DllImport("user32.dll")]
        private static extern nint GetWindowLongPtr(nint hwnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern nint SetWindowLongPtr(nint hwnd, int nIndex, nint dwNewLong);

        private readonly DispatcherTimer _timer;
        private readonly EventHandler _tickHandler;
        private int _remaining;

        public ReminderPopupWindow(string quoteText, string author, TimeSpan todayUsage, SettingsService settings)
        {
            InitializeComponent();

            var cfg = settings.Settings.Reminder;

            QuoteText.Text = quoteText;
            if (!string.IsNullOrWhiteSpace(author))
            {
                AuthorText.Text = $"— {author}";
                AuthorText.Visibility = Visibility.Visible;
            }

            // Hours are truncated and Minutes is the leftover part, so 2h05m shows 2 hours 5
            // minutes; anything under one minute shows the just-started text.
            int h = (int)todayUsage.TotalHours;
            int m = todayUsage.Minutes;
            UsageText.Text = h > 0
                ? $"오늘 총 {h}시간 {m}분 근무 중"
                : m >= 1 ? $"오늘 총 {m}분 근무 중" : "오늘 방금 시작했습니다";

            // A zero or negative setting still gives 3 seconds; the bar's maximum matches, so it
            // empties as each tick decrements.
            _remaining = Math.Max(3, cfg.DisplaySeconds);
            CountdownBar.Maximum = _remaining;
            CountdownBar.Value = _remaining;

            Loaded += (_, _) =>
            {
                SetNoActivate();
                // ActualWidth and ActualHeight are only known after layout, which is why placement
                // waits for Loaded.
                PositionWindow(cfg.Corner);
                AnimateIn();
            };

            _tickHandler = (_, _) =>
            {
                _remaining--;
                CountdownBar.Value = _remaining;
                if (_remaining <= 0) Close();
            };

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += _tickHandler;
            _timer.Start();

            KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The handle exists from this point, so the styles apply before the window is shown;
            // the Loaded call repeats it.
            SetNoActivate();
        }

        private void SetNoActivate()
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd == nint.Zero) return;
            // The current style is ORed with the new flags so existing bits are kept.
            long exStyle = GetWindowLongPtr(hwnd, GWL_EXSTYLE);
            SetWindowLongPtr(hwnd, GWL_EXSTYLE, (nint)(exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW));
        }

        private void PositionWindow(string corner)
        {
            var area = SystemParameters.WorkArea;
            // Substring matching: "top-left" gives 20 px from the work area's top-left; a value
            // without "left" goes right, without "top" goes bottom.
            Left = corner.Contains("left") ? area.Left + 20 : area.Right - ActualWidth - 20;
            Top  = corner.Contains("top") ? area.Top + 20 : area.Bottom - ActualHeight - 20;
        }

        private void AnimateIn()
        {
            Opacity = 0;
            var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280));
            BeginAnimation(UIElement.OpacityProperty, anim);
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosed(EventArgs e)
        {
            _timer.Stop();
            // Detaching the stored handler drops the timer's reference back to this window.
            _timer.Tick -= _tickHandler;
            base.OnClosed(e);
        }
    }
}
