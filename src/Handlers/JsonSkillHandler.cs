using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers;

/// <summary>
/// skills 폴더의 JSON 정의 하나로 HTTP API를 불러 결과 배열을 항목으로 보여 주는 핸들러.
/// Enter는 항목의 ActionUrl을 기본 브라우저로 엽니다.
/// </summary>
public class JsonSkillHandler : IActionHandler
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly Regex _fieldPlaceholder = new(@"\{([^{}]+)\}", RegexOptions.Compiled);

    private readonly JsonSkillDefinition _def;
    private readonly ConcurrentDictionary<string, (DateTime At, List<LauncherItem> Items)> _cache = new();

    public JsonSkillHandler(JsonSkillDefinition definition) => _def = definition;

    public string? Prefix => string.IsNullOrWhiteSpace(_def.Prefix) ? null : _def.Prefix;

    public PluginMetadata Metadata => new(_def.Name, Version: _def.Version, Id: _def.Id);

    public async Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        query = query.Trim();
        if (query.Length == 0)
            return new[] { new LauncherItem(_def.Name, "검색어를 입력하세요", IconGlyph: "\uE721") };

        // Ttl is in seconds; only successful answers are kept.
        var ttl = _def.Cache?.Ttl ?? 0;
        if (ttl > 0 && _cache.TryGetValue(query, out var cached) && DateTime.Now - cached.At < TimeSpan.FromSeconds(ttl))
            return cached.Items;

        try
        {
            var items = await FetchAsync(query, ct);
            if (ttl > 0) _cache[query] = (DateTime.Now, items);
            return items;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            LogService.Warn($"스킬 요청 실패 ({_def.Name}): {ex.Message}");
            return new[] { new LauncherItem("스킬 요청 실패", ex.Message, IconGlyph: "\uE7BA") };
        }
    }

    private async Task<List<LauncherItem>> FetchAsync(string query, CancellationToken ct)
    {
        var req = _def.Request;
        var post = string.Equals(req.Method, "POST", StringComparison.OrdinalIgnoreCase);
        using var request = new HttpRequestMessage(post ? HttpMethod.Post : HttpMethod.Get,
            req.Url.Replace("{query}", Uri.EscapeDataString(query)));

        if (post && req.Body is not null)
        {
            // The query is put into the body as JSON string content, quotes escaped.
            var body = JsonSerializer.Serialize(req.Body).Replace("{query}", JsonSerializer.Serialize(query)[1..^1]);
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }
        foreach (var (name, value) in req.Headers ?? new())
            request.Headers.TryAddWithoutValidation(name, value);
        if (_def.Credential is { Type: "bearer_token" } credential)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
                Environment.GetEnvironmentVariable(credential.CredentialKey));

        using var response = await _http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));

        var results = doc.RootElement;
        foreach (var part in _def.Response.ResultsPath.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            if (results.ValueKind != JsonValueKind.Object || !results.TryGetProperty(part, out var next))
                throw new InvalidOperationException($"결과 경로를 찾을 수 없습니다: {_def.Response.ResultsPath}");
            results = next;
        }

        return results.EnumerateArray().Select(e => new LauncherItem(
            Field(e, _def.Response.TitleField),
            _def.Response.SubtitleField is { } subtitle ? Field(e, subtitle) : "",
            Data: _def.Response.ActionUrl is { } url
                ? _fieldPlaceholder.Replace(url, m => Uri.EscapeDataString(Field(e, m.Groups[1].Value)))
                : null,
            IconGlyph: "\uE721")).ToList();
    }

    /// <summary>The element's value of a field as text; "" when it has none.</summary>
    private static string Field(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
            ? value.ToString()
            : "";

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string url)
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        return Task.CompletedTask;
    }
}
