/*
 * Offers clipboard text transforms as launcher items and, when one is chosen, rewrites the
 * clipboard and pastes the result. GetItemsAsync lists the built-in transformers followed by those
 * from settings, filtered by key, and stores each transformer in the item's Data. ExecuteAsync
 * reads clipboard text on the UI dispatcher and passes it to TransformAsync, which dispatches by
 * Type to a regex, an external script or ExecuteBuiltin. It then writes the result back and sends
 * Ctrl+V. A failure or an unknown key yields null, which ends the action without touching the
 * clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrideVio.Models;
using PrideVio.SDK;
using PrideVio.Services;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrideVio.Handlers;

public class ClipboardHandler : IActionHandler
{
    /// <summary>
    /// Source of the user-defined transformers, read afresh on each query.
    /// </summary>
    private readonly SettingsService _settings;

    public string Prefix => "$";
    public PluginMetadata Metadata => new("clipboard", "클립보드 변환", "1.0", "Nordvik");

    public ClipboardHandler(SettingsService settings) => _settings = settings;

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var items = new List<LauncherItem>();

        // An empty query lists every transformer; otherwise the query must appear in the key,
        // ignoring case, so "b64" matches both "$b64e" and "$b64d".
        foreach (var t in GetBuiltinTransformers()
                     .Where(t => string.IsNullOrEmpty(query)
                              || t.Key.Contains(query, StringComparison.OrdinalIgnoreCase)))
        {
            items.Add(new LauncherItem(t.Key, t.Description ?? "", null, t, null, "\uE77F"));
        }

        // Custom entries come after the built-ins and are not deduplicated, so a custom key equal
        // to a built-in one shows up twice; without a description the type name is shown instead.
        var custom = _settings.Settings.ClipboardTransformers
            .Where(t => string.IsNullOrEmpty(query)
                     || t.Key.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Select(t => new LauncherItem(t.Key, t.Description ?? t.Type, null, t, null, "\uE77F"));
        items.AddRange(custom);

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only items built by GetItemsAsync carry a ClipboardTransformer in Data; anything else is
        // ignored.
        if (item.Data is not ClipboardTransformer transformer) return;

        string? input = null;
        // The WPF clipboard is reached through the application dispatcher so it runs on the UI
        // thread; non-text contents leave input null and end the action.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
            input = System.Windows.Clipboard.ContainsText()
                    ? System.Windows.Clipboard.GetText()
                    : null);
        if (input is null) return;

        var result = await TransformAsync(transformer, input, ct);
        // Null means the transform failed or the key is not a built-in, so the clipboard keeps its
        // original text and nothing is pasted.
        if (result is null) return;

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
            System.Windows.Clipboard.SetText(result));

        // Short pause after the clipboard write; the synthesized Ctrl+V then goes to whichever
        // window has focus at that moment.
        await Task.Delay(100, ct);
        System.Windows.Forms.SendKeys.SendWait("^v");
        LogService.Info($"클립보드 변환: '{transformer.Key}' 적용");
    }

    private static async Task<string?> TransformAsync(ClipboardTransformer t, string input, CancellationToken ct)
    {
        try
        {
            // The guards on the regex and script arms mean a transformer missing its pattern,
            // replacement or command falls to the default arm, which returns null unless its key
            // names a built-in; a non-positive regex Timeout falls back to 5000 ms.
            return t.Type switch
            {
                "builtin" => ExecuteBuiltin(t.Key, input),
                "regex" when t.Pattern is not null && t.Replace is not null =>
                    Regex.Replace(input, t.Pattern, t.Replace,
                                  RegexOptions.None,
                                  TimeSpan.FromMilliseconds(t.Timeout > 0 ? t.Timeout : 5000)),
                "script" when t.Command is not null =>
                    await RunScriptAsync(t.Command, input, t.Timeout, ct),
                _ => ExecuteBuiltin(t.Key, input),
            };
        }
        catch (Exception ex)
        {
            // Every exception, including a regex match timeout, bad Base64 input, an out-of-range
            // timestamp or a cancelled script, is logged and turned into null for ExecuteAsync.
            LogService.Error($"변환 실패 ({t.Key}): {ex.Message}");
            return null;
        }
    }

    private static async Task<string?> RunScriptAsync(string command, string input,
                                                       int timeoutMs, CancellationToken ct)
    {
        // Linked so the launcher's cancellation and the timeout both stop the script.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Zero or negative timeouts fall back to 5 seconds, the same default as the regex path.
        cts.CancelAfter(timeoutMs > 0 ? timeoutMs : 5000);

        // The command splits at the first space only: "python x.py --flag" runs "python" with the
        // argument string "x.py --flag".
        var parts = command.Split(' ', 2);
        var psi = new ProcessStartInfo(parts[0])
        {
            Arguments = parts.Length > 1 ? parts[1] : "",
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardInputEncoding = Encoding.UTF8,
            StandardOutputEncoding = Encoding.UTF8,
        };

        using var proc = Process.Start(psi)!;
        // The timeout or the launcher's cancellation kills the script, which also ends a blocked
        // write or read.
        using var kill = cts.Token.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });
        // The read starts before the write, so a script that writes while it still reads cannot
        // fill the output pipe and block both sides.
        var output = proc.StandardOutput.ReadToEndAsync(cts.Token);
        await proc.StandardInput.WriteAsync(input.AsMemory(), cts.Token);
        // Closing stdin signals end of input, so a script that reads until EOF can finish and
        // close its output, which lets the read complete.
        proc.StandardInput.Close();

        // If the token fires, the read throws OperationCanceledException, which TransformAsync
        // catches and turns into null.
        return await output;
    }

    /// <summary>
    /// Unknown keys return null, and "$b64d" throws on text that is not Base64. For "$lines", " a
    /// \r\n\r\n b" splits into " a \r", "\r" and " b"; trimming also strips the leftover '\r',
    /// empty lines are dropped, and "a" and "b" are joined with Environment.NewLine.
    /// </summary>
    internal static string? ExecuteBuiltin(string key, string input) => key switch
    {
        "$json" => FormatJson(input),
        "$upper" => input.ToUpperInvariant(),
        "$lower" => input.ToLowerInvariant(),
        "$ts" => TryParseTimestamp(input),
        "$epoch" => TryParseDate(input),
        "$urle" => Uri.EscapeDataString(input),
        "$urld" => Uri.UnescapeDataString(input),
        "$b64e" => Convert.ToBase64String(Encoding.UTF8.GetBytes(input)),
        "$b64d" => Encoding.UTF8.GetString(Convert.FromBase64String(input)),
        "$md" => StripMarkdown(input),
        "$trim" => input.Trim(),
        "$lines" => string.Join(Environment.NewLine,
                        input.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)),
        _ => null,
    };

    /// <summary>
    /// Text that is not valid JSON comes back unchanged, so it is still pasted as is.
    /// </summary>
    private static string FormatJson(string input)
    {
        try
        {
            using var doc = JsonDocument.Parse(input);
            return JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
        }
        catch { return input; }
    }

    private static string? TryParseTimestamp(string input)
    {
        // The whole trimmed text must be an integer count of seconds since the Unix epoch; it is
        // rendered in local time, and non-integer text gives null.
        if (long.TryParse(input.Trim(), out long ts))
        {
            var dt = DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime;
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }
        return null;
    }

    private static string? TryParseDate(string input)
    {
        // Parses with the current culture; a time without a zone is taken as local when counting
        // seconds.
        if (DateTime.TryParse(input.Trim(), out var dt))
            return new DateTimeOffset(dt).ToUnixTimeSeconds().ToString();
        return null;
    }

    private static string StripMarkdown(string input)
    {
        // Bold and italic markers keep their inner text through groups 2 and 4, inline code keeps
        // group 5, and a heading run of one to six '#' plus following spaces is dropped because
        // none of those groups matched, so "## **Hi** `x`" becomes "Hi x".
        return Regex.Replace(input, @"(\*\*|__)(.*?)\1|(\*|_)(.*?)\3|`(.+?)`|#{1,6}\s*", "$2$4$5");
    }

    /// <summary>
    /// Keys here must match the arms of ExecuteBuiltin, since execution finds the transform by key
    /// alone.
    /// </summary>
    private static IEnumerable<ClipboardTransformer> GetBuiltinTransformers() =>
    [
        new ClipboardTransformer { Key = "$json",  Type = "builtin", Description = "JSON 포맷팅 (들여쓰기 적용)" },
        new ClipboardTransformer { Key = "$upper", Type = "builtin", Description = "대문자 변환" },
        new ClipboardTransformer { Key = "$lower", Type = "builtin", Description = "소문자 변환" },
        new ClipboardTransformer { Key = "$ts",    Type = "builtin", Description = "유닉스 타임스탬프 → 날짜 문자열" },
        new ClipboardTransformer { Key = "$epoch", Type = "builtin", Description = "날짜 문자열 → 유닉스 타임스탬프" },
        new ClipboardTransformer { Key = "$urle",  Type = "builtin", Description = "URL 인코딩" },
        new ClipboardTransformer { Key = "$urld",  Type = "builtin", Description = "URL 디코딩" },
        new ClipboardTransformer { Key = "$b64e",  Type = "builtin", Description = "Base64 인코딩" },
        new ClipboardTransformer { Key = "$b64d",  Type = "builtin", Description = "Base64 디코딩" },
        new ClipboardTransformer { Key = "$md",    Type = "builtin", Description = "마크다운 문법 제거" },
        new ClipboardTransformer { Key = "$trim",  Type = "builtin", Description = "앞뒤 공백 제거" },
        new ClipboardTransformer { Key = "$lines", Type = "builtin", Description = "빈 줄 제거 및 각 줄 공백 정리" },
    ];
}
