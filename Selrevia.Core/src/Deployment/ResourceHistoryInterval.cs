namespace Selrevia.Core.Deployment;

/// <summary>
/// One interval summary with an optional threshold-exceeded duration.
/// </summary>
public sealed record ResourceHistoryInterval(
    double Average,
    double Maximum,
    int ObservedSeconds,
    int? ThresholdExceededSeconds);
