/*
 * Converts text of the form "<number> <unit> in|to <unit>". A regex pulls out the value and both
 * unit names, which are then lowercased. Temperature is tried first, with Celsius as the midpoint.
 * After that each factor table is searched in turn, and the first table that holds both units
 * gives value × from-factor ÷ to-factor. Units from different tables never convert, and the method
 * then returns false.
 */
using System.Text.RegularExpressions;

namespace PrideVio.Handlers;

/// <summary>
/// 단위 변환. "100 km in miles" / "72 f in c" 형태를 파싱한다.
/// 선형 단위(길이·무게·속도·데이터·면적)는 "기준 단위 배율" 표로 처리하고,
/// 온도처럼 비선형인 것만 공식으로 따로 계산한다.
/// </summary>
internal static class UnitConverter
{
    // "100 km in miles", "72°f to c", "10gb in mb", "10 m2 in ft2"
    private static readonly Regex Pattern = new(
        @"^(-?\d+(?:\.\d+)?)\s*([a-z°/²³µ][a-z\d°/²³µ]*)\s+(?:in|to)\s+([a-z°/²³µ][a-z\d°/²³µ]*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 각 표는 "그 단위 1개가 기준 단위로 몇인가"를 뜻한다 — 예) 길이의 기준은 미터(m), km = 1000.
    private static readonly Dictionary<string, double> _length = new()
    {
        ["km"] = 1000, ["m"] = 1, ["cm"] = 0.01, ["mm"] = 0.001,
        ["mi"] = 1609.344, ["mile"] = 1609.344, ["miles"] = 1609.344,
        ["ft"] = 0.3048, ["feet"] = 0.3048, ["foot"] = 0.3048,
        ["in"] = 0.0254, ["inch"] = 0.0254, ["inches"] = 0.0254,
        ["yd"] = 0.9144, ["yard"] = 0.9144, ["yards"] = 0.9144,
        ["nm"] = 1e-9
    };

    /// <summary>
    /// Base unit is the kilogram, e.g. 1 lb is 0.453592 kg.
    /// </summary>
    private static readonly Dictionary<string, double> _weight = new()
    {
        ["t"] = 1000, ["ton"] = 1000, ["tonnes"] = 1000,
        ["kg"] = 1, ["g"] = 0.001, ["mg"] = 1e-6,
        ["lb"] = 0.453592, ["lbs"] = 0.453592, ["pound"] = 0.453592, ["pounds"] = 0.453592,
        ["oz"] = 0.0283495, ["ounce"] = 0.0283495, ["ounces"] = 0.0283495
    };

    /// <summary>
    /// Base unit is metres per second. km/h is 1000/3600 ≈ 0.2778, so 36 km/h gives 10 m/s.
    /// </summary>
    private static readonly Dictionary<string, double> _speed = new()
    {
        ["m/s"] = 1, ["mps"] = 1,
        ["km/h"] = 1000.0 / 3600.0, ["kmh"] = 1000.0 / 3600.0, ["kph"] = 1000.0 / 3600.0,
        ["mph"] = 0.44704,
        ["kn"] = 0.514444, ["knot"] = 0.514444, ["knots"] = 0.514444
    };

    // Windows 탐색기(IEC 이진) 기준 — KB=1024.
    private static readonly Dictionary<string, double> _data = new()
    {
        ["b"] = 1, ["byte"] = 1, ["bytes"] = 1,
        ["kb"] = 1024, ["kib"] = 1024,
        ["mb"] = 1024.0 * 1024, ["mib"] = 1024.0 * 1024,
        ["gb"] = 1024.0 * 1024 * 1024, ["gib"] = 1024.0 * 1024 * 1024,
        ["tb"] = 1024.0 * 1024 * 1024 * 1024, ["tib"] = 1024.0 * 1024 * 1024 * 1024,
        ["pb"] = 1024.0 * 1024 * 1024 * 1024 * 1024
    };

    /// <summary>
    /// Base unit is the square metre. A hectare is 10000 m², so 1 ha in acres is 10000 ÷ 4046.86 ≈
    /// 2.47105.
    /// </summary>
    private static readonly Dictionary<string, double> _area = new()
    {
        ["m²"] = 1, ["m2"] = 1,
        ["km²"] = 1e6, ["km2"] = 1e6,
        ["cm²"] = 1e-4, ["cm2"] = 1e-4,
        ["ha"] = 10000,
        ["acre"] = 4046.86, ["acres"] = 4046.86,
        ["ft²"] = 0.092903, ["ft2"] = 0.092903
    };

    private static readonly List<Dictionary<string, double>> _tables = new() { _length, _weight, _speed, _data, _area };

    public static bool TryConvert(string input, out string result)
    {
        result = null!;
        // "10gb in mb" also matches, because the space after the number is optional. The number
        // may have a leading minus and a decimal part, but no exponent or thousands separator.
        var m = Pattern.Match(input.Trim());
        if (!m.Success) return false;

        if (!double.TryParse(m.Groups[1].Value,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var value))
            return false;

        // Keys are lowercase and the dictionaries compare case-sensitively, so "KM" has to become
        // "km" before lookup.
        var from = m.Groups[2].Value.ToLowerInvariant();
        var to = m.Groups[3].Value.ToLowerInvariant();

        // 온도는 비선형이라 표 방식 대신 공식으로
        if (TryConvertTemperature(value, from, to, out var temp))
        {
            result = $"{FormatNum(temp)} {TemperatureLabel(to)}";
            return true;
        }

        // If a table holds the source unit but not the target, the loop goes on to the later
        // tables.
        foreach (var table in _tables)
        {
            if (!table.TryGetValue(from, out var fromFactor)) continue;
            if (!table.TryGetValue(to, out var toFactor)) continue;

            // 100 km in miles is 100 × 1000 ÷ 1609.344 ≈ 62.1371, shown as "62.1371 miles".
            var converted = value * fromFactor / toFactor;
            result = $"{FormatNum(converted)} {to}";
            return true;
        }
        return false;
    }

    private static bool TryConvertTemperature(double v, string from, string to, out double r)
    {
        r = 0;
        double celsius;
        switch (from) {
            case "°c" or "celsius" or "c": celsius = v; break;
            // 72 f gives (72 − 32) × 5 / 9 ≈ 22.2222 °C. Converting that to c returns it
            // unchanged, shown as "22.2222 °C".
            case "°f" or "fahrenheit" or "f": celsius = (v - 32) * 5 / 9; break;
            case "kelvin" or "k": celsius = v - 273.15; break;
            default: return false;
        }

        switch (to) {
            case "°c" or "celsius" or "c": r = celsius; break;
            case "°f" or "fahrenheit" or "f": r = celsius * 9 / 5 + 32; break;
            case "kelvin" or "k": r = celsius + 273.15; break;
            default: return false;
        }
        return true;
    }

    private static string TemperatureLabel(string unit) => unit switch
    {
        "°c" or "celsius" or "c" => "°C",
        "°f" or "fahrenheit" or "f" => "°F",
        "kelvin" or "k" => "K",
        _ => unit
    };

    /// <summary>
    /// Whole values below 1e12 are cast to long and grouped by the current culture, so 1024 shows
    /// as "1,024" in en-US. Everything else uses G6, e.g. 1 pb in b (1125899906842624) shows as
    /// "1.1259E+15" and 0.000001 shows as "1E-06".
    /// </summary>
    private static string FormatNum(double v)
    {
        // 정수는 천 단위 구분 기호로, 아니면 유효숫자 6자리로 표시한다.
        if (v == Math.Floor(v) && Math.Abs(v) < 1e12)
            return ((long)v).ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        return v.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
    }
}
