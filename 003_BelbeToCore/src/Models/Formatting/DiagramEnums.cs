namespace BelbeTo.Core.Models.Formatting;

/// <summary>
/// Mermaid diagram types that styles, context profiles and the detector distinguish.
/// </summary>
public enum DiagramKind
{
    Flowchart,
    Sequence,
    Class,
    State,
    ER,
    Gantt,
    Pie,
    Mindmap,
    Timeline,
    GitGraph,
    UserJourney,
    QuadrantChart,
    Requirement
}

/// <summary>
/// What a detected passage describes, used to pick a diagram kind and a chart style.
/// </summary>
public enum DetectionCategory
{
    Unknown,
    WorkflowSteps,
    DataFlow,
    Architecture,
    CallSequence,
    ClassRelationship,
    StateMachine,
    Timeline,
    DirectoryTree
}

/// <summary>
/// Mermaid layout direction.
/// </summary>
public enum DiagramDirection
{
    TB,
    LR
}

/// <summary>
/// Output format a diagram is rendered to.
/// </summary>
public enum DiagramRenderer
{
    Png
}

/// <summary>
/// Mermaid built-in themes used by the styles.
/// </summary>
public enum MermaidTheme
{
    Base,
    Neutral
}

/// <summary>
/// Dynamic values a branding placeholder is replaced with.
/// </summary>
public enum PlaceholderKind
{
    DocumentTitle,
    Subtitle,
    Author,
    Client,
    Version,
    Status
}
