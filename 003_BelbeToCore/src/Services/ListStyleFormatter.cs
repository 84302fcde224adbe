using BelbeTo.Core.Models.Formatting;

namespace BelbeTo.Core.Services;

/// <summary>
/// Turns a profile's list settings into the markers and indents written for list items.
/// </summary>
public static class ListStyleFormatter
{
    private static readonly string[] SupportedOrderedFormats =
        { "Decimal", "LowerLetter", "UpperLetter", "LowerRoman", "UpperRoman" };

    /// <summary>
    /// True for the ordered formats the exporter can draw; the check ignores case, so the
    /// lower-cased values the style extractor reads from Word count too.
    /// </summary>
    public static bool IsSupportedOrderedFormat(string? numberFormat) =>
        numberFormat != null
        && SupportedOrderedFormats.Contains(numberFormat, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Formats the marker of the n-th item (1-based), e.g. "3.", "c)" or "iv.".
    /// </summary>
    public static string FormatOrderedMarker(int number, ListStyleDefinition.OrderedListConfig config) =>
        FormatOrderedNumber(number, config.NumberFormat) + (config.NumberSuffix ?? string.Empty);

    /// <summary>
    /// Writes a 1-based number in an ordered format; an unknown or missing format gives decimal.
    /// </summary>
    public static string FormatOrderedNumber(int number, string? numberFormat)
    {
        var format = numberFormat ?? "Decimal";
        if (format.Equals("LowerLetter", StringComparison.OrdinalIgnoreCase)) return ToLetters(number).ToLowerInvariant();
        if (format.Equals("UpperLetter", StringComparison.OrdinalIgnoreCase)) return ToLetters(number);
        if (format.Equals("LowerRoman", StringComparison.OrdinalIgnoreCase)) return ToRoman(number).ToLowerInvariant();
        if (format.Equals("UpperRoman", StringComparison.OrdinalIgnoreCase)) return ToRoman(number);
        return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Word stores bullets of the Symbol and Wingdings fonts as private-use characters, which
    /// show as boxes in any other font; those and an empty value become "•".
    /// </summary>
    public static string NormalizeBulletCharacter(string? bullet)
    {
        if (string.IsNullOrWhiteSpace(bullet)) return "•";
        var trimmed = bullet.Trim();
        return trimmed.Any(c => c >= '\uF000' && c <= '\uF0FF') ? "•" : trimmed;
    }

    /// <summary>Left indent in twips for a 0-based nesting level.</summary>
    public static int GetOrderedIndent(ListStyleDefinition.OrderedListConfig config, int level) =>
        IndentFor(level, config.IndentLevel1, config.IndentLevel2, config.IndentLevel3);

    /// <summary>Left indent in twips for a 0-based nesting level.</summary>
    public static int GetUnorderedIndent(ListStyleDefinition.UnorderedListConfig config, int level) =>
        IndentFor(level, config.IndentLevel1, config.IndentLevel2, config.IndentLevel3);

    // Levels past the third keep growing by the step between the second and third.
    private static int IndentFor(int level, int level1, int level2, int level3) => level switch
    {
        <= 0 => level1,
        1 => level2,
        _ => level3 + (level - 2) * (level3 - level2)
    };

    private static string ToLetters(int number)
    {
        var text = string.Empty;
        for (var n = Math.Max(number, 1); n > 0; n = (n - 1) / 26)
        {
            text = (char)('A' + (n - 1) % 26) + text;
        }
        return text;
    }

    private static string ToRoman(int number)
    {
        var values = new[] { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
        var symbols = new[] { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
        var text = new System.Text.StringBuilder();
        var n = Math.Max(number, 1);
        for (var i = 0; i < values.Length; i++)
        {
            while (n >= values[i]) { text.Append(symbols[i]); n -= values[i]; }
        }
        return text.ToString();
    }
}
