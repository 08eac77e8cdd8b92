/*
 * Serves the launcher's "help" prefix from one static, read-only table of feature entries.
 * GetItemsAsync turns an empty query into a single overview item. Any other query becomes a
 * case-insensitive filtered list of entries, each with a formatted title and subtitle and with the
 * entry's example text as its Data. ExecuteAsync sees one of these two kinds of item. For the
 * overview marker it opens HelpDetailWindow with every entry; for any other item it copies the
 * chosen example to the clipboard. The list, the counts and the window all read the same table, so
 * they share one order and one content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrideVio.SDK;
using PrideVio.Views;
using System.Windows;
using System.Windows.Media;

namespace PrideVio.Handlers;

/// <summary>
/// Holds no instance state. Every item it returns and every window it opens is built from _entries,
/// so a row added there appears in search results, counts and the detail window alike.
/// </summary>
public class HelpHandler : IActionHandler
{
    public string Prefix => "help";

    /// <summary>
    /// A new PluginMetadata is built on each read, but from constant values, so callers always get
    /// equal content.
    /// </summary>
    public PluginMetadata Metadata =>
        new("Help", "PrideVio 사용 설명서", "1.0", "AX");

    // ── 전체 기능 데이터 ──────────────────────────────────────────────────────
    private static readonly HelpEntry[] _entries =
    [
        // ── 검색 ──────────────────────────────────────────────────────────────
        new("검색",  "",                  "앱 · 파일 퍼지 검색",          "앱 이름, 파일명, 한국어 초성으로 검색",
            "chrome  /  보고서  /  ㅅㅈ (설정)",                                                                    "\uE721", "#0078D4"),
        // ── 계산 ──────────────────────────────────────────────────────────────
        new("계산",  "=",                 "계산기",                    "수식 계산 · 단위 변환 · 실시간 환율",
            "= sqrt(144)  /  = 100 USD to KRW  /  = 15km to miles",                                                "\uE8EF", "#4B5EFC"),
        new("검색",  "?",                 "웹 검색",                  "구글·네이버·유튜브·깃허브·DuckDuckGo·나무위키",
            "? 오늘 날씨  /  ?g python  /  ?n 뉴스  /  ?nw 검색어  /  ?gh axios",                                  "\uE774", "#006EAF"),
        // ── 클립보드 ──────────────────────────────────────────────────────────
        new("클립보드", "#",             "클립보드 히스토리",            "복사 이력 검색 & 재사용 · Shift+↑↓로 여러 항목 병합",
            "#  /  # 회의록  /  (Shift+↑↓ 선택 후 Shift+Enter 병합)",                                               "\uE81C", "#B7791F"),
        new("클립보드", "$",             "클립보드 텍스트 변환 (12종)",    "현재 클립보드 내용을 즉시 변환",
            "$json  /  $b64e  /  $upper  /  $url  /  $md5  /  $trim",                                              "\uE77F", "#8764B8"),
        new("텍스트",  ";",             "텍스트 스니펫",               "저장된 템플릿 불러오기 · 변수 치환 지원",
            ";addr  /  ;sig  /  ;greet",                                                                            "\uE70B", "#0F6CBD"),
        // ── 단축키 ────────────────────────────────────────────────────────────
        new("단축키", "@",               "URL 단축키",                  "저장해둔 URL을 키워드로 바로 열기",
            "@gh  /  @notion  /  @jira",                                                                             "\uE774", "#0078D4"),
        new("단축키", "~",               "폴더 단축키",                 "저장해둔 폴더를 키워드로 바로 열기",
            "~dl  /  ~work  /  ~desktop",                                                                            "\uE8B7", "#107C10"),
        new("단축키", ">",               "터미널 명령 실행",            "PowerShell 명령을 런처에서 직접 실행",
            "> git status  /  > ipconfig  /  > cls",                                                               "\uE756", "#323130"),
        // ── 창 관리 ───────────────────────────────────────────────────────────
        new("창관리",  "!",             "워크스페이스 저장·복원",      "현재 창 배치를 스냅샷으로 저장하고 언제든 복원",
            "!save 업무  /  !restore 업무  /  !list",                                                              "\uE8A1", "#C50F1F"),
        new("창관리",  "snap",          "창 분할 레이아웃",            "창을 화면의 특정 영역에 즉시 스냅",
            "snap left  /  snap right  /  snap tl  /  snap full",                                                   "\uE8A0", "#B45309"),
        new("창관리",  "cap",           "스크린샷 캡처 (프리픽스 변경 가능)", "전체 화면 · 창 · 영역 선택 · 스크롤 캡처. 글로벌 단축키(PrintScreen 등)로 런처 없이 바로 캡처 가능. 프리픽스·저장 경로·단축키 설정 → 캡처 탭",
            "cap screen  /  cap window  /  cap region  /  cap scroll  /  (설정 → 캡처 탭)",                              "\uE722", "#BE185D"),
        // ── 시스템 ────────────────────────────────────────────────────────────
        new("시스템",  "/",             "시스템 명령",                 "잠금·절전·재시작·종료·타이머·알람",
            "/lock  /  /sleep  /  /shutdown  /  /timer 5m  /  /alarm 14:30",                                        "\uE7E8", "#4A4A4A"),
        new("시스템",  "info · *",        "시스템 정보",                "IP · 배터리 · 볼륨 · 가동시간 · CPU · 디스크. `*` 입력으로도 동일하게 사용 가능",
            "info  /  info ip  /  info battery  /  *  /  * ip",                                                    "\uE7F4", "#5B4E7E"),
        new("알림",                "(설정)",                        "잠금 해제 사용시간 알림",    "PC 잠금 해제 시 오늘 누적 사용 시간과 격려 문구·명언 팝업 표시. 설정 → 알림 탭에서 활성화",
            "설정 → 알림 탭: 활성화 토글 / 표시 위치(4방향) / 표시 간격(30분~4시간) / 자동 닫힘(5~30초)",            "\uEA8F", "#EA8F00"),
        new("시스템",  "kill",          "프로세스 종료",               "프로세스 이름으로 검색 후 강제 종료",
            "kill chrome  /  kill node  /  kill teams",                                                            "\uEA39", "#CC2222"),
        new("시스템",  "media",         "미디어 제어",                 "재생·일시정지·이전·다음·볼륨 조절",
            "media play  /  media next  /  media vol+  /  media mute",                                              "\uE768", "#1A6B3C"),
        // ── 개발 도구 ──────────────────────────────────────────────────────────
        new("개발", "json",          "JSON 포맷 · 검증",            "클립보드의 JSON을 정렬·압축·유효성 검사",
            "json  →  format / minify / validate",                                                                  "\uE930", "#D97706"),
        new("개발", "encode",        "인코딩 · 해싱",               "Base64 · URL · HTML · UTF-8 · MD5 · SHA256",
            "encode base64  /  encode url  /  encode sha256",                                                      "\uE8CB", "#6366F1"),
        new("개발", "color",         "색상 변환",                   "HEX ↔ RGB ↔ HSL ↔ HSV 변환 및 색상명 지원",
            "color #FF5733  /  color 255,87,51  /  color red",                                                    "\uE771", "#EC4899"),
        new("개발", "port",          "포트 · 프로세스 조회",        "포트 번호로 점유 프로세스 확인",
            "port 3000  /  port 8080  /  port 443",                                                               "\uE968", "#006699"),
        new("개발", "env",           "환경변수 조회",               "시스템 환경변수 검색 및 클립보드 복사",
            "env  /  env PATH  /  env JAVA",                                                                      "\uE8D7", "#0D9488"),
        // ── 앱 도구 ──────────────────────────────────────────────────────────────
        new("앱", "emoji",       "이모지 피커",                     "300개+ 이모지 검색 · Enter로 클립보드 복사",
            "emoji  /  emoji 하트  /  emoji wave  /  emoji 불꽃",                                                  "\uE76E", "#F59E0B"),
        new("앱", "recent",      "최근 파일",                       "Windows 최근 파일 목록 검색 & 바로 열기",
            "recent  /  recent 보고서  /  recent xlsx",                                                            "\uE81C", "#059669"),
        new("앱", "note",        "빠른 메모",                       "간단한 메모를 저장하고 불러오기",
            "note 내일 회의 10시  /  note",                                                                       "\uE70B", "#7C3AED"),
        new("앱", "uninstall",   "앱 제거",                         "설치된 앱 검색 후 제거",
            "uninstall  /  uninstall kakao  /  uninstall zoom",                                                    "\uE74D", "#DC2626"),
        // ── 유틸리티 ─────────────────────────────────────────────────────────────
        new("유틸", "pick",      "스포이드 색상 추출",               "화면 아무 곳을 클릭하여 HEX 색상 코드 추출 · 돋보기로 실시간 미리보기 · 결과 반투명 창 5초 표시",
            "pick  →  스포이드 모드 진입  →  클릭으로 색상 추출",                                                  "\uE771", "#EC4899"),
        new("유틸", "date",      "날짜 계산 · D-day · 타임스탬프",   "날짜 가감(+30d), D-day 계산, Unix ↔ 날짜 변환, 요일·ISO 주차 조회",
            "date  /  date +30d  /  date 2026-12-25  /  date 1711584000  /  date unix",                            "\uE787", "#0EA5E9"),
        new("시스템", "svc",     "서비스 관리",                      "Windows 서비스 검색·시작·중지·재시작 + AX 클립보드 서비스 강제 재시작",
            "svc  /  svc spooler  /  svc restart clipboard",                                                      "\uE912", "#6366F1"),
        new("유틸", "stats",     "텍스트 통계 분석",                 "클립보드 텍스트 글자·단어·줄 수, 키워드 빈도, 읽기 시간 추정",
            "stats  /  stats 키워드  (클립보드 텍스트 분석)",                                                       "\uE8D2", "#6366F1"),
        new("유틸", "fav",       "즐겨찾기 (파일·폴더)",              "자주 쓰는 경로를 등록하고 빠르게 열기",
            "fav  /  fav add 보고서 C:\\work\\report.xlsx  /  fav del 보고서",                                       "\uE728", "#F59E0B"),
        new("유틸", "rename",    "파일 일괄 이름변경",               "폴더 내 파일을 패턴·변수로 일괄 이름변경. {n}순번 {date}날짜 {orig}원본명",
            "rename C:\\work\\*.xlsx 보고서_{n}",                                                                  "\uE8AC", "#8B5CF6"),
        new("유틸", "monitor",   "시스템 리소스 모니터",             "CPU·메모리·디스크·프로세스 실시간 현황 조회",
            "monitor  /  monitor cpu  /  monitor mem  /  monitor disk",                                             "\uE7F4", "#10B981"),
        new("유틸", "scaffold",  "프로젝트 스캐폴딩",                "내장/사용자 템플릿으로 프로젝트 폴더 구조 일괄 생성",
            "scaffold  /  scaffold webapi  /  scaffold C:\\new-project webapi",                                    "\uE8F1", "#0EA5E9"),
        // ── 키보드 ────────────────────────────────────────────────────────────
        new("키보드", "Alt+Space",       "런처 열기 / 닫기",            "어디서든 런처를 토글",
            "설정 → 핫키에서 변경 가능",                                                                           "\uE946", "#6B7280"),
        new("키보드", "Enter",           "실행",                        "선택된 항목 실행",
            "",                                                                                                       "\uE946", "#6B7280"),
        new("키보드", "Shift+Enter",     "Large Type / 병합 실행",      "텍스트를 전체화면으로 표시 · 클립보드 항목 병합",
            "(#모드) Shift+↑↓로 선택 후 Shift+Enter 병합",                                                        "\uE946", "#6B7280"),
        new("키보드", "Tab",             "자동완성",                    "선택 항목으로 입력 자동완성",
            "",                                                                                                       "\uE946", "#6B7280"),
        new("키보드", "→  (커서 끝)",   "파일 액션 메뉴",              "앱·파일 선택 후 → 키: 경로복사 · 탐색기 · 관리자 · 터미널",
            "",                                                                                                       "\uE946", "#6B7280"),
        new("키보드", "Ctrl+,",          "설정 열기",                   "PrideVio 설정 창",
            "",                                                                                                       "\uE946", "#6B7280"),
    ];

    // ── 쿼리 처리 ─────────────────────────────────────────────────────────────
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Trimming first means input of only spaces after the prefix counts as empty and still
        // shows the overview item.
        var q = query.Trim();

        // "help" only → show overview item
        if (string.IsNullOrEmpty(q))
        {
            // The counts are derived from the table rather than stored. With the current 40 rows,
            // 34 have a category other than 키보드 and 6 are 키보드, so the subtitle reads 총 34개 명령어 ·
            // 6개 단축키.
            var commandCount = _entries.Count(e => e.Category != "키보드");
            var shortcutCount = _entries.Count(e => e.Category == "키보드");
            // This single item carries the "__HELP_OVERVIEW__" marker. ExecuteAsync compares
            // item.Data against it to decide whether to open the full window instead of copying
            // text.
            return Task.FromResult<IEnumerable<LauncherItem>>([
                new LauncherItem("PrideVio — 전체 기능 목록 보기",
                                 $"총 {commandCount}개 명령어 · {shortcutCount}개 단축키  ·  Enter → 기능 설명 창 열기", null, "__HELP_OVERVIEW__", null, "\uE946"),
            ]);
        }

        // Filter by keyword: match against command, title, description, category
        var results = _entries
            .Where(e => e.Category.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || e.Command.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || e.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || e.Description.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(e => new LauncherItem(
                Title: FormatTitle(e),
                Subtitle: FormatSubtitle(e),
                Data: e.Example,
                IconGlyph: e.Symbol))
            .ToList();

        // Only Category, Command, Title and Description are searched, not Example. A query like
        // "ipconfig", which appears only in the > row's example, matches nothing and ends here.
        // The hint item has no Data, so executing it does nothing.
        if (results.Count == 0)
            results.Add(new LauncherItem($"'{q}'에 해당하는 명령어가 없습니다",
                                         "help만 입력하면 전체 기능 창을 열 수 있어요", IconGlyph: "\uE946"));

        // ToList has already materialized the matches, so the caller gets a fixed list in table
        // order.
        return Task.FromResult<IEnumerable<LauncherItem>>(results);
    }

    /// <summary>
    /// Both branches that touch WPF go through Application.Current.Dispatcher.Invoke, which runs
    /// the work on the UI thread and waits for it. The method itself always returns an already
    /// completed task.
    /// </summary>
    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Among the items this handler builds, Data is the overview marker, an entry's Example, or
        // absent for the no-match hint; `as string` turns any non-string into null.
        var example = item.Data as string;

        // __HELP_OVERVIEW__: 전체 기능 설명 창 열기
        if (example == "__HELP_OVERVIEW__")
        {
            // The window and the brushes are WPF objects, so they are created on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Select is lazy: the models, including every ParseColor call, are produced when
                // HelpDetailWindow enumerates them, not here. Rows with an empty Command, such as
                // the app and file search row, are shown as (퍼지 검색).
                var models = _entries.Select(e => new HelpItemModel
                {
                    Category    = e.Category,
                    Command     = string.IsNullOrEmpty(e.Command) ? "(퍼지 검색)" : e.Command,
                    Title       = e.Title,
                    Description = e.Description,
                    Example     = e.Example,
                    Symbol      = e.Symbol,
                    ColorBrush  = ParseColor(e.ColorHex),
                });
                // Recomputed with the same rule as the overview item, so the window's count (34
                // for the current table) matches the subtitle the user just saw.
                var commandCount = _entries.Count(e => e.Category != "키보드");
                new HelpDetailWindow(models, commandCount).Show();
            });
            // Show opens the window without waiting for it to close, so the task completes right
            // away.
            return Task.CompletedTask;
        }

        // Rows whose Example is empty, such as the Enter and Tab keyboard rows, skip the copy and
        // leave the clipboard unchanged.
        if (!string.IsNullOrWhiteSpace(example))
        {
            // 예시를 클립보드에 복사해두기 (사용자가 직접 붙여넣을 수 있도록)
            try
            {
                // Any clipboard failure, for example another process holding the clipboard, is
                // swallowed, so executing a help row never throws.
                Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(example));
            }
            catch { }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Positional record. The parameter order must match the new(...) calls in _entries: category,
    /// command prefix, title, description, example text, icon glyph, and a hex color string.
    /// </summary>
    private record HelpEntry(
        string Category,
        string Command,
        string Title,
        string Description,
        string Example,
        string Symbol,
        string ColorHex);

    /// <summary>
    /// Converts a table color such as "#0078D4" into a brush. Anything ColorConverter cannot turn
    /// into a Color, including an empty or malformed string, falls back to a gray brush instead of
    /// breaking the window.
    /// </summary>
    private static SolidColorBrush ParseColor(string hex)
    {
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
        catch { return new SolidColorBrush(Colors.Gray); }
    }

    private static string FormatTitle(HelpEntry e)
    {
        // For example, the 계산 row gives "[계산]  =  —  계산기", while the search row with an empty
        // Command gives "[검색]  —  앱 · 파일 퍼지 검색".
        var cmdPart = string.IsNullOrEmpty(e.Command) ? $"[{e.Category}]" : $"[{e.Category}]  {e.Command}";
        return $"{cmdPart}  —  {e.Title}";
    }

    private static string FormatSubtitle(HelpEntry e)
    {
        // The description is always present. The example is appended with a 예) prefix only when it
        // is non-empty, so keyboard rows like Tab show just their description with no trailing
        // separator.
        var parts = new List<string> { e.Description };
        if (!string.IsNullOrEmpty(e.Example)) parts.Add($"예)  {e.Example}");
        return string.Join("   ·   ", parts);
    }
}
