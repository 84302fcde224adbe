/*
 * Builds an escalated copy of a diagram style, with wider spacing and a smaller font, for a given
 * attempt number. The source style's Mermaid config and theme variables are cloned through a JSON
 * round trip, so the changes made afterwards never reach the source object. Node and edge style
 * dictionaries are copied into new dictionaries. Flowchart spacing, theme font size and sequence
 * margins are then shifted in proportion to the attempt value.
 */
using System.Text.Json;

namespace BelbeTo.Core.Models.Formatting
{
    /// <summary>
    /// Helpers for <see cref="DiagramStyleDefinition"/>: deriving adjusted copies for
    /// spacing/font-size escalation.
    /// </summary>
    public static class DiagramStyleExtensions
    {
        /// <summary>
        /// Returns a new style in which attempt sets how far spacing grows and how far the font
        /// shrinks. For example, with a theme font of "14px" and attempt 2, node and rank spacing
        /// each grow by 20 and the font becomes "12px". Message margin grows by 12, actor margin by
        /// 16 and note margin by 8. With attempt 0 every margin is unchanged, but the font is still
        /// rewritten as a px value of at least 10.
        /// </summary>
        public static DiagramStyleDefinition WithAdjustedSpacingAndFont(
            this DiagramStyleDefinition style,
            int attempt)
        {
            // A null receiver is allowed because this is an extension method; it falls back to the
            // neutral flow style instead of throwing.
            var sourceStyle = style ?? DiagramStyleDefinition.CreateNeutralFlow();

            // Create a new copy to avoid modifying the original
            var newStyle = new DiagramStyleDefinition
            {
                Name = sourceStyle.Name,
                DiagramKind = sourceStyle.DiagramKind,
                Direction = sourceStyle.Direction,
                Renderer = sourceStyle.Renderer,
                BackgroundColor = sourceStyle.BackgroundColor,
                WrapLabels = sourceStyle.WrapLabels,
                LabelMaxLength = sourceStyle.LabelMaxLength,
                MermaidConfig = DeepCopy(sourceStyle.MermaidConfig) ?? MermaidConfigDefinition.CreateDefault(),
                ThemeVariables = DeepCopy(sourceStyle.ThemeVariables) ?? MermaidThemeVariablesDefinition.CreateNeutral(),
                Template = sourceStyle.Template,
                NodeStyles = new Dictionary<string, string>(sourceStyle.NodeStyles),
                EdgeStyles = new Dictionary<string, string>(sourceStyle.EdgeStyles),
                Scale = sourceStyle.Scale,
                FontSize = sourceStyle.FontSize,
                Description = sourceStyle.Description
            };

            // Adjust Mermaid config for flowcharts
            var mermaidConfig = newStyle.MermaidConfig ?? MermaidConfigDefinition.CreateDefault();
            // A cloned config can have a null Flowchart section, so one is created first and the
            // increments start from that section's own defaults.
            mermaidConfig.Flowchart ??= new MermaidConfigDefinition.FlowchartConfig();
            mermaidConfig.Flowchart.NodeSpacing = mermaidConfig.Flowchart.NodeSpacing + (10 * attempt);
            mermaidConfig.Flowchart.RankSpacing = mermaidConfig.Flowchart.RankSpacing + (10 * attempt);
            newStyle.MermaidConfig = mermaidConfig;

            // Adjust theme variables font size
            var themeVars = newStyle.ThemeVariables ?? new MermaidThemeVariablesDefinition();
            // This value of 12 is used when FontSize is blank, lacks a "px" suffix, or has a
            // prefix that int.TryParse rejects, such as "12.5px".
            int baseFontSize = 12;
            if (!string.IsNullOrWhiteSpace(themeVars.FontSize) && themeVars.FontSize.EndsWith("px"))
            {
                // The range [..^2] drops the last two characters, so "14px" becomes "14".
                var sizeStr = themeVars.FontSize[..^2];
                if (int.TryParse(sizeStr, out int size))
                {
                    baseFontSize = size;
                }
            }
            // The font loses one point per attempt but never drops below 10. For example, base 12
            // with attempt 5 gives 10, not 7, and a base of 8 is raised to 10 even at attempt 0.
            baseFontSize = Math.Max(10, baseFontSize - attempt); // Don't go below 10
            themeVars.FontSize = $"{baseFontSize}px";
            newStyle.ThemeVariables = themeVars;

            // Adjust sequence diagram config
            newStyle.MermaidConfig ??= MermaidConfigDefinition.CreateDefault();
            // Same guard as for the flowchart section: a missing sequence section is created so
            // the margin increments have something to add to.
            newStyle.MermaidConfig.Sequence ??= new MermaidConfigDefinition.SequenceConfig();
            newStyle.MermaidConfig.Sequence.MessageMargin = newStyle.MermaidConfig.Sequence.MessageMargin + (6 * attempt);
            newStyle.MermaidConfig.Sequence.ActorMargin = newStyle.MermaidConfig.Sequence.ActorMargin + (8 * attempt);
            newStyle.MermaidConfig.Sequence.NoteMargin = newStyle.MermaidConfig.Sequence.NoteMargin + (4 * attempt);

            return newStyle;
        }

        /// <summary>
        /// Serializes with System.Text.Json default options and deserializes into a separate object
        /// graph. A null value comes back as null, which is why each caller adds a ?? fallback.
        /// </summary>
        private static T DeepCopy<T>(T value)
        {
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));
        }
    }
}
