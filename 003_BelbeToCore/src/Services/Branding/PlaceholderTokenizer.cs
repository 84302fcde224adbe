using System.Text.RegularExpressions;
using BelbeTo.Core.Models.Formatting;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Wordprocessing;

namespace BelbeTo.Core.Services.Branding;

/// <summary>
/// Replaces the source document's own values (title, subtitle, author, client, version, status) in
/// captured cover/header/footer paragraphs by <c>{{Kind}}</c> tokens, and records each token used in
/// the capture context so the applicator can resolve it from the new document's metadata.
/// </summary>
internal sealed class PlaceholderTokenizer
{
    // Literals shorter than this would rewrite ordinary words.
    private const int MinimumLiteralLength = 3;

    private readonly BrandingExtractor.BrandingCaptureContext _context;
    private readonly List<(PlaceholderKind Kind, string Literal)> _literals;
    private readonly Regex? _pattern;

    public PlaceholderTokenizer(BrandingExtractor.BrandingCaptureContext context)
    {
        _context = context;
        var properties = context.Source.PackageProperties;
        var custom = context.Source.CustomFilePropertiesPart?.Properties?.Elements<CustomDocumentProperty>()
            .Where(p => p.Name?.Value != null)
            .GroupBy(p => p.Name!.Value!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().InnerText, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Document properties first (the names the applicator writes), then the Title/Subtitle
        // paragraphs of the source body.
        var candidates = new List<(PlaceholderKind, string?)>
        {
            (PlaceholderKind.DocumentTitle, properties.Title),
            (PlaceholderKind.DocumentTitle, FirstParagraphText(context, "Title")),
            (PlaceholderKind.Subtitle, properties.Subject),
            (PlaceholderKind.Subtitle, FirstParagraphText(context, "Subtitle")),
            (PlaceholderKind.Author, properties.Creator),
            (PlaceholderKind.Client, custom.GetValueOrDefault("Client")),
            (PlaceholderKind.Version, custom.GetValueOrDefault("DocumentVersion")),
            (PlaceholderKind.Status, custom.GetValueOrDefault("DocumentStatus") ?? properties.ContentStatus)
        };

        _literals = candidates
            .Where(c => c.Item2 != null && c.Item2.Trim().Length >= MinimumLiteralLength)
            .Select(c => (c.Item1, c.Item2!.Trim()))
            .GroupBy(c => c.Item2, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderByDescending(c => c.Item2.Length)
            .ToList();

        // One alternation, existing tokens first (kept as they are), then the literals longest first.
        if (_literals.Count > 0)
        {
            _pattern = new Regex(@"\{\{\w+\}\}|" + string.Join("|", _literals.Select(l => Regex.Escape(l.Literal))), RegexOptions.IgnoreCase);
        }
    }

    public void TokenizeParagraph(Paragraph paragraph)
    {
        if (_pattern == null) return;
        PlaceholderResolver.ReplaceInParagraph(paragraph, text => _pattern.Replace(text, Tokenize));
    }

    private string Tokenize(Match match)
    {
        if (match.Value.StartsWith("{{", StringComparison.Ordinal)) return match.Value;
        var (kind, literal) = _literals.First(l => string.Equals(l.Literal, match.Value, StringComparison.OrdinalIgnoreCase));
        var token = $"{{{{{kind}}}}}";
        if (!_context.Placeholders.Any(p => p.Token == token))
        {
            _context.Placeholders.Add(new PlaceholderDefinition { Token = token, Kind = kind, SourceLiteral = literal });
        }
        return token;
    }

    private static string? FirstParagraphText(BrandingExtractor.BrandingCaptureContext context, string styleId)
    {
        return context.SourceMainPart.Document?.Body?.Descendants<Paragraph>()
            .FirstOrDefault(p => string.Equals(p.ParagraphProperties?.ParagraphStyleId?.Val?.Value, styleId, StringComparison.OrdinalIgnoreCase))
            ?.InnerText;
    }
}
