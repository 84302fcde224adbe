using BelbeTo.Core.Services;

namespace BelbeTo.Api.Services;

/// <summary>A catalog style: its canonical name and the diagram context that goes with it.</summary>
public sealed record ResolvedStyle(string Name, string DiagramContext);

/// <summary>
/// <see cref="IStyleCatalog"/> over the format profiles (built-in and saved). Keys and profile
/// names match case-insensitively; the diagram context comes from the profile, "General" when it names none.
/// </summary>
public sealed class FormatProfileStyleCatalog : IStyleCatalog
{
    private const string FallbackDiagramContext = "General";

    private readonly FormatProfileService _profiles;

    public FormatProfileStyleCatalog(FormatProfileService profiles)
    {
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
    }

    public bool TryResolve(string requestedName, out ResolvedStyle style)
    {
        style = null!;
        if (string.IsNullOrWhiteSpace(requestedName))
        {
            return false;
        }

        var trimmed = requestedName.Trim();
        try
        {
            // Profile keys first, then the display names that list_styles shows (such as
            // "Technical Documentation" for the key "Technical").
            var name = _profiles.GetAvailableProfiles().FirstOrDefault(n => string.Equals(n, trimmed, StringComparison.OrdinalIgnoreCase))
                ?? _profiles.GetAllProfiles().Select(p => p.Name).FirstOrDefault(n => string.Equals(n, trimmed, StringComparison.OrdinalIgnoreCase));
            if (name is null)
            {
                return false;
            }

            var profile = _profiles.LoadProfile(name);
            var context = string.IsNullOrWhiteSpace(profile.AiDiagramContextProfileName)
                ? FallbackDiagramContext
                : profile.AiDiagramContextProfileName.Trim();
            style = new ResolvedStyle(name, context);
            return true;
        }
        catch (Exception ex)
        {
            ApiAppLog.Warn("BelbeTo.Api.Styles", $"Style '{trimmed}' could not be resolved: {ex.Message}");
            return false;
        }
    }
}
