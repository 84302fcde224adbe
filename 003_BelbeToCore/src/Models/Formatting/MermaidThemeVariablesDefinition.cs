/*
 * Holds Mermaid theme colors, fonts and sizes as loose strings, one property per theme variable,
 * where null means the variable is not set. CreateNeutral supplies a light palette covering almost
 * every property. CreateDark sets only ten base color, font and border values and leaves every
 * diagram-specific property null. Colors here are '#'-prefixed hex, unlike the bare hex strings in
 * the other formatting definitions, so values are not interchangeable between them as they stand.
 */
namespace BelbeTo.Core.Models.Formatting;

/// <summary>
/// Mermaid theme variables mirroring Mermaid's themeVariables structure.
/// Controls colors, fonts, and sizing of generated Mermaid diagrams.
/// </summary>
public class MermaidThemeVariablesDefinition
{
    // ---- Base theme colors ----
    public string PrimaryColor { get; set; }
    public string SecondaryColor { get; set; }
    public string TertiaryColor { get; set; }
    public string Background { get; set; }
    public string LineColor { get; set; }
    public string TextColor { get; set; }
    public string PrimaryBorderColor { get; set; }

    // ---- Font settings ----
    public string FontFamily { get; set; }
    /// <summary>
    /// FontSize is a string so it can carry its unit, as in "15px". NodeBorder below holds a width
    /// such as "1.5px", not a color.
    /// </summary>
    public string FontSize { get; set; }

    // ---- Node styling ----
    public string NodeBorder { get; set; }

    // ---- Flowchart-specific ----
    public string CriticalColor { get; set; }
    /// <summary>
    /// Neither factory sets CriticalColor, DoneColor or ActiveColor, so these are null in both
    /// themes.
    /// </summary>
    public string DoneColor { get; set; }
    public string ActiveColor { get; set; }
    public string ClusterBkg { get; set; }
    public string ClusterBorder { get; set; }
    public string DefaultLinkColor { get; set; }
    public string EdgeLabelBackground { get; set; }

    // ---- Sequence-specific ----
    public string ActorBorder { get; set; }
    public string ActorBkg { get; set; }
    public string ActorTextColor { get; set; }
    public string ActorLineColor { get; set; }
    public string SignalColor { get; set; }
    public string SignalTextColor { get; set; }
    public string LabelBoxBkgColor { get; set; }
    public string LabelBoxBorderColor { get; set; }
    public string LabelTextColor { get; set; }
    public string LoopTextColor { get; set; }
    public string NoteBkgColor { get; set; }
    public string NoteBorderColor { get; set; }
    public string NoteTextColor { get; set; }
    public string ActivationBorderColor { get; set; }
    public string ActivationBkgColor { get; set; }

    // ---- Class-specific ----
    public string ClassText { get; set; }

    // ---- State-specific ----
    public string LabelColor { get; set; }

    // ---- Gantt-specific ----
    public string SectionBkgColor { get; set; }
    public string SectionBkgColor2 { get; set; }
    public string AltSectionBkgColor { get; set; }
    /// <summary>
    /// Neither factory sets ExclusionBkgColor either; it is the only Gantt property that
    /// CreateNeutral skips.
    /// </summary>
    public string ExclusionBkgColor { get; set; }
    public string TaskBkgColor { get; set; }
    public string TaskBorderColor { get; set; }
    public string TaskTextColor { get; set; }
    public string TaskTextOutsideColor { get; set; }
    public string TaskTextClickableColor { get; set; }

    // ---- Factory methods ----

    public static MermaidThemeVariablesDefinition CreateNeutral()
    {
        // Leaves exactly four properties null: CriticalColor, DoneColor, ActiveColor and
        // ExclusionBkgColor. Text colors are #111111 on a #ffffff background, while Gantt task
        // bars invert this with #ffffff text on #3182ce, the same color as PrimaryBorderColor.
        return new MermaidThemeVariablesDefinition
        {
            PrimaryColor = "#e8f1fb",
            SecondaryColor = "#f7fafc",
            TertiaryColor = "#edf2f7",
            Background = "#ffffff",
            LineColor = "#2d3748",
            TextColor = "#111111",
            PrimaryBorderColor = "#3182ce",
            FontFamily = "Segoe UI, Arial, Helvetica, sans-serif",
            FontSize = "15px",
            NodeBorder = "1.5px",
            ClusterBkg = "#f7fafc",
            ClusterBorder = "#a0aec0",
            EdgeLabelBackground = "#ffffff",
            DefaultLinkColor = "#2d3748",
            ActorBkg = "#edf2f7",
            ActorBorder = "#4a5568",
            ActorTextColor = "#111111",
            ActorLineColor = "#718096",
            SignalColor = "#2d3748",
            SignalTextColor = "#111111",
            LabelBoxBkgColor = "#edf2f7",
            LabelBoxBorderColor = "#4a5568",
            LabelTextColor = "#111111",
            LoopTextColor = "#111111",
            NoteBkgColor = "#fefcbf",
            NoteBorderColor = "#d69e2e",
            NoteTextColor = "#111111",
            ActivationBkgColor = "#e2e8f0",
            ActivationBorderColor = "#4a5568",
            ClassText = "#111111",
            LabelColor = "#111111",
            SectionBkgColor = "#ebf8ff",
            SectionBkgColor2 = "#e6fffa",
            AltSectionBkgColor = "#f7fafc",
            TaskBkgColor = "#3182ce",
            TaskBorderColor = "#2b6cb0",
            TaskTextColor = "#ffffff",
            TaskTextOutsideColor = "#111111",
            TaskTextClickableColor = "#1a365d"
        };
    }

    public static MermaidThemeVariablesDefinition CreateDark()
    {
        // Fills only the base colors, PrimaryBorderColor, the two font settings and NodeBorder.
        // All sequence, flowchart, class, state and Gantt variables stay null, so the dark look
        // depends on how consumers treat unset values.
        return new MermaidThemeVariablesDefinition
        {
            PrimaryColor = "#1e1e1e",
            SecondaryColor = "#2d2d2d",
            TertiaryColor = "#3d3d3d",
            Background = "#121212",
            LineColor = "#cccccc",
            TextColor = "#e0e0e0",
            PrimaryBorderColor = "#666666",
            FontFamily = "Arial, sans-serif",
            FontSize = "14px",
            NodeBorder = "1px"
        };
    }
}
