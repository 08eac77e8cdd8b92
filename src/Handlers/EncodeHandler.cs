/*
 * Turns queries of the form "<type> <text>" or "decode <type> <text>" into one item holding the
 * encoded, decoded or hashed text, or into help and error items. GetItemsAsync splits the query at
 * its first space and passes the pieces to HandleEncode or HandleDecode. Both send each success
 * through SingleResult, which shortens the visible text but keeps the full value in Data for
 * ExecuteAsync to copy. The class keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PrideVio.SDK;

namespace PrideVio.Handlers;

/// <summary>
/// 인코딩/해싱 핸들러. encode [타입] [텍스트]
/// 타입: base64 | url | hex | md5 | sha1 | sha256 | sha512 | html
/// 예: encode base64 Hello World  → SGVsbG8gV29ybGQ=
/// </summary>
public class EncodeHandler : IActionHandler
{
    public string Prefix => "encode ";

    public PluginMetadata Metadata => new("Encoder",
        "인코딩/해싱 — encode base64/url/hex/md5/sha256 텍스트", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var input = query.Trim();
        // A blank query, or one with no space after the type, gets the help list.
        if (string.IsNullOrWhiteSpace(input))
            return Task.FromResult<IEnumerable<LauncherItem>>(HelpItems());

        // 역변환: decode base64 ...
        if (input.StartsWith("decode ", StringComparison.OrdinalIgnoreCase))
        {
            // The "decode " check ignores case, and its seven characters are dropped so the rest,
            // e.g. "base64 SGk=", is split again inside HandleDecode.
            var decodeRest = input[7..].Trim();
            return Task.FromResult(HandleDecode(decodeRest));
        }

        // Only the first space separates type from text, and the text is not trimmed: "base64
        // Hello World" gives spIdx 6, type "base64" and text "Hello World", while a second space
        // after the type stays in the text.
        var spIdx = input.IndexOf(' ');
        if (spIdx < 0) return Task.FromResult<IEnumerable<LauncherItem>>(HelpItems());

        var type = input[..spIdx].Trim().ToLowerInvariant();
        var text = input[(spIdx + 1)..];

        return Task.FromResult(HandleEncode(type, text));
    }

    private static IEnumerable<LauncherItem> HandleEncode(string type, string input)
    {
        try
        {
            // The type is already lower-cased, so matches are exact, and "b64" is another name for
            // "base64". Base64, hex and every hash work on the text's UTF-8 bytes.
            return type switch
            {
                "base64" or "b64" => SingleResult("Base64 인코딩",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(input))),

                "url" => SingleResult("URL 인코딩",
                    Uri.EscapeDataString(input)),

                "hex" => SingleResult("HEX 인코딩",
                    Convert.ToHexString(Encoding.UTF8.GetBytes(input)).ToLowerInvariant()),

                "md5" => SingleResult("MD5 해시", MD5Hash(input)),

                "sha1" => SingleResult("SHA-1 해시", SHA1Hash(input)),

                "sha256" => SingleResult("SHA-256 해시", SHA256Hash(input)),

                "sha512" => SingleResult("SHA-512 해시", SHA512Hash(input)),

                "html" => SingleResult("HTML 엔티티 인코딩", System.Net.WebUtility.HtmlEncode(input)),

                _ => new[] { new LauncherItem($"알 수 없는 타입: {type}",
                    "base64, url, hex, md5, sha1, sha256, sha512, html 중 선택",
                    IconGlyph: "\uE7BA") }
            };
        }
        catch (Exception ex)
        {
            // An exception thrown while building a result becomes one error item showing its
            // message instead of leaving GetItemsAsync.
            return new[] { new LauncherItem("변환 오류", ex.Message, IconGlyph: "\uEA39") };
        }
    }

    private static IEnumerable<LauncherItem> HandleDecode(string rest)
    {
        var spIdx = rest.IndexOf(' ');
        if (spIdx < 0) return new[] { new LauncherItem("사용법: encode decode <타입> <값>",
            "타입: base64, url, hex, html", IconGlyph: "\uE946") };

        var type = rest[..spIdx].Trim().ToLowerInvariant();
        var text = rest[(spIdx + 1)..];

        try
        {
            // Only these four reversible types decode. Invalid Base64, or hex that has an odd
            // length or non-hex characters, throws FormatException, which the catch turns into an
            // error item. Decoded bytes are read as UTF-8.
            return type switch
            {
                "base64" or "b64" => SingleResult("Base64 디코딩",
                    Encoding.UTF8.GetString(Convert.FromBase64String(text))),
                "url" => SingleResult("URL 디코딩", Uri.UnescapeDataString(text)),
                "hex" => SingleResult("HEX 디코딩",
                    Encoding.UTF8.GetString(Convert.FromHexString(text))),
                "html" => SingleResult("HTML 엔티티 디코딩", System.Net.WebUtility.HtmlDecode(text)),
                _ => new[] { new LauncherItem($"디코딩 불가 타입: {type}",
                    "디코딩 지원: base64, url, hex, html", IconGlyph: "\uE7BA") }
            };
        }
        catch (Exception ex)
        {
            return new[] { new LauncherItem("디코딩 오류", ex.Message, IconGlyph: "\uEA39") };
        }
    }

    /// <summary>
    /// Results longer than 80 characters show their first 77 plus an ellipsis: a 128-character
    /// SHA-512 digest is cut, while a 64-character SHA-256 one shows whole. Data keeps the full
    /// result.
    /// </summary>
    private static IEnumerable<LauncherItem> SingleResult(string title, string result)
    {
        // 너무 긴 결과는 앞부분만 표시 (복사는 전체)
        var display = result.Length > 80
            ? result[..77] + "…"
            : result;

        return new[]
        {
            new LauncherItem(title, display + "  ·  Enter로 복사",
                Data: result, IconGlyph: "\uE8CB")
        };
    }

    private static IEnumerable<LauncherItem> HelpItems() => new[]
    {
        new LauncherItem("encode base64 <텍스트>", "Base64 인코딩/디코딩", IconGlyph: "\uE8CB"),
        new LauncherItem("encode url <텍스트>", "URL 퍼센트 인코딩/디코딩", IconGlyph: "\uE8CB"),
        new LauncherItem("encode hex <텍스트>", "16진수 인코딩/디코딩", IconGlyph: "\uE8CB"),
        new LauncherItem("encode md5 <텍스트>", "MD5 해시 (단방향)", IconGlyph: "\uE8CB"),
        new LauncherItem("encode sha256 <텍스트>", "SHA-256 해시 (단방향)", IconGlyph: "\uE8CB"),
        new LauncherItem("encode html <텍스트>", "HTML 엔티티 인코딩/디코딩", IconGlyph: "\uE8CB"),
        new LauncherItem("encode decode base64 <값>", "Base64 디코딩 예시", IconGlyph: "\uE8CB"),
    };

    /// <summary>
    /// Each hash helper digests the UTF-8 bytes and returns lowercase hex, two characters per byte:
    /// 32 for MD5, 40 for SHA-1, 64 for SHA-256 and 128 for SHA-512.
    /// </summary>
    private static string MD5Hash(string input)
    {
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string SHA1Hash(string input)
    {
        var bytes = SHA1.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string SHA256Hash(string input)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string SHA512Hash(string input)
    {
        var bytes = SHA512.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Copies only string Data, which is the full result rather than the shortened one. A
        // clipboard failure is ignored.
        if (item.Data is string s)
        {
            try { System.Windows.Clipboard.SetText(s); }
            catch { }
        }
        return Task.CompletedTask;
    }
}
