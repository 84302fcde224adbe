/*
 * Keeps a fixed catalog of Mermaid diagram kinds and a set of Mermaid rendering options.
 * MermaidDiagramCatalog builds its entries once in static fields, then folds every kind name,
 * canonical token, alias and header token into one normalized lookup. Loosely written type names
 * such as "State Diagram-v2" therefore resolve to a DiagramKind. MermaidDiagramTypeInfo holds one
 * entry's metadata, and MermaidConfigDefinition holds global options plus optional nested settings
 * per diagram type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelbeTo.Core.Models.Formatting;

/// <summary>
/// Canonical, machine-readable catalog of Mermaid diagram kinds.
/// </summary>
public static class MermaidDiagramCatalog
{
    /// <summary>
    /// Static initializers run in textual order, so AllEntries must stay above AliasToKind.
    /// Swapping them would pass null into BuildAliasMap and fail type initialization.
    /// </summary>
    private static readonly IReadOnlyList<MermaidDiagramTypeInfo> AllEntries = BuildEntries();
    private static readonly Dictionary<string, DiagramKind> AliasToKind = BuildAliasMap(AllEntries);

    public static IReadOnlyList<MermaidDiagramTypeInfo> All => AllEntries;

    public static IEnumerable<DiagramKind> AllKinds =>
        AllEntries.Select(e => e.Kind);

    /// <summary>
    /// Scans the entries linearly. A kind with no catalog entry gets a fallback entry built on the
    /// fly: the enum name as display name, an empty description, and the lowercased enum name as
    /// canonical token, sole alias and sole header.
    /// </summary>
    public static MermaidDiagramTypeInfo Get(DiagramKind kind)
    {
        return AllEntries.FirstOrDefault(e => e.Kind == kind)
            ?? new MermaidDiagramTypeInfo(kind, kind.ToString(), string.Empty, kind.ToString().ToLowerInvariant(),
                new[] { kind.ToString().ToLowerInvariant() });
    }

    public static string GetDisplayName(DiagramKind kind)
    {
        return Get(kind).DisplayName;
    }

    public static string GetDescription(DiagramKind kind)
    {
        return Get(kind).Description;
    }

    public static string GetCanonicalToken(DiagramKind kind)
    {
        return Get(kind).CanonicalToken;
    }

    /// <summary>
    /// Normalizes the token with the same NormalizeKey used to build the map, so case, surrounding
    /// whitespace, spaces, hyphens and underscores don't matter. For example, "State Diagram-v2"
    /// becomes "statediagramv2" and maps to State. When the method returns false, callers should
    /// rely on that return value, not on kind.
    /// </summary>
    public static bool TryParseKind(string token, out DiagramKind kind)
    {
        kind = DiagramKind.Flowchart;
        // Blank or null input is rejected before reaching NormalizeKey, which would throw on null.
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        var normalized = NormalizeKey(token);
        if (AliasToKind.TryGetValue(normalized, out kind))
        {
            return true;
        }

        return false;
    }

    public static DiagramKind? ParseKindOrNull(string token)
    {
        return TryParseKind(token, out var kind) ? kind : null;
    }

    /// <summary>
    /// Returns the catalog's canonical token for any recognized name; for example, "ER" normalizes
    /// to "er" and comes back as "erDiagram". Blank input defaults to "flowchart", and an
    /// unrecognized name is returned trimmed with its original casing.
    /// </summary>
    public static string NormalizeToken(string typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName))
        {
            return "flowchart";
        }

        return TryParseKind(typeName, out var kind)
            ? GetCanonicalToken(kind)
            : typeName.Trim();
    }

    /// <summary>
    /// Lazily flattens every entry's header tokens in catalog order. Flowchart contributes both
    /// "flowchart" and "graph", and State contributes both "stateDiagram" and "stateDiagram-v2".
    /// Header tokens keep their mixed case as written.
    /// </summary>
    public static IEnumerable<string> GetGeneratorHeaders()
    {
        foreach (var entry in AllEntries)
        {
            foreach (var header in entry.HeaderTokens)
            {
                yield return header;
            }
        }
    }

    /// <summary>
    /// Argument order per entry is kind, display name, description, canonical token, aliases,
    /// header tokens. Canonical tokens are not always headers: Sequence's canonical token is
    /// "sequence", but its only header is "sequenceDiagram". Adding an entry here makes the kind
    /// parseable, lists it in All and AllKinds, and adds its headers to GetGeneratorHeaders.
    /// </summary>
    private static IReadOnlyList<MermaidDiagramTypeInfo> BuildEntries()
    {
        var entries = new List<MermaidDiagramTypeInfo>();

        entries.Add(new MermaidDiagramTypeInfo(
            DiagramKind.Flowchart,
            "Flowchart",
            "Processes, architecture, data flow",
            "flowchart",
            new[] { "flowchart", "graph" },
            new[] { "flowchart", "graph" }));

        entries.Add(new MermaidDiagramTypeInfo(
            DiagramKind.Sequence,
            "Sequence Diagram",
            "Step-by-step interactions, API calls",
            "sequence",
            new[] { "sequence", "sequencediagram" },
            new[] { "sequenceDiagram" }));

        entries.Add(new MermaidDiagramTypeInfo(
            DiagramKind.Class,
            "Class Diagram",
            "Object-oriented class hierarchies",
            "class",
            new[] { "class", "classdiagram" },
            new[] { "classDiagram" }));

        entries.Add(new MermaidDiagramTypeInfo(
            DiagramKind.State,
            "State Diagram",
            "State machines, status transitions",
            "stateDiagram",
            new[] { "state", "statediagram", "statediagram-v2", "statediagramv2" },
            new[] { "stateDiagram", "stateDiagram-v2" }));

        entries.Add(new MermaidDiagramTypeInfo(
            DiagramKind.Gantt,
            "Gantt Chart",
            "Project timelines, schedules",
            "gantt",
            new[] { "gantt", "ganttdiagram" },
            new[] { "gantt" }));

        entries.Add(new MermaidDiagramTypeInfo(
            DiagramKind.Pie,
            "Pie Chart",
            "Percentages, proportions, distributions",
            "pie",
            new[] { "pie", "piechart" },
            new[] { "pie" }));

        entries.Add(new MermaidDiagramTypeInfo(
            DiagramKind.ER,
            "Entity-Relationship (ER) Diagram",
            "Database schemas, relationships",
            "erDiagram",
            new[] { "er", "erd", "erdiagram" },
            new[] { "erDiagram" }));

        // Aliases with spaces, like "mind map", produce the same key as their unspaced forms once
        // NormalizeKey strips the space.
        entries.Add(new MermaidDiagramTypeInfo(
            DiagramKind.Mindmap,
            "Mindmap",
            "Hierarchical concepts, brainstorming",
            "mindmap",
            new[] { "mindmap", "mind map" },
            new[] { "mindmap" }));

        entries.Add(new MermaidDiagramTypeInfo(
            DiagramKind.Timeline,
            "Timeline",
            "Chronological events, history",
            "timeline",
            new[] { "timeline" },
            new[] { "timeline" }));

        entries.Add(new MermaidDiagramTypeInfo(
            DiagramKind.UserJourney,
            "User Journey",
            "User experience paths, touchpoints",
            "journey",
            new[] { "journey", "userjourney", "user journey" },
            new[] { "journey" }));

        entries.Add(new MermaidDiagramTypeInfo(
            DiagramKind.QuadrantChart,
            "Quadrant Chart",
            "2x2 matrices, priority and risk grids",
            "quadrantChart",
            new[] { "quadrant", "quadrantchart" },
            new[] { "quadrantChart" }));

        entries.Add(new MermaidDiagramTypeInfo(
            DiagramKind.GitGraph,
            "Git Graph",
            "Branch and merge history",
            "gitGraph",
            new[] { "gitgraph", "git" },
            new[] { "gitGraph" }));

        entries.Add(new MermaidDiagramTypeInfo(
            DiagramKind.Requirement,
            "Requirement Diagram",
            "Requirements and traceability links",
            "requirementDiagram",
            new[] { "requirement", "requirementdiagram", "req" },
            new[] { "requirementDiagram" }));

        return entries;
    }

    /// <summary>
    /// For each entry, registers the enum name, canonical token, aliases and header tokens, all
    /// normalized. Because it writes through the indexer, a key claimed by two entries never
    /// throws: the later entry in catalog order silently wins. New aliases must therefore not clash
    /// with existing ones, and the shown entries have no such clash.
    /// </summary>
    private static Dictionary<string, DiagramKind> BuildAliasMap(IReadOnlyList<MermaidDiagramTypeInfo> entries)
    {
        var map = new Dictionary<string, DiagramKind>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            map[NormalizeKey(entry.Kind.ToString())] = entry.Kind;
            map[NormalizeKey(entry.CanonicalToken)] = entry.Kind;

            foreach (var alias in entry.Aliases)
            {
                map[NormalizeKey(alias)] = entry.Kind;
            }

            foreach (var header in entry.HeaderTokens)
            {
                map[NormalizeKey(header)] = entry.Kind;
            }
        }

        return map;
    }

    /// <summary>
    /// Trims, lowercases with the invariant culture, then drops spaces, hyphens and underscores;
    /// for example, "stateDiagram-v2" becomes "statediagramv2". Other characters, including tabs
    /// inside the string, are kept.
    /// </summary>
    private static string NormalizeKey(string value)
    {
        return new string(value.Trim().ToLowerInvariant()
            .Where(c => c is not (' ' or '-' or '_'))
            .ToArray());
    }
}

/// <summary>
/// Metadata for a single Mermaid diagram kind.
/// </summary>
public sealed class MermaidDiagramTypeInfo
{
    /// <summary>
    /// When headerTokens is omitted or null, the canonical token becomes the single header, as in
    /// the fallback entries built by MermaidDiagramCatalog.Get.
    /// </summary>
    public MermaidDiagramTypeInfo(
        DiagramKind kind,
        string displayName,
        string description,
        string canonicalToken,
        IReadOnlyList<string> aliases,
        IReadOnlyList<string>? headerTokens = null)
    {
        Kind = kind;
        DisplayName = displayName;
        Description = description;
        CanonicalToken = canonicalToken;
        Aliases = aliases;
        HeaderTokens = headerTokens ?? new[] { canonicalToken };
    }

    public DiagramKind Kind { get; }
    public string DisplayName { get; }
    public string Description { get; }
    public string CanonicalToken { get; }
    public IReadOnlyList<string> Aliases { get; }
    public IReadOnlyList<string> HeaderTokens { get; }
}

/// <summary>
/// Machine-readable Mermaid diagram configuration used during document generation.
/// </summary>
public class MermaidConfigDefinition
{
    /// <summary>
    /// The initializers set the global options, but the five per-diagram sections start null.
    /// CreateDefault fills only Flowchart and Sequence, so Class, State and Gantt stay null unless
    /// assigned, and consumers must allow for that.
    /// </summary>
    public MermaidTheme Theme { get; set; } = MermaidTheme.Neutral;
    public string SecurityLevel { get; set; } = "strict";
    public bool StartOnLoad { get; set; } = true;
    public int LogLevel { get; set; } = 3;
    public bool WrapLabels { get; set; } = true;
    public int MaxTextSize { get; set; } = 60;

    public FlowchartConfig Flowchart { get; set; }

    public SequenceConfig Sequence { get; set; }

    public ClassConfig Class { get; set; }
    public StateConfig State { get; set; }
    public GanttConfig Gantt { get; set; }

    public static MermaidConfigDefinition CreateDefault()
    {
        return new MermaidConfigDefinition
        {
            Theme = MermaidTheme.Neutral,
            SecurityLevel = "strict",
            StartOnLoad = true,
            LogLevel = 3,
            WrapLabels = true,
            MaxTextSize = 60,
            Flowchart = new FlowchartConfig
            {
                Curve = "basis",
                Padding = 15,
                UseMaxWidth = true,
                HtmlLabels = false,
                RankSpacing = 50,
                NodeSpacing = 50
            },
            Sequence = new SequenceConfig
            {
                ShowSequenceNumbers = false,
                ActorMargin = 50,
                Width = 150,
                Height = 65,
                BoxMargin = 10,
                NoteMargin = 10,
                MessageMargin = 35,
                MirrorActors = true
            }
        };
    }

    // ---- Nested diagram config classes ----

    public class FlowchartConfig
    {
        /// <summary>
        /// Curve and DefaultRenderer have no default and stay null unless set. CreateDefault sets
        /// Curve to "basis" but leaves DefaultRenderer null.
        /// </summary>
        public string Curve { get; set; }
        public int Padding { get; set; } = 15;
        public bool UseMaxWidth { get; set; } = true;
        public string DefaultRenderer { get; set; }
        public bool HtmlLabels { get; set; }
        public int RankSpacing { get; set; } = 50;
        public int NodeSpacing { get; set; } = 50;
    }

    public class SequenceConfig
    {
        public bool ShowSequenceNumbers { get; set; }
        public int ActorMargin { get; set; } = 50;
        public int Width { get; set; } = 150;
        public int Height { get; set; } = 65;
        public int BoxMargin { get; set; } = 10;
        public int NoteMargin { get; set; } = 10;
        public int MessageMargin { get; set; } = 35;
        public bool MirrorActors { get; set; } = true;
    }

    /// <summary>
    /// CreateDefault never creates ClassConfig, StateConfig or GanttConfig, so their defaults apply
    /// only when a caller creates one. String members in these classes default to null.
    /// </summary>
    public class ClassConfig
    {
        public bool HideEmptyMembersBox { get; set; }
        public string ArrowMarkerAbsolute { get; set; }
    }

    public class StateConfig
    {
        public int DividerMargin { get; set; } = 10;
        public int Padding { get; set; } = 8;
        public int NodeSpacing { get; set; } = 50;
        public int RankSpacing { get; set; } = 50;
        public string SizeUnit { get; set; }
    }

    public class GanttConfig
    {
        public int TitleTopMargin { get; set; } = 25;
        public int BarHeight { get; set; } = 20;
        public int BarGap { get; set; } = 4;
        public int TopPadding { get; set; } = 50;
        public int LeftPadding { get; set; } = 75;
        public int GridLineStartPadding { get; set; } = 35;
        public string DisplayMode { get; set; }
        public int FontSize { get; set; } = 11;
        public int SectionFontSize { get; set; } = 11;
    }
}
