namespace BelbeTo.Core.Models;

/// <summary>
/// Kind of document a diagram context profile is tuned for.
/// </summary>
public enum DocumentContext
{
    General,
    TechnicalSoftware,
    BusinessMarketing,
    ProjectManagement,
    DataAnalytics,
    Academic,
    Requirements,
    UserExperience
}
