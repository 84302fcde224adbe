using BelbeTo.Core.Models.AI;
using BelbeTo.Core.Models.Formatting;

namespace BelbeTo.Core.Services.AI;

/// <summary>
/// Merges the styles of several training documents into one format profile.
/// </summary>
public interface IProfileAggregator
{
    (DocumentFormatProfile Profile, double ConfidenceScore) Aggregate(
        List<TrainingDocument> documents,
        AggregationOptions options);
}
