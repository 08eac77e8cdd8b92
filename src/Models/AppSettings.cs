/*
 * Defines the shape of settings.json and a few related JSON records as plain classes for
 * System.Text.Json, with each property bound to a camelCase key by JsonPropertyName. Every
 * property starts from an initializer, and the deserializer assigns only the keys it finds. A file
 * that omits a key therefore keeps that default, while a list present in the file replaces the
 * default list instead of adding to it. Nested settings objects start as new instances, so a fresh
 * AppSettings has none of them null; CustomTheme is the exception. DailyUsageStats is the per-day
 * record that UsageStatisticsService reads and writes.
 */
using System.Text.Json.Serialization;

namespace PrideVio.Models;

/// <summary>앱 전역 설정 (settings.json 매핑)</summary>
public class AppSettings
{
    /// <summary>
    /// The hotkey is kept as text and this class neither parses nor checks it, so any string read
    /// from the file is kept unchanged.
    /// </summary>
    [JsonPropertyName("hotkey")]
    public string Hotkey { get; set; } = "Alt+Space";

    [JsonPropertyName("launcher")]
    public LauncherSettings Launcher { get; set; } = new();

    /// <summary>
    /// Defaults to two folders written with %VAR% tokens, and the strings themselves stay
    /// unexpanded. If settings.json has an indexPaths array, that array takes the place of both
    /// entries, so an empty array means no paths at all.
    /// </summary>
    [JsonPropertyName("indexPaths")]
    public List<string> IndexPaths { get; set; } = new()
    {
        "%USERPROFILE%\\Desktop",
        "%APPDATA%\\Microsoft\\Windows\\Start Menu"
    };

    [JsonPropertyName("monitorMismatch")]
    public string MonitorMismatch { get; set; } = "warn";

    [JsonPropertyName("profiles")]
    public List<WorkspaceProfile> Profiles { get; set; } = new();

    [JsonPropertyName("aliases")]
    public List<AliasEntry> Aliases { get; set; } = new();

    [JsonPropertyName("clipboardTransformers")]
    public List<ClipboardTransformer> ClipboardTransformers { get; set; } = new();

    [JsonPropertyName("apiAdapters")]
    public List<ApiAdapter> ApiAdapters { get; set; } = new();

    [JsonPropertyName("plugins")]
    public List<PluginEntry> Plugins { get; set; } = new();

    [JsonPropertyName("snippets")]
    public List<SnippetEntry> Snippets { get; set; } = new();

    [JsonPropertyName("clipboardHistory")]
    public ClipboardHistorySettings ClipboardHistory { get; set; } = new();

    [JsonPropertyName("systemCommands")]
    public SystemCommandSettings SystemCommands { get; set; } = new();

    [JsonPropertyName("screenCapture")]
    public ScreenCaptureSettings ScreenCapture { get; set; } = new();

    [JsonPropertyName("reminder")]
    public ReminderSettings Reminder { get; set; } = new();

    /// <summary>
    /// Format version text, which falls back to "1.0" when the file has no version key.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0";
}

/// <summary>
/// Launcher window options. The numbers are not range-checked here, so an opacity outside 0 to 1, a
/// MaxResults of zero or below, or a very small width pass through from the file unchanged.
/// </summary>
public class LauncherSettings
{
    [JsonPropertyName("opacity")]
    public double Opacity { get; set; } = 0.96;

    [JsonPropertyName("maxResults")]
    public int MaxResults { get; set; } = 7;

    [JsonPropertyName("theme")]
    public string Theme { get; set; } = "system";

    [JsonPropertyName("position")]
    public string Position { get; set; } = "center-top";

    [JsonPropertyName("width")]
    public double Width { get; set; } = 680;

    [JsonPropertyName("webSearchEngine")]
    public string WebSearchEngine { get; set; } = "g";

    [JsonPropertyName("snippetAutoExpand")]
    public bool SnippetAutoExpand { get; set; } = true;

    [JsonPropertyName("language")]
    public string Language { get; set; } = "ko";

    /// <summary>
    /// This is the only nested setting without an initializer. It stays null unless the file holds
    /// a customTheme object, so code that reads it must handle null.
    /// </summary>
    [JsonPropertyName("customTheme")]
    public CustomThemeColors? CustomTheme { get; set; }
}

