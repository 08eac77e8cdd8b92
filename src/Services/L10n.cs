/*
 * Serves UI strings from per-language tables keyed by string. The table is picked by the language
 * code last passed to SetLanguage, with the Korean table as both the default and the fallback.
 */
using System.Collections.Generic;

namespace PrideVio.Services;

/// <summary>i18n: 현재 언어 설정에 따라 UI 문자열 반환.</summary>
public static class L10n
{
    /// <summary>
    /// Starts as Korean, so Get works before any SetLanguage call.
    /// </summary>
    private static string _lang = "ko";

    /// <summary>
    /// The code is lower-cased and null becomes "ko". "EN" selects English, but a regional code
    /// such as "en-US" matches no arm below and falls back to Korean.
    /// </summary>
    public static void SetLanguage(string lang) => _lang = lang?.ToLowerInvariant() ?? "ko";

    public static string Get(string key)
    {
        var table = _lang switch
        {
            "en" => _en,
            "ja" => _ja,
            "zh" => _zh,
            "vi" => _vi,
            _ => _ko
        };
        // Lookup falls back twice. A key missing from the chosen table is taken from the Korean
        // table, and a key missing there too is returned as is, so Get("foo") returns "foo"
        // instead of throwing.
        return table.TryGetValue(key, out var v) ? v : _ko.GetValueOrDefault(key, key);
    }

    /// <summary>
    /// The Korean table is the fallback for all others, so a new key belongs here at least. A key
    /// present only in another table shows as the raw key whenever a different language is active.
    /// Each of the five tables currently defines the same 13 keys. help_total fills {0} and {1},
    /// and merge_hint fills {0}; every translation keeps those slot numbers.
    /// </summary>
    private static readonly Dictionary<string, string> _ko = new()
    {
        ["placeholder"]       = "무엇을 도와드릴까요?",
        ["loading"]           = "검색 중...",
        ["no_results"]        = "결과 없음",
        ["help_copy_hint"]    = "Enter로 예시를 클립보드에 복사",
        ["help_total"]        = "총 {0}개 명령어 · {1}개 단축키  ·  Enter → 전체 기능 창 열기",
        ["clipboard_empty"]   = "클립보드 히스토리가 없습니다",
        ["clipboard_empty_hint"] = "텍스트를 복사하면 이 곳에 기록됩니다",
        ["merge_hint"]        = "✓ {0}개 선택됨  ·  Shift+Enter로 합치기  ·  Esc로 취소",
        ["action_breadcrumb"] = "파일 액션",
        ["large_type_hint"]   = "Shift+Enter: Large Type",
        ["settings_hotkey"]   = "단축키",
        ["settings_theme"]    = "테마",
        ["settings_language"] = "언어",
    };

    /// <summary>
    /// Chosen for "en"; large_type_hint keeps the same wording as the Korean table.
    /// </summary>
    private static readonly Dictionary<string, string> _en = new()
    {
        ["placeholder"]       = "What can I help you with?",
        ["loading"]           = "Searching...",
        ["no_results"]        = "No results",
        ["help_copy_hint"]    = "Press Enter to copy example to clipboard",
        ["help_total"]        = "{0} commands · {1} shortcuts  ·  Enter → Show all features",
        ["clipboard_empty"]   = "No clipboard history",
        ["clipboard_empty_hint"] = "Copy text and it will appear here",
        ["merge_hint"]        = "✓ {0} selected  ·  Shift+Enter to merge  ·  Esc to cancel",
        ["action_breadcrumb"] = "File Action",
        ["large_type_hint"]   = "Shift+Enter: Large Type",
        ["settings_hotkey"]   = "Hotkey",
        ["settings_theme"]    = "Theme",
        ["settings_language"] = "Language",
    };

    /// <summary>
    /// Chosen for "ja".
    /// </summary>
    private static readonly Dictionary<string, string> _ja = new()
    {
        ["placeholder"]       = "何をお手伝いしますか？",
        ["loading"]           = "検索中...",
        ["no_results"]        = "結果なし",
        ["help_copy_hint"]    = "Enterで例をクリップボードにコピー",
        ["help_total"]        = "コマンド {0}個 · ショートカット {1}個  ·  Enter → 全機能表示",
        ["clipboard_empty"]   = "クリップボード履歴がありません",
        ["clipboard_empty_hint"] = "テキストをコピーするとここに表示されます",
        ["merge_hint"]        = "✓ {0}件選択  ·  Shift+Enterで結合  ·  Escでキャンセル",
        ["action_breadcrumb"] = "ファイルアクション",
        ["large_type_hint"]   = "Shift+Enter: 拡大表示",
        ["settings_hotkey"]   = "ショートカット",
        ["settings_theme"]    = "テーマ",
        ["settings_language"] = "言語",
    };

    /// <summary>
    /// Chosen for "zh".
    /// </summary>
    private static readonly Dictionary<string, string> _zh = new()
    {
        ["placeholder"]       = "我能帮你做什么？",
        ["loading"]           = "搜索中...",
        ["no_results"]        = "无结果",
        ["help_copy_hint"]    = "按 Enter 复制示例到剪贴板",
        ["help_total"]        = "{0} 个命令 · {1} 个快捷键  ·  Enter → 显示全部功能",
        ["clipboard_empty"]   = "没有剪贴板历史",
        ["clipboard_empty_hint"] = "复制文本后将显示在此处",
        ["merge_hint"]        = "✓ 已选 {0} 项  ·  Shift+Enter 合并  ·  Esc 取消",
        ["action_breadcrumb"] = "文件操作",
        ["large_type_hint"]   = "Shift+Enter: 大字显示",
        ["settings_hotkey"]   = "热键",
        ["settings_theme"]    = "主题",
        ["settings_language"] = "语言",
    };

    /// <summary>
    /// Chosen for "vi".
    /// </summary>
    private static readonly Dictionary<string, string> _vi = new()
    {
        ["placeholder"]       = "Tôi có thể giúp gì cho bạn?",
        ["loading"]           = "Đang tìm kiếm...",
        ["no_results"]        = "Không có kết quả",
        ["help_copy_hint"]    = "Nhấn Enter để sao chép ví dụ vào clipboard",
        ["help_total"]        = "{0} lệnh · {1} phím tắt  ·  Enter → Xem tất cả tính năng",
        ["clipboard_empty"]   = "Không có lịch sử clipboard",
        ["clipboard_empty_hint"] = "Sao chép văn bản và nó sẽ xuất hiện ở đây",
        ["merge_hint"]        = "✓ Đã chọn {0} mục  ·  Shift+Enter để gộp  ·  Esc hủy",
        ["action_breadcrumb"] = "Hành động tệp",
        ["large_type_hint"]   = "Shift+Enter: Hiển thị lớn",
        ["settings_hotkey"]   = "Phím tắt",
        ["settings_theme"]    = "Giao diện",
        ["settings_language"] = "Ngôn ngữ",
    };
}
