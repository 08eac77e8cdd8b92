/*
 * Formats, minifies and validates JSON for the "json" prefix. The input is the text typed after
 * the prefix, or the current clipboard text when the query is empty or a format/minify keyword.
 * BuildItems parses the input once and returns three copyable results or a single error row.
 * ExecuteAsync copies whichever row's Data string is chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PrideVio.SDK;
using System.Windows;

namespace PrideVio.Handlers;

public class JsonHandler : IActionHandler
{
    /// <summary>
    /// Created once and reused on every call; the two options differ only in indentation.
    /// </summary>
    private static readonly JsonSerializerOptions _prettyOpts = new() { WriteIndented = true };
    private static readonly JsonSerializerOptions _compactOpts = new() { WriteIndented = false };

    public string Prefix => "json";

    public PluginMetadata Metadata => new("JsonFormatter", "JSON 검증/포맷 — json 뒤에 내용 또는 명령 입력", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var trimmed = query.Trim();

        // 명령어: json format / json minify → 클립보드 내용 처리
        if (string.IsNullOrWhiteSpace(trimmed) ||
            trimmed.Equals("format",   StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("minify",   StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("min",      StringComparison.OrdinalIgnoreCase))
        {
            var clipboard = "";
            // A failed clipboard read leaves the text empty, which then shows the empty-clipboard
            // hint.
            try { clipboard = Clipboard.GetText(); } catch { }

            if (string.IsNullOrWhiteSpace(clipboard))
            {
                return Task.FromResult<IEnumerable<LauncherItem>>([
                    new("클립보드가 비어 있습니다",
                        "클립보드에 JSON 텍스트를 복사한 뒤 실행하세요",
                        IconGlyph: "\uE77F"),
                ]);
            }

            // "min" and "minify" both start with min and select compact output; an empty query and
            // "format" get pretty output.
            var isMinify = trimmed.StartsWith("min", StringComparison.OrdinalIgnoreCase);
            return Task.FromResult(BuildItems(clipboard, isMinify));
        }

        // Any other query is parsed as JSON itself; for example, json [1,2] yields "Array (2개
        // 항목)".
        return Task.FromResult(BuildItems(trimmed, isMinify: false));
    }

    private static IEnumerable<LauncherItem> BuildItems(string input, bool isMinify)
    {
        try
        {
            // Comments are skipped and trailing commas accepted, so the outputs are strict JSON
            // without them. All serialization happens inside the using scope, because RootElement
            // cannot be used after the document is disposed.
            using var doc = JsonDocument.Parse(input, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });

            var pretty  = JsonSerializer.Serialize(doc.RootElement, _prettyOpts);
            var compact = JsonSerializer.Serialize(doc.RootElement, _compactOpts);
            // For {"a":1,"b":2} this gives "Object (2개 키)"; scalar roots show only the kind name,
            // such as Number or String.
            var rootType = doc.RootElement.ValueKind switch
            {
                JsonValueKind.Object => $"Object ({doc.RootElement.EnumerateObject().Count()}개 키)",
                JsonValueKind.Array  => $"Array ({doc.RootElement.GetArrayLength()}개 항목)",
                _ => doc.RootElement.ValueKind.ToString(),
            };

            var result  = isMinify ? compact : pretty;
            var label   = isMinify ? "미니파이" : "포맷";
            // A compact text longer than 100 characters keeps its first 97 characters plus an
            // ellipsis, 98 characters in all.
            var preview = compact.Length > 100 ? compact[..97] + "…" : compact;

            // The first row's Data follows the requested mode; the other two rows always hold the
            // pretty and compact text.
            return [
                new("✅ 유효한 JSON — " + rootType,
                    preview + "  ·  Enter로 " + label + " 결과 클립보드 복사",
                    Data: result, IconGlyph: "\uE930"),
                new("포맷 (Pretty Print) 복사",
                    $"{pretty.Length}자  ·  들여쓰기 2스페이스",
                    Data: pretty, IconGlyph: "\uE8A4"),
                new("미니파이 (Minify) 복사",
                    $"{compact.Length}자  ·  공백 제거",
                    Data: compact, IconGlyph: "\uE8C6"),
            ];
        }
        catch (JsonException ex)
        {
            // The parser message is cut the same way; this row has no Data, so executing it copies
            // nothing.
            var msg = ex.Message.Length > 100 ? ex.Message[..97] + "…" : ex.Message;
            return [
                new("❌ JSON 오류", msg, IconGlyph: "\uEA39"),
            ];
        }
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Rows without string Data, such as the error and empty-clipboard rows, do nothing;
        // clipboard errors are swallowed.
        if (item.Data is string text)
        {
            try { Clipboard.SetText(text); } catch { }
        }
        return Task.CompletedTask;
    }
}
