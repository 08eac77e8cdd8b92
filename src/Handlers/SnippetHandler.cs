using System.Runtime.InteropServices;
using PrideVio.Models;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers;

/// <summary>
/// 텍스트 스니펫 핸들러 — ;키 로 저장된 템플릿을 찾아 변수({date}, {time})를 채워 붙여넣습니다.
/// </summary>
public class SnippetHandler : IActionHandler
{
    private readonly SettingsService _settings;

    public string Prefix => ";";
    public PluginMetadata Metadata => new("Snippet", "텍스트 스니펫 — ; 뒤에 키 입력", "1.0", "AX");

    public SnippetHandler(SettingsService settings) => _settings = settings;

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = _settings.Settings.Snippets
            .Where(s => q.Length == 0
                     || s.Key.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || s.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(s => new LauncherItem(
                string.IsNullOrWhiteSpace(s.Name) ? ";" + s.Key : $"{s.Name}  (;{s.Key})",
                Preview(s.Content), Data: s, IconGlyph: "\uE70B"))
            .ToList();

        if (items.Count == 0)
            items.Add(_settings.Settings.Snippets.Count == 0
                ? new LauncherItem("저장된 스니펫이 없습니다", "설정 → 스니펫에서 추가하세요", IconGlyph: "\uE946")
                : new LauncherItem($"'{q}'에 해당하는 스니펫 없음", "다른 키를 입력해 보세요", IconGlyph: "\uE7BA"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public async Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is not SnippetEntry snippet) return;
        var text = Expand(snippet.Content);
        // The launcher hides first; the pause lets it go before the previous window is brought back.
        await Task.Delay(150, ct);
        Paste(text, WindowTracker.PreviousWindow, 0);
    }

    /// <summary>Fills the variables: {date} as yyyy-MM-dd and {time} as HH:mm.</summary>
    public static string Expand(string content)
    {
        var now = DateTime.Now;
        return content
            .Replace("{date}", now.ToString("yyyy-MM-dd"))
            .Replace("{time}", now.ToString("HH:mm"));
    }

    /// <summary>
    /// Brings window to the front (when not zero), erases the last typed characters with Backspace,
    /// then puts text on the clipboard and pastes it. Runs on the UI thread.
    /// </summary>
    internal static void Paste(string text, nint window, int erase)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            try
            {
                if (window != IntPtr.Zero) SetForegroundWindow(window);
                if (erase > 0) System.Windows.Forms.SendKeys.SendWait($"{{BS {erase}}}");
                System.Windows.Clipboard.SetText(text);
                System.Windows.Forms.SendKeys.SendWait("^v");
            }
            catch (Exception ex)
            {
                LogService.Warn($"스니펫 붙여넣기 실패: {ex.Message}");
            }
        });
    }

    private static string Preview(string content)
    {
        var line = content.ReplaceLineEndings(" ⏎ ");
        return line.Length > 60 ? line[..57] + "…" : line;
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);
}