/// <summary>
/// Colors as hex strings plus two corner radii. When a customTheme object lists only some keys, the
/// rest take the defaults below, so a partial theme still yields a full set of values. Nothing here
/// checks that the strings are valid colors.
/// </summary>
public class CustomThemeColors
{
    [JsonPropertyName("launcherBackground")]     public string LauncherBackground { get; set; } = "#1A1B2E";
    [JsonPropertyName("itemBackground")]         public string ItemBackground { get; set; } = "#252637";
    [JsonPropertyName("itemSelectedBackground")] public string ItemSelectedBackground { get; set; } = "#3B4BDB";
    [JsonPropertyName("itemHoverBackground")]    public string ItemHoverBackground { get; set; } = "#22233A";
    [JsonPropertyName("primaryText")]            public string PrimaryText { get; set; } = "#F0F0FF";
    [JsonPropertyName("secondaryText")]          public string SecondaryText { get; set; } = "#7A7D9C";
    [JsonPropertyName("placeholderText")]        public string PlaceholderText { get; set; } = "#464868";
    [JsonPropertyName("accentColor")]            public string AccentColor { get; set; } = "#4B5EFC";
    [JsonPropertyName("separatorColor")]         public string SeparatorColor { get; set; } = "#252637";
    [JsonPropertyName("hintBackground")]         public string HintBackground { get; set; } = "#252637";
    [JsonPropertyName("hintText")]               public string HintText { get; set; } = "#4B5070";
    [JsonPropertyName("borderColor")]            public string BorderColor { get; set; } = "#2E2F4A";
    [JsonPropertyName("scrollbarThumb")]         public string ScrollbarThumb { get; set; } = "#3A3B5A";
    [JsonPropertyName("shadowColor")]            public string ShadowColor { get; set; } = "#000000";
    /// <summary>
    /// Typed int, so a fractional value such as 20.5 in the file makes deserialization throw
    /// instead of rounding.
    /// </summary>
    [JsonPropertyName("windowCornerRadius")]     public int WindowCornerRadius { get; set; } = 20;
    [JsonPropertyName("itemCornerRadius")]       public int ItemCornerRadius { get; set; } = 10;
}

/// <summary>워크스페이스 프로파일</summary>
public class WorkspaceProfile
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("windows")]
    public List<WindowSnapshot> Windows { get; set; } = new();

    /// <summary>
    /// The initializer reads local time when the object is constructed. A profile read from a file
    /// that lacks createdAt therefore gets the time it was loaded, not the time it was saved.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>시스템 명령어 표시 및 별칭 설정</summary>
public class SystemCommandSettings
{
    [JsonPropertyName("showLock")]
    public bool ShowLock { get; set; } = true;

    [JsonPropertyName("showSleep")]
    public bool ShowSleep { get; set; } = true;

    [JsonPropertyName("showRestart")]
    public bool ShowRestart { get; set; } = true;

    [JsonPropertyName("showShutdown")]
    public bool ShowShutdown { get; set; } = true;

    [JsonPropertyName("showHibernate")]
    public bool ShowHibernate { get; set; } = false;

    [JsonPropertyName("showLogout")]
    public bool ShowLogout { get; set; } = true;

    [JsonPropertyName("showRecycleBin")]
    public bool ShowRecycleBin { get; set; } = true;

    /// <summary>
    /// Deserialized with the default Dictionary comparer, so key lookups in this map are
    /// case-sensitive.
    /// </summary>
    [JsonPropertyName("commandAliases")]
    public Dictionary<string, List<string>> CommandAliases { get; set; } = new();
}

/// <summary>화면 캡처 좌표 명령어 설정</summary>
public class ScreenCaptureSettings
{
    [JsonPropertyName("prefix")]
    public string Prefix { get; set; } = "cap";

    [JsonPropertyName("globalHotkeyEnabled")]
    public bool GlobalHotkeyEnabled { get; set; } = false;

    [JsonPropertyName("globalHotkey")]
    public string GlobalHotkey { get; set; } = "PrintScreen";

    [JsonPropertyName("globalHotkeyMode")]
    public string GlobalHotkeyMode { get; set; } = "screen";

    [JsonPropertyName("scrollDelayMs")]
    public int ScrollDelayMs { get; set; } = 120;
}

