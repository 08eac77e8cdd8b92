/*
 * Reads the clipboard text on each query and turns it into launcher items. The items show
 * character, word and line counts, a reading-time estimate, and either the most frequent words or
 * a count of the typed keyword. Each item carries a finished string in Data, which ExecuteAsync
 * copies back to the clipboard. Clipboard access goes through the WPF dispatcher, and a failure
 * there is treated as an empty clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PrideVio.SDK;

namespace PrideVio.Handlers
{
    /// <summary>
    /// stats: 클립보드 텍스트 통계 — 글자 수, 단어 수, 줄 수, 예상 읽기 시간
    /// 입력이 있으면 키워드 출현 빈도도 표시
    /// </summary>
    public class TextStatsHandler : IActionHandler
    {
        public string Prefix => "stats";
        public PluginMetadata Metadata => new("TextStats", "텍스트 통계 분석", "1.0", "Northwind");

        public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
        {
            string? text = null;
            try
            {
                // Clipboard calls must run on the UI thread, hence Dispatcher.Invoke. With no
                // Application.Current the null-conditional yields null, the comparison is false
                // and text stays null.
                if (Application.Current?.Dispatcher.Invoke(Clipboard.ContainsText) == true)
                    text = Application.Current.Dispatcher.Invoke(Clipboard.GetText);
            }
            catch { }

            if (string.IsNullOrEmpty(text))
                return Task.FromResult<IEnumerable<LauncherItem>>(new[]
                {
                    new LauncherItem("클립보드에 텍스트가 없습니다", "텍스트를 복사한 후 다시 시도하세요", Icon: "\uE946")
                });

            var keyword = query.Trim();
            var results = new List<LauncherItem>();

            // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
            // counts as two.
            int charCount = text.Length;
            int charCountNoSpace = text.Replace(" ", "").Replace("\t", "").Replace("\r", "").Replace("\n", "").Length;
            var words = System.Text.RegularExpressions.Regex.Split(text, @"\s+",
                        System.Text.RegularExpressions.RegexOptions.None,
                        TimeSpan.FromSeconds(1))
                        .Where(w => !string.IsNullOrWhiteSpace(w)).ToArray();
            int wordCount = words.Length;
            // Splitting on '\n' also counts an empty last line: "a\nb\n" gives 3 lines but 2
            // non-empty lines.
            int lineCount = text.Split('\n').Length;
            int nonEmptyLines = text.Split('\n').Count(l => !string.IsNullOrWhiteSpace(l));
            int byteCount = System.Text.Encoding.UTF8.GetByteCount(text);

            string summary = $"글자 {charCount:N0}  ·  공백 제외 {charCountNoSpace:N0}  ·  단어 {wordCount:N0}  ·  줄 {lineCount:N0}";

            results.Add(new LauncherItem($"글자 수: {charCount:N0} ({charCountNoSpace:N0} 공백 제외)",
                $"UTF-8: {byteCount:N0} bytes  ·  Enter로 결과 복사", Icon: "\uE8D2", Data: $"글자 수: {charCount:N0} (공백 제외: {charCountNoSpace:N0})"));
            results.Add(new LauncherItem($"단어 수: {wordCount:N0}",
                "공백·줄바꿈 기준 분리  ·  Enter로 결과 복사", Icon: "\uE8D2", Data: $"단어 수: {wordCount:N0}"));
            results.Add(new LauncherItem($"줄 수: {lineCount:N0} (비어있지 않은 줄: {nonEmptyLines:N0})",
                "Enter로 결과 복사", Icon: "\uE8D2", Data: $"줄 수: {lineCount:N0} (비어있지 않은 줄: {nonEmptyLines:N0})"));

            // Korean mode applies when more than half of all characters are Hangul syllables
            // (U+AC00–U+D7AF). It divides non-space characters by 500 per minute; otherwise words
            // are divided by 200. Example: 1,200 syllables with no spaces give 2.4 minutes, shown
            // rounded up as 약 3분.
            double estimatedMins =
                (text.Count(c => c >= 0xAC00 && c <= 0xD7AF) > charCount / 2 ? charCountNoSpace / 500.0 : wordCount / 200.0);
            string readTime = estimatedMins < 1 ? "1분 미만" : $"약 {Math.Ceiling(estimatedMins)}분";
            results.Add(new LauncherItem($"예상 읽기 시간: {readTime}",
                text.Count(c => c >= 0xAC00 && c <= 0xD7AF) > charCount / 2 ? "한국어 기준 (500자/분)" : "영어 기준 (200단어/분)",
                Icon: "\uE823", Data: $"예상 읽기 시간: {readTime}"));

            if (string.IsNullOrWhiteSpace(keyword))
            {
                // With no keyword, words of two or more characters are grouped case-insensitively
                // and the five most frequent are shown as word(count). Because the sort is stable,
                // ties keep the order in which each word first appears.
                var topWords = words
                    .Where(w => w.Length >= 2)
                    .GroupBy(w => w.ToLowerInvariant())
                    .OrderByDescending(g => g.Count())
                    .Take(5)
                    .Select(g => $"{g.Key}({g.Count()})");
                string topWordsStr = string.Join(", ", topWords);
                if (!string.IsNullOrEmpty(topWordsStr))
                    results.Add(new LauncherItem("상위 키워드", topWordsStr, Icon: "\uE721", Data: $"상위 키워드: {topWordsStr}"));
            }
            else
            {
                try
                {
                    // The keyword is escaped so it matches literally. Matches do not overlap, so
                    // "aa" in "aaa" counts once. The count item is placed first in the list.
                    int kwCount = System.Text.RegularExpressions.Regex.Matches(text,
                        System.Text.RegularExpressions.Regex.Escape(keyword),
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase,
                        TimeSpan.FromSeconds(1)).Count;
                    results.Insert(0, new LauncherItem($"'{keyword}' 출현 횟수: {kwCount}회",
                        "대소문자 무시 검색  ·  Enter로 결과 복사", Icon: "\uE721", Data: $"'{keyword}' 출현 횟수: {kwCount}회"));
                }
                catch { }
            }

            results.Add(new LauncherItem("전체 요약 복사", summary,
                Icon: "\uE77F", Data: $"[텍스트 통계]\n{summary}\nUTF-8: {byteCount:N0} bytes\n읽기 시간: {readTime}"));

            return Task.FromResult<IEnumerable<LauncherItem>>(results);
        }

        public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
        {
            if (item.Data is string result && !string.IsNullOrWhiteSpace(result))
            {
                // Data가 문자열이면 클립보드에 복사
                try { Application.Current?.Dispatcher.Invoke(() => Clipboard.SetText(result)); } catch { }
            }
            return Task.CompletedTask;
        }
    }
}
