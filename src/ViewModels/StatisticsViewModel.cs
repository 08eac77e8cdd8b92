/*
 * Builds the data behind a usage statistics page from UsageStatisticsService.GetStats(30).
 * Refresh, also run by the constructor, rebuilds two 14-day bar charts, a top-8 command list and
 * four summary strings from that one list, clearing each collection before filling it. Bar sizes
 * are scaled against the largest value in their own set, so the biggest bar reaches MaxBarHeight
 * or MaxBarWidth.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PrideVio.Models;
using PrideVio.Services;

namespace PrideVio.ViewModels;

/// <summary>
/// One day's bar: Value is the raw figure and BarHeight is already scaled to pixels.
/// </summary>
public class DayBarItem
{
    public string DateLabel { get; init; } = "";
    public string DayLabel { get; init; } = "";
    public int Value { get; init; }
    public double BarHeight { get; init; }
    public bool HasData => Value > 0;
    public bool IsToday { get; init; }
    public string ValueLabel { get; init; } = "";
}

public class CommandStatItem
{
    public int Rank { get; init; }
    public string Command { get; init; } = "";
    public int Count { get; init; }
    public double BarWidth { get; init; }
}

public class StatisticsViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Pixel size of the largest bar; every other bar is proportional to it.
    /// </summary>
    private const double MaxBarHeight = 80;
    private const double MaxBarWidth = 200;

    public ObservableCollection<DayBarItem> LauncherOpenBars { get; } = new();
    public ObservableCollection<DayBarItem> ActiveTimeBars { get; } = new();
    public ObservableCollection<CommandStatItem> TopCommands { get; } = new();

    private string _todaySummary = "";
    public string TodaySummary
    {
        get => _todaySummary;
        set { _todaySummary = value; OnPropertyChanged(nameof(TodaySummary)); }
    }

    private string _peakDaySummary = "";
    public string PeakDaySummary
    {
        get => _peakDaySummary;
        set { _peakDaySummary = value; OnPropertyChanged(nameof(PeakDaySummary)); }
    }

    private string _weekSummary = "";
    public string WeekSummary
    {
        get => _weekSummary;
        set { _weekSummary = value; OnPropertyChanged(nameof(WeekSummary)); }
    }

    private string _totalOpensSummary = "";
    public string TotalOpensSummary
    {
        get => _totalOpensSummary;
        set { _totalOpensSummary = value; OnPropertyChanged(nameof(TotalOpensSummary)); }
    }

    public StatisticsViewModel()
    {
        Refresh();
    }

    public void Refresh()
    {
        var stats = UsageStatisticsService.GetStats(30);
        // Same yyyy-MM-dd form as DailyUsageStats.Date; a day counts as today only when its string
        // equals this one.
        var today = DateTime.Today.ToString("yyyy-MM-dd");

        BuildLauncherOpenChart(stats, today);
        BuildActiveTimeChart(stats, today);
        BuildTopCommands(stats);
        BuildSummaryCards(stats, today);
    }

    private void BuildLauncherOpenChart(System.Collections.Generic.List<DailyUsageStats> stats, string today)
    {
        // Charts the last 14 entries; Max throws on an empty sequence, so stats must hold at least
        // one entry.
        var chartData = stats.TakeLast(14).ToList();
        var maxVal = chartData.Max(s => s.LauncherOpens);
        // All-zero days would divide by zero, and with 1 as the divisor every bar gets height 0.
        if (maxVal == 0) maxVal = 1;

        LauncherOpenBars.Clear();
        foreach (var day in chartData)
        {
            var date = DateTime.TryParse(day.Date, out var d) ? d : DateTime.MinValue;
            // Height is MaxBarHeight times value over the maximum, computed in double; e.g.
            // maximum 20 and value 5 give 80 × 5 / 20 = 20. Dates that fail to parse get empty
            // labels.
            LauncherOpenBars.Add(new DayBarItem
            {
                DateLabel = date != DateTime.MinValue ? $"{date.Month}/{date.Day}" : "",
                DayLabel = date != DateTime.MinValue ? GetKoreanDayOfWeek(date.DayOfWeek) : "",
                Value = day.LauncherOpens,
                BarHeight = MaxBarHeight * day.LauncherOpens / maxVal,
                ValueLabel = day.LauncherOpens > 0 ? day.LauncherOpens.ToString() : "",
                IsToday = day.Date == today
            });
        }
    }

    /// <summary>
    /// Same scaling as the launcher chart but on active seconds, with formatted time as the label
    /// instead of a count.
    /// </summary>
    private void BuildActiveTimeChart(System.Collections.Generic.List<DailyUsageStats> stats, string today)
    {
        var chartData = stats.TakeLast(14).ToList();
        var maxVal = chartData.Max(s => s.ActiveSeconds);
        if (maxVal == 0) maxVal = 1;

        ActiveTimeBars.Clear();
        foreach (var day in chartData)
        {
            var date = DateTime.TryParse(day.Date, out var d) ? d : DateTime.MinValue;
            ActiveTimeBars.Add(new DayBarItem
            {
                DateLabel = date != DateTime.MinValue ? $"{date.Month}/{date.Day}" : "",
                DayLabel = date != DateTime.MinValue ? GetKoreanDayOfWeek(date.DayOfWeek) : "",
                Value = day.ActiveSeconds,
                BarHeight = MaxBarHeight * day.ActiveSeconds / maxVal,
                ValueLabel = FormatActiveTime(day.ActiveSeconds),
                IsToday = day.Date == today
            });
        }
    }

    private void BuildTopCommands(System.Collections.Generic.List<DailyUsageStats> stats)
    {
        // Counts are merged case-insensitively across all days; the entry keeps the casing first
        // seen, since assigning to an existing key only replaces its value.
        var commandTotals = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var day in stats)
            foreach (var (cmd, count) in day.CommandUsage)
            {
                commandTotals.TryGetValue(cmd, out var existing);
                commandTotals[cmd] = existing + count;
            }

        // The highest total sets the scale; with a top count of 40, a command with 10 gets width
        // 200 × 10 / 40 = 50.
        var topList = commandTotals.OrderByDescending(kv => kv.Value).Take(8).ToList();
        // With no commands the loop below never runs, so the fallback 1 is not used as a divisor.
        var maxVal = topList.Count > 0 ? topList[0].Value : 1;

        TopCommands.Clear();
        for (int i = 0; i < topList.Count; i++)
        {
            TopCommands.Add(new CommandStatItem
            {
                Rank = i + 1,
                Command = topList[i].Key,
                Count = topList[i].Value,
                BarWidth = MaxBarWidth * topList[i].Value / maxVal
            });
        }
    }

    private void BuildSummaryCards(System.Collections.Generic.List<DailyUsageStats> stats, string today)
    {
        var todayStats = stats.FirstOrDefault(s => s.Date == today);
        TodaySummary = todayStats != null
            ? $"{todayStats.LauncherOpens}회 호출  ·  {FormatActiveTime(todayStats.ActiveSeconds)}"
            : "오늘 데이터 없음";

        // The highest LauncherOpens wins, and the stable sort keeps the earliest day in list order
        // on ties.
        var peakDay = stats.OrderByDescending(s => s.LauncherOpens).FirstOrDefault();
        if (peakDay != null && peakDay.LauncherOpens > 0)
        {
            var peakDate = DateTime.TryParse(peakDay.Date, out var d) ? d.ToString("M월 d일") : peakDay.Date;
            PeakDaySummary = $"{peakDate}  —  {peakDay.LauncherOpens}회";
        }
        else
            PeakDaySummary = "기록 없음";

        // DayOfWeek counts Sunday as 0, so the week starts on Sunday; on a Wednesday this goes
        // back three days.
        var weekStart = DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek);
        // Dates that fail to parse are left out of the week total.
        var weekTotal = stats
            .Where(s => DateTime.TryParse(s.Date, out var d) && d >= weekStart)
            .Sum(s => s.LauncherOpens);
        WeekSummary = $"이번 주  {weekTotal}회";

        var totalAll = stats.Sum(s => s.LauncherOpens);
        TotalOpensSummary = $"30일 합계  {totalAll}회";
    }

    /// <summary>
    /// Sunday is the only day left for the default branch.
    /// </summary>
    private static string GetKoreanDayOfWeek(DayOfWeek dow) => dow switch
    {
        DayOfWeek.Monday    => "월",
        DayOfWeek.Tuesday   => "화",
        DayOfWeek.Wednesday => "수",
        DayOfWeek.Thursday  => "목",
        DayOfWeek.Friday    => "금",
        DayOfWeek.Saturday  => "토",
        _                   => "일"
    };

    private static string FormatActiveTime(int totalSeconds)
    {
        if (totalSeconds <= 0) return "";
        // Seconds are dropped once there is a full minute: 3725 gives 1 hour 2 minutes, 3630 gives
        // 1 hour, 45 gives 45 seconds, and 0 or less gives an empty string.
        int hours = totalSeconds / 3600;
        int minutes = (totalSeconds % 3600) / 60;
        if (hours > 0 && minutes > 0) return $"{hours}시간 {minutes}분";
        if (hours > 0) return $"{hours}시간";
        if (minutes > 0) return $"{minutes}분";
        return $"{totalSeconds}초";
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new(n));
}
