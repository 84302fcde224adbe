/*
 * Stores one document context's Mermaid diagram settings: which diagram kinds are on, the order
 * they are offered in, and which kind each content situation maps to. EnsureCatalogCoverage is the
 * repair step that most public methods run first. It fills null lists, adds missing catalog kinds
 * as disabled, adds missing situation rows, and points any mapping at a disabled kind to an
 * enabled one. The static factories build system profiles through BuildSystem, where per-context
 * situation overrides are used only if their kind is enabled. Otherwise a generic default or the
 * first enabled kind is used.
 */
using BelbeTo.Core.Models.Formatting;
using BelbeTo.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelbeTo.Core.Models;

/// <summary>
/// Configuration profile for Mermaid diagram types per document context.
/// </summary>
public class DiagramContextProfile
{
    /// <summary>Name of the profile / context.</summary>
    public string ProfileName { get; set; } = string.Empty;

    /// <summary>Context this profile applies to.</summary>
    public DocumentContext Context { get; set; }

    /// <summary>Description shown in the configuration UI.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>System-provided profile.</summary>
    public bool IsSystemProfile { get; set; }

    /// <summary>Dictionary of enabled diagram kinds.</summary>
    public Dictionary<DiagramKind, bool> EnabledDiagramTypes { get; set; } = new();

    /// <summary>Preferred ordering of diagram kinds.</summary>
    public List<DiagramKind> PreferredOrder { get; set; } = new();

    /// <summary>Content situations mapped to Mermaid diagram kinds.</summary>
    public List<DiagramSituationPreference> SituationPreferences { get; set; } = new();

    /// <summary>Creation timestamp.</summary>
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

    /// <summary>Modification timestamp.</summary>
    public DateTime ModifiedDate { get; set; } = DateTime.UtcNow;

