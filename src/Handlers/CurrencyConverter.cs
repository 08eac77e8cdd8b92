/*
 * Converts queries such as "100 USD to KRW" into launcher items using exchange rates fetched per
 * base currency. IsCurrencyQuery checks the shape, and ConvertAsync parses the amount and codes,
 * asks GetRatesAsync for the base currency's table and formats two results whose Data is the text
 * to copy. Rate tables live in a static cache shared by every call and are refetched after an
 * hour. Failures become single error items instead of exceptions, except cancellation, which
 * yields no items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers;

internal static class CurrencyConverter
{
    /// <summary>
    /// An amount with optional decimals, then two three-letter codes joined by "to" or "in",
    /// anchored at both ends; case is ignored, so "5 eur in usd" matches.
    /// </summary>
    private static readonly Regex _pattern = new(
        @"^(\d+(?:\.\d+)?)\s+([A-Za-z]{3})\s+(?:to|in)\s+([A-Za-z]{3})$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Dictionary<string, (DateTime At, Dictionary<string, double> Rates)> _cache = new();
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(1);

    /// <summary>
    /// Display names for common codes; any other code is shown as the code itself.
    /// </summary>
    private static readonly Dictionary<string, string> _names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["KRW"] = "원", ["USD"] = "달러", ["EUR"] = "유로", ["JPY"] = "엔", ["GBP"] = "파운드",
        ["CNY"] = "위안", ["HKD"] = "홍콩달러", ["SGD"] = "싱가포르달러", ["CAD"] = "캐나다달러",
        ["AUD"] = "호주달러", ["CHF"] = "스위스프랑", ["TWD"] = "대만달러", ["MXN"] = "멕시코페소",
        ["BRL"] = "브라질헤알", ["INR"] = "인도루피", ["RUB"] = "루블", ["THB"] = "바트",
        ["VND"] = "동", ["IDR"] = "루피아", ["MYR"] = "링깃", ["PHP"] = "페소",
        ["NZD"] = "뉴질랜드달러", ["SEK"] = "크로나", ["NOK"] = "크로나(노르)", ["DKK"] = "크로나(덴)",
        ["AED"] = "디르함", ["SAR"] = "리얄",
    };

    public static bool IsCurrencyQuery(string input) => _pattern.IsMatch(input.Trim());

    public static async Task<IEnumerable<LauncherItem>> ConvertAsync(string input, CancellationToken ct)
    {
        var m = _pattern.Match(input.Trim());
        if (!m.Success)
            return new[] { new LauncherItem("통화 형식 오류", "예: 100 USD to KRW", null, null, null, "\uEA39") };

        // The regex leaves only digits and one optional fraction, and the invariant culture keeps
        // '.' as the decimal point under any locale.
        if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
            return new[] { new LauncherItem("숫자 형식 오류", "", null, null, null, "\uEA39") };

        var from = m.Groups[2].Value.ToUpperInvariant();
        var to = m.Groups[3].Value.ToUpperInvariant();

        try
        {
            var rates = await GetRatesAsync(from, ct);
            if (rates is null)
                return new[] { new LauncherItem("환율 조회 실패", "네트워크 연결을 확인하세요", null, null, null, "\uE7BA") };

            if (!rates.TryGetValue(to, out var rate))
                return new[] { new LauncherItem($"지원하지 않는 통화: {to}", "3자리 ISO 4217 코드를 입력하세요", null, null, null, "\uEA39") };

            var result = amount * rate;
            var fromName = _names.TryGetValue(from, out var fromKorean) ? fromKorean : from;
            var toName = _names.TryGetValue(to, out var toKorean) ? toKorean : to;
            // The currencies listed here are shown without decimals: 100 USD at a rate of 1350.5
            // gives 135050, displayed as "135,050 KRW" under an en-US culture.
            var resultStr = to is "KRW" or "JPY" or "IDR" or "VND"
                ? result.ToString("N0", CultureInfo.CurrentCulture)
                : result.ToString("N2", CultureInfo.CurrentCulture);
            // Small rates show four significant digits instead of four decimals, so 0.000753 reads
            // "0.000753" rather than "0.0008".
            var rateStr = rate < 0.01 ? rate.ToString("G4", CultureInfo.InvariantCulture) : rate.ToString("N4", CultureInfo.CurrentCulture);
            var copyValue = resultStr + " " + to;

            return new[]
            {
                new LauncherItem(
                    $"{amount:N2} {from}  =  {copyValue}",
                    $"1 {from}({fromName}) = {rateStr} {to}({toName})  ·  Enter로 복사",
                    null,
                    copyValue,
                    null,
                    "\uE8EF"),
                new LauncherItem(
                    $"숫자만: {resultStr}",
                    "Enter로 숫자만 복사",
                    null,
                    resultStr,
                    null,
                    "\uE8EF"),
            };
        }
        catch (OperationCanceledException) { return Array.Empty<LauncherItem>(); }
        catch (Exception ex)
        {
            LogService.Warn("환율 조회 오류: " + ex.Message);
            return new[] { new LauncherItem("환율 조회 실패", ex.Message, null, null, null, "\uE7BA") };
        }
    }

    private static async Task<Dictionary<string, double>?> GetRatesAsync(string baseCurrency, CancellationToken ct)
    {
        // Entries are keyed by the uppercased base code and expire after CacheTtl; failed fetches
        // return before storing, so the next query tries again.
        if (_cache.TryGetValue(baseCurrency, out var cached) && DateTime.Now - cached.At < CacheTtl)
            return cached.Rates;

        // PRIDEVIO_RATES_URL, a template with {0} for the base code, points this at another server.
        var url = string.Format(Environment.GetEnvironmentVariable("PRIDEVIO_RATES_URL") ?? "https://open.er-api.com/v6/latest/{0}", baseCurrency);
        using var doc = JsonDocument.Parse(await _http.GetStringAsync(url, ct));
        var root = doc.RootElement;

        // The response must report a "result" of "success" and carry a "rates" object; anything
        // else counts as a failed lookup, not as an empty table.
        if (!root.TryGetProperty("result", out var result) || result.GetString() != "success")
            return null;

        if (!root.TryGetProperty("rates", out var rates))
            return null;

        var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // A non-numeric rate makes GetDouble throw, which ConvertAsync reports as a failed lookup.
        foreach (var rate in rates.EnumerateObject())
            dict[rate.Name] = rate.Value.GetDouble();

        _cache[baseCurrency] = (DateTime.Now, dict);
        return dict;
    }
}
