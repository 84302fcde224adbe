using System.Collections.Generic;

namespace BelbeTo.Core.Models.Formatting;

/// <summary>
/// Represents a diagram style definition that can be applied when rendering diagrams.
/// Styles determine the visual appearance and behavior of diagrams.
/// </summary>
public class DiagramStyleDefinition
{
    /// <summary>
    /// Gets or sets the name of this style.
    /// </summary>
    public string Name { get; set; } = "Untitled";

    /// <summary>
    /// Gets or sets the diagram kind (Flowchart, Sequence, Class, etc.).
    /// </summary>
    public DiagramKind DiagramKind { get; set; }

    /// <summary>
    /// Gets or sets the diagram direction.
    /// </summary>
    public DiagramDirection Direction { get; set; }

    /// <summary>
    /// Gets or sets the renderer to use (Png or Svg).
    /// </summary>
    public DiagramRenderer Renderer { get; set; }

    /// <summary>
    /// Gets or sets the background color as a hex-string (e.g., "#ffffff").
    /// </summary>
    public string BackgroundColor { get; set; }

    /// <summary>
    /// Gets or sets whether to wrap long node labels.
    /// </summary>
    public bool WrapLabels { get; set; } = true;

    /// <summary>
    /// Gets or sets the maximum length of node labels before wrapping.
    /// </summary>
    public int LabelMaxLength { get; set; } = 60;

    /// <summary>
    /// Gets or sets the Mermaid configuration.
    /// </summary>
    public MermaidConfigDefinition MermaidConfig { get; set; } = MermaidConfigDefinition.CreateDefault();

    /// <summary>
    /// Gets or sets the Mermaid theme variables.
    /// </summary>
    public MermaidThemeVariablesDefinition ThemeVariables { get; set; }

    /// <summary>
    /// Gets or sets the typed diagram template within this style, if any.
    /// </summary>
    public DiagramTemplateDefinition Template { get; set; }