/// <summary>업무 시간 알림 설정</summary>
public class ReminderSettings
{
    /// <summary>
    /// False by default, so WorktimeReminderService shows no popup until the file turns this on.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = false;

    /// <summary>
    /// WorktimeReminderService clamps this with Math.Max(1, ...), so 0 or a negative value acts as
    /// 1. A popup then becomes due on any unlock or logon at least one minute after the last one.
    /// </summary>
    [JsonPropertyName("intervalMinutes")]
    public int IntervalMinutes { get; set; } = 60;

    [JsonPropertyName("displaySeconds")]
    public int DisplaySeconds { get; set; } = 10;

    [JsonPropertyName("corner")]
    public string Corner { get; set; } = "bottom-right";
}

/// <summary>일별 사용 통계 (AppData/PrideVio/stats/yyyy-MM-dd.json)</summary>
public class DailyUsageStats
{
    /// <summary>
    /// Holds the yyyy-MM-dd text that UsageStatisticsService also uses as the file name. That
    /// service compares this text with today's to tell whether a record is the live one.
    /// </summary>
    [JsonPropertyName("date")]
    public string Date { get; set; } = "";

    [JsonPropertyName("launcherOpens")]
    public int LauncherOpens { get; set; } = 0;

    [JsonPropertyName("activeSeconds")]
    public int ActiveSeconds { get; set; } = 0;

    /// <summary>
    /// Uses the default case-sensitive comparer, unlike the counts in UsageRankingService, so
    /// "Notepad" and "notepad" are counted apart here but share one ranking score.
    /// </summary>
    [JsonPropertyName("commandUsage")]
    public Dictionary<string, int> CommandUsage { get; set; } = new();
}

/// <summary>별칭 (@url, ~폴더, >배치, 앱)</summary>
public class AliasEntry
{
    /// <summary>
    /// The key is stored as given; nothing in this class trims it or makes it unique, so two
    /// entries can share a key.
    /// </summary>
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    /// <summary>"app", "url", "folder" 또는 "batch"</summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("target")]
    public string Target { get; set; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("showWindow")]
    public bool ShowWindow { get; set; }
}

/// <summary>클립보드 변환기 ($)</summary>
public class ClipboardTransformer
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    /// <summary>"builtin", "regex" 또는 "script"</summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Pattern, Replace and Command are all optional, and this class neither requires nor checks
    /// any of them for a given Type.
    /// </summary>
    [JsonPropertyName("pattern")]
    public string? Pattern { get; set; }

    [JsonPropertyName("replace")]
    public string? Replace { get; set; }

    [JsonPropertyName("command")]
    public string? Command { get; set; }

    /// <summary>밀리초</summary>
    [JsonPropertyName("timeout")]
    public int Timeout { get; set; }
}

/// <summary>클립보드 히스토리 설정</summary>
public class ClipboardHistorySettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// History length limit, 50 by default; this class enforces no bound on it.
    /// </summary>
    [JsonPropertyName("maxItems")]
    public int MaxItems { get; set; } = 50;

    [JsonPropertyName("excludePatterns")]
    public List<string> ExcludePatterns { get; set; } = new();
}

/// <summary>스니펫. Key는 앞의 ';' 없이 저장됩니다.</summary>
public class SnippetEntry
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("content")]
    public string Content { get; set; } = "";
}

/// <summary>플러그인 어셈블리</summary>
public class PluginEntry
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    /// <summary>
    /// Defaults to true, so an entry that omits the key counts as enabled.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;
}

/// <summary>API 어댑터 (설정 파일에만 보존)</summary>
public class ApiAdapter
{
}

/// <summary>워크스페이스에 저장된 창 하나</summary>
public class WindowSnapshot
{
    /// <summary>
    /// Position and size are plain ints with no checks, and IsMaximized is stored beside them as a
    /// separate flag.
    /// </summary>
    [JsonPropertyName("processName")]
    public string ProcessName { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("left")]
    public int Left { get; set; }

    [JsonPropertyName("top")]
    public int Top { get; set; }

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("isMaximized")]
    public bool IsMaximized { get; set; }
}

public enum IndexEntryType { App, File, Folder, Alias }

public enum FileAction { CopyPath, OpenFolder, RunAsAdmin, OpenTerminal }
