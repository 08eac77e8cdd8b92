using System.Diagnostics;
using PrideVio.Services;
using PrideVio.SDK;

namespace PrideVio.Handlers;

public class ProcessHandler : IActionHandler
{
    /// <summary>
    /// The prefix includes a trailing space, so the query passed in does not include "kill ", and a
    /// bare "kill" does not route here.
    /// </summary>
    public string Prefix => "kill ";
    public PluginMetadata Metadata => new("ProcessKiller", "프로세스 종료 — kill 뒤에 프로세스명 입력", "1.0", "AX");

    // 종료 위험 보호 목록
    private static readonly HashSet<string> ProtectedProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "system", "smss", "csrss", "wininit", "winlogon", "services", "lsass",
        "svchost", "explorer", "dwm", "fontdrvhost", "spoolsv", "registry",
    };

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(query))
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("종료할 프로세스명을 입력하세요", "예: kill chrome  ·  kill notepad  ·  kill explorer",
                    Icon: "\uE7E8")
            });

        var q = query.Trim().ToLowerInvariant();
        try
        {
            var procs = Process.GetProcesses()
                .Where(p => !ProtectedProcesses.Contains(p.ProcessName) &&
                            p.ProcessName.ToLowerInvariant().Contains(q))
                .OrderBy(p => p.ProcessName)
                .Take(12)
                .ToList();

            if (procs.Count == 0)
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem($"'{query}' 프로세스를 찾을 수 없습니다",
                        "실행 중인 프로세스가 없거나 이름이 다릅니다", Icon: "\uE7BA")
                });

            // 같은 이름 프로세스 묶기
            var grouped = procs.GroupBy(p => p.ProcessName, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var pids = g.Select(p => p.Id).ToList();
                    // WorkingSet64 can throw for exited or inaccessible processes. Those count as
                    // 0 MB. The division by 1024 per process truncates each one, so, for example,
                    // two 1.5 MB processes show 2 MB.
                    long totalMB = g.Sum(p => { try { return p.WorkingSet64 / 1024 / 1024; } catch { return 0L; } });
                    string name = g.Count() > 1 ? $"{g.Key}  ({g.Count()}개 인스턴스)" : g.Key;
                    string badge = $"PID: {string.Join(", ", pids)}  ·  메모리: {totalMB} MB  ·  Enter로 종료";
                    return new LauncherItem(name, badge, Data: new ProcessKillData(g.Key, pids), Icon: "\uE7E8");
                })
                .ToList();

            return Task.FromResult<IEnumerable<LauncherItem>>(grouped);
        }
        catch (Exception ex)
        {
            LogService.Warn($"프로세스 목록 조회 실패: {ex.Message}");
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("프로세스 목록 조회 실패", ex.Message, Icon: "\uEA39")
            });
        }
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is not ProcessKillData kill) return Task.CompletedTask;

        int killed = 0, failed = 0;
        // PIDs were captured when the list was built. A process may have exited or its PID may
        // have been reused, so each kill is tried separately, a PID that now names another process
        // is not killed, and failures are counted and not rethrown.
        foreach (int pid in kill.Pids)
        {
            // Only the process itself is ended; child processes keep running.
            try
            {
                using var proc = Process.GetProcessById(pid);
                if (!proc.ProcessName.Equals(kill.Name, StringComparison.OrdinalIgnoreCase)) { failed++; continue; }
                proc.Kill(entireProcessTree: false); killed++;
            }
            catch { failed++; }
        }
        LogService.Info($"프로세스 종료: {kill.Name} — {killed}개 성공, {failed}개 실패");
        return Task.CompletedTask;
    }

    private record ProcessKillData(string Name, List<int> Pids);
}
