/*
 * WPF value converters for bindings: booleans and counts to Visibility, icon glyph strings to
 * frozen background brushes, a string-to-parameter equality test for two-way bindings, and hex
 * strings to Color. Each Convert maps unexpected input to a fixed fallback instead of throwing,
 * and the one-way converters throw NotSupportedException from ConvertBack.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace PrideVio.Themes;

/// <summary>true → Visible, false → Collapsed</summary>
public class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Anything other than a boxed true, including null, yields Collapsed.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Hidden and Collapsed both map back to false.
    /// </summary>
    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => v is Visibility.Visible;
}

/// <summary>true → Collapsed, false → Visible</summary>
public class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Null or a non-bool counts as false here and gives Visible.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => !(v is Visibility.Visible);
}

/// <summary>int count → 0 = Collapsed, 양수 = Visible</summary>
public class CountToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed int is counted, so a long or null gives Collapsed even when positive.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is int n && n > 0 ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => throw new NotSupportedException();
}

/// <summary>Symbol string → 항목별 배경 SolidColorBrush</summary>
public class SymbolToBackgroundConverter : IValueConverter
{
    /// <summary>
    /// Keys must match the bound string exactly; several glyphs share one colour.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> SymbolColors = new()
    {
        { "\uE774", Brush("#0078D4") },  // Globe        → 파랑
        { "\uE8B7", Brush("#107C10") },  // Folder       → 초록
        { "\uE756", Brush("#1B1B1B") },  // CommandPrompt → 검정
        { "\uE77F", Brush("#8764B8") },  // Paste        → 보라
        { "\uE8A1", Brush("#C50F1F") },  // PreviewLink  → 빨강
        { "\uE82D", Brush("#0099BC") },  // Dictionary   → 청록
        { "\uECCA", Brush("#C239B3") },  // RadioBtnOff  → 분홍
        { "\uECAA", Brush("#4B5EFC") },  // AppIconDefault → 앱 기본 색
        { "\uE8A5", Brush("#605E5C") },  // Document     → 회색
        { "\uE74E", Brush("#107C10") },  // Save         → 초록
        { "\uE74D", Brush("#C50F1F") },  // Delete       → 빨강
        { "\uE8AC", Brush("#CA5010") },  // Rename       → 주황
        { "\uE72C", Brush("#0078D4") },  // Refresh      → 파랑
        { "\uE946", Brush("#4B5EFC") },  // Info         → 앱 기본 색
        { "\uE7BA", Brush("#CA5010") },  // Warning      → 주황
        { "\uEA39", Brush("#C50F1F") },  // ErrorBadge   → 빨강
    };

    private static readonly SolidColorBrush DefaultBrush = Brush("#4B5EFC");

    private static SolidColorBrush Brush(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush is read-only and usable across threads, so one static instance serves
        // every binding.
        b.Freeze();
        return b;
    }

    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Unknown glyphs, null and non-strings all fall back to DefaultBrush.
        if (value is string sym && SymbolColors.TryGetValue(sym, out var brush))
            return brush;
        return DefaultBrush;
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => throw new NotSupportedException();
}

/// <summary>string 값 == ConverterParameter → true</summary>
public class StringEqualConverter : IValueConverter
{
    /// <summary>
    /// Ordinal, case-sensitive comparison; null on either side gives false.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is string s && p is string param && s == param;

    /// <summary>
    /// True writes the parameter back to the source, while false returns DoNothing so the source
    /// keeps its value.
    /// </summary>
    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => v is bool b && b ? p : Binding.DoNothing;
}

/// <summary>Hex string → Color, 실패 시 Transparent</summary>
public class HexToColorConverter : IValueConverter
{
    /// <summary>
    /// Shared instance; the converter holds no state.
    /// </summary>
    public static readonly HexToColorConverter Instance = new();

    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        if (value is string hex)
        {
            try
            {
                // Accepts whatever ColorConverter parses, such as named colours or #RRGGBB and
                // #AARRGGBB forms; anything else throws and ends as Transparent.
                return (Color)ColorConverter.ConvertFromString(hex);
            }
            catch { }
        }
        return Colors.Transparent;
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => throw new NotSupportedException();
}
