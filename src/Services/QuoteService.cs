/*
 * Picks a random quote from two JSON resources, each read once on first use. One holds plain
 * encouragement strings and the other holds text-and-author pairs.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace PrideVio.Services;

public static class QuoteService
{
    private record FamousQuote(string Text, string Author);

    /// <summary>
    /// Any read or parse failure is logged and gives an empty array, so a bad resource only shrinks
    /// the pool.
    /// </summary>
    private static string[] LoadMotivational()
    {
        try
        {
            var info = Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/Quotes/motivational.json"));
            if (info == null) return Array.Empty<string>();
            using var sr = new StreamReader(info.Stream, System.Text.Encoding.UTF8);
            return JsonSerializer.Deserialize<string[]>(sr.ReadToEnd()) ?? Array.Empty<string>();
        }
        catch (Exception ex)
        {
            LogService.Warn("격려 문구 로드 실패: " + ex.Message);
            return Array.Empty<string>();
        }
    }

    private static FamousQuote[] LoadFamous()
    {
        try
        {
            var info = Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/Quotes/famous.json"));
            if (info == null) return Array.Empty<FamousQuote>();
            using var sr = new StreamReader(info.Stream, System.Text.Encoding.UTF8);
            // Case-insensitive, so JSON keys like "text" and "author" bind to the record's Text
            // and Author.
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return JsonSerializer.Deserialize<FamousQuote[]>(sr.ReadToEnd(), opts) ?? Array.Empty<FamousQuote>();
        }
        catch (Exception ex)
        {
            LogService.Warn("명언 로드 실패: " + ex.Message);
            return Array.Empty<FamousQuote>();
        }
    }

    /// <summary>
    /// Lazy defers each resource read until GetRandom or TotalCount first runs, then keeps the
    /// result.
    /// </summary>
    private static readonly Lazy<string[]> _motivational = new(LoadMotivational);
    private static readonly Lazy<FamousQuote[]> _famous = new(LoadFamous);

    public static (string Text, string? Author) GetRandom()
    {
        var m = _motivational.Value;
        var f = _famous.Value;
        var total = m.Length + f.Length;
        // With both lists empty, a fixed message with no author is returned.
        if (total == 0) return ("오늘도 열심히 해주셔서 고맙습니다!", null);

        // One index spans both arrays, so each quote is equally likely: with 3 strings and 2
        // pairs, idx 4 picks f[1].
        var idx = Random.Shared.Next(total);
        if (idx < m.Length) return (m[idx], null);
        var fq = f[idx - m.Length];
        return (fq.Text, fq.Author);
    }

    public static int TotalCount => _motivational.Value.Length + _famous.Value.Length;
}
