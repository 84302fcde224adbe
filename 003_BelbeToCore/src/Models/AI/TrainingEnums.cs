namespace BelbeTo.Core.Models.AI;

/// <summary>
/// State of a training session.
/// </summary>
public enum TrainingStatus
{
    NotStarted,
    Pending,
    Extracting,
    ExtractingFormats,
    Aggregating,
    Completed,
    Failed,
    Cancelled
}

/// <summary>
/// State of one document within a training session.
/// </summary>
public enum DocumentStatus
{
    Pending,
    Extracting,
    Completed,
    Failed,
    Skipped
}

/// <summary>
/// How differing values between training documents are resolved.
/// </summary>
public enum ConflictResolutionStrategy
{
    MajorityRule,
    Average,
    MostRecent
}