    /// <summary>Returns the canonical token strings for enabled diagram types (for AI prompts).</summary>
    public List<string> GetEnabledDiagramTypeNames()
    {
        // Runs the repair first, so the lists below are non-null and every situation row points at
        // an enabled kind whenever at least one kind is enabled.
        EnsureCatalogCoverage();
        IEnumerable<DiagramKind> ordered;
        // After the repair, an empty PreferredOrder means no kind was enabled when it was filled,
        // so the else branch normally yields nothing.
        if (PreferredOrder != null && PreferredOrder.Count > 0)
        {
            // PreferredOrder can still hold kinds disabled later, hence the filter. Enabled kinds
            // missing from the order list are appended after it, and Distinct drops the kinds that
            // appear twice. For example, an order of [Pie, Gantt] with Pie and Flowchart enabled
            // gives Pie, then Flowchart.
            ordered = PreferredOrder
                .Where(IsDiagramTypeEnabled)
                .Concat(EnabledDiagramTypes.Where(kvp => kvp.Value).Select(kvp => kvp.Key))
                .Distinct();
        }
        else
        {
            ordered = EnabledDiagramTypes.Where(kvp => kvp.Value).Select(kvp => kvp.Key);
        }

        // Repeated tokens are removed case-insensitively, so two kinds whose tokens differ only in
        // case produce one entry.
        return ordered.Select(MermaidDiagramCatalog.GetCanonicalToken).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Returns whether a specific diagram kind is enabled.</summary>
    public bool IsDiagramTypeEnabled(DiagramKind kind)
    {
        // Does not run the repair: a null dictionary or a kind missing from it counts as disabled
        // rather than throwing.
        return EnabledDiagramTypes != null
               && EnabledDiagramTypes.TryGetValue(kind, out bool enabled)
               && enabled;
    }

    /// <summary>All enabled diagram kinds.</summary>
    public IReadOnlyList<DiagramKind> GetEnabledKinds()
    {
        // The result follows the dictionary's enumeration order, not PreferredOrder. BuildSystem
        // and PickDefaultSituationTarget take its first element as the fallback kind.
        EnsureCatalogCoverage();
        return EnabledDiagramTypes
            .Where(kvp => kvp.Value)
            .Select(kvp => kvp.Key)
            .ToList();
    }

    /// <summary>Adds enabled flags for any catalog entries missing from legacy files.</summary>
    public void EnsureCatalogCoverage()
    {
        // Null lists are replaced first so that the loops below and every caller can use them
        // without null checks.
        EnabledDiagramTypes ??= new Dictionary<DiagramKind, bool>();
        PreferredOrder ??= new List<DiagramKind>();
        SituationPreferences ??= new List<DiagramSituationPreference>();

        // Existing flags are kept. Only catalog kinds missing from the dictionary are added, and
        // they are added as disabled.
        foreach (var kind in MermaidDiagramCatalog.AllKinds)
        {
            if (!EnabledDiagramTypes.ContainsKey(kind))
                EnabledDiagramTypes[kind] = false;
        }

        // With no rows at all, each situation gets its generic default kind with no enablement
        // check. The remapping at the end of this method corrects any kind that is not enabled.
        if (SituationPreferences.Count == 0)
        {
            SituationPreferences = DiagramSituationCatalog
                .CreateDefaultRows(id => PickDefaultSituationTarget(id))
                .ToList();
        }
        else
        {
            // Situation ids are matched case-insensitively here, so a stored "Process" row blocks
            // a catalog "process" row from being added again.
            var existingIds = new HashSet<string>(SituationPreferences.Select(s => s.SituationId), StringComparer.OrdinalIgnoreCase);
            // Only rows whose id is not already present are appended. Their targets also pass
            // through the remapping at the end of this method.
            foreach (var row in DiagramSituationCatalog.CreateDefaultRows(null))
            {
                if (!existingIds.Contains(row.SituationId))
                    SituationPreferences.Add(row);
            }
        }

        // Filled only when empty, so a non-empty user order is never rebuilt, even after kinds are
        // enabled or disabled.
        if (PreferredOrder.Count == 0)
        {
            PreferredOrder = EnabledDiagramTypes
                .Where(kvp => kvp.Value)
                .Select(kvp => kvp.Key)
                .ToList();
        }

        // The fallback is the first enabled entry the dictionary enumerates. With nothing enabled
        // it is Flowchart, which is then itself disabled, so Validate reports every mapping in
        // that case.
        var fallback = EnabledDiagramTypes.Where(kvp => kvp.Value).Select(kvp => kvp.Key).DefaultIfEmpty(DiagramKind.Flowchart).First();
        foreach (var row in SituationPreferences)
        {
            // A row is remapped when its target is missing from the dictionary or is switched off.
            // Rows already pointing at an enabled kind keep their target.
            if (!EnabledDiagramTypes.TryGetValue(row.TargetDiagramKind, out bool enabled) || !enabled)
                row.TargetDiagramKind = fallback;
        }
    }

    /// <summary>Validates the profile (returns errors; empty array if valid).</summary>
    public (bool IsValid, string[] Errors) Validate()
    {
        // Validate is not read-only: it runs the repair, which can add kinds and rows and remap
        // targets before the checks see them.
        EnsureCatalogCoverage();
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(ProfileName))
            errors.Add("Profile name is required");

        // Because the repair adds every catalog kind, this count is zero only if the catalog
        // itself lists no kinds.
        if (EnabledDiagramTypes.Count == 0)
            errors.Add("At least one diagram type must be configured");

        // Any profile with every flag set to false fails here, even though it has entries.
        if (!EnabledDiagramTypes.Any(kvp => kvp.Value))
            errors.Add("At least one diagram type must be enabled");

        foreach (var row in SituationPreferences)
        {
            // Rows with a blank id get only this message. The continue skips the target check for
            // them.
            if (string.IsNullOrWhiteSpace(row.SituationId))
            {
                errors.Add("Each content mapping needs a situation id");
                continue;
            }

            // Since the repair has already remapped disabled targets, this error in practice
            // appears only when no kind at all is enabled.
            if (!EnabledDiagramTypes.TryGetValue(row.TargetDiagramKind, out bool enabled) || !enabled)
            {
                errors.Add($"Content mapping '{row.DisplayLabel}' targets {MermaidDiagramCatalog.GetDisplayName(row.TargetDiagramKind)}, which is not enabled");
            }
        }

        // Valid exactly when no message was collected. An empty array comes back in that case.
        return (errors.Count == 0, errors.ToArray());
    }

    /// <summary>Creates the default system profile for General context.</summary>
    public static DiagramContextProfile CreateGeneral()
    {
        // Every catalog kind is enabled and no overrides are given, so each situation keeps its
        // generic default kind. PreferredOrder becomes the enabled kinds.
        return BuildSystem(
            name: "General",
            context: DocumentContext.General,
            description: "All diagram types available (default)",
            enableAll: true);
    }

