using PrideVio.Models;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Core;

/// <summary>
/// 인덱스(앱, 파일, 별칭)를 이름으로 찾는 퍼지 검색. 한글 초성 검색("ㅅㅈ" → "설정")을 지원합니다.
/// </summary>
public class FuzzyEngine
{
    private readonly IndexService _index;

    // 유니코드 한글 음절의 19개 초성 (호환 자모)
    private const string Initials = "ㄱㄲㄴㄷㄸㄹㅁㅂㅃㅅㅆㅇㅈㅉㅊㅋㅌㅍㅎ";

    public FuzzyEngine(IndexService index) => _index = index;

    /// <summary>
    /// Matches rank by quality (whole or prefix, word start, substring, letters in order), then by
    /// the entry's Score, then by how often it was run. An entry that does not match is left out.
    /// </summary>
    public IEnumerable<LauncherItem> Search(string query, int maxResults)
    {
        var q = query.Trim().ToLowerInvariant();
        if (q.Length == 0 || maxResults <= 0) return [];

        return _index.Entries
            .Select(e => (Entry: e, Quality: Math.Max(Match(e.Name, q), Match(e.DisplayName, q))))
            .Where(x => x.Quality > 0)
            .OrderByDescending(x => x.Quality)
            .ThenByDescending(x => x.Entry.Score)
            .ThenByDescending(x => UsageRankingService.GetScore(x.Entry.Path))
            .Take(maxResults)
            .Select(x => ToItem(x.Entry))
            .ToList();
    }

    /// <summary>0: no match, 1: letters in order, 2: substring, 3: word start, 4: whole or prefix.</summary>
    internal static int Match(string text, string query)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        var lower = text.ToLowerInvariant();
        var best = Quality(lower, query);
        // 초성만으로 된 질의는 각 음절의 초성과도 비교
        if (best < 4 && query.All(c => Initials.Contains(c)))
            best = Math.Max(best, Quality(ToInitials(lower), query));
        return best;
    }

    private static int Quality(string text, string query)
    {
        if (text.StartsWith(query, StringComparison.Ordinal)) return 4;
        var at = text.IndexOf(query, StringComparison.Ordinal);
        if (at < 0) return InOrder(text, query) ? 1 : 0;
        // 단어 시작: 앞 글자가 글자나 숫자가 아닌 위치
        for (; at >= 0; at = text.IndexOf(query, at + 1, StringComparison.Ordinal))
            if (!char.IsLetterOrDigit(text[at - 1])) return 3;
        return 2;
    }

    private static bool InOrder(string text, string query)
    {
        var i = 0;
        foreach (var c in text)
            if (i < query.Length && c == query[i]) i++;
        return i == query.Length;
    }

    internal static string ToInitials(string text)
        => new(text.Select(c => c is >= '\uAC00' and <= '\uD7A3' ? Initials[(c - 0xAC00) / 588] : c).ToArray());

    private static LauncherItem ToItem(IndexEntry e)
    {
        var subtitle = e.DisplayName == e.Name || string.IsNullOrEmpty(e.DisplayName) ? e.Path : $"{e.DisplayName}  ·  {e.Path}";
        var glyph = e.Type switch
        {
            IndexEntryType.App    => "\uECAA",
            IndexEntryType.File   => "\uE8A5",
            IndexEntryType.Folder => "\uE8B7",
            _                     => "\uE71B"
        };
        return new LauncherItem(e.Name, subtitle, Data: e, IconPath: e.Path, IconGlyph: glyph);
    }
}
