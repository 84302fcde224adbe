using System.Text;
using System.Text.RegularExpressions;
using BelbeTo.Core.Models.Formatting;

namespace BelbeTo.Core.Diagrams;

/// <summary>
/// Deterministic Mermaid for a candidate section (no LLM), and the usability check applied to
/// every section diagram before it is inserted. Step lists become a flowchart chain like the
/// rule-based workflow builder draws; tables (credits, retro boards) become a tree grouped by a
/// repeating column, or by column when none repeats; "label: n%" lines become a pie and
/// "2023: event" lines a timeline. Other structures and types return null so the model is asked.
/// </summary>
public static class SectionStructuredMermaid
{
    private const int MaxSteps = 12;
    private const int MaxGroups = 8;
    private const int MaxLeaves = 6;
    private const int MaxLabel = 50;

    private static readonly Regex ListItem = new(@"^(?:(?<num>\d+)\.|[-*•])\s+(?<text>.+)$", RegexOptions.Compiled);
    private static readonly Regex PieItem = new(@"^(?:\d+\.|[-*•])?\s*(?<label>[^|%]+?)\s*(?::|-|–|—|\()\s*(?<value>\d+(?:\.\d+)?)\s*%", RegexOptions.Compiled);
    private static readonly Regex TimelineItem = new(@"^(?:\d+\.|[-*•])?\s*(?<period>(?:Q[1-4]\s+|H[12]\s+)?(?:19|20)\d{2})\s*(?::|-|–|—)\s*(?<event>.+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex FlowchartLabel = new(@"\w+\s*[\[\(\{]+""?([^\]\)\}""]+)""?[\]\)\}]+", RegexOptions.Compiled);

    private static readonly HashSet<string> GenericLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        "start", "end", "stop", "begin", "process", "decision", "step", "node", "label", "action", "task",
        "yes", "no", "input", "output", "option", "a", "b", "c", "d", "text", "description"
    };

    public static string? TryBuild(string title, string text, string suggestedType)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        var lines = text.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var table = ParseTable(lines);

        return MermaidDiagramCatalog.NormalizeToken(suggestedType) switch
        {
            "flowchart" => table != null ? BuildFlowchartTree(title, table) : BuildStepChain(lines),
            "mindmap" => BuildMindmap(title, table ?? ListTree(lines)),
            "pie" => BuildPie(title, lines),
            "timeline" => BuildTimeline(title, lines),
            _ => null
        };
    }

    /// <summary>
    /// True when <paramref name="code"/> passes <see cref="MermaidValidator"/>, declares the kind
    /// of <paramref name="diagramType"/> and shows no sign of model drift: commentary, placeholder
    /// or all-generic labels, repetition loops, a cut-off line or a flowchart without edges.
    /// </summary>
    public static bool LooksUsable(string code, string diagramType)
    {
        if (string.IsNullOrWhiteSpace(code) || code.Contains("```") || !MermaidValidator.Validate(code).IsValid) return false;

        var lines = code.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("%%")).ToList();
        var header = lines[0];
        if (MermaidDiagramCatalog.TryParseKind(diagramType, out var kind)
            && !MermaidDiagramCatalog.Get(kind).HeaderTokens.Any(h => StartsWithToken(header, h)))
        {
            return false;
        }

        var body = lines.Skip(1).ToList();
        if (body.Count < 2 || body.Distinct().Count() * 2 < body.Count) return false;
        if (body.Any(l => l is "..." or "…" || l.Contains("[...]") || l.Contains("(...)")
                          || Regex.IsMatch(l, @"\b(lorem ipsum|your text here|insert (text|label) here)\b", RegexOptions.IgnoreCase)
                          || Regex.IsMatch(l, @"^(here is|here's|this diagram|note:|explanation)", RegexOptions.IgnoreCase)))
        {
            return false;
        }

        var isFlowchart = StartsWithToken(header, "flowchart") || StartsWithToken(header, "graph");
        if (isFlowchart)
        {
            if (!body.Any(l => Regex.IsMatch(l, @"--|==|-\.|~~~"))) return false;
            var labels = body.SelectMany(l => FlowchartLabel.Matches(l).Select(m => Regex.Replace(m.Groups[1].Value, @"[\d\s]+", ""))).ToList();
            if (labels.Count >= 2 && labels.All(GenericLabels.Contains)) return false;
        }

        if (isFlowchart || StartsWithToken(header, "classDiagram") || StartsWithToken(header, "stateDiagram"))
        {
            // Brackets outside quotes that do not balance mean a cut-off or garbled line.
            foreach (var l in body)
            {
                var bare = Regex.Replace(l, "\"[^\"]*\"", "");
                if (bare.Count(c => c is '[' or '(' or '{') != bare.Count(c => c is ']' or ')' or '}')) return false;
            }
        }

        if (StartsWithToken(header, "sequenceDiagram") && !body.Any(l => Regex.IsMatch(l, @"-[-]?(>>|>|x|\))"))) return false;

        return true;
    }

    private static bool StartsWithToken(string line, string token) =>
        line.StartsWith(token, StringComparison.OrdinalIgnoreCase)
        && (line.Length == token.Length || !char.IsLetterOrDigit(line[token.Length]));

    /// <summary>
    /// Numbered items (or bullets when there are fewer than 3 numbered ones) chained top-down,
    /// with the step ids, 12-step cap and 50-character labels of the rule-based workflow builder.
    /// </summary>
    private static string? BuildStepChain(List<string> lines)
    {
        var items = lines.Select(l => ListItem.Match(l)).Where(m => m.Success).ToList();
        var numbered = items.Where(m => m.Groups["num"].Success).ToList();
        var steps = (numbered.Count >= 3 ? numbered : items)
            .Select(m => Clean(m.Groups["text"].Value))
            .Where(s => s.Length > 3 && s.Length < 120)
            .Take(MaxSteps)
            .ToList();
        if (steps.Count < 3) return null;

        var sb = new StringBuilder("flowchart TD\n");
        for (int i = 0; i < steps.Count; i++)
        {
            sb.Append($"    Step{i + 1}[\"{Truncate(steps[i])}\"]\n");
            if (i > 0) sb.Append($"    Step{i} --> Step{i + 1}\n");
        }
        return sb.ToString().TrimEnd();
    }

    private static string? BuildFlowchartTree(string title, List<(string Group, List<string> Leaves)> tree)
    {
        var sb = new StringBuilder("flowchart LR\n");
        sb.Append($"    Root[\"{Truncate(Clean(title))}\"]\n");
        for (int g = 0; g < tree.Count; g++)
        {
            var id = $"G{g + 1}";
            sb.Append($"    Root --> {id}[\"{Truncate(tree[g].Group)}\"]\n");
            for (int l = 0; l < tree[g].Leaves.Count; l++)
            {
                sb.Append($"    {id} --> {id}L{l + 1}[\"{Truncate(tree[g].Leaves[l])}\"]\n");
            }
        }
        return sb.ToString().TrimEnd();
    }

    private static string? BuildMindmap(string title, List<(string Group, List<string> Leaves)>? tree)
    {
        if (tree == null || tree.Count < 3 && tree.Sum(t => t.Leaves.Count) < 3) return null;

        // Mindmap reads brackets as node shapes, so labels lose them.
        static string Plain(string s) => Regex.Replace(Truncate(s), @"[\[\]\(\)\{\}""]", "").Trim();

        var sb = new StringBuilder("mindmap\n");
        sb.Append($"  root(({Plain(Clean(title))}))\n");
        foreach (var (group, leaves) in tree)
        {
            sb.Append($"    {Plain(group)}\n");
            foreach (var leaf in leaves) sb.Append($"      {Plain(leaf)}\n");
        }
        return sb.ToString().TrimEnd();
    }

    private static string? BuildPie(string title, List<string> lines)
    {
        var slices = lines.Select(l => PieItem.Match(Clean(l))).Where(m => m.Success)
            .Select(m => (Label: Truncate(m.Groups["label"].Value.Trim()), Value: m.Groups["value"].Value))
            .Where(s => s.Label.Length > 0).Take(MaxSteps).ToList();
        if (slices.Count < 2) return null;

        var sb = new StringBuilder($"pie title {Clean(title).Replace(":", " ").Replace(";", ",")}\n");
        foreach (var (label, value) in slices) sb.Append($"    \"{label}\" : {value}\n");
        return sb.ToString().TrimEnd();
    }

    private static string? BuildTimeline(string title, List<string> lines)
    {
        var events = lines.Select(l => TimelineItem.Match(Clean(l))).Where(m => m.Success)
            .Select(m => (Period: m.Groups["period"].Value, Event: Truncate(m.Groups["event"].Value.Replace(":", " -").Replace(";", ",").Trim())))
            .Take(MaxSteps).ToList();
        if (events.Count < 2) return null;

        var sb = new StringBuilder($"timeline\n    title {Clean(title).Replace(":", " ").Replace(";", ",")}\n");
        foreach (var (period, evt) in events) sb.Append($"    {period} : {evt}\n");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// First Markdown table of the section as a tree. Rows are grouped by the column with the
    /// fewest distinct values when it repeats (credits: role -> people) or, for two columns, by the
    /// first; otherwise each column is a group of its cells (retro: went well / to improve).
    /// </summary>
    private static List<(string Group, List<string> Leaves)>? ParseTable(List<string> lines)
    {
        var rows = lines.SkipWhile(l => !l.StartsWith('|')).TakeWhile(l => l.StartsWith('|'))
            .Where(l => !Regex.IsMatch(l, @"^\|[\s:\-|]+$"))
            .Select(l => l.Trim('|').Split('|').Select(c => Clean(c)).ToList())
            .ToList();
        if (rows.Count < 3 || rows[0].Count < 2) return null;

        var header = rows[0];
        var data = rows.Skip(1).Select(r => Enumerable.Range(0, header.Count).Select(i => i < r.Count ? r[i] : "").ToList()).ToList();

        var key = Enumerable.Range(0, header.Count)
            .Select(i => (Column: i, Distinct: data.Select(r => r[i]).Where(v => v.Length > 0).Distinct().Count()))
            .Where(c => c.Distinct > 0).OrderBy(c => c.Distinct).Select(c => c.Column).DefaultIfEmpty(-1).First();
        if (key < 0) return null;
        var repeats = data.Select(r => r[key]).Distinct().Count() < data.Count;

        List<(string Group, List<string> Leaves)> tree;
        if (repeats || header.Count == 2)
        {
            if (!repeats) key = 0;
            tree = data.Where(r => r[key].Length > 0).GroupBy(r => r[key])
                .Select(g => (g.Key, g.Select(r => string.Join(" - ", r.Where((v, i) => i != key && v.Length > 0)))
                    .Where(v => v.Length > 0).ToList()))
                .ToList();
        }
        else
        {
            tree = Enumerable.Range(0, header.Count)
                .Select(i => (header[i], data.Select(r => r[i]).Where(v => v.Length > 0).ToList()))
                .Where(t => t.Item1.Length > 0)
                .ToList();
        }

        return tree.Count == 0 ? null : tree.Take(MaxGroups).Select(t => (t.Group, Cap(t.Leaves))).ToList();
    }

    private static List<(string Group, List<string> Leaves)>? ListTree(List<string> lines)
    {
        var items = lines.Select(l => ListItem.Match(l)).Where(m => m.Success).Select(m => Clean(m.Groups["text"].Value))
            .Where(s => s.Length > 0).Take(MaxSteps).ToList();
        return items.Count < 3 ? null : items.Select(i => (i, new List<string>())).ToList();
    }

    private static List<string> Cap(List<string> leaves) =>
        leaves.Count <= MaxLeaves ? leaves : leaves.Take(MaxLeaves - 1).Append($"and {leaves.Count - MaxLeaves + 1} more").ToList();

    /// <summary>
    /// Drops Markdown emphasis, links and quotes, which would end a quoted label early.
    /// </summary>
    private static string Clean(string text)
    {
        text = Regex.Replace(text ?? string.Empty, @"\[([^\]]*)\]\([^)]*\)", "$1");
        text = Regex.Replace(text, @"[*_`#]", "").Replace("\"", "'").Trim();
        return text.TrimEnd('.', ' ');
    }

    private static string Truncate(string text) =>
        text.Length <= MaxLabel ? text : text.Substring(0, MaxLabel - 3) + "...";
}