    /// <summary>Creates the default system profile for Technical_Software context.</summary>
    public static DiagramContextProfile CreateTechnicalSoftware()
    {
        // The order list matches the enable list. Situations not named in the override, such as
        // "organization" or "financial", map to Flowchart.
        return BuildSystem(
            name: "TechnicalSoftware",
            context: DocumentContext.TechnicalSoftware,
            description: "Software development and architecture documentation",
            enableAll: false,
            enable: new[]
            {
                DiagramKind.Flowchart,
                DiagramKind.Sequence,
                DiagramKind.Class,
                DiagramKind.State,
                DiagramKind.Gantt,
                DiagramKind.Pie,
                DiagramKind.ER,
                DiagramKind.Timeline,
                DiagramKind.UserJourney,
                DiagramKind.GitGraph,
                DiagramKind.Requirement
            },
            order: new[]
            {
                DiagramKind.Flowchart,
                DiagramKind.Sequence,
                DiagramKind.Class,
                DiagramKind.State,
                DiagramKind.Gantt,
                DiagramKind.Pie,
                DiagramKind.ER,
                DiagramKind.Timeline,
                DiagramKind.UserJourney,
                DiagramKind.GitGraph,
                DiagramKind.Requirement
            },
            situationOverrides: id => id switch
            {
                "process" => DiagramKind.Flowchart,
                "architecture" => DiagramKind.Class,
                "schedule" => DiagramKind.Gantt,
                "distribution" => DiagramKind.Pie,
                "interactions" => DiagramKind.Sequence,
                "data-model" => DiagramKind.ER,
                "state-lifecycle" => DiagramKind.State,
                "journey" => DiagramKind.UserJourney,
                "requirements" => DiagramKind.Requirement,
                _ => DiagramKind.Flowchart
            });
    }

    /// <summary>Creates the default system profile for Business_Marketing context.</summary>
    public static DiagramContextProfile CreateBusinessMarketing()
    {
        // The order list moves UserJourney ahead of Timeline. "interactions" and "schedule" fall
        // to the override's default arm, which is Flowchart.
        return BuildSystem(
            name: "BusinessMarketing",
            context: DocumentContext.BusinessMarketing,
            description: "Business reports and marketing materials",
            enableAll: false,
            enable: new[]
            {
                DiagramKind.Pie,
                DiagramKind.Timeline,
                DiagramKind.Flowchart,
                DiagramKind.Mindmap,
                DiagramKind.UserJourney,
                DiagramKind.QuadrantChart
            },
            order: new[]
            {
                DiagramKind.Pie,
                DiagramKind.UserJourney,
                DiagramKind.Timeline,
                DiagramKind.Flowchart,
                DiagramKind.Mindmap,
                DiagramKind.QuadrantChart
            },
            situationOverrides: id => id switch
            {
                "distribution" => DiagramKind.Pie,
                "financial" => DiagramKind.Pie,
                "journey" => DiagramKind.UserJourney,
                "priority-matrix" => DiagramKind.QuadrantChart,
                "organization" => DiagramKind.Mindmap,
                _ => DiagramKind.Flowchart
            });
    }

    /// <summary>Creates the default system profile for Project_Management context.</summary>
    public static DiagramContextProfile CreateProjectManagement()
    {
        // The override's default arm is Gantt, which is enabled here. So "organization" maps to
        // Gantt rather than the generic Mindmap, because an enabled override wins.
        return BuildSystem(
            name: "ProjectManagement",
            context: DocumentContext.ProjectManagement,
            description: "Project plans and task scheduling",
            enableAll: false,
            enable: new[]
            {
                DiagramKind.Gantt,
                DiagramKind.Timeline,
                DiagramKind.Flowchart,
                DiagramKind.Mindmap,
                DiagramKind.QuadrantChart
            },
            order: new[]
            {
                DiagramKind.Gantt,
                DiagramKind.Timeline,
                DiagramKind.Flowchart,
                DiagramKind.Mindmap,
                DiagramKind.QuadrantChart
            },
            situationOverrides: id => id switch
            {
                "schedule" => DiagramKind.Gantt,
                "priority-matrix" => DiagramKind.QuadrantChart,
                "process" => DiagramKind.Flowchart,
                _ => DiagramKind.Gantt
            });
    }