    /// <summary>
    /// Gets or sets the node-specific styling rules.
    /// </summary>
    public Dictionary<string, string> NodeStyles { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Gets or sets the edge-specific styling rules.
    /// </summary>
    public Dictionary<string, string> EdgeStyles { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Gets or sets the rendering scale factor.
    /// </summary>
    public float Scale { get; set; } = 2.5f;

    /// <summary>
    /// Gets or sets the font size in points for tables inside the diagram.
    /// </summary>
    public int FontSize { get; set; } = 12;

    /// <summary>
    /// Gets or sets a description of this style.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Creates a default neutral flowchart style.
    /// </summary>
    public static DiagramStyleDefinition CreateNeutralFlow()
    {
        // The Name must match the style-set names used by ChartStyleAssignmentDefinition, e.g.
        // "Neutral Flow" is its default.
        return new DiagramStyleDefinition
        {
            Name = "Neutral Flow",
            DiagramKind = DiagramKind.Flowchart,
            Direction = DiagramDirection.TB,
            Renderer = DiagramRenderer.Png,
            BackgroundColor = "#ffffff",
            WrapLabels = true,
            LabelMaxLength = 60,
            MermaidConfig = new MermaidConfigDefinition
            {
                Theme = MermaidTheme.Neutral,
                SecurityLevel = "strict",
                WrapLabels = true,
                MaxTextSize = 60,
                Flowchart = new MermaidConfigDefinition.FlowchartConfig
                {
                    Curve = "basis",
                    Padding = 15,
                    UseMaxWidth = true,
                    RankSpacing = 50,
                    NodeSpacing = 50
                }
            },
            ThemeVariables = MermaidThemeVariablesDefinition.CreateNeutral(),
            Scale = 2.5f,
            FontSize = 12,
            Description = "Standard neutral flowchart with subtle colors"
        };
    }

    /// <summary>
    /// Creates a default neutral sequence diagram style.
    /// </summary>
    public static DiagramStyleDefinition CreateNeutralSequence()
    {
        return new DiagramStyleDefinition
        {
            Name = "Neutral Sequence",
            DiagramKind = DiagramKind.Sequence,
            Direction = DiagramDirection.TB,
            Renderer = DiagramRenderer.Png,
            BackgroundColor = "#ffffff",
            WrapLabels = true,
            LabelMaxLength = 60,
            MermaidConfig = new MermaidConfigDefinition
            {
                Theme = MermaidTheme.Neutral,
                SecurityLevel = "strict",
                Sequence = new MermaidConfigDefinition.SequenceConfig
                {
                    ShowSequenceNumbers = false,
                    ActorMargin = 50,
                    Width = 150,
                    Height = 65,
                    MirrorActors = true
                }
            },
            ThemeVariables = MermaidThemeVariablesDefinition.CreateNeutral(),
            Scale = 2.5f,
            FontSize = 12,
            Description = "Standard neutral sequence diagram"
        };
    }

    /// <summary>
    /// Creates a default neutral class diagram style.
    /// </summary>
    public static DiagramStyleDefinition CreateNeutralClass()
    {
        return new DiagramStyleDefinition
        {
            Name = "Neutral Class",
            DiagramKind = DiagramKind.Class,
            Direction = DiagramDirection.TB,
            Renderer = DiagramRenderer.Png,
            BackgroundColor = "#ffffff",
            WrapLabels = true,
            LabelMaxLength = 60,
            MermaidConfig = new MermaidConfigDefinition
            {
                Theme = MermaidTheme.Neutral,
                SecurityLevel = "strict",
                Class = new MermaidConfigDefinition.ClassConfig
                {
                    HideEmptyMembersBox = false
                }
            },
            ThemeVariables = MermaidThemeVariablesDefinition.CreateNeutral(),
            Scale = 2.5f,
            FontSize = 12,
            Description = "Standard neutral class diagram"
        };
    }

    /// <summary>
    /// Creates a default neutral state diagram style.
    /// </summary>
    public static DiagramStyleDefinition CreateNeutralState()
    {
        return new DiagramStyleDefinition
        {
            Name = "Neutral State",
            DiagramKind = DiagramKind.State,
            Direction = DiagramDirection.TB,
            Renderer = DiagramRenderer.Png,
            BackgroundColor = "#ffffff",
            WrapLabels = true,
            LabelMaxLength = 60,
            MermaidConfig = new MermaidConfigDefinition
            {
                Theme = MermaidTheme.Neutral,
                SecurityLevel = "strict",
                State = new MermaidConfigDefinition.StateConfig
                {
                    DividerMargin = 10,
                    Padding = 8,
                    NodeSpacing = 50,
                    RankSpacing = 50
                }
            },
            ThemeVariables = MermaidThemeVariablesDefinition.CreateNeutral(),
            Scale = 2.5f,
            FontSize = 12,
            Description = "Standard neutral state diagram"
        };
    }

    /// <summary>
    /// Creates a LR (Left-to-Right) architecture diagram style.
    /// </summary>
    public static DiagramStyleDefinition CreateArchitecture()
    {
        // Unlike the neutral styles it sets its own theme colours and an 80/60 spacing for wider
        // left-to-right layouts.
        return new DiagramStyleDefinition
        {
            Name = "Architecture",
            DiagramKind = DiagramKind.Flowchart,
            Direction = DiagramDirection.LR,
            Renderer = DiagramRenderer.Png,
            BackgroundColor = "#ffffff",
            WrapLabels = true,
            LabelMaxLength = 60,
            MermaidConfig = new MermaidConfigDefinition
            {
                Theme = MermaidTheme.Neutral,
                SecurityLevel = "strict",
                Flowchart = new MermaidConfigDefinition.FlowchartConfig
                {
                    Curve = "basis",
                    Padding = 20,
                    UseMaxWidth = true,
                    RankSpacing = 80,
                    NodeSpacing = 60
                }
            },
            ThemeVariables = new MermaidThemeVariablesDefinition
            {
                PrimaryColor = "#dbeafe",
                SecondaryColor = "#fef3c7",
                Background = "#ffffff",
                LineColor = "#3b82f6",
                TextColor = "#1e293b",
                PrimaryBorderColor = "#2563eb",
                FontFamily = "Arial, sans-serif",
                FontSize = "14px",
                NodeBorder = "2px"
            },
            Template = DiagramTemplateDefinition.CreateArchitectureTemplate(),
            Scale = 2.5f,
            FontSize = 12,
            Description = "Architecture diagram with containers and services, left-to-right flow"
        };
    }

    /// <summary>
    /// Creates a directory tree diagram style with monospace font and folder icons.
    /// </summary>
    public static DiagramStyleDefinition CreateDirectoryTree()
    {
        // Labels are not wrapped and may reach 80 characters, since wrapping would break path
        // names.
        return new DiagramStyleDefinition
        {
            Name = "Directory Tree",
            DiagramKind = DiagramKind.Flowchart,
            Direction = DiagramDirection.TB,
            Renderer = DiagramRenderer.Png,
            BackgroundColor = "#ffffff",
            WrapLabels = false,
            LabelMaxLength = 80,
            MermaidConfig = new MermaidConfigDefinition
            {
                Theme = MermaidTheme.Neutral,
                SecurityLevel = "strict",
                Flowchart = new MermaidConfigDefinition.FlowchartConfig
                {
                    Curve = "linear",
                    Padding = 10,
                    UseMaxWidth = true,
                    RankSpacing = 40,
                    NodeSpacing = 30
                }
            },
            ThemeVariables = new MermaidThemeVariablesDefinition
            {
                PrimaryColor = "#f9fafb",
                Background = "#ffffff",
                LineColor = "#9ca3af",
                TextColor = "#374151",
                PrimaryBorderColor = "#d1d5db",
                FontFamily = "Consolas, 'Courier New', monospace",
                FontSize = "12px",
                NodeBorder = "1px"
            },
            Template = DiagramTemplateDefinition.CreateDirectoryTreeTemplate(),
            Scale = 2.5f,
            FontSize = 11,
            Description = "Directory/file tree with monospace font and folder icons"
        };
    }
}
