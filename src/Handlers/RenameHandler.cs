/*
 * Renames every file in one folder that matches a wildcard pattern, building each new name from a
 * template with {n}, {date} and {orig} placeholders. GetItemsAsync parses the query and either
 * lists the matches or builds a preview. It packs the folder, the sorted source paths and the
 * computed new names into the first item's Data. ExecuteAsync only replays that tuple, so the
 * names it applies are exactly those shown in the preview and are not recomputed.
 */
using System.IO;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers;

/// <summary>
/// 파일 일괄 이름 변경 핸들러.
/// rename [폴더]\[패턴] [새이름 규칙]
/// 규칙 변수: {n} = 순번, {date} = 날짜, {orig} = 원본 이름
/// </summary>
public class RenameHandler : IActionHandler
{
    public string Prefix => "rename";
    public PluginMetadata Metadata => new("Rename", "파일 일괄 이름변경 — rename", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        if (string.IsNullOrWhiteSpace(q))
        {
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem("파일 일괄 이름변경", "rename [폴더\\패턴] [새이름 템플릿]",
                    IconGlyph: "\uE8AC"),
                new LauncherItem("사용 예시", "rename C:\\work\\*.xlsx 보고서_{n}  →  보고서_1.xlsx, 보고서_2.xlsx ...",
                    IconGlyph: "\uE946"),
                new LauncherItem("변수: {n} 순번, {date} 날짜, {orig} 원본명", "rename D:\\photos\\*.jpg {date}_{n}  →  2026-03-27_1.jpg ...",
                    IconGlyph: "\uE946")
            });
        }

        // rename [경로패턴] [새이름]
        var parts = q.Split(' ', 2, StringSplitOptions.TrimEntries);
        // Only the first space separates pattern from template. For "C:\work\*.xlsx 보고서_{n}" the
        // pattern is "C:\work\*.xlsx", and the template may itself contain spaces.
        var pattern = parts[0];
        var template = parts.Length > 1 ? parts[1] : null;

        var dir = Path.GetDirectoryName(pattern);
        var filePart = Path.GetFileName(pattern);

        // A bare pattern such as "*.xlsx" has no directory part, so it is reported as a missing
        // folder rather than searched in the working directory.
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            return Task.FromResult<IEnumerable<LauncherItem>>(new[] { new LauncherItem("폴더를 찾을 수 없습니다", $"경로: {dir ?? "(비어 있음)"}", IconGlyph: "\uE7BA") });

        string[] files;
        // An invalid wildcard or an unreadable folder throws here and is treated as having no
        // matches.
        try { files = Directory.GetFiles(dir, filePart); }
        catch { files = Array.Empty<string>(); }

        if (files.Length == 0)
            return Task.FromResult<IEnumerable<LauncherItem>>(new[] { new LauncherItem("일치하는 파일이 없습니다", $"패턴: {filePart}  ·  폴더: {dir}", IconGlyph: "\uE7BA") });

        // Sorting fixes the order that {n} follows. The same sorted array goes into Data, so
        // execution pairs each old path with its own new name.
        Array.Sort(files);

        // 템플릿 없으면 목록만 표시
        if (string.IsNullOrWhiteSpace(template))
        {
            var list = files.Take(10).Select(f => new LauncherItem(
                Path.GetFileName(f),
                dir,
                IconGlyph: "\uE8A5"
            )).ToList();
            list.Insert(0, new LauncherItem($"총 {files.Length}개 파일 발견", "뒤에 새 이름 템플릿을 추가하세요 (예: 보고서_{n})", IconGlyph: "\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(list);
        }

        // 미리보기 생성
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var preview = new List<(string Old, string New)>();
        for (int i = 0; i < files.Length; i++)
        {
            var orig = Path.GetFileNameWithoutExtension(files[i]);
            var ext = Path.GetExtension(files[i]);
            // {orig} is replaced last, so braces inside an original name are not expanded. With
            // template {orig}_{n}, the file a{n}.txt at index 0 becomes a{n}_1.txt.
            var newName = template
                .Replace("{n}", (i + 1).ToString())
                .Replace("{date}", today)
                .Replace("{orig}", orig);

            // HasExtension looks at the whole new name, so any dot coming from the template or
            // from {orig} stops the original extension from being appended.
            if (!Path.HasExtension(newName)) newName += ext;
            preview.Add((Path.GetFileName(files[i]), newName));
        }

        var items = new List<LauncherItem>
        {
            new($"총 {files.Length}개 파일 이름변경 실행", $"Enter로 실행  ·  {preview[0].Old} → {preview[0].New} ...",
                Data: (dir, files, preview.Select(p => p.New).ToArray()),
                IconGlyph: "\uE8AC")
        };

        foreach (var (old, newName) in preview.Take(8))
            items.Add(new LauncherItem($"{old}  →  {newName}", $"미리보기", IconGlyph: "\uE8A5"));

        if (files.Length > 8)
            items.Add(new LauncherItem($"... 외 {files.Length - 8}개", "", IconGlyph: "\uE946"));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is not (string dir, string[] oldPaths, string[] newNames)) return Task.CompletedTask;

        int ok = 0, fail = 0;
        for (int i = 0; i < oldPaths.Length && i < newNames.Length; i++)
        {
            try
            {
                var newPath = Path.Combine(dir, newNames[i]);
                // An existing target counts as a failure. This includes a new name equal to the
                // old one, and a name still held by a batch file that has not been moved yet.
                if (File.Exists(newPath)) { fail++; continue; }
                File.Move(oldPaths[i], newPath);
                ok++;
            }
            catch { fail++; }
        }

        var msg = fail > 0
            ? $"{ok}개 이름변경 완료, {fail}개 실패 (이미 존재하거나 접근 불가)"
            : $"{ok}개 파일 이름변경 완료";

        NotificationService.Notify("PrideVio", msg);
        return Task.CompletedTask;
    }
}
