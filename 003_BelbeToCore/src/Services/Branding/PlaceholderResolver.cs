using System.Globalization;
using System.Text.RegularExpressions;
using BelbeTo.Core.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace BelbeTo.Core.Services.Branding;

/// <summary>
/// Replaces <c>{{Token}}</c> placeholders in applied branding content with the document's metadata.
/// Unknown tokens (for example <c>{{Page}}</c>) are left as they are; a known token without a value
/// becomes empty text.
/// </summary>
internal sealed class PlaceholderResolver
{
    private static readonly Regex TokenPattern = new(@"\{\{\s*(\w+)\s*\}\}", RegexOptions.Compiled);

    public void ResolveInElement(OpenXmlElement element, DocumentMetadata metadata)
    {
        foreach (var paragraph in element.Descendants<Paragraph>().ToList())
        {
            ReplaceInParagraph(paragraph, text => TokenPattern.Replace(text, match => Resolve(match, metadata)));
        }
    }

    private static string Resolve(Match match, DocumentMetadata metadata)
    {
        // The date falls back to today when none was given.
        var date = metadata?.Date ?? DateTime.Today;
        var value = match.Groups[1].Value.ToLowerInvariant() switch
        {
            // The conversion side also fills these project/customer names from the title.
            "documenttitle" or "title" or "customername" or "projectname" or "companyname" => metadata?.Title,
            "subtitle" => metadata?.Subtitle,
            "author" => metadata?.Author,
            "client" => metadata?.Client,
            "version" => metadata?.Version,
            "status" => metadata?.Status,
            "date" => date.ToString("d MMMM yyyy", CultureInfo.CurrentCulture),
            "year" => date.Year.ToString(CultureInfo.InvariantCulture),
            _ => match.Value
        };
        return value ?? string.Empty;
    }

    /// <summary>
    /// Applies <paramref name="replace"/> to the paragraph's own text (not to nested text-box paragraphs).
    /// Each text node is rewritten in place, keeping its run formatting; text split across runs is then
    /// joined into the first text node.
    /// </summary>
    internal static bool ReplaceInParagraph(Paragraph paragraph, Func<string, string> replace)
    {
        var texts = paragraph.Descendants<Text>().Where(t => t.Ancestors<Paragraph>().FirstOrDefault() == paragraph).ToList();
        var changed = false;
        foreach (var text in texts)
        {
            var updated = replace(text.Text);
            if (updated != text.Text)
            {
                SetText(text, updated);
                changed = true;
            }
        }

        var joined = string.Concat(texts.Select(t => t.Text));
        var whole = replace(joined);
        if (texts.Count > 1 && whole != joined)
        {
            SetText(texts[0], whole);
            foreach (var text in texts.Skip(1)) text.Text = string.Empty;
            changed = true;
        }

        return changed;
    }

    private static void SetText(Text text, string value)
    {
        text.Text = value;
        text.Space = SpaceProcessingModeValues.Preserve;
    }
}
