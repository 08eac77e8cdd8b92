using System;
using System.Windows.Threading;
using PrideVio.Views;
using Microsoft.Win32;

namespace PrideVio.Services
{
    /// <summary>
    /// 세션 잠금/잠금 해제 이벤트를 기반으로 일일 업무 시간을 누적해
    /// 설정된 주기마다 명언 팝업을 표시하는 서비스입니다.
    /// </summary>
    public sealed class WorktimeReminderService : IDisposable
    {
        private readonly SettingsService _settings;
        private readonly Dispatcher _dispatcher;

        // 현재 세션 시작 시각
        private DateTime _sessionStart;

        // 오늘 누적된 업무 시간 (세션 종료 시 합산)
        private TimeSpan _todayTotal;

        // 누적 기준 날짜
        private DateTime _lastDate;

        // 마지막으로 팝업을 표시한 시각 (DateTime.MinValue = 미표시)
        private DateTime _lastShownAt;

        // 리소스 정리 완료 여부
        private volatile bool _disposed;

        // _todayTotal / _lastShownAt 접근 보호
        private readonly object _lock = new();

        /// <summary>
        /// WorktimeReminderService를 생성하고 SystemEvents.SessionSwitch 를 구독합니다.
        /// </summary>
        public WorktimeReminderService(SettingsService settings, Dispatcher dispatcher)
        {
            _settings = settings;
            _dispatcher = dispatcher;

            // Time since construction counts as the first session, with no lock event needed
            // first.
            _sessionStart = DateTime.Now;
            _lastDate = DateTime.Today;
            _lastShownAt = DateTime.MinValue;

            SystemEvents.SessionSwitch += OnSessionSwitch;

            LogService.Info("WorktimeReminderService 초기화 완료.");
        }

        // ── 세션 이벤트 처리 ──────────────────────────────────────────────

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // The handler may still run once after Dispose on another thread; this check ignores
            // it.
            if (_disposed) return;

            lock (_lock)
            {
                switch (e.Reason)
                {
                    case SessionSwitchReason.SessionLock:
                        // 잠금 직전: 현재 세션 시간 누적
                        AccumulateSession();
                        break;

                    case SessionSwitchReason.SessionUnlock:
                    case SessionSwitchReason.SessionLogon:
                        // 잠금 해제 / 로그온: 날짜 확인 후 세션 시작 재시작
                        ResetForNewDayIfNeeded();
                        // The session restarts at unlock, so locked time is never added to the
                        // total.
                        _sessionStart = DateTime.Now;

                        // 알림 주기 충족 시 팝업 표시
                        var rs = _settings.Settings.Reminder;
                        if (rs.Enabled)
                        {
                            // Intervals below 1 minute are clamped to 1. With the default 60,
                            // unlocking at 10:30 after a popup at 10:00 shows nothing.
                            int intervalMin = Math.Max(1, rs.IntervalMinutes);
                            if ((DateTime.Now - _lastShownAt).TotalMinutes >= intervalMin)
                                ShowPopup();
                        }
                        break;
                }
            }
        }

        // ── 내부 헬퍼 ─────────────────────────────────────────────────────

        /// <summary>잠금 직전 현재 세션 시간을 오늘 누적에 합산하고 _sessionStart를 갱신합니다.</summary>
        private void AccumulateSession()
        {
            ResetForNewDayIfNeeded(); // 자정 걸친 상황 방어
            // A session that crosses midnight is counted entirely toward the new day, since the
            // reset happens first.
            _todayTotal += DateTime.Now - _sessionStart;
            _sessionStart = DateTime.Now;
        }

        /// <summary>날짜가 바뀌었으면 _todayTotal 및 _lastShownAt 을 초기화합니다.</summary>
        private void ResetForNewDayIfNeeded()
        {
            if (DateTime.Today != _lastDate)
            {
                _todayTotal = TimeSpan.Zero;
                _lastDate = DateTime.Today;
                _lastShownAt = DateTime.MinValue;
            }
        }

        // ── 공개 메서드 ───────────────────────────────────────────────────

        /// <summary>오늘 누적 + 현재 세션까지 합산한 업무 시간을 반환합니다. 스레드 안전.</summary>
        public TimeSpan GetTodayUsage()
        {
            lock (_lock)
            {
                ResetForNewDayIfNeeded();
                return _todayTotal + (DateTime.Now - _sessionStart);
            }
        }

        /// <summary>명언 팝업을 표시합니다.</summary>
        private void ShowPopup()
        {
            // lock 안에서 호출됨
            _lastShownAt = DateTime.Now;

            // The lock is re-entrant on the same thread, so calling this while the handler holds
            // _lock does not deadlock.
            TimeSpan usage = GetTodayUsage();
            (string text, string author) = QuoteService.GetRandom();

            // The popup is created on the UI thread because this event arrives on a system thread.
            // The values are computed beforehand so the lambda does not touch shared state.
            _dispatcher.BeginInvoke(() =>
            {
                // Disposal can happen between queuing and running, so the check is repeated here.
                if (_disposed) return;
                try
                {
                    var popup = new ReminderPopupWindow(text, author, usage, _settings);
                    popup.Show();
                }
                catch (Exception ex)
                {
                    LogService.Warn($"알림 팝업 표시 실패: {ex.Message}");
                }
            }, DispatcherPriority.Normal);
        }

        // ── IDisposable ───────────────────────────────────────────────────

        /// <summary>이벤트 구독을 해제합니다.</summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // SystemEvents is static and holds this handler, so the subscription must be removed
            // for the instance to be collected.
            SystemEvents.SessionSwitch -= OnSessionSwitch;
        }
    }
}
