/*
 * Lists active TCP connections and ties each local port to a process, for browsing, lookup by port
 * number or search by process name. Port-to-process names come from two static maps that
 * RefreshProcessCache rebuilds at most every five seconds: one maps a PID to a process name from
 * the process list, and one maps a local port to a PID parsed from "netstat -ano". GetItemsAsync
 * refreshes them before any lookup, and GetProcessNameForPort and GetPidForPort only read them.
 * Selecting an item copies its Data string to the clipboard.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using PrideVio.Services;
using PrideVio.SDK;

namespace PrideVio.Handlers;

public class PortHandler : IActionHandler
{
    public string Prefix => "port";
    public PluginMetadata Metadata => new("PortChecker", "포트 & 프로세스 점검 — port 뒤에 포트번호 또는 프로세스명", "1.0", "AX");

    // 프로세스 캐시 (5초 TTL)
    private static readonly Dictionary<int, string> _procCache = [];
    /// <summary>
    /// Keyed by local port only. A port with several netstat lines keeps the first PID seen.
    /// </summary>
    private static readonly Dictionary<int, int> _pidMap = [];   // port → pid
    /// <summary>
    /// Starts at MinValue, so the first query always rebuilds both maps.
    /// </summary>
    private static DateTime _cacheExpiry = DateTime.MinValue;

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Runs before every lookup below. Within the five-second window, the names can lag behind
        // processes that started or exited.
        RefreshProcessCache();

        IEnumerable<TcpConnectionInformation> conns;
        try
        {
            conns = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections();
        }
        catch (Exception ex)
        {
            LogService.Warn($"포트 조회 실패: {ex.Message}");
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("네트워크 정보를 가져올 수 없습니다", ex.Message, Icon: "\uE7BA")
            });
        }

        var input = query.Trim();

        // 입력 없음 → 활성 리스닝/연결 전체 표시
        if (string.IsNullOrWhiteSpace(input))
        {
            // With no input, only established and listening connections are shown, sorted by local
            // port and capped at 20.
            var all = conns
                .Where(c => c.State == TcpState.Established || c.State == TcpState.Listen)
                .OrderBy(c => c.LocalEndPoint.Port)
                .Take(20)
                .Select(c =>
                {
                    var proc = GetProcessNameForPort(c.LocalEndPoint.Port);
                    var state = c.State == TcpState.Listen ? "LISTEN" : "ESTABLISHED";
                    return new LauncherItem(
                        $":{c.LocalEndPoint.Port}  →  {c.RemoteEndPoint}",
                        $"{state}  ·  {proc}  ·  Enter로 포트번호 복사",
                        Data: c.LocalEndPoint.Port.ToString(),
                        Icon: "\uE968"
                    );
                }).ToList();

            if (!all.Any())
                all.Add(new LauncherItem("활성 연결 없음", "TCP 연결이 감지되지 않았습니다", Icon: "\uE968"));

            return Task.FromResult<IEnumerable<LauncherItem>>(all);
        }

        // 숫자 → 해당 포트 점유 프로세스
        if (int.TryParse(input, out int portNum))
        {
            // Matches the number as either local or remote port, but the process and PID shown are
            // looked up by the local port only.
            var result = conns
                .Where(c => c.LocalEndPoint.Port == portNum || c.RemoteEndPoint.Port == portNum)
                .ToList();

            if (!result.Any())
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem($"포트 {portNum} — 사용 중 아님", "해당 포트를 사용하는 TCP 연결이 없습니다",
                        Data: portNum.ToString(), Icon: "\uE946")
                });

            return Task.FromResult<IEnumerable<LauncherItem>>(result.Select(c =>
            {
                var proc = GetProcessNameForPort(c.LocalEndPoint.Port);
                var pid = GetPidForPort(c.LocalEndPoint.Port);
                return new LauncherItem(
                    $":{c.LocalEndPoint.Port}  ←→  {c.RemoteEndPoint}",
                    $"{c.State}  ·  {proc} (PID {pid})  ·  Enter로 PID 복사",
                    Data: pid > 0 ? pid.ToString() : portNum.ToString(),
                    Icon: "\uE968"
                );
            }).ToList());
        }

        // 텍스트 → 프로세스명으로 포트 검색
        var procLower = input.ToLowerInvariant();
        // The search is a case-insensitive substring match on the resolved name. Connections whose
        // port has no known process compare against the unknown label instead.
        var matched = conns
            .Where(c => GetProcessNameForPort(c.LocalEndPoint.Port)
                .ToLowerInvariant().Contains(procLower))
            .Take(15)
            .Select(c =>
            {
                var proc = GetProcessNameForPort(c.LocalEndPoint.Port);
                return new LauncherItem(
                    $"{proc}  :  {c.LocalEndPoint.Port}  →  {c.RemoteEndPoint}",
                    $"{c.State}  ·  Enter로 포트번호 복사",
                    Data: c.LocalEndPoint.Port.ToString(),
                    Icon: "\uE968"
                );
            }).ToList();

        if (!matched.Any())
            matched.Add(new LauncherItem($"'{input}' — 연결 없음",
                "해당 프로세스의 TCP 연결이 없습니다", Icon: "\uE7BA"));

        return Task.FromResult<IEnumerable<LauncherItem>>(matched);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string text)
            try { System.Windows.Clipboard.SetText(text); } catch { }
        return Task.CompletedTask;
    }

    // ── Process cache (5초 TTL) ───────────────────────────────────────────────

    private static void RefreshProcessCache()
    {
        // Rebuilds only after expiry. Both maps are cleared together so they are never mixed from
        // different refreshes.
        if (DateTime.Now < _cacheExpiry) return;

        _procCache.Clear();
        _pidMap.Clear();

        // PID → 프로세스명
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                // Reading a single process's name can throw, so each one is guarded and a failure
                // skips only that process.
                try { _procCache[p.Id] = p.ProcessName; } catch { }
            }
        }
        catch (Exception ex) { LogService.Warn($"프로세스 목록 갱신 실패: {ex.Message}"); }

        // 포트 → PID (WMI 없이 netstat 파싱)
        try
        {
            var psi = new ProcessStartInfo("netstat", "-ano")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc is not null)
            {
                // The output is read to the end before waiting, so the child never blocks on a
                // full output pipe. The two-second wait only follows that read.
                var output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(2000);
                foreach (var line in output.Split('\n'))
                {
                    var parts = line.Trim().Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                    // Only lines with at least five fields whose last field parses as a number
                    // count, so header lines are skipped. The second field is taken as the local
                    // address.
                    if (parts.Length >= 5 && int.TryParse(parts[^1], out int pid))
                    {
                        var localAddr = parts[1];
                        var colon = localAddr.LastIndexOf(':');
                        // The port is taken after the last colon, so an address ending in ":8080"
                        // yields port 8080, and IPv6 addresses also split correctly.
                        if (colon >= 0 && int.TryParse(localAddr[(colon + 1)..], out int port))
                            _pidMap.TryAdd(port, pid);
                    }
                }
            }
        }
        catch (Exception ex) { LogService.Warn($"netstat 실행 실패: {ex.Message}"); }

        // The expiry is set even when either step failed, so a failure is not retried for five
        // seconds.
        _cacheExpiry = DateTime.Now.AddSeconds(5);
    }

    private static string GetProcessNameForPort(int port)
    {
        int pid = GetPidForPort(port);
        // Returns the unknown label when the port has no PID or the PID is missing from the name
        // map.
        return pid > 0 && _procCache.TryGetValue(pid, out var name) ? name : "알 수 없음";
    }

    private static int GetPidForPort(int port)
        => _pidMap.TryGetValue(port, out var pid) ? pid : -1;
}
