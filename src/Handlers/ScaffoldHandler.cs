/*
 * Creates trees of folders and empty files under a chosen path, from named templates that are
 * either built in or read from JSON files in the application's templates folder under roaming
 * application data. GetItemsAsync reloads the user templates on every call. It then does one of
 * three things: lists all templates, recognises a "path name" query as a ready-to-run item, or
 * filters templates by name and description. ExecuteAsync builds the structure when Data holds a
 * path and template pair. When Data holds only a template, it just copies a usage line to the
 * clipboard.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers;

/// <summary>
/// 프로젝트 폴더 스캐폴딩 핸들러.
/// scaffold [경로] [템플릿명] → 템플릿에 정의된 폴더/파일 구조 자동 생성
/// scaffold [경로] → 사용 가능한 템플릿 목록
/// </summary>
public class ScaffoldHandler : IActionHandler
{
    public string Prefix => "scaffold";
    public PluginMetadata Metadata => new("Scaffold", "프로젝트 스캐폴딩 — scaffold", "1.0", "AX");

    // 내장 템플릿 + %APPDATA%\PrideVio\templates\*.json 로드
    private static readonly string TemplateDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PrideVio", "templates");

    /// <summary>
    /// A path ending in a slash is a folder; for the rest, CreateStructure decides by whether the
    /// name has an extension.
    /// </summary>
    private static readonly ScaffoldTemplate[] BuiltInTemplates =
    [
        new ScaffoldTemplate("webapi",      "Web API 프로젝트",
            ["src/Controllers/", "src/Models/", "src/Services/", "src/Middleware/", "tests/", "docs/", "README.md", ".gitignore"]),
        new ScaffoldTemplate("console",     "콘솔 애플리케이션",
            ["src/", "src/Core/", "src/Services/", "tests/", "README.md"]),
        new ScaffoldTemplate("wpf",         "WPF 데스크톱 앱",
            ["src/Views/", "src/ViewModels/", "src/Models/", "src/Services/", "src/Themes/", "src/Assets/", "tests/", "docs/"]),
        new ScaffoldTemplate("data",        "데이터 파이프라인",
            ["src/Extractors/", "src/Transformers/", "src/Loaders/", "config/", "scripts/", "tests/", "data/input/", "data/output/", "README.md"]),
        new ScaffoldTemplate("docs",        "문서 프로젝트",
            ["docs/", "images/", "templates/", "README.md", "CHANGELOG.md"]),
    ];

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var userTemplates = LoadUserTemplates();
        // Built-ins come first, so when a user template shares a name with one, the exact-name
        // lookup below picks the built-in.
        var all = BuiltInTemplates.Concat(userTemplates).ToList();

        // 전체 목록
        if (string.IsNullOrWhiteSpace(q))
        {
            var items = all.Select(t => new LauncherItem(
                $"[{t.Name}]  {t.Description}",
                $"{t.Paths.Length}개 폴더/파일  ·  Enter → 대상 경로 입력 후 생성",
                Data: t,
                IconGlyph: "\uE8B7")).ToList();
            items.Insert(0, new LauncherItem("프로젝트 스캐폴딩", $"총 {all.Count}개 템플릿  ·  이름을 입력해 필터링",
                IconGlyph: "\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 경로 + 템플릿명 형식 파싱: "C:\path 템플릿명" 또는 "템플릿명"
        if (q.Contains('\\') || q.Contains('/'))
        {
            // 경로+템플릿명 조합 형식
            var lastSpace = q.LastIndexOf(' ');
            // Only a query containing a slash or backslash is tried as a path plus a template
            // name, split at the last space. "C:\My Projects\app webapi" gives the path "C:\My
            // Projects\app" and the template "webapi".
            if (lastSpace > 0)
            {
                var pathPart = q[..lastSpace].Trim();
                var templateName = q[(lastSpace + 1)..].Trim();
                var matched = all.FirstOrDefault(t => t.Name.Equals(templateName, StringComparison.OrdinalIgnoreCase));
                // An unknown template name falls through to the filter below, which then searches
                // with the whole query, path included.
                if (matched != null)
                {
                    return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                    {
                        new LauncherItem($"[{matched.Name}] → {pathPart}",
                            $"{matched.Paths.Length}개 폴더/파일 생성  ·  Enter로 실행",
                            Data: (pathPart, matched),
                            IconGlyph: "\uE74E")
                    });
                }
            }
        }

        // 템플릿 필터
        var filtered = all.Where(t =>
            t.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            t.Description.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(t =>
            {
                var paths = string.Join(", ", t.Paths.Take(4));
                // At most four paths are listed. A template with eight paths gets a subtitle
                // ending in " ... (+4)".
                if (t.Paths.Length > 4) paths += $" ... (+{t.Paths.Length - 4})";
                return new LauncherItem(
                    $"[{t.Name}]  {t.Description}",
                    $"{paths}  ·  사용법: scaffold [대상경로] {t.Name}",
                    Data: t,
                    IconGlyph: "\uE8B7");
            }).ToList();

        if (!filtered.Any())
            filtered.Add(new LauncherItem($"'{q}'에 해당하는 템플릿 없음", "scaffold 으로 전체 목록 확인",
                IconGlyph: "\uE7BA"));

        return Task.FromResult<IEnumerable<LauncherItem>>(filtered);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // (경로, 템플릿) 튜플
        if (item.Data is (string basePath, ScaffoldTemplate template))
            return CreateStructure(basePath, template);

        // 단순 템플릿 선택
        if (item.Data is ScaffoldTemplate t)
        {
            var usage = $"scaffold [대상경로] {t.Name}";
            // The clipboard is set on the UI thread through the dispatcher. With no running
            // application, or when the clipboard call throws, nothing happens.
            try { System.Windows.Application.Current?.Dispatcher.Invoke(() => { System.Windows.Clipboard.SetText(usage); }); }
            catch { }
        }
        return Task.CompletedTask;
    }

    private static Task CreateStructure(string basePath, ScaffoldTemplate template)
    {
        try
        {
            int created = 0;
            foreach (var relPath in template.Paths)
            {
                // Template paths use forward slashes and are converted to the platform separator
                // before being joined to basePath. A relative basePath resolves against the
                // process's current directory.
                var full = Path.Combine(basePath, relPath.Replace('/', Path.DirectorySeparatorChar));

                // 끝이 / 이거나 확장자가 없으면 폴더, 그 외는 파일 (예: README.md, .gitignore)
                if (relPath.EndsWith('/') || relPath.EndsWith('\\') || !Path.HasExtension(relPath))
                {
                    // ".gitignore" counts as having an extension and becomes a file, while an
                    // extensionless name such as "LICENSE" becomes a folder.
                    Directory.CreateDirectory(full);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                    // Existing files are left untouched, yet they still count toward created. The
                    // total is therefore the number of template entries processed.
                    if (!File.Exists(full))
                        File.WriteAllText(full, "");
                }
                created++;
            }
            NotificationService.Notify("스캐폴딩 완료", $"[{template.Name}] {created}개 항목 생성 → {basePath}");
        }
        catch (Exception ex)
        {
            // The first failing entry stops the loop, and folders and files made before it remain.
            LogService.Error($"스캐폴딩 실패: {ex.Message}");
            NotificationService.Notify("PrideVio", $"스캐폴딩 실패: {ex.Message}");
        }
        return Task.CompletedTask;
    }

    private static IEnumerable<ScaffoldTemplate> LoadUserTemplates()
    {
        // This is a lazy iterator, so the folder is read each time the sequence is enumerated,
        // which happens once per query through the ToList in GetItemsAsync.
        if (!Directory.Exists(TemplateDir)) yield break;
        foreach (var file in Directory.GetFiles(TemplateDir, "*.json"))
        {
            ScaffoldTemplate? t = null;
            // Unreadable or malformed JSON files are skipped without logging, and so is a template
            // without a name or paths; a missing description reads as empty.
            try { t = JsonSerializer.Deserialize<ScaffoldTemplate>(File.ReadAllText(file)); }
            catch { }
            if (t is { Name: not null, Paths: not null }) yield return t with { Description = t.Description ?? "" };
        }
    }

    /// <summary>
    /// JSON keys are the lowercase name, description and paths set by JsonPropertyName. Entries in
    /// paths follow the same folder-or-file rules as the built-ins.
    /// </summary>
    internal record ScaffoldTemplate(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("description")] string Description,
        [property: JsonPropertyName("paths")] string[] Paths);
}
