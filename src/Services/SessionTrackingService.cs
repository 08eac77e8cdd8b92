/*
 * Measures the time from session unlock or logon to the next lock and adds it to usage statistics;
 * construction counts as an unlock.
 */
using System;
using System.Text.Json;
using Microsoft.Win32;

namespace PrideVio.Services;

public sealed class SessionTrackingService : IDisposable
{
    private DateTime? _unlockTime;
    private bool _disposed;

    public SessionTrackingService()
    {
        _unlockTime = DateTime.Now;
        SystemEvents.SessionSwitch += OnSessionSwitch;
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        if (e.Reason == SessionSwitchReason.SessionLock)
        {
            FlushActiveTime();
        }
        else if (e.Reason == SessionSwitchReason.SessionUnlock
            || e.Reason == SessionSwitchReason.SessionLogon)
        {
            _unlockTime = DateTime.Now;
        }
    }

    private void FlushActiveTime()
    {
        // _unlockTime is cleared after each flush, so a second lock without an unlock in between,
        // or Dispose after a lock, adds no time twice.
        if (_unlockTime == null) return;
        var seconds = (int)(DateTime.Now - _unlockTime.Value).TotalSeconds;
        if (seconds > 0)
            UsageStatisticsService.AddActiveSeconds(seconds);
        _unlockTime = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        FlushActiveTime();
        // SystemEvents is static, so without unsubscribing its event would keep this object and
        // its handler reachable.
        SystemEvents.SessionSwitch -= OnSessionSwitch;
    }
}
