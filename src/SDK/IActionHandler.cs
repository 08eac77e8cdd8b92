namespace PrideVio.SDK;

/// <summary>
/// 런처 명령 핸들러. Prefix가 null이면 접두어 없는 모든 질의에 답합니다.
/// </summary>
public interface IActionHandler
{
    string? Prefix { get; }
    PluginMetadata Metadata { get; }
    Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct);
    Task ExecuteAsync(LauncherItem item, CancellationToken ct);
}

public record PluginMetadata(string Name, string Description = "", string Version = "1.0", string Author = "", string? Id = null);

/// <summary>
/// 결과 목록의 한 항목. 표시되는 글리프는 IconGlyph ?? Icon 입니다.
/// </summary>
public record LauncherItem(string Title, string Subtitle, string? Icon = null, object? Data = null, string? IconPath = null, string? IconGlyph = null);
