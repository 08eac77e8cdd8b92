using System.Globalization;
using System.Windows;
using PrideVio.SDK;

namespace PrideVio.Handlers;

/// <summary>
/// 날짜 계산 / D-day / 타임스탬프 변환.
///   date                       → 오늘 날짜 + 요일 + unix timestamp
///   date +30d | -100d | +2w | +3m | +1y  → 해당 날짜 계산
///   date 2026-12-25            → 해당 날짜 + 오늘부터 며칠 남았나(D-Day)
///   date 1711584000            → timestamp를 로컬 시각으로 변환
///   date unix                  → 지금 timestamp 표시
/// </summary>
public class DateCalcHandler : IActionHandler
{
    public string Prefix => "date";

    public PluginMetadata Metadata => new("DateCalc", "날짜 계산 · D-day · 타임스탬프 변환", "1.0", "AX", null);

    private static readonly string[] DateFormats =
    {
        "yyyy-MM-dd", "yyyy/MM/dd", "yyyyMMdd", "MM/dd/yyyy", "dd-MM-yyyy"
    };

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var now = DateTime.Now;
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            // 기본: 오늘 + 현재 시각 + unix timestamp
            string dow = now.ToString("dddd", new CultureInfo("ko-KR"));
            items.Add(Item($"{now:yyyy-MM-dd} ({dow})",
                           $"{now:HH:mm:ss}  ·  {now:yyyy-MM-dd}"));
            items.Add(Item($"유닉스 타임스탬프: {new DateTimeOffset(now).ToUnixTimeSeconds()}",
                           "현재 시각의 Unix epoch"));
            // Days are counted between midnights, so Dec 30 shows 1 at any time of day, and Dec 31
            // shows 0.
            items.Add(Item($"올해 {now.DayOfYear}일째 / 남은 일: {(new DateTime(now.Year, 12, 31) - now.Date).Days}일",
                           $"ISO 주차: {ISOWeek.GetWeekOfYear(now)}주"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 상대 날짜: +30d, -100d, +2w, +3m, +1y
        var rel = System.Text.RegularExpressions.Regex.Match(q, @"^([+-])(\d+)([dDwWmMyY])$");
        if (rel.Success)
        {
            int sign = rel.Groups[1].Value == "+" ? 1 : -1;
            string unit = rel.Groups[3].Value.ToLowerInvariant();
            DateTime target;
            // int.Parse throws OverflowException for digit runs beyond int range, and
            // AddDays/AddMonths throw when the result leaves year 1 to 9999; both give an error
            // item.
            try
            {
                int n = int.Parse(rel.Groups[2].Value) * sign;
                target = unit switch
                {
                    "d" => now.AddDays(n),
                    "w" => now.AddDays(n * 7.0),
                    "m" => now.AddMonths(n),
                    "y" => now.AddYears(n),
                    _ => now
                };
            }
            catch (Exception ex) when (ex is OverflowException or ArgumentOutOfRangeException)
            {
                items.Add(new LauncherItem("계산할 수 없는 날짜입니다", "결과가 0001년 ~ 9999년 범위를 벗어납니다", null, null, null, "\uE7BA"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            string dow = target.ToString("dddd", new CultureInfo("ko-KR"));
            // Days are counted between midnights, so the time of day in now never shifts the
            // result; +30d always gives 30.
            int diff = (target.Date - now.Date).Days;
            string diffText = diff >= 0
                ? $"오늘로부터 {diff}일 후"
                : $"오늘로부터 {Math.Abs(diff)}일 전";
            items.Add(Item($"{target:yyyy-MM-dd} ({dow})", diffText));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // unix timestamp → 날짜 (10자리: 초, 13자리: 밀리초)
        if (System.Text.RegularExpressions.Regex.IsMatch(q, @"^\d{10,13}$") && long.TryParse(q, out long ts))
        {
            // Input is 10 to 13 digits; anything above 9,999,999,999 (11+ digits) is read as
            // milliseconds, so 1711584000000 becomes 1711584000 seconds. An 11- or 12-digit value
            // is therefore also divided by 1000.
            long seconds = ts > 9_999_999_999L ? ts / 1000 : ts;
            var dto = DateTimeOffset.FromUnixTimeSeconds(seconds);
            var local = dto.LocalDateTime;
            string dow = local.ToString("dddd", new CultureInfo("ko-KR"));
            items.Add(Item($"{local:yyyy-MM-dd HH:mm:ss} ({dow})", $"Unix {ts} → 로컬 시간"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 지금의 timestamp를 표시 (date unix 또는 date to unix)
        if (q.Equals("unix", StringComparison.OrdinalIgnoreCase) ||
            q.Equals("to unix", StringComparison.OrdinalIgnoreCase))
        {
            long nowTs = new DateTimeOffset(now).ToUnixTimeSeconds();
            items.Add(Item($"{nowTs}", $"현재 시각 ({now:yyyy-MM-dd HH:mm:ss}) → Unix 타임스탬프"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 날짜 → D-day 계산 (오늘 기준 며칠 남았나)
        if (DateTime.TryParseExact(q, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
        {
            string dow = parsedDate.ToString("dddd", new CultureInfo("ko-KR"));
            int diff = (parsedDate.Date - now.Date).Days;
            string diffText = diff > 0
                ? $"D-{diff} (앞으로 {diff}일)"
                : diff == 0
                    ? "오늘"
                    : $"D+{Math.Abs(diff)} ({Math.Abs(diff)}일 지남)";
            items.Add(Item($"{parsedDate:yyyy-MM-dd} ({dow})", diffText));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        items.Add(new LauncherItem("날짜 형식을 인식할 수 없습니다",
            "예: +30d, -100d, 2026-12-25, 1711584000, unix", null, null, null, "\uE7BA"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    /// <summary>
    /// The title is stored as Data so ExecuteAsync copies exactly the shown title text.
    /// </summary>
    private static LauncherItem Item(string title, string subtitle) =>
        new(title, subtitle + "  ·  Enter로 복사", null, title, null, "\uE823");

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string text && !string.IsNullOrWhiteSpace(text))
        {
            try
            {
                // Clipboard access must run on the UI thread; with no Application the copy is
                // skipped, and any clipboard exception is swallowed.
                Application.Current?.Dispatcher.Invoke(() => Clipboard.SetText(text));
            }
            catch { }
        }
        return Task.CompletedTask;
    }
}
