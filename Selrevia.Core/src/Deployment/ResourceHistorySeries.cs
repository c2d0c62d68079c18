namespace Selrevia.Core.Deployment;

/// <summary>Latest value and threshold of one resource series plus its interval summaries.</summary>
public sealed record ResourceHistorySeries(
    double Current,
    double Threshold,
    System.Collections.Generic.IReadOnlyList<ResourceHistoryInterval> Intervals);
