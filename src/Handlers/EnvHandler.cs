/*
 * Lists the process's environment variables and copies a chosen value to the clipboard.
 * GetItemsAsync reads every variable again on each call. With an empty query it shows a fixed
 * priority list and then the other names; otherwise it searches names and values. Either way the
 * output stops at 20 items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrideVio.SDK;

namespace PrideVio.Handlers;

/// <summary>
/// 환경변수 조회 핸들러. env [변수명]
/// 예: env PATH  →  PATH 값 표시 / env JAVA → JAVA_HOME 포함 결과
/// </summary>
public class EnvHandler : IActionHandler
{
    /// <summary>
    /// Unlike "kill " and "encode ", this prefix has no trailing space.
    /// </summary>
    public string Prefix => "env";

    public PluginMetadata Metadata => new("EnvVars",
        "환경변수 조회 — env 뒤에 변수명 입력", "1.0", "AX");

    // 주요 환경변수 우선 표시 순서
    private static readonly string[] _priorityKeys =
    {
        "PATH", "JAVA_HOME", "PYTHON_HOME", "NODE_HOME", "GOPATH", "GOROOT",
        "USERPROFILE", "APPDATA", "LOCALAPPDATA", "TEMP", "TMP",
        "COMPUTERNAME", "USERNAME", "USERDOMAIN", "OS",
        "PROCESSOR_ARCHITECTURE", "SYSTEMROOT", "WINDIR",
        "PROGRAMFILES", "PROGRAMFILES(X86)", "COMMONPROGRAMFILES",
        "NUMBER_OF_PROCESSORS"
    };

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Null keys or values become empty strings, and entries with empty keys are dropped.
        var q = query.Trim();

        // 전체 환경변수 수집
        var allVars = Environment.GetEnvironmentVariables()
            .Cast<System.Collections.DictionaryEntry>()
            .Select(e => (Key: e.Key?.ToString() ?? "", Value: e.Value?.ToString() ?? ""))
            .Where(x => !string.IsNullOrEmpty(x.Key))
            .ToList();

        // A search matches a name or value that contains the query. Names starting with it sort
        // first, then by name, so "java" puts JAVA_HOME ahead of a variable whose value only
        // contains it.
        IEnumerable<(string Key, string Value)> filtered;

        if (string.IsNullOrWhiteSpace(q))
        {
            // 전체 보기: 우선순위 먼저, 나머지 알파벳순, 최대 20개
            var prioritySet = new HashSet<string>(_priorityKeys, StringComparer.OrdinalIgnoreCase);
            // Keys keep the array's order, each taken from the first variable matching it without
            // regard to case; absent keys are skipped. With all 22 keys defined, Take(20) drops
            // COMMONPROGRAMFILES and NUMBER_OF_PROCESSORS and leaves no room for other variables.
            var prioritized = _priorityKeys
                .Where(k => allVars.Any(v => v.Key.Equals(k, StringComparison.OrdinalIgnoreCase)))
                .Select(k => allVars.First(v => v.Key.Equals(k, StringComparison.OrdinalIgnoreCase)));

            var rest = allVars
                .Where(v => !prioritySet.Contains(v.Key))
                .OrderBy(v => v.Key);

            filtered = prioritized.Concat(rest).Take(20);
        }
        else
        {
            // 변수명/값 검색
            filtered = allVars
                .Where(v => v.Key.Contains(q, StringComparison.OrdinalIgnoreCase)
                         || v.Value.Contains(q, StringComparison.OrdinalIgnoreCase))
                .OrderBy(v => v.Key.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(v => v.Key)
                .Take(20);
        }

        var items = filtered.Select(v =>
        {
            // PATH는 세미콜론으로 구분하므로 첫 항목과 개수만 표시
            var display = v.Value.Length > 80 ? v.Value[..77] + "…" : v.Value;
            // A PATH containing semicolons shows its first entry and a count of the rest:
            // "C:\a;C:\b;C:\c" displays "C:\a  (외 2개)". A trailing semicolon counts as one more,
            // empty entry.
            if (v.Key.Equals("PATH", StringComparison.OrdinalIgnoreCase) && v.Value.Contains(';'))
            {
                var paths = v.Value.Split(';');
                display = $"{paths[0]}  (외 {paths.Length - 1}개)";
            }
            return new LauncherItem(v.Key, display + "  ·  Enter로 값 복사",
                Data: v.Value, IconGlyph: "\uE8D7");
        }).ToList();

        if (!items.Any())
            items.Add(new LauncherItem($"'{q}' — 환경변수 없음",
                "해당 이름의 환경변수를 찾을 수 없습니다", IconGlyph: "\uE7BA"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Copies the full value, not the shortened display. A clipboard failure is ignored.
        if (item.Data is string value)
        {
            try { System.Windows.Clipboard.SetText(value); }
            catch { }
        }
        return Task.CompletedTask;
    }
}
