using System.Text;
using System.Text.RegularExpressions;
using BelbeTo.Core.Models.Formatting;

namespace BelbeTo.Core.Diagrams;

/// <summary>
/// Cleans Mermaid code from the local model or the rule-based builders before it is inserted.
/// Text before the diagram header and from a closing fence on is dropped, typographic quotes,
/// dashes and arrows become ASCII, flowchart labels holding syntax characters are quoted, and
/// node ids starting with a digit (the content error <see cref="MermaidValidator"/> reports) get
/// an "N" prefix. Returns an empty string when no diagram header is found, so callers keep the
/// raw code.
/// </summary>
public static class MermaidSanitizer
{
    // Longer tokens come first so "stateDiagram-v2" is not cut to "stateDiagram".
    private static readonly string[] Headers =
    {
        "flowchart", "graph", "sequenceDiagram", "classDiagram", "stateDiagram-v2", "stateDiagram", "erDiagram",
        "journey", "gantt", "pie", "quadrantChart", "requirementDiagram", "gitGraph", "mindmap", "timeline",
        "zenuml", "sankey-beta", "sankey", "xychart-beta", "xychart", "block-beta"
    };

    private static readonly Regex UnicodeArrow = new(@"\s*(?:[→⟶⇒➔➜]|[—–]+>)\s*", RegexOptions.Compiled);
    private static readonly Regex InnerQuotedLabel = new(@"([\[\(\{])""(.*?)""([\]\)\}])(?=[\s;&:=.\-]|$)", RegexOptions.Compiled);
    private static readonly Regex UnquotedLabel = new(@"(?<=\w)(\[([^\[\]""]+)\]|\{([^{}""]+)\})", RegexOptions.Compiled);
    private static readonly Regex Direction = new(@"^(TD|TB|BT|RL|LR)\s*[;:]?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex ProseLine = new(@"^(?:here is|here's|this diagram|this flowchart|the diagram|note:|explanation)|^[A-Z][^\[\]\(\)\{\}|:;=<>]*\.$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static string Sanitize(string mermaidCode)
    {
        if (string.IsNullOrWhiteSpace(mermaidCode)) return string.Empty;

        var lines = mermaidCode.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(NormalizeCharacters).ToList();

        var start = lines.FindIndex(l => NormalizeHeader(l.Trim()) != null);
        if (start < 0) return string.Empty;

        var header = NormalizeHeader(lines[start].Trim())!;
        var kind = Headers.First(h => header.StartsWith(h, StringComparison.Ordinal));
        var isFlowchart = kind is "flowchart" or "graph";
        var arrow = kind == "sequenceDiagram" ? "->>" : "-->";
        var replaceArrows = isFlowchart || kind is "sequenceDiagram" or "classDiagram" or "stateDiagram-v2" or "stateDiagram";

        // Init directives written before the header are kept; other lines there are prose or fences.
        var output = lines.Take(start).Where(l => l.TrimStart().StartsWith("%%{")).Select(l => l.Trim()).ToList();
        output.Add(header);

        var body = new List<string>();
        foreach (var raw in lines.Skip(start + 1))
        {
            if (raw.TrimStart().StartsWith("```")) break;
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Unindented sentences are model commentary; indented text may be mindmap/timeline content.
            if (!char.IsWhiteSpace(raw[0]) && IsProse(raw.Trim())) continue;

            var line = raw.TrimEnd();
            if (replaceArrows) line = OutsideQuotes(line, s => UnicodeArrow.Replace(s, " " + arrow + " "));
            if (isFlowchart) line = FixFlowchartLabels(line);
            if (kind == "sequenceDiagram") line = FixSequenceMessage(line);
            body.Add(line);
        }

        if (isFlowchart) RenameDigitIds(body);
        output.AddRange(body);
        return string.Join("\n", output).Trim();
    }

    private static bool IsProse(string line) =>
        ProseLine.IsMatch(line) && line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 4
        && !line.Contains("--") && !line.Contains("==");

    private static string NormalizeCharacters(string line)
    {
        var sb = new StringBuilder(line.Length);
        foreach (var c in line)
        {
            switch (c)
            {
                case '\u200B' or '\u200C' or '\u200D' or '\uFEFF': break;
                case '\u00A0': sb.Append(' '); break;
                case '“' or '”' or '„' or '″': sb.Append('"'); break;
                case '‘' or '’' or '‚' or '′': sb.Append('\''); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the line with its header token in Mermaid's spelling, or null when the line is no
    /// header. A bare catalog name such as "sequence" or "class" becomes that kind's header.
    /// </summary>
    private static string? NormalizeHeader(string line)
    {
        foreach (var h in Headers)
        {
            if (!line.StartsWith(h, StringComparison.OrdinalIgnoreCase)
                || (line.Length > h.Length && char.IsLetterOrDigit(line[h.Length])))
            {
                continue;
            }

            // "Flowchart of the login process:" is prose, not a header.
            var rest = line.Substring(h.Length).Trim();
            var flow = h is "flowchart" or "graph";
            if (rest.Length == 0 || Direction.IsMatch(rest)
                || (!flow && (rest.StartsWith("title", StringComparison.OrdinalIgnoreCase) || rest.StartsWith("showData")
                    || (rest.Split(' ').Length <= 2 && !rest.EndsWith(':') && !rest.EndsWith('.')))))
            {
                return h + line.Substring(h.Length);
            }
            return null;
        }

        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if ((parts.Length == 1 || (parts.Length == 2 && Direction.IsMatch(parts[1]))) && Regex.IsMatch(parts[0], @"^[A-Za-z][A-Za-z\-]*$")
            && MermaidDiagramCatalog.TryParseKind(parts[0], out var kind))
        {
            var token = MermaidDiagramCatalog.Get(kind).HeaderTokens[0];
            return parts.Length == 1 ? token : token + " " + parts[1];
        }

        return null;
    }

    private static string FixFlowchartLabels(string line)
    {
        var trimmed = line.TrimStart();
        if (trimmed.StartsWith("%%") || trimmed.StartsWith("classDef") || trimmed.StartsWith("style")) return line;

        // Quotes inside a quoted label would end it early.
        line = InnerQuotedLabel.Replace(line, m => m.Groups[1].Value + "\"" + m.Groups[2].Value.Replace('"', '\'') + "\"" + m.Groups[3].Value);

        // Unquoted [text] / {text} labels holding characters Mermaid reads as syntax are quoted.
        return OutsideQuotes(line, s => UnquotedLabel.Replace(s, m =>
        {
            var square = m.Groups[2].Success;
            var text = square ? m.Groups[2].Value : m.Groups[3].Value;
            // Shapes such as [(db)], [/io/] and [\io\] keep their own delimiters.
            if (square && Regex.IsMatch(text, @"^(\(.*\)|[/\\].*[/\\])$")) return m.Value;
            if (!Regex.IsMatch(text, @"[()<>|;#&]|--")) return m.Value;
            return square ? $"[\"{text.Trim()}\"]" : $"{{\"{text.Trim()}\"}}";
        }));
    }

    /// <summary>
    /// ";" ends a statement in a sequence diagram, so one inside a message text would split it.
    /// </summary>
    private static string FixSequenceMessage(string line)
    {
        var colon = line.IndexOf(':');
        return colon < 0 ? line : line.Substring(0, colon + 1) + line.Substring(colon + 1).Replace(';', ',');
    }

    private static void RenameDigitIds(List<string> body)
    {
        for (int i = 0; i < body.Count; i++)
        {
            // Only identifiers at bracket depth 0 outside quotes and |edge labels| are node ids;
            // style lines hold edge indexes and sizes instead.
            var line = body[i];
            if (Regex.IsMatch(line, @"^\s*(%%|classDef|class\s|style|linkStyle|click)")) continue;
            var sb = new StringBuilder(line.Length + 4);
            int depth = 0;
            bool inQuote = false, inPipe = false;
            for (int j = 0; j < line.Length; j++)
            {
                var c = line[j];
                if (c == '"') inQuote = !inQuote;
                else if (!inQuote && c == '|') inPipe = !inPipe;
                else if (!inQuote && !inPipe && c is '[' or '(' or '{') depth++;
                else if (!inQuote && !inPipe && c is ']' or ')' or '}') depth = Math.Max(0, depth - 1);
                else if (!inQuote && !inPipe && depth == 0 && char.IsLetterOrDigit(c) && (j == 0 || !(char.IsLetterOrDigit(line[j - 1]) || line[j - 1] == '_')))
                {
                    int end = j;
                    while (end < line.Length && (char.IsLetterOrDigit(line[end]) || line[end] == '_')) end++;
                    var token = line.Substring(j, end - j);
                    sb.Append(char.IsDigit(token[0]) ? "N" + token : token);
                    j = end - 1;
                    continue;
                }
                sb.Append(c);
            }
            body[i] = sb.ToString();
        }
    }

    /// <summary>
    /// Applies <paramref name="transform"/> to the parts of a line outside double quotes.
    /// </summary>
    private static string OutsideQuotes(string line, Func<string, string> transform)
    {
        var parts = line.Split('"');
        for (int i = 0; i < parts.Length; i += 2) parts[i] = transform(parts[i]);
        return string.Join("\"", parts);
    }
}
