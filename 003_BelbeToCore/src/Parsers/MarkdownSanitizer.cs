using System.Text;
using System.Text.RegularExpressions;

namespace BelbeTo.Core.Parsers;

/// <summary>
/// Provides markdown sanitization features, particularly for emoji removal.
/// </summary>
public class MarkdownSanitizer
{
    /// <summary>
    /// Holds the most recent result and is overwritten on every Sanitize call, so one instance is
    /// not suited to concurrent use.
    /// </summary>
    private string _sanitizedBuffer = string.Empty;

    /// <summary>
    /// Sanitizes markdown and optionally strips emojis.
    /// </summary>
    /// <param name="markdown">The markdown to sanitize.</param>
    /// <param name="stripEmojis">Whether to strip emojis.</param>
    /// <returns>The sanitized markdown.</returns>
    public string Sanitize(string markdown, bool stripEmojis = false)
    {
        // The emoji count is discarded; use the other overload to report it.
        return Sanitize(markdown, stripEmojis, out _);
    }
    
    /// <summary>
    /// Sanitizes markdown and optionally strips emojis.
    /// </summary>
    /// <param name="markdown">The markdown to sanitize.</param>
    /// <param name="stripEmojis">Whether to strip emojis.</param>
    /// <param name="emojisRemoved">Outputs the count of emojis removed.</param>
    /// <returns>The sanitized markdown.</returns>
    public string Sanitize(string markdown, bool stripEmojis, out int emojisRemoved)
    {
        emojisRemoved = 0;
        
        // Whitespace-only input skips both steps and emojisRemoved stays 0.
        if (string.IsNullOrWhiteSpace(markdown))
        {
            _sanitizedBuffer = markdown;
            return markdown;
        }

        // Fix missing list bullets (common markdown generation bug)
        markdown = FixMissingListBullets(markdown);

        if (stripEmojis)
        {
            markdown = StripEmojisFromMarkdown(markdown, out emojisRemoved);
        }

        _sanitizedBuffer = markdown;
        return markdown;
    }

    private string StripEmojisFromMarkdown(string markdown)
    {
        return StripEmojisFromMarkdown(markdown, out _);
    }
    
    private string StripEmojisFromMarkdown(string markdown, out int removed)
    {
        removed = 0;
        
        // Process line by line to preserve markdown structure
        var lines = markdown.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        var sb = new StringBuilder();

        foreach (var line in lines)
        {
            var (strippedLine, count) = BelbeTo.Core.Utilities.EmojiStripper.StripWithCount(line);
            removed += count;
            // AppendLine gives every line, including the last, an Environment.NewLine ending, so
            // the result gains one trailing newline.
            sb.AppendLine(strippedLine);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Fixes lines that look like list items (bolded label: content) but are missing a bullet point.
    /// This happens when authors use a "Label" list style without the list numbering/bullets being parsed.
    /// </summary>
    private string FixMissingListBullets(string markdown)
    {
        var lines = markdown.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        var sb = new StringBuilder();
        var potentialListBlock = new List<int>();

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var trimmed = line.Trim();

            // Check for: **Label**: text
            if (Regex.IsMatch(trimmed, @"^\*\*[^*]+\*\*:\s*.+"))
            {
                // Check if it's consecutive to previous item
                if (potentialListBlock.Count == 0 || potentialListBlock.Last() == i - 1)
                {
                    potentialListBlock.Add(i);
                }
                else
                {
                    // Gap detected, process previous block and start new
                    ProcessLabelSequence(lines, potentialListBlock);
                    potentialListBlock.Clear();
                    potentialListBlock.Add(i);
                }
            }
            else if (potentialListBlock.Count > 0)
            {
                // End of potential block
                ProcessLabelSequence(lines, potentialListBlock);
                potentialListBlock.Clear();
            }
        }

        // Process any remaining block
        if (potentialListBlock.Count > 0)
        {
            ProcessLabelSequence(lines, potentialListBlock);
        }

        // Reconstruct
        for (int i = 0; i < lines.Length; i++)
        {
            // Lines are rebuilt from the array that ProcessLabelSequence edited in place, so the
            // bullet fixes only show up here.
            sb.AppendLine(lines[i]);
        }

        return sb.ToString();
    }

    private void ProcessLabelSequence(string[] lines, List<int> indices)
    {
        if (indices.Count < 2) return; // Require 2+ items so single label lines in body text stay untouched

        // Check if ANY of them have bullets already
        bool anyHasBullet = indices.Any(i => 
        {
            var t = lines[i].Trim();
            return t.StartsWith("-") || t.StartsWith("* ") || Regex.IsMatch(t, @"^\d+\.");
        });

        if (anyHasBullet) return; // Mixed mode, safer to leave alone

        foreach (var idx in indices)
        {
            var line = lines[idx];
            var trimmed = line.Trim();
            // Leading whitespace is kept, so nested indentation survives and the bullet goes after
            // it: "  **A**: x" becomes "  - **A**: x".
            var indent = line.Substring(0, line.Length - line.TrimStart().Length);
            lines[idx] = indent + "- " + trimmed;
        }
    }
}
