using System;
using System.Collections.Generic;
using System.Linq;

namespace BelbeTo.Core.Models.Formatting;

/// <summary>
/// Represents the mapping of diagram categories to their assigned styles.
/// Used in the StyleCatalog to define which chart styles are used for each category.
/// </summary>
public class ChartStyleAssignmentDefinition
{
    /// <summary>
    /// Gets the style assignments for each diagram category.
    /// Maps DetectionCategory to the style name that should be applied.
    /// </summary>
    public Dictionary<DetectionCategory, string> Assignments { get; set; } = new Dictionary<DetectionCategory, string>();

    /// <summary>
    /// Gets or sets the default fallback style name when a category is not assigned.
    /// </summary>
    public string DefaultStyleName { get; set; } = "Neutral Flow";

    /// <summary>
    /// Gets the assigned style name for a category, with fallback to default.
    /// </summary>
    public string GetStyleName(DetectionCategory category)
    {
        // A missing category falls back to DefaultStyleName, which is not checked to exist until
        // Validate runs.
        return Assignments.TryGetValue(category, out var styleName) ? styleName : DefaultStyleName;
    }

    /// <summary>
    /// Sets the style assignment for a specific category.
    /// </summary>
    public void SetStyleName(DetectionCategory category, string styleName)
    {
        // Only the name's content is checked; whether the style exists is left to Validate.
        if (string.IsNullOrWhiteSpace(styleName))
        {
            throw new ArgumentException("Style name cannot be empty", nameof(styleName));
        }

        Assignments[category] = styleName;
    }

    /// <summary>
    /// Removes the style assignment for a category, reverting to default.
    /// </summary>
    public bool RemoveAssignment(DetectionCategory category)
    {
        // Returns false when the category had no assignment.
        return Assignments.Remove(category);
    }

    /// <summary>
    /// Validates that all assigned styles exist in the provided style set.
    /// </summary>
    public List<string> Validate(DiagramStyleSet styleSet)
    {
        if (styleSet == null)
        {
            throw new ArgumentNullException(nameof(styleSet));
        }

        var issues = new List<string>();
        var styleNames = styleSet.GetStyleNames();

        // Names are compared ignoring case, so "neutral flow" matches "Neutral Flow".
        if (!styleNames.Contains(DefaultStyleName, StringComparer.OrdinalIgnoreCase))
        {
            issues.Add($"Default style '{DefaultStyleName}' not found in style set");
        }

        // Every problem is collected rather than stopping at the first, and an empty list means
        // all names resolved.
        foreach (var assignment in Assignments)
        {
            if (!styleNames.Contains(assignment.Value, StringComparer.OrdinalIgnoreCase))
            {
                issues.Add($"Style '{assignment.Value}' for category '{assignment.Key}' not found in style set");
            }
        }

        return issues;
    }

    /// <summary>
    /// Creates a default chart style assignment with neutral colors.
    /// </summary>
    public static ChartStyleAssignmentDefinition CreateDefault()
    {
        // Unknown is also mapped explicitly, so GetStyleName never reaches the fallback for it in
        // this default set.
        return new ChartStyleAssignmentDefinition
        {
            DefaultStyleName = "Neutral Flow",
            Assignments = new Dictionary<DetectionCategory, string>
            {
                { DetectionCategory.ClassRelationship, "Neutral Class" },
                { DetectionCategory.WorkflowSteps, "Neutral Flow" },
                { DetectionCategory.CallSequence, "Neutral Sequence" },
                { DetectionCategory.StateMachine, "Neutral State" },
                { DetectionCategory.Architecture, "Architecture" },
                { DetectionCategory.DirectoryTree, "Directory Tree" },
                { DetectionCategory.DataFlow, "Neutral Flow" },
                { DetectionCategory.Timeline, "Neutral Flow" },
                { DetectionCategory.Unknown, "Neutral Flow" }
            }
        };
    }

    /// <summary>
    /// Returns a readable string representation showing category assignments.
    /// </summary>
    public Dictionary<string, string> GetAssignmentDescriptions()
    {
        var descriptions = new Dictionary<string, string>();

        foreach (var assignment in Assignments)
        {
            // Keys are enum names split at lower-to-upper changes, e.g. ClassRelationship becomes
            // "Class Relationship".
            var categoryName = SplitCamelCase(assignment.Key.ToString());
            descriptions[categoryName] = assignment.Value;
        }

        return descriptions;
    }

    private static string SplitCamelCase(string input)
    {
        // A run of capitals stays together, e.g. "ERDiagram" becomes "ERDiagram" because the
        // pattern needs a lowercase letter before the capital.
        return System.Text.RegularExpressions.Regex.Replace(input, "([a-z])([A-Z])", "$1 $2");
    }
}
