using System.Text;

namespace BelbeTo.Core.Utilities;

/// <summary>
/// Utility class for stripping emojis and other emoji-like characters from text.
/// Uses Unicode code point ranges to identify emojis.
/// </summary>
public static class EmojiStripper
{
    /// <summary>
    /// Remove all emojis and emoji-like characters from text.
    /// </summary>
    /// <param name="text">Text to clean</param>
    /// <returns>Text with emojis removed</returns>
    public static string Strip(string text)
    {
        return StripWithCount(text).CleanedText;
    }

    /// <summary>
    /// Remove emojis and return both cleaned text and count of removed emojis.
    /// </summary>
    /// <param name="text">Text to clean</param>
    /// <returns>Tuple of (cleaned text, removed emoji count)</returns>
    public static (string CleanedText, int RemovedCount) StripWithCount(string text)
    {
        // Null and empty input are returned unchanged with a count of zero rather than raising.
        if (string.IsNullOrEmpty(text))
        {
            return (text, 0);
        }

        // The builder starts at the input length because stripping can only shrink the text.
        var sb = new StringBuilder(text.Length);
        var removedCount = 0;

        // Runes are walked instead of chars so surrogate pairs such as U+1F600 are judged as one
        // code point; an unpaired surrogate comes through as U+FFFD and is removed too.
        foreach (var rune in text.EnumerateRunes())
        {
            if (IsEmojiRune(rune))
            {
                // The count is in code points, not visible emoji: a ZWJ sequence of two emoji
                // counts as three, and an emoji followed by U+FE0F counts as two.
                removedCount++;
            }
            else
            {
                sb.Append(rune);
            }
        }

        return (sb.ToString(), removedCount);
    }

    /// <summary>
    /// Check if a rune is an emoji or emoji-like character.
    /// </summary>
    private static bool IsEmojiRune(Rune r)
    {
        var cp = r.Value;
        // The ranges are broad on purpose, so the keyboard sign U+2318, arrows in U+2300–27BF and
        // all private-use icon glyphs are stripped along with real emoji.
        return
            // Supplementary Symbols, Pictographs, Emoticons
            (cp >= 0x1F000 && cp <= 0x1FAFF) ||
            // Miscellaneous Technical, Miscellaneous Symbols, Dingbats
            (cp >= 0x2300 && cp <= 0x27BF) ||
            // Variation Selectors (emoji presentation)
            (cp >= 0xFE00 && cp <= 0xFE0F) ||
            // Zero Width Joiner (emoji composition)
            (cp == 0x200D) ||
            // Private Use Area (icon fonts)
            (cp >= 0xE000 && cp <= 0xF8FF) ||
            // Replacement character (encoding error)
            (cp == 0xFFFD) ||
            // Common symbol characters that look like emojis
            cp switch
            {
                0x00A9 or 0x00AE or 0x203C or 0x2049 or 0x2122 or 0x2139 or
                0x24C2 or 0x3030 or 0x303D => true,
                _ => false
            };
    }

    /// <summary>
    /// Check if text contains any emoji characters.
    /// </summary>
    /// <param name="text">Text to check</param>
    /// <returns>True if text contains emojis</returns>
    public static bool ContainsEmojis(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        foreach (var rune in text.EnumerateRunes())
        {
            if (IsEmojiRune(rune))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Count the number of emoji characters in text.
    /// </summary>
    /// <param name="text">Text to count</param>
    /// <returns>Count of emoji characters</returns>
    public static int Count(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        var count = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            if (IsEmojiRune(rune))
            {
                count++;
            }
        }

        return count;
    }
}
