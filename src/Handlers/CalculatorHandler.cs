using System.Globalization;
using PrideVio.SDK;

namespace PrideVio.Handlers;

/// <summary>
/// "=" 접두사로 활성화되는 수식 계산기 핸들러. 결과를 Enter로 클립보드에 복사한다.
/// 예: "= 1+2*3" → 7, "= sqrt(16)+2^3" → 12
/// </summary>
public class CalculatorHandler : IActionHandler
{
    public string? Prefix => "=";

    public PluginMetadata Metadata => new(
        Id: "Calculator",
        Name: "수식 계산기 — = 뒤에 수식 입력",
        Version: "1.0",
        Author: "AX");

    public async Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // "="만 입력하면 query는 빈 문자열이다.
        if (string.IsNullOrWhiteSpace(query))
            return new[] { new LauncherItem("수식을 입력하세요", "예: 1+2*3 · sqrt(16) · 100km in miles · 100 USD to KRW", IconGlyph: "\uE8EF") };

        var expr = query.Trim();

        // 통화 변환 — "100 usd to krw"
        if (CurrencyConverter.IsCurrencyQuery(expr))
            return await CurrencyConverter.ConvertAsync(expr, ct);

        // 단위 변환 — "100 km in miles" / "72 f in c"
        if (UnitConverter.TryConvert(expr, out var converted))
            return new[] { new LauncherItem(converted, $"{expr}  ·  Enter로 클립보드에 복사", Data: converted, IconGlyph: "\uE8EF") };

        try
        {
            var result = MathEvaluator.Evaluate(expr);
            var text = FormatResult(result);
            return new[] { new LauncherItem(text, $"{expr} = {text}  ·  Enter로 클립보드에 복사", Data: text, IconGlyph: "\uE8EF") };
        }
        catch (Exception ex)
        {
            // Any evaluation error becomes a result row without Data, so pressing Enter copies
            // nothing.
            return new[] { new LauncherItem("계산할 수 없습니다", ex.Message, IconGlyph: "\uEA39") };
        }
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string text)
        {
            // Clipboard access can fail while another process holds it; the copy is then silently
            // skipped.
            try { System.Windows.Clipboard.SetText(text); }
            catch { /* 클립보드 접근 실패는 무시 */ }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// 정수면 소수점 없이, 아니면 유효숫자 10자리로 표시한다.
    /// 예: 7 → "7",  4.9999999999999991 → "5",  1/3 → "0.3333333333"
    /// </summary>
    private static string FormatResult(double value)
    {
        if (double.IsNaN(value)) return "NaN";
        if (double.IsPositiveInfinity(value)) return "∞";
        if (double.IsNegativeInfinity(value)) return "-∞";

        // 1e15 미만의 정수는 쉼표 없이 풀자리로 — G10이 큰 값을 지수 표기로 쓰는 것을 막는다.
        if (value == Math.Floor(value) && Math.Abs(value) < 1e15)
            return ((long)value).ToString();

        // G10 rounds to ten significant digits, e.g. 4.9999999999999991 becomes "5".
        return value.ToString("G10", CultureInfo.InvariantCulture);
    }
}
