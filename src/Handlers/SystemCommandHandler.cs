/*
 * Offers power and session commands, such as lock, sleep, restart and emptying the recycle bin,
 * plus one-shot timers and time-of-day alarms that end in a notification. GetItemsAsync handles
 * the timer and alarm words itself, parsing the argument into a TimerData. Every other query is
 * matched against the command list, hiding commands that the settings switch off and also matching
 * the user's aliases. ExecuteAsync either schedules a background delay for a TimerData, or runs
 * the command named by the string in Data through a Win32 call or the shutdown program. It logs
 * failures instead of throwing them.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using PrideVio.Models;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers;

/// <summary>
/// 시스템 명령 핸들러 — /lock, /sleep, /shutdown ... 와 /timer 5m, /alarm 14:30.
/// </summary>
public class SystemCommandHandler : IActionHandler
{
    /// <summary>
    /// Settings are read again on each query, so changes to shown commands and aliases apply on the
    /// next query.
    /// </summary>
    private readonly SettingsService _settings;

    public string Prefix => "/";
    public PluginMetadata Metadata => new("SystemCommand", "시스템 명령 — 잠금·절전·재시작·종료·타이머·알람", "1.0", "AX");

    public SystemCommandHandler(SettingsService settings) => _settings = settings;

    /// <summary>
    /// Shown picks the settings flag that decides whether the command is listed at all.
    /// </summary>
    private record Command(string Word, string Title, string Glyph, Func<SystemCommandSettings, bool> Shown);

    // The words are the CommandAliases keys SettingsViewModel writes.
    private static readonly Command[] Commands =
    [
        new("lock",      "잠금",           "\uE72E", s => s.ShowLock),
        new("sleep",     "절전",           "\uE708", s => s.ShowSleep),
        new("restart",   "다시 시작",      "\uE777", s => s.ShowRestart),
        new("shutdown",  "시스템 종료",    "\uE7E8", s => s.ShowShutdown),
        new("hibernate", "최대 절전",      "\uE823", s => s.ShowHibernate),
        new("logout",    "로그아웃",       "\uE748", s => s.ShowLogout),
        new("recycle",   "휴지통 비우기",  "\uE74D", s => s.ShowRecycleBin),
    ];

    /// <summary>A timer (Delay from now) or an alarm (next time of day At).</summary>
    private record TimerData(string Label, TimeSpan? Delay, TimeOnly? At);

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        // Only the first space splits. "timer 1 h" gives the word timer and the argument "1 h",
        // which parses as one hour.
        var parts = q.Split(' ', 2, StringSplitOptions.TrimEntries);
        var word = parts[0].ToLowerInvariant();
        var arg = parts.Length > 1 ? parts[1] : "";

        if (word == "timer")
        {
            if (TryParseDuration(arg, out var delay))
                return Result(new LauncherItem($"타이머 {FormatDuration(delay)}",
                    $"Enter로 시작  ·  {FormatDuration(delay)} 후 알림",
                    Data: new TimerData($"타이머 {FormatDuration(delay)} 완료", delay, null), IconGlyph: "\uE916"));
            return Result(new LauncherItem("타이머 사용법", "/timer 5m  ·  30s, 2h, 숫자만 쓰면 분", IconGlyph: "\uE946"));
        }

        if (word == "alarm")
        {
            // H:mm takes a one- or two-digit hour and exactly two minute digits: 9:05 and 14:30
            // parse, 9:5 does not.
            if (TimeOnly.TryParseExact(arg, "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
            {
                // A time equal to now or already past today counts as tomorrow, using the same
                // rule as execution.
                var day = NextOccurrence(at, DateTime.Now).Date == DateTime.Today ? "오늘" : "내일";
                return Result(new LauncherItem($"알람 {day} {at:HH:mm}", "Enter로 설정  ·  그 시각에 알림",
                    Data: new TimerData($"알람 {at:HH:mm}", null, at), IconGlyph: "\uE917"));
            }
            return Result(new LauncherItem("알람 사용법", "/alarm 14:30  ·  24시간 형식 (다음 그 시각, 오늘 또는 내일)", IconGlyph: "\uE946"));
        }

        var sc = _settings.Settings.SystemCommands;
        // A command stays if its flag is on and either the query is empty, or the query is a
        // case-insensitive prefix of its word or of any alias stored under that word.
        var items = Commands
            .Where(c => c.Shown(sc))
            .Where(c => q.Length == 0 || Matches(c.Word, q)
                     || (sc.CommandAliases.TryGetValue(c.Word, out var aliases) && aliases.Any(a => Matches(a, q))))
            .Select(c => new LauncherItem(c.Title, "/" + c.Word, Data: c.Word, IconGlyph: c.Glyph))
            .ToList();

        // This hint has no Data, so executing it does nothing.
        if (items.Count == 0)
            items.Add(new LauncherItem($"'{q}' — 시스템 명령 없음", "/lock  /  /sleep  /  /shutdown  /  /timer 5m  /  /alarm 14:30", IconGlyph: "\uE7BA"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is TimerData timer)
        {
            // An alarm's delay is measured from the moment of execution, using the same
            // next-occurrence rule.
            var delay = timer.Delay ?? NextOccurrence(timer.At!.Value, DateTime.Now) - DateTime.Now;
            LogService.Info($"{timer.Label}: {delay} 후 알림");
            // Not tied to ct: the launcher's token ends with the run, the timer goes on.
            _ = Task.Run(async () =>
            {
                // Timers are capped at int.MaxValue milliseconds by TryParseDuration, and an alarm
                // is at most one day away, so both stay under that bound.
                await Task.Delay(delay);
                NotificationService.Notify("PrideVio", timer.Label);
            });
            return Task.CompletedTask;
        }

        if (item.Data is not string word) return Task.CompletedTask;
        try
        {
            // Each branch yields whether the call reported success. Unknown words count as success
            // and do nothing.
            var ok = word switch
            {
                "lock" => LockWorkStation(),
                "sleep" => SetSuspendState(false, false, false),
                "hibernate" => SetSuspendState(true, false, false),
                "restart" => RunShutdown("/r /t 0"),
                "shutdown" => RunShutdown("/s /t 0"),
                "logout" => RunShutdown("/l"),
                // Flags: no confirmation, no progress, no sound. An empty bin also gives an error code.
                "recycle" => SHEmptyRecycleBin(IntPtr.Zero, null, 0x7) == 0,
                _ => true,
            };
            if (!ok) LogService.Error($"시스템 명령 실패 ({word})");
        }
        catch (Exception ex)
        {
            LogService.Error($"시스템 명령 실패 ({word}): {ex.Message}");
        }
        return Task.CompletedTask;
    }

    private static Task<IEnumerable<LauncherItem>> Result(LauncherItem item)
        => Task.FromResult<IEnumerable<LauncherItem>>(new[] { item });

    private static bool Matches(string name, string q) => name.StartsWith(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>"30s", "5m", "2h", or a bare number of minutes; at most what Task.Delay takes.</summary>
    private static bool TryParseDuration(string text, out TimeSpan delay)
    {
        delay = TimeSpan.Zero;
        var m = Regex.Match(text, @"^(\d{1,6})\s*([smh]?)$", RegexOptions.IgnoreCase);
        if (!m.Success) return false;
        // At most six digits are allowed, so int.Parse cannot overflow here.
        var n = int.Parse(m.Groups[1].Value);
        delay = m.Groups[2].Value.ToLowerInvariant() switch
        {
            "s" => TimeSpan.FromSeconds(n),
            "h" => TimeSpan.FromHours(n),
            _ => TimeSpan.FromMinutes(n),
        };
        // Zero is rejected, and so is anything over int.MaxValue milliseconds (about 24.8 days).
        // "999999h" matches the pattern but fails this check.
        return delay > TimeSpan.Zero && delay.TotalMilliseconds <= int.MaxValue;
    }

    private static string FormatDuration(TimeSpan d)
    {
        var parts = new List<string>();
        // Hours are shown as totals, so days fold into hours: 30h shows 30시간, and 90m shows 1시간
        // 30분.
        if (d.TotalHours >= 1) parts.Add($"{(int)d.TotalHours}시간");
        if (d.Minutes > 0) parts.Add($"{d.Minutes}분");
        if (d.Seconds > 0) parts.Add($"{d.Seconds}초");
        return string.Join(" ", parts);
    }

    /// <summary>The next time the clock shows at: today if still ahead, else tomorrow.</summary>
    private static DateTime NextOccurrence(TimeOnly at, DateTime now)
    {
        // Example: for an alarm at 14:30 with now at 15:00, today 14:30 is already past, so
        // tomorrow 14:30 is returned.
        var due = now.Date + at.ToTimeSpan();
        return due > now ? due : due.AddDays(1);
    }

    /// <summary>
    /// Success here means only that the process started, not that the shutdown command itself
    /// succeeded.
    /// </summary>
    private static bool RunShutdown(string args)
        => Process.Start(new ProcessStartInfo("shutdown", args) { UseShellExecute = false, CreateNoWindow = true }) is not null;

    [DllImport("user32.dll")]
    private static extern bool LockWorkStation();

    /// <summary>
    /// The same entry point sleeps or hibernates depending on its first argument.
    /// </summary>
    [DllImport("powrprof.dll")]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? rootPath, uint flags);
}
