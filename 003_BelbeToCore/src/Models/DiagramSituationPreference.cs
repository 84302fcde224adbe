/*
 * Defines which kind of diagram to prefer for recurring content situations. Each
 * DiagramSituationPreference row ties a situation id and display label to a target DiagramKind
 * plus keyword hints. DiagramSituationCatalog holds the twelve situation ids as constants and
 * builds the default rows from them. A caller can override the target kind per id through an
 * optional selector, while labels and keywords stay fixed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelbeTo.Core.Models.Formatting;

namespace BelbeTo.Core.Models;

public class DiagramSituationPreference
{
    public string SituationId { get; set; } = string.Empty;

    public string DisplayLabel { get; set; } = string.Empty;

    public DiagramKind TargetDiagramKind { get; set; }

    /// <summary>
    /// The default hints are lowercase words and phrases, some with spaces or symbols such as "%"
    /// and "2x2"; the list starts empty rather than null.
    /// </summary>
    public List<string> KeywordHints { get; set; } = new();

    /// <summary>
    /// Copies the params array into a new list, so later changes to the array do not reach the row.
    /// An explicit null array yields an empty list, and calling with no keywords passes an empty
    /// array, which also gives an empty list.
    /// </summary>
    public static DiagramSituationPreference Create(string id, string label, DiagramKind target, params string[] keywords)
    {
        return new DiagramSituationPreference
        {
            SituationId = id,
            DisplayLabel = label,
            TargetDiagramKind = target,
            KeywordHints = keywords != null ? keywords.ToList() : new List<string>()
        };
    }
}

public static class DiagramSituationCatalog
{
    /// <summary>
    /// Each id becomes a row's SituationId. Six of them (process, architecture, schedule,
    /// distribution, organization, financial) are also passed as keyword hints, so changing a value
    /// changes both.
    /// </summary>
    public const string Process = "process";
    public const string Architecture = "architecture";
    public const string Schedule = "schedule";
    public const string Distribution = "distribution";
    public const string Organization = "organization";
    public const string Financial = "financial";
    public const string Interactions = "interactions";
    public const string DataModel = "data-model";
    public const string StateLifecycle = "state-lifecycle";
    public const string Journey = "journey";
    public const string Requirements = "requirements";
    public const string PriorityMatrix = "priority-matrix";

    /// <summary>
    /// Builds a new list of twelve new rows on every call, one per id constant, in the order the
    /// constants are declared.
    /// </summary>
    public static IReadOnlyList<DiagramSituationPreference> CreateDefaultRows(Func<string, DiagramKind> targetSelector = null)
    {
        // With no selector, the hard-coded fallback is used; with one, the selector's answer is
        // used for every id and the fallback is ignored. Example: Pick(Schedule, Gantt) gives
        // Gantt when targetSelector is null, but Flowchart if the selector is id =>
        // DiagramKind.Flowchart.
        DiagramKind Pick(string id, DiagramKind fallback) => targetSelector == null ? fallback : targetSelector(id);

        return new List<DiagramSituationPreference>
        {
            DiagramSituationPreference.Create(Process, "Process / workflow", Pick(Process, DiagramKind.Flowchart), "workflow", Process, "steps", "procedure"),
            DiagramSituationPreference.Create(Architecture, "Architecture / components", Pick(Architecture, DiagramKind.Flowchart), Architecture, "component", "system design", "layer"),
            DiagramSituationPreference.Create(Schedule, "Schedule / plan", Pick(Schedule, DiagramKind.Gantt), Schedule, "gantt", "milestone", "project plan", "timeline"),
            DiagramSituationPreference.Create(Distribution, "Distribution / share", Pick(Distribution, DiagramKind.Pie), "percentage", "proportion", Distribution, "breakdown", "share", "%"),
            DiagramSituationPreference.Create(Organization, "Organization structure", Pick(Organization, DiagramKind.Mindmap), Organization, "org chart", "reporting", "hierarchy", "team structure"),
            DiagramSituationPreference.Create(Financial, "Financial breakdown", Pick(Financial, DiagramKind.Pie), "budget", "cost", "revenue", "expense", Financial, "allocation"),
            DiagramSituationPreference.Create(Interactions, "Interactions / API", Pick(Interactions, DiagramKind.Sequence), "sequence", "api", "authentication", "request", "response", "when user"),
            DiagramSituationPreference.Create(DataModel, "Data model / schema", Pick(DataModel, DiagramKind.ER), "entity", "schema", "database", "foreign key", "table relationship"),
            DiagramSituationPreference.Create(StateLifecycle, "State / lifecycle", Pick(StateLifecycle, DiagramKind.State), "state machine", "lifecycle", "status transition", "state diagram"),
            DiagramSituationPreference.Create(Journey, "User / customer journey", Pick(Journey, DiagramKind.UserJourney), "user journey", "customer journey", "touchpoint", "experience"),
            DiagramSituationPreference.Create(Requirements, "Requirements / specs", Pick(Requirements, DiagramKind.Requirement), "requirement", "specification", "shall", "acceptance criteria"),
            DiagramSituationPreference.Create(PriorityMatrix, "Priority / risk matrix", Pick(PriorityMatrix, DiagramKind.QuadrantChart), "quadrant", "matrix", "priority", "risk assessment", "2x2")
        };
    }
}
