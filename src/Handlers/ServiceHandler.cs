/*
 * Searches Windows services by name and offers start, stop or restart rows for them, plus a row
 * that reinitializes the injected clipboard history service. GetItemsAsync splits an optional
 * leading verb from the search term. ListServices turns the matching services into items whose
 * Data is a ServiceAction, and ExecuteAsync runs that action through ServiceController on a worker
 * thread. When the control call is denied access, the same action is repeated through sc.exe
 * launched with an elevation prompt, and the code then waits for the expected state. Both success
 * and failure are logged and shown as notifications.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers;

/// <summary>
/// svc — Windows 서비스 검색·시작·중지·재시작, 클립보드 히스토리 서비스 재시작
/// </summary>
public class ServiceHandler : IActionHandler
{
    /// <summary>
    /// Used only by the clipboard restart row, through Reinitialize.
    /// </summary>
    private readonly ClipboardHistoryService _clipboardHistory;

    public ServiceHandler(ClipboardHistoryService clipboardHistory) => _clipboardHistory = clipboardHistory;

    public string Prefix => "svc";
    public PluginMetadata Metadata => new("ServiceManager", "서비스 관리 — svc 뒤에 서비스명 또는 start/stop/restart", "1.0", "AX");

    /// <summary>
    /// Upper bound for each wait on a status change. WaitForStatus throws once it passes, and
    /// ExecuteAsync reports that as a failure.
    /// </summary>
    private static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(10);

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        // The clipboard row is added alongside any service results, not instead of them.
        if (q.Contains("clipboard", StringComparison.OrdinalIgnoreCase) || q.Contains("클립보드"))
            items.Add(new LauncherItem("클립보드 히스토리 서비스 재시작", "PrideVio 클립보드 감시를 다시 시작합니다",
                Icon: "\uE72C", Data: new ClipboardRestart()));

        // "start/stop/restart <이름>"은 그 작업만 제시
        var parts = q.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // A verb counts only when more text follows it. "stop spooler" gives verb stop and term
        // spooler, while "stop" alone is searched as a service name.
        string? verb = parts.Length == 2 && parts[0].ToLowerInvariant() is "start" or "stop" or "restart"
            ? parts[0].ToLowerInvariant() : null;
        var term = verb is null ? q : parts[1].Trim();

        try
        {
            items.AddRange(ListServices(verb, term));
        }
        catch (Exception ex)
        {
            LogService.Warn($"서비스 목록 조회 실패: {ex.Message}");
            // An enumeration failure becomes a visible row carrying the exception message, rather
            // than an empty list.
            items.Add(new LauncherItem("서비스 목록을 가져올 수 없습니다", ex.Message, Icon: "\uEA39"));
        }

        // Reached only when nothing matched and no clipboard row was added.
        if (items.Count == 0)
            items.Add(new LauncherItem($"'{term}' 서비스를 찾을 수 없습니다", "서비스 이름이나 표시 이름 일부를 입력하세요", Icon: "\uE7BA"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    private static List<LauncherItem> ListServices(string? verb, string term)
    {
        // Every controller from GetServices is disposed in the finally block. The lazy query below
        // is enumerated by the foreach inside the try, so it runs before that disposal.
        var services = ServiceController.GetServices();
        try
        {
            // 실행 중인 서비스 먼저, 최대 15개
            var rows = services
                .Where(s => term.Length == 0 ||
                            s.ServiceName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                            s.DisplayName.Contains(term, StringComparison.OrdinalIgnoreCase))
                .Select(s => (s.ServiceName, s.DisplayName, Status: ReadStatus(s)))
                .OrderByDescending(s => s.Status == ServiceControllerStatus.Running)
                .ThenBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Take(15);

            var items = new List<LauncherItem>();
            foreach (var s in rows)
            {
                var state = StateText(s.Status);
                // With no search term, the rows are a plain list: they carry no Data and cannot be
                // executed.
                if (term.Length == 0)
                {
                    items.Add(new LauncherItem(s.DisplayName, $"{s.ServiceName}  ·  {state}", Icon: "\uE912"));
                    continue;
                }

                // An explicit verb is offered for every match, whatever its state. Without a verb,
                // stopped services get start and running ones get stop and restart. Pending,
                // paused or unknown states get one plain row that cannot be executed.
                string[] verbs = verb is not null ? [verb]
                    : s.Status == ServiceControllerStatus.Stopped ? ["start"]
                    : s.Status == ServiceControllerStatus.Running ? ["stop", "restart"]
                    : [];
                if (verbs.Length == 0)
                    items.Add(new LauncherItem(s.DisplayName, $"{s.ServiceName}  ·  {state}", Icon: "\uE912"));
                foreach (var v in verbs)
                    items.Add(new LauncherItem($"{s.DisplayName} {VerbText(v)}", $"{s.ServiceName}  ·  {state}  ·  Enter로 {VerbText(v)}",
                        Icon: v == "start" ? "\uE768" : v == "stop" ? "\uE71A" : "\uE72C",
                        Data: new ServiceAction(s.ServiceName, s.DisplayName, v)));
            }
            return items;
        }
        finally
        {
            foreach (var s in services) s.Dispose();
        }
    }

    /// <summary>
    /// Returns null when the status cannot be read. The service is still listed, sorts after the
    /// running ones and shows as unknown.
    /// </summary>
    private static ServiceControllerStatus? ReadStatus(ServiceController s)
    {
        // 조회 중 제거된 서비스 등은 상태를 알 수 없음
        try { return s.Status; } catch { return null; }
    }

    /// <summary>
    /// Other states, such as the continue-pending and pause-pending states, fall through to the
    /// enum name.
    /// </summary>
    private static string StateText(ServiceControllerStatus? status) => status switch
    {
        ServiceControllerStatus.Running      => "실행 중",
        ServiceControllerStatus.Stopped      => "중지됨",
        ServiceControllerStatus.StartPending => "시작 중",
        ServiceControllerStatus.StopPending  => "중지 중",
        ServiceControllerStatus.Paused       => "일시 중지됨",
        null                                 => "알 수 없음",
        _                                    => status.Value.ToString(),
    };

    /// <summary>
    /// Any verb other than start or stop is labelled as restart.
    /// </summary>
    private static string VerbText(string verb) => verb switch
    {
        "start" => "시작",
        "stop"  => "중지",
        _       => "재시작",
    };

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // The clipboard row has its own notification and returns before the shared completion path
        // below.
        if (item.Data is ClipboardRestart)
        {
            _clipboardHistory.Reinitialize();
            NotificationService.Notify("서비스 관리", "클립보드 히스토리 서비스를 재시작했습니다");
            return;
        }
        if (item.Data is not ServiceAction action) return;

        var label = $"{action.DisplayName} {VerbText(action.Verb)}";
        try
        {
            try
            {
                // ServiceController calls block while they wait, so they run on a worker thread.
                // ct only keeps the task from starting; it does not stop a wait already in
                // progress.
                await Task.Run(() => Control(action), ct);
            }
            catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception { NativeErrorCode: 5 })
            {
                // 접근 거부: 같은 작업을 sc.exe로 관리자 권한 실행
                await RunElevatedAsync(action, ct);
            }
            // Reached after either the direct path or the elevated path finished without throwing.
            LogService.Info($"서비스 {label} 완료");
            NotificationService.Notify("서비스 관리", $"{label} 완료");
        }
        catch (Exception ex)
        {
            LogService.Warn($"서비스 {label} 실패: {ex.Message}");
            NotificationService.Notify("서비스 관리", $"{label} 실패: {ex.Message}");
        }
    }

    private static void Control(ServiceAction action)
    {
        using var sc = new ServiceController(action.ServiceName);
        // Restart skips the stop step for a service that is already stopped. Any other current
        // state is stopped first.
        if (action.Verb == "stop" || (action.Verb == "restart" && sc.Status != ServiceControllerStatus.Stopped))
        {
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, WaitTimeout);
        }
        // Both start and restart end here, waiting until the service reports Running.
        if (action.Verb != "stop")
        {
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, WaitTimeout);
        }
    }

    private static async Task RunElevatedAsync(ServiceAction action, CancellationToken ct)
    {
        var name = action.ServiceName;
        // sc.exe에는 재시작이 없어 한 번의 권한 요청으로 중지, 잠시 대기, 시작을 차례로 실행
        var psi = action.Verb == "restart"
            ? new ProcessStartInfo("cmd.exe", $"/c sc.exe stop \"{name}\" & timeout /t 3 /nobreak >nul & sc.exe start \"{name}\"")
            : new ProcessStartInfo("sc.exe", $"{action.Verb} \"{name}\"");
        // Shell execution is required for the runas verb to raise the elevation prompt.
        psi.UseShellExecute = true;
        psi.Verb = "runas";
        psi.WindowStyle = ProcessWindowStyle.Hidden;

        // 사용자가 권한 요청을 거절하면 Win32Exception
        using (var p = Process.Start(psi))
            if (p is not null) await p.WaitForExitAsync(ct);

        // The process exiting does not confirm the result, so the code waits for Stopped after
        // stop, or Running after start or restart.
        await Task.Run(() =>
        {
            using var sc = new ServiceController(name);
            sc.WaitForStatus(action.Verb == "stop" ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running, WaitTimeout);
        }, ct);
    }

    /// <summary>
    /// Verb is one of start, stop or restart, as produced in ListServices.
    /// </summary>
    private sealed record ServiceAction(string ServiceName, string DisplayName, string Verb);

    /// <summary>
    /// A marker with no data; its type alone selects the clipboard branch in ExecuteAsync.
    /// </summary>
    private sealed record ClipboardRestart;
}
