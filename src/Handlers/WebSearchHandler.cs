/*
 * Turns text typed after "?" into URLs to open in the default browser. GetItemsAsync first checks
 * whether the text looks like a URL. If not, it offers a search on an engine named by a leading
 * shortcut, always adds a search of the whole text on the engine chosen in settings, and lists
 * every shortcut for inputs of one or two characters. ExecuteAsync opens the URL stored in the
 * chosen item's Data through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers
{
    /// <summary>
    /// ? url — 지정 검색엔진 또는 기본 검색엔진으로 검색
    ///
    /// ?n 검색어     → Naver 검색
    /// ?g query      → Google 검색
    /// ?w query      → Wikipedia 검색
    /// ?y query      → YouTube 검색
    /// ?query (지정없음) → Settings의 웹 검색 엔진
    /// ?https://url  → URL 직접 열기
    /// </summary>
    public class WebSearchHandler : IActionHandler
    {
        private readonly SettingsService _settings;

        /// <summary>
        /// Maps each shortcut key to a display name and a URL template whose {0} receives the
        /// escaped search text; lookups ignore case.
        /// </summary>
        private static readonly Dictionary<string, (string Name, string Url)> _engines =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["g"]  = ("Google",     "https://www.google.com/search?q={0}"),
                ["n"]  = ("Naver",      "https://search.naver.com/search.naver?query={0}"),
                ["y"]  = ("YouTube",    "https://www.youtube.com/results?search_query={0}"),
                ["gh"] = ("GitHub",     "https://github.com/search?q={0}"),
                ["d"]  = ("DuckDuckGo", "https://duckduckgo.com/?q={0}"),
                ["w"]  = ("Wikipedia",  "https://ko.wikipedia.org/w/index.php?search={0}"),
                ["na"] = ("Naver Map",  "https://map.naver.com/p/search/{0}"),
                ["nw"] = ("나무위키",   "https://namu.wiki/Special:Search?query={0}"),
            };

        public WebSearchHandler(SettingsService settings) => _settings = settings;

        public string Prefix => "?";
        public PluginMetadata Metadata => new("WebSearch", "웹 검색 — ? 뒤에 검색어 또는 URL 입력", "1.0", "Northwind");

        // 기본 검색 엔진 (설정에서 변경 가능)
        private (string Name, string Url) DefaultEngine
        {
            get
            {
                var name = _settings.Settings.Launcher.WebSearchEngine ?? "g";
                // A missing or unknown setting falls back to the "g" entry, so DefaultEngine
                // always returns a usable template.
                return _engines.TryGetValue(name, out var eng) ? eng : _engines["g"];
            }
        }

        public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
        {
            // Empty or whitespace-only input shows a single usage hint that has no Data.
            if (string.IsNullOrWhiteSpace(query))
                return Task.FromResult(new[]
                {
                    new LauncherItem("검색어를 입력하세요",
                        "예: ? 오늘 날씨  ·  ?g python  ·  ?y 음악  ·  ?n 뉴스  ·  ?nw 검색",
                        Icon: "\uE774"),
                }.AsEnumerable());

            var items = new List<LauncherItem>();
            var q = query.Trim();

            // ── URL 직접 입력 ────────────────────────────────────────
            if (IsUrl(q))
            {
                var url = q.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                          q.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? q : $"https://{q}";
                items.Add(new LauncherItem($"열기: {q}", url, Icon: "\uE774", Data: url));
                return Task.FromResult(items.AsEnumerable());
            }

            // ── "?engine query" 형식 감지 ──────────────────────────
            var spaceIdx = q.IndexOf(' ');
            if (spaceIdx > 0)
            {
                // Only the first word is tried as a shortcut. "g python tips" searches Google for
                // "python tips", while an unknown first word adds nothing here.
                var potentialEngine = q[..spaceIdx].ToLowerInvariant();
                var searchTerms = q[(spaceIdx + 1)..].Trim();

                if (_engines.TryGetValue(potentialEngine, out var engine) && !string.IsNullOrWhiteSpace(searchTerms))
                {
                    var url = string.Format(engine.Url, Uri.EscapeDataString(searchTerms));
                    items.Add(new LauncherItem(
                        $"{engine.Name}에서 '{searchTerms}' 검색",
                        url, Icon: "\uE774", Data: url));
                }
            }

            // ── 기본 검색 엔진으로 검색 ────────────────────────────
            var (defName, defUrl) = DefaultEngine;
            // The default search uses the whole trimmed text, shortcut included, so "g python"
            // also offers the default engine searching for "g python".
            var defaultUrl = string.Format(defUrl, Uri.EscapeDataString(q));
            // 앞에 "?engine" 형식이었다면 이미 추가됐으므로 전체 쿼리 검색도 추가
            items.Add(new LauncherItem(
                $"{defName}에서 '{q}' 검색",
                defaultUrl, Icon: "\uE774", Data: defaultUrl));

            // 짧은 입력이면 검색 엔진 단축키 힌트 표시
            if (q.Length <= 2)
            {
                // These hint items carry no Data, so choosing one makes ExecuteAsync do nothing.
                foreach (var (key, (engName, _)) in _engines)
                    items.Add(new LauncherItem(
                        $"?{key} — {engName}",
                        $"예: ?{key} {q}",
                        Icon: "\uE774"));
            }

            return Task.FromResult(items.AsEnumerable());
        }

        public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
        {
            if (item.Data is string url && !string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    // UseShellExecute hands the URL to the shell, which opens it with the
                    // registered browser.
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    LogService.Warn($"웹 검색 열기 실패: {ex.Message}");
                }
            }
            return Task.CompletedTask;
        }

        // ── 내부 헬퍼 ────────────────────────────────────────────────

        private static bool IsUrl(string input)
        {
            if (input.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return true;

            // 공백 없이 도메인 형태 (예: google.com, notion.so)
            if (!input.Contains(' ') && input.Contains('.') && input.Length > 3)
            {
                // The host is the text before the first '/', and its last dot-separated label must
                // be 2 to 6 letters. So "example.com/x" counts as a URL, while "3.14" and "v1.2a"
                // do not.
                var parts = input.Split('/')[0].Split('.');
                if (parts.Length >= 2 && parts[^1].Length is >= 2 and <= 6)
                    return parts[^1].All(char.IsLetter);
            }
            return false;
        }
    }
}