    /// <summary>Creates the default system profile for Data_Analytics context.</summary>
    public static DiagramContextProfile CreateDataAnalytics()
    {
        // "interactions" and "organization" fall to the override's default arm, which is
        // Flowchart, enabled here.
        return BuildSystem(
            name: "DataAnalytics",
            context: DocumentContext.DataAnalytics,
            description: "Data analysis and database documentation",
            enableAll: false,
            enable: new[]
            {
                DiagramKind.Pie,
                DiagramKind.ER,
                DiagramKind.Flowchart,
                DiagramKind.Timeline,
                DiagramKind.QuadrantChart
            },
            order: new[]
            {
                DiagramKind.Pie,
                DiagramKind.ER,
                DiagramKind.Flowchart,
                DiagramKind.Timeline,
                DiagramKind.QuadrantChart
            },
            situationOverrides: id => id switch
            {
                "distribution" => DiagramKind.Pie,
                "financial" => DiagramKind.Pie,
                "data-model" => DiagramKind.ER,
                "priority-matrix" => DiagramKind.QuadrantChart,
                _ => DiagramKind.Flowchart
            });
    }

    /// <summary>Creates the default system profile for User_Experience context.</summary>
    public static DiagramContextProfile CreateUserExperience()
    {
        // Unlisted situations such as "schedule" go to Flowchart through the override's default
        // arm.
        return BuildSystem(
            name: "UserExperience",
            context: DocumentContext.UserExperience,
            description: "User experience and journey mapping",
            enableAll: false,
            enable: new[]
            {
                DiagramKind.UserJourney,
                DiagramKind.Sequence,
                DiagramKind.Flowchart,
                DiagramKind.State,
                DiagramKind.Mindmap,
                DiagramKind.Timeline
            },
            order: new[]
            {
                DiagramKind.UserJourney,
                DiagramKind.Sequence,
                DiagramKind.Flowchart,
                DiagramKind.State,
                DiagramKind.Mindmap,
                DiagramKind.Timeline
            },
            situationOverrides: id => id switch
            {
                "journey" => DiagramKind.UserJourney,
                "interactions" => DiagramKind.Sequence,
                "state-lifecycle" => DiagramKind.State,
                _ => DiagramKind.Flowchart
            });
    }

    /// <summary>Creates the default system profile for Academic context.</summary>
    public static DiagramContextProfile CreateAcademic()
    {
        // No override is passed. Each situation takes its generic default if that kind is enabled.
        // Otherwise it takes the first enabled kind: for example, "schedule" wants Gantt, which is
        // off here.
        return BuildSystem(
            name: "Academic",
            context: DocumentContext.Academic,
            description: "Academic and research papers",
            enableAll: false,
            enable: new[]
            {
                DiagramKind.Flowchart,
                DiagramKind.Class,
                DiagramKind.Mindmap,
                DiagramKind.Timeline,
                DiagramKind.Sequence,
                DiagramKind.ER
            },
            order: new[]
            {
                DiagramKind.Flowchart,
                DiagramKind.Class,
                DiagramKind.Mindmap,
                DiagramKind.Timeline,
                DiagramKind.Sequence,
                DiagramKind.ER
            });
    }

    /// <summary>Creates the default system profile for Requirements context.</summary>
    public static DiagramContextProfile CreateRequirements()
    {
        // The enable list and order list hold the same six kinds, but the order list puts
        // Requirement first, so prompts list it before State.
        return BuildSystem(
            name: "Requirements",
            context: DocumentContext.Requirements,
            description: "Requirements and technical specifications",
            enableAll: false,
            enable: new[]
            {
                DiagramKind.State,
                DiagramKind.Sequence,
                DiagramKind.Class,
                DiagramKind.ER,
                DiagramKind.Flowchart,
                DiagramKind.Requirement
            },
            order: new[]
            {
                DiagramKind.Requirement,
                DiagramKind.State,
                DiagramKind.Sequence,
                DiagramKind.Class,
                DiagramKind.ER,
                DiagramKind.Flowchart
            },
            situationOverrides: id => id switch
            {
                "requirements" => DiagramKind.Requirement,
                "state-lifecycle" => DiagramKind.State,
                "interactions" => DiagramKind.Sequence,
                "data-model" => DiagramKind.ER,
                _ => DiagramKind.Flowchart
            });
    }

