/*
 * Lists seven media and volume keys filtered by the typed text and, when one is chosen, sends that
 * key's virtual-key code to Windows as a synthetic press followed by a release. GetItemsAsync puts
 * the matching MediaKey record in each item's Data, and ExecuteAsync reads it back from there.
 * Items without such a record, such as the no-match hint, do nothing when run.
 */
using System.Runtime.InteropServices;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers;

/// <summary>
/// 미디어 제어 핸들러 — media play / next / prev / stop / vol+ / vol- / mute.
/// </summary>
public class MediaHandler : IActionHandler
{
    public string Prefix => "media";
    public PluginMetadata Metadata => new("Media", "미디어 제어 — 재생·일시정지·이전·다음·볼륨", "1.0", "AX");

    /// <summary>
    /// Word is the command text and a match target. Title is the shown name and also matched. Vk is
    /// the virtual-key code sent on execute. Glyph is the item icon.
    /// </summary>
    private record MediaKey(string Word, string Title, byte Vk, string Glyph);

    private static readonly MediaKey[] Keys =
    [
        new("play", "재생/일시정지", 0xB3, "\uE768"), // VK_MEDIA_PLAY_PAUSE
        new("next", "다음 곡",       0xB0, "\uE893"), // VK_MEDIA_NEXT_TRACK
        new("prev", "이전 곡",       0xB1, "\uE892"), // VK_MEDIA_PREV_TRACK
        new("stop", "정지",          0xB2, "\uE71A"), // VK_MEDIA_STOP
        new("vol+", "볼륨 올리기",   0xAF, "\uE995"), // VK_VOLUME_UP
        new("vol-", "볼륨 내리기",   0xAE, "\uE993"), // VK_VOLUME_DOWN
        new("mute", "음소거",        0xAD, "\uE74F"), // VK_VOLUME_MUTE
    ];

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // A blank query keeps all seven keys. Otherwise a key stays if its word or title contains
        // the text, ignoring case, so "vol" keeps both vol+ and vol-.
        var q = query.Trim();
        var items = Keys
            .Where(k => q.Length == 0
                     || k.Word.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || k.Title.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(k => new LauncherItem(k.Title, "media " + k.Word, Data: k, IconGlyph: k.Glyph))
            .ToList();

        // This hint carries no Data, so choosing it fails the type check in ExecuteAsync and
        // nothing is sent.
        if (items.Count == 0)
            items.Add(new LauncherItem($"'{q}' — 미디어 명령 없음", "play  /  next  /  prev  /  stop  /  vol+  /  vol-  /  mute", IconGlyph: "\uE7BA"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is not MediaKey key) return Task.CompletedTask;
        try
        {
            // Media keys are extended keys: press, then release.
            keybd_event(key.Vk, 0, KEYEVENTF_EXTENDEDKEY, 0);
            // The key-up event ends the press, so each execute is exactly one key stroke.
            keybd_event(key.Vk, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, 0);
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the returned task still completes normally.
            LogService.Error($"미디어 키 실패 ({key.Word}): {ex.Message}");
        }
        return Task.CompletedTask;
    }

    private const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2;

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);
}
