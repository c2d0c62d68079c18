namespace Selrevia.Core.Deployment;

/// <summary>
/// A server's capacity and usage history as ServerResourceHistoryAnalyzer reads it.
/// PlaywrightMemoryLimitMib is 0 when the browser module has no memory limit.
/// </summary>
public sealed record ServerResourceHistoryInput(
    int LogicalCpu,
    long MemoryTotalMib,
    long DiskTotalMib,
    ResourceHistorySeries Cpu,
    ResourceHistorySeries Memory,
    ResourceHistorySeries Disk,
    ResourceHistorySeries ActiveExecutions,
    ResourceHistorySeries WaitingExecutions,
    int WorkerConcurrency,
    long PlaywrightMemoryLimitMib = 0,
    ResourceHistorySeries? PlaywrightMemory = null,
    ResourceHistorySeries? PlaywrightOomEvents = null);

/// <summary>
/// What the history shows and what it recommends; a null recommendation means no change.
/// </summary>
public sealed record ServerResourceHistoryAnalysis(
    int MinimumSufficientHistorySeconds,
    bool SufficientHistoryExists,
    int CpuThresholdExceededSeconds,
    int MemoryThresholdExceededSeconds,
    int DiskThresholdExceededSeconds,
    int? RecommendedLogicalCpu,
    long? RecommendedMemoryTotalMib,
    long? RecommendedDiskTotalMib,
    long? RecommendedDiskDeltaMib,
    int? RecommendedWorkerConcurrency,
    long? CurrentPlaywrightMemoryLimitMib,
    long? RecommendedPlaywrightMemoryLimitMib,
    bool RecommendPlaywrightMemoryLimitReduction);