    /// <summary>Returns all default system profiles.</summary>
    public static IEnumerable<DiagramContextProfile> CreateAllSystemDefaults()
    {
        // This is a lazy iterator: every enumeration builds eight new profiles with fresh
        // timestamps, not shared instances.
        yield return CreateGeneral();
        yield return CreateTechnicalSoftware();
        yield return CreateBusinessMarketing();
        yield return CreateProjectManagement();
        yield return CreateDataAnalytics();
        yield return CreateUserExperience();
        yield return CreateAcademic();
        yield return CreateRequirements();
    }

    /// <summary>
    /// Builds a profile marked as a system profile. The optional arguments choose the enabled
    /// kinds, the offered order, and a per-situation kind preference.
    /// </summary>
    private static DiagramContextProfile BuildSystem(
        string name,
        DocumentContext context,
        string description,
        bool enableAll = false,
        IEnumerable<DiagramKind>? enable = null,
        IEnumerable<DiagramKind>? order = null,
        Func<string, DiagramKind>? situationOverrides = null)
    {
        var profile = new DiagramContextProfile
        {
            ProfileName = name,
            Context = context,
            Description = description,
            IsSystemProfile = true,
            CreatedDate = DateTime.UtcNow,
            ModifiedDate = DateTime.UtcNow,
            EnabledDiagramTypes = new Dictionary<DiagramKind, bool>()
        };

        // Every catalog kind gets an explicit flag. Kinds in the enable list that are not in the
        // catalog are ignored.
        foreach (var kind in MermaidDiagramCatalog.AllKinds)
        {
            // enableAll takes precedence. Otherwise a kind is on only if the enable list contains
            // it.
            profile.EnabledDiagramTypes[kind] = enableAll || (enable != null && enable.Contains(kind));
        }

        // Without an explicit order, the enabled kinds are used. That call runs the repair on this
        // half-built profile, which fills its rows as a side effect. The assignment below then
        // replaces those rows.
        profile.PreferredOrder = (order ?? profile.GetEnabledKinds()).ToList();
        // Each situation's kind is chosen in this order: the override, if that kind is enabled;
        // then the generic default; then the first enabled kind.
        profile.SituationPreferences = DiagramSituationCatalog
            .CreateDefaultRows(id =>
            {
                // An override that names a disabled kind is ignored rather than stored, so the
                // generic default gets a chance.
                if (situationOverrides != null)
                {
                    var picked = situationOverrides(id);
                    if (profile.IsDiagramTypeEnabled(picked))
                        return picked;
                }

                // Passing the profile makes the helper check enablement, which the repair's own
                // call skips.
                return PickDefaultSituationTarget(id, profile);
            })
            .ToList();

        // This is a final guard for any row left on a disabled kind. The fallback is the first
        // enabled kind, or Flowchart when none is enabled.
        foreach (var row in profile.SituationPreferences)
        {
            if (!profile.IsDiagramTypeEnabled(row.TargetDiagramKind))
                row.TargetDiagramKind = profile.GetEnabledKinds().DefaultIfEmpty(DiagramKind.Flowchart).First();
        }
        return profile;
    }

    /// <summary>
    /// Maps a situation id to a generic diagram kind with a case-sensitive switch, so unknown or
    /// differently cased ids get Flowchart.
    /// </summary>
    private static DiagramKind PickDefaultSituationTarget(string situationId, DiagramContextProfile? profile = null)
    {
        var preferred = situationId switch
        {
            "process" => DiagramKind.Flowchart,
            "architecture" => DiagramKind.Flowchart,
            "schedule" => DiagramKind.Gantt,
            "distribution" => DiagramKind.Pie,
            "financial" => DiagramKind.Pie,
            "organization" => DiagramKind.Mindmap,
            "interactions" => DiagramKind.Sequence,
            "data-model" => DiagramKind.ER,
            "state-lifecycle" => DiagramKind.State,
            "journey" => DiagramKind.UserJourney,
            "requirements" => DiagramKind.Requirement,
            "priority-matrix" => DiagramKind.QuadrantChart,
            _ => DiagramKind.Flowchart
        };

        // Only when a profile is given: a preferred kind that the profile has switched off is
        // swapped for the first enabled kind, or for Flowchart if none is enabled.
        if (profile != null && !profile.IsDiagramTypeEnabled(preferred))
            return profile.GetEnabledKinds().DefaultIfEmpty(DiagramKind.Flowchart).First();

        return preferred;
    }
}
