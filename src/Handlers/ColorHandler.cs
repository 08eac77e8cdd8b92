using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Text.RegularExpressions;
using PrideVio.SDK;

namespace PrideVio.Handlers;

/// <summary>
/// Reads the query as HEX, rgb, rgba, hsl or a colour name, tried in that order, and offers HEX,
/// RGB, HSL and HSV forms to copy.
/// </summary>
public class ColorHandler : IActionHandler
{
    // 이름 색상 매핑 (이름만 입력해도 결과 표시)
    private static readonly Dictionary<string, string> _namedColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["red"] = "#FF0000",      ["빨강"] = "#FF0000", ["빨간색"] = "#FF0000",
        ["green"] = "#008000",    ["초록"] = "#008000", ["초록색"] = "#008000",
        ["blue"] = "#0000FF",     ["파랑"] = "#0000FF", ["파란색"] = "#0000FF",
        ["white"] = "#FFFFFF",    ["흰색"] = "#FFFFFF", ["하양"] = "#FFFFFF",
        ["black"] = "#000000",    ["검정"] = "#000000", ["검은색"] = "#000000",
        ["yellow"] = "#FFFF00",   ["노랑"] = "#FFFF00", ["노란색"] = "#FFFF00",
        ["orange"] = "#FFA500",   ["주황"] = "#FFA500", ["주황색"] = "#FFA500",
        ["purple"] = "#800080",   ["보라"] = "#800080", ["보라색"] = "#800080",
        ["pink"] = "#FFC0CB",     ["분홍"] = "#FFC0CB", ["분홍색"] = "#FFC0CB",
        ["hotpink"] = "#FF69B4",  ["핫핑크"] = "#FF69B4",
        ["cyan"] = "#00FFFF",     ["시안"] = "#00FFFF",
        ["magenta"] = "#FF00FF",  ["마젠타"] = "#FF00FF",
        ["brown"] = "#A52A2A",    ["갈색"] = "#A52A2A",
        ["gray"] = "#808080",     ["grey"] = "#808080", ["회색"] = "#808080", ["회"] = "#808080",
        ["silver"] = "#C0C0C0",   ["은색"] = "#C0C0C0",
        ["gold"] = "#FFD700",     ["금색"] = "#FFD700",
        ["navy"] = "#000080",     ["남색"] = "#000080",
        ["teal"] = "#008080",     ["틸"] = "#008080",
        ["lime"] = "#00FF00",     ["라임"] = "#00FF00",
        ["maroon"] = "#800000",   ["밤색"] = "#800000",
        ["olive"] = "#808000",    ["올리브"] = "#808000",
        ["coral"] = "#FF7F50",    ["코랄"] = "#FF7F50",
        ["salmon"] = "#FA8072",   ["연어색"] = "#FA8072",
        ["skyblue"] = "#87CEEB",  ["하늘색"] = "#87CEEB",
        ["lightblue"] = "#ADD8E6", ["연파랑"] = "#ADD8E6",
        ["darkblue"] = "#00008B", ["진파랑"] = "#00008B",
        ["darkgreen"] = "#006400", ["진초록"] = "#006400",
        ["lightgreen"] = "#90EE90", ["연초록"] = "#90EE90",
        ["indigo"] = "#4B0082",   ["인디고"] = "#4B0082",
        ["violet"] = "#EE82EE",   ["바이올렛"] = "#EE82EE",
        ["beige"] = "#F5F5DC",    ["베이지"] = "#F5F5DC",
        ["ivory"] = "#FFFFF0",    ["아이보리"] = "#FFFFF0",
        ["khaki"] = "#F0E68C",    ["카키"] = "#F0E68C",
        ["lavender"] = "#E6E6FA", ["라벤더"] = "#E6E6FA",
        ["turquoise"] = "#40E0D0", ["터키옥"] = "#40E0D0",
        ["chocolate"] = "#D2691E", ["초콜릿"] = "#D2691E",
        ["crimson"] = "#DC143C",  ["크림슨"] = "#DC143C",
        ["transparent"] = "#00000000"
    };

    // HEX 패턴: #RRGGBB, #RGB, #RRGGBBAA
    private static readonly Regex _hexRe = new(
        @"^#?([0-9A-Fa-f]{3}|[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$");

    // RGB 패턴: rgb(R,G,B) 또는 R,G,B
    private static readonly Regex _rgbRe = new(
        @"^(?:rgb\s*\()?\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*\)?$",
        RegexOptions.IgnoreCase);

    // RGBA 패턴
    private static readonly Regex _rgbaRe = new(
        @"^rgba\s*\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*([\d.]+)\s*\)$",
        RegexOptions.IgnoreCase);

    // HSL 패턴: hsl(H,S%,L%)
    private static readonly Regex _hslRe = new(
        @"^hsl\s*\(\s*([\d.]+)\s*,\s*([\d.]+)%?\s*,\s*([\d.]+)%?\s*\)$",
        RegexOptions.IgnoreCase);

    public string Prefix => "color";

    public PluginMetadata Metadata => new PluginMetadata(
        Name:        "Color",
        Description: "색상 변환기 — color #FF5500 · color 255,85,0 · color red",
        Version:     "1.0",
        Author:      "AX"
    );

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(query))
            return Task.FromResult<IEnumerable<LauncherItem>>(new[]
            {
                new LauncherItem(
                    Title:     "색상 코드를 입력하세요",
                    Subtitle:  "예: #FF5500  ·  255,85,0  ·  red  ·  hsl(20,100%,50%)",
                    IconGlyph: "\xE771"
                )
            });

        // HEX is tried first and its '#' is optional, so bare hex digits such as "123456" never
        // reach the name lookup or the partial search.
        var q = query.Trim();
        var items = new List<LauncherItem>();

        // 1) HEX 파싱
        if (_hexRe.IsMatch(q))
        {
            // "#f50" becomes "FF5500". The label below is "#" plus the expanded, upper-cased
            // digits.
            var hex = q.TrimStart('#');
            // #RGB → #RRGGBB
            if (hex.Length == 3)
                hex = $"{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}";

            int r, g, b;
            byte alpha = 255;

            // Eight digits are read alpha first, as AARRGGBB. For example, "80FF0000" gives alpha
            // 128 and pure red.
            if (hex.Length == 8)
            {
                alpha = Convert.ToByte(hex[..2], 16);
                r = Convert.ToInt32(hex.Substring(2, 2), 16);
                g = Convert.ToInt32(hex.Substring(4, 2), 16);
                b = Convert.ToInt32(hex.Substring(6, 2), 16);
            }
            else
            {
                r = Convert.ToInt32(hex[..2], 16);
                g = Convert.ToInt32(hex.Substring(2, 2), 16);
                b = Convert.ToInt32(hex.Substring(4, 2), 16);
            }

            AddColorItems(items, r, g, b, alpha, $"#{hex.ToUpperInvariant()}");
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 2) RGB 파싱 (rgb(R,G,B) 또는 R,G,B)
        var rgbM = _rgbRe.Match(q);
        if (rgbM.Success)
        {
            int r = int.Parse(rgbM.Groups[1].Value);
            int g = int.Parse(rgbM.Groups[2].Value);
            int b = int.Parse(rgbM.Groups[3].Value);
            // The pattern allows three digits per channel, so "300,0,0" matches but fails this
            // check and falls through to the later steps.
            if (r <= 255 && g <= 255 && b <= 255)
            {
                AddColorItems(items, r, g, b, 255, $"rgb({r},{g},{b})");
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
        }

        // 3) RGBA 파싱
        var rgbaM = _rgbaRe.Match(q);
        if (rgbaM.Success)
        {
            int r = int.Parse(rgbaM.Groups[1].Value);
            int g = int.Parse(rgbaM.Groups[2].Value);
            int b = int.Parse(rgbaM.Groups[3].Value);
            // Invariant culture makes '.' the decimal point whatever the system locale.
            double a = double.Parse(rgbaM.Groups[4].Value,
                System.Globalization.CultureInfo.InvariantCulture);
            // Alpha is truncated, not rounded: 0.5 gives 127. Values above 1 clamp to 255.
            byte alpha = (byte)Math.Clamp((int)(a * 255), 0, 255);
            if (r <= 255 && g <= 255 && b <= 255)
            {
                AddColorItems(items, r, g, b, alpha, FormattableString.Invariant($"rgba({r},{g},{b},{a:G3})"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
        }

        // 4) HSL 파싱
        var hslM = _hslRe.Match(q);
        if (hslM.Success)
        {
            double h = double.Parse(hslM.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            // The '%' signs are optional, so hsl(20,100,50) equals hsl(20,100%,50%). S and L are
            // scaled to 0–1, and values above 100 are read as 100.
            double s = Math.Min(double.Parse(hslM.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) / 100, 1);
            double l = Math.Min(double.Parse(hslM.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture) / 100, 1);
            var (hr, hg, hb) = HslToRgb(h, s, l);
            AddColorItems(items, hr, hg, hb, 255, FormattableString.Invariant($"hsl({h:G},{s*100:G}%,{l*100:G}%)"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 5) 이름 색상
        if (_namedColors.TryGetValue(q, out var hexFromName))
        {
            var hex = hexFromName.TrimStart('#');
            byte alpha = 255;
            // Only "transparent" has eight digits. Its leading pair is alpha, which leaves RRGGBB.
            if (hex.Length == 8)
            {
                alpha = Convert.ToByte(hex[..2], 16);
                hex = hex[2..];
            }
            int r = Convert.ToInt32(hex[..2], 16);
            int g = Convert.ToInt32(hex.Substring(2, 2), 16);
            int b = Convert.ToInt32(hex.Substring(4, 2), 16);
            AddColorItems(items, r, g, b, alpha, hexFromName.ToUpperInvariant());
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 6) 이름 일부가 맞는 색 목록, 없으면 안내
        var searchQ = q.ToLowerInvariant();
        // Offers up to 8 names that contain the query, in dictionary order. Each item's Data is
        // the hex string, so Enter copies that.
        foreach (var kv in _namedColors.Where(kv =>
            kv.Key.Contains(searchQ, StringComparison.OrdinalIgnoreCase)).Take(8))
        {
            items.Add(new LauncherItem(
                Title:     $"{kv.Key}  →  {kv.Value.ToUpperInvariant()}",
                Subtitle:  "Enter로 HEX 복사",
                Data:      kv.Value.ToUpperInvariant(),
                IconGlyph: "\xE771"
            ));
        }

        // This item carries no Data, so ExecuteAsync copies nothing for it.
        if (!items.Any())
            items.Add(new LauncherItem(
                Title:     "인식할 수 없는 색상",
                Subtitle:  "#RRGGBB · RGB(r,g,b) · hsl(h,s%,l%) · red 등 색상 이름",
                IconGlyph: "\xEA39"
            ));

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only string Data is copied. A failed clipboard write is swallowed.
        if (item.Data is string value)
        {
            try { Clipboard.SetText(value); }
            catch { /* clipboard 쓰기 실패 무시 */ }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Appends four items in a fixed order: HEX, RGB, HSL, HSV. Each carries the exact text that
    /// Enter copies. A non-opaque alpha gives #AARRGGBB and rgba with a/255 to three significant
    /// digits (128 → 0.502). HSL and HSV drop alpha.
    /// </summary>
    private static void AddColorItems(List<LauncherItem> items, int r, int g, int b, byte a, string source)
    {
        // HEX
        var hex = a == 255
            ? $"#{r:X2}{g:X2}{b:X2}"
            : $"#{a:X2}{r:X2}{g:X2}{b:X2}";

        // RGB
        var rgb = a == 255
            ? $"rgb({r}, {g}, {b})"
            : FormattableString.Invariant($"rgba({r}, {g}, {b}, {a / 255.0:G3})");

        // HSL
        var (h, s, l) = RgbToHsl(r, g, b);
        // G3 keeps three significant digits, so hues of 100 or more print as whole degrees. For
        // example, 255,85,0 gives hsl(20, 100%, 50%). Invariant formatting keeps '.' as the
        // decimal point whatever the system locale.
        var hsl = FormattableString.Invariant($"hsl({h:G3}, {s*100:G3}%, {l*100:G3}%)");

        // HSV
        var (hv, s2, v) = RgbToHsv(r, g, b);
        var hsv = FormattableString.Invariant($"hsv({hv:G3}, {s2*100:G3}%, {v*100:G3}%)");

        items.Add(new LauncherItem(
            Title:     "HEX  →  " + hex.ToUpperInvariant(),
            Subtitle:  source + "  ·  Enter로 복사",
            Data:      hex.ToUpperInvariant(),
            IconGlyph: "\xE771"
        ));
        items.Add(new LauncherItem(
            Title:     "RGB  →  " + rgb,
            Subtitle:  source + "  ·  Enter로 복사",
            Data:      rgb,
            IconGlyph: "\xE771"
        ));
        items.Add(new LauncherItem(
            Title:     "HSL  →  " + hsl,
            Subtitle:  source + "  ·  Enter로 복사",
            Data:      hsl,
            IconGlyph: "\xE771"
        ));
        items.Add(new LauncherItem(
            Title:     "HSV  →  " + hsv,
            Subtitle:  source + "  ·  Enter로 복사",
            Data:      hsv,
            IconGlyph: "\xE771"
        ));
    }

    // ── 색상 변환 유틸리티 ──

    private static (double h, double s, double l) RgbToHsl(int r, int g, int b)
    {
        // Channels are scaled to 0–1. Hue is returned in degrees rounded to 0.1, and S and L as
        // 0–1 rounded to 4 places. For example, 255,85,0 gives max 1, min 0, L 0.5, S 1 and hue
        // 0.333/6×360 = 20.
        double rd = r / 255.0, gd = g / 255.0, bd = b / 255.0;
        double max = Math.Max(rd, Math.Max(gd, bd));
        double min = Math.Min(rd, Math.Min(gd, bd));
        double l = (max + min) / 2.0;
        double h = 0, s = 0;

        // Grays (max == min) keep hue and saturation at 0, which avoids dividing by zero.
        if (max != min)
        {
            double d = max - min;
            s = l > 0.5 ? d / (2.0 - max - min) : d / (max + min);

            // Adding 6 when G < B keeps the hue non-negative: 255,0,128 gives about 330°, not
            // −30°.
            if (max == rd)
                h = (gd - bd) / d + (gd < bd ? 6 : 0);
            else if (max == gd)
                h = (bd - rd) / d + 2;
            else
                h = (rd - gd) / d + 4;
            h /= 6.0;
        }

        return (Math.Round(h * 360, 1), Math.Round(s, 4), Math.Round(l, 4));
    }

    private static (double h, double s, double v) RgbToHsv(int r, int g, int b)
    {
        double rd = r / 255.0, gd = g / 255.0, bd = b / 255.0;
        double max = Math.Max(rd, Math.Max(gd, bd));
        double min = Math.Min(rd, Math.Min(gd, bd));
        double v = max;
        double s = 0, h = 0;
        double delta = max - min;

        // Black (max 0) keeps saturation at 0 instead of dividing by zero.
        if (max != 0) s = delta / max;
        if (delta != 0)
        {
            if (max == rd)
                h = (gd - bd) / delta + (gd < bd ? 6 : 0);
            else if (max == gd)
                h = (bd - rd) / delta + 2;
            else
                h = (rd - gd) / delta + 4;
            h /= 6.0;
        }

        return (Math.Round(h * 360, 1), Math.Round(s, 4), Math.Round(v, 4));
    }

    private static (int r, int g, int b) HslToRgb(double h, double s, double l)
    {
        double r, g, b;
        // Zero saturation gives a gray in which every channel equals L.
        if (s == 0) { r = g = b = l; }
        else
        {
            // For hsl(20,100%,50%): q = 1, p = 0 and h = 0.0556, which gives 255, 85, 0.
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;
            h /= 360;
            r = Hue2Rgb(p, q, h + 1.0 / 3.0);
            g = Hue2Rgb(p, q, h);
            b = Hue2Rgb(p, q, h - 1.0 / 3.0);
        }
        return ((int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(b * 255));
    }

    /// <summary>
    /// t is wrapped only once into 0–1. That covers the ±1/3 offsets while h stays within 0–360.
    /// </summary>
    private static double Hue2Rgb(double p, double q, double t)
    {
        if (t < 0) t += 1;
        if (t > 1) t -= 1;
        if (t < 1.0 / 6.0) return p + (q - p) * 6 * t;
        if (t < 1.0 / 2.0) return q;
        if (t < 2.0 / 3.0) return p + (q - p) * (2.0 / 3.0 - t) * 6;
        return p;
    }
}
