/*
 * Keeps quick notes in a UTF-8 text file under the user's application data folder, one line per
 * note of the form "[yyyy-MM-dd HH:mm:ss] content". GetItemsAsync only builds launcher items: it
 * lists the newest notes, offers a clear-all entry, or previews a save, and it tags each item's
 * Data with the action to perform. ExecuteAsync later matches on that Data to save, clear or copy.
 * SaveNote writes the line format that ReadNotes parses back.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PrideVio.Services;
using PrideVio.SDK;

namespace PrideVio.Handlers;

public class NoteHandler : IActionHandler
{
    public string Prefix => "note";
    public PluginMetadata Metadata => new("Note", "빠른 메모 — note 뒤에 내용 입력", "1.0", "AX");

    /// <summary>
    /// One file shared by all instances. SaveNote creates the folder on demand, and ClearNotes
    /// removes the whole file.
    /// </summary>
    private static readonly string NotesFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PrideVio", "notes.txt");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Trimmed input is also what gets saved, so leading and trailing spaces never reach the
        // file.
        var input = query.Trim();

        // 입력 없으면 최근 메모 목록 표시
        if (string.IsNullOrWhiteSpace(input))
        {
            var notes = ReadNotes();
            if (!notes.Any())
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem("메모가 없습니다", "note 뒤에 내용을 입력하면 저장됩니다", Icon: "\uE70B")
                });

            // ReadNotes returns newest first, so these are the ten most recent notes. Text over 60
            // characters is cut to 57 plus an ellipsis, so a 100-character note shows 58
            // characters, and Data keeps the full text for copying.
            var items = notes.Take(10).Select(n => new LauncherItem(
                n.Content.Length > 60 ? n.Content[..57] + "…" : n.Content,
                $"{n.SavedAt:yyyy-MM-dd HH:mm}  ·  Enter로 클립보드 복사",
                Data: n.Content, Icon: "\uE70B")).ToList();

            // The count covers every stored note, not only the ten shown.
            items.Add(new LauncherItem("전체 메모 삭제", $"총 {notes.Count}개 메모 모두 삭제  ·  Enter로 실행",
                Data: "__CLEAR__", Icon: "\uE74D"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // `note clear` → 전체 삭제
        if (input.Equals("clear", StringComparison.OrdinalIgnoreCase))
        {
            int count = ReadNotes().Count;
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem($"전체 메모 삭제 ({count}개)",
                    $"모든 메모를 삭제합니다  ·  Enter로 실행", Data: "__CLEAR__", Icon: "\uE74D")
            });
        }

        // Data is a tuple rather than a plain string, so ExecuteAsync's positional pattern can
        // tell a save apart from note text meant for the clipboard.
        return Task.FromResult<IEnumerable<LauncherItem>>(new[]
        {
            new LauncherItem($"메모 저장: {(input.Length > 60 ? input[..57] + "…" : input)}",
                $"{DateTime.Now:yyyy-MM-dd HH:mm}  ·  Enter로 저장",
                Data: ("__SAVE__", input), Icon: "\uE70B")
        });
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Case order matters: the tuple and the "__CLEAR__" marker are tested before the catch-all
        // string case, which copies any other string.
        switch (item.Data)
        {
            case ("__SAVE__", string content):
                NotificationService.Notify("PrideVio", SaveNote(content)
                    ? $"메모 저장됨: {(content.Length > 30 ? content[..27] + "…" : content)}"
                    : "메모 저장 실패");
                break;
            case "__CLEAR__":
                ClearNotes();
                break;
            case string clipText:
                // Clipboard failures are swallowed, so a failed copy gives no feedback.
                try { System.Windows.Clipboard.SetText(clipText); } catch { }
                break;
        }
        return Task.CompletedTask;
    }

    /// <summary>Returns false when the note could not be written.</summary>
    private static bool SaveNote(string content)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(NotesFile)!);
            // The timestamp is 19 characters, so the closing bracket lands at index 20 and the
            // content starts at index 22, which is the layout ReadNotes checks.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {content}{Environment.NewLine}";
            File.AppendAllText(NotesFile, line, System.Text.Encoding.UTF8);
            return true;
        }
        catch (Exception ex) { LogService.Warn($"메모 저장 실패: {ex.Message}"); return false; }
    }

    private static List<NoteEntry> ReadNotes()
    {
        if (!File.Exists(NotesFile)) return [];
        try
        {
            // Blank lines are dropped, and the list is reversed because appends put the newest
            // note last.
            return File.ReadAllLines(NotesFile, System.Text.Encoding.UTF8)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Reverse()
                .Select(l =>
                {
                    // A line is treated as stamped only if it is long enough, has "]" at index 20
                    // and parses as a date. Otherwise the whole line becomes the content with
                    // DateTime.MinValue as its time.
                    if (l.StartsWith('[') && l.Length > 21 && l[20] == ']' &&
                        DateTime.TryParse(l[1..20], out var dt))
                        return new NoteEntry(dt, l[22..].Trim());
                    return new NoteEntry(DateTime.MinValue, l.Trim());
                }).ToList();
        }
        catch (Exception ex) { LogService.Warn($"메모 읽기 실패: {ex.Message}"); return []; }
    }

    private static void ClearNotes()
    {
        try { if (File.Exists(NotesFile)) File.Delete(NotesFile); }
        catch (Exception ex) { LogService.Warn($"메모 삭제 실패: {ex.Message}"); }
    }
}

internal record NoteEntry(DateTime SavedAt, string Content);
