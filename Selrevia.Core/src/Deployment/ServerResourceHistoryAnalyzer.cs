/*
 * Turns per-resource usage histories into sizing recommendations. Analyze validates the input,
 * then sums observed and threshold-exceeded seconds for the CPU, memory and disk series to decide
 * which resources are under pressure. Each pressured resource is scaled so its relevant percentage
 * would fall to a per-resource target, and unpressured resources get null. It also proposes more
 * worker concurrency when executions queue at near-full capacity with no resource pressure. When
 * Playwright memory is pressured or out-of-memory events occurred, it proposes a larger Playwright
 * limit, capped at the module maximum.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrevia.Core.Deployment;

public static class ServerResourceHistoryAnalyzer
{
    /// <summary>
    /// Seven days in seconds, which is 604,800.
    /// </summary>
    public const int MinimumHistorySeconds = 7 * 24 * 60 * 60;
    public const int CriticalCurrentPercent = 90;
    public const double SustainedExceededFraction = 0.05;
    public const int CpuTargetPercent = 65;
    public const int MemoryTargetPercent = 70;
    public const int DiskTargetPercent = 70;
    public const int WorkerConcurrencyStep = 5;
    public const int PlaywrightMemoryTargetPercent = 80;

    public static ServerResourceHistoryAnalysis Analyze(ServerResourceHistoryInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        Validate(input);

        // The shortest of the three series decides history sufficiency, so all three must cover
        // seven days.
        var minimumObservedSeconds = new[]
        {
            ObservedSeconds(input.Cpu),
            ObservedSeconds(input.Memory),
            ObservedSeconds(input.Disk),
        }.Min();
        var sufficientHistory = minimumObservedSeconds >= MinimumHistorySeconds;
        var cpuExceeded = ExceededSeconds(input.Cpu);
        var memoryExceeded = ExceededSeconds(input.Memory);
        var diskExceeded = ExceededSeconds(input.Disk);
        // Every series is judged against the shortest observed span. For example, with 604,800
        // seconds it needs at least 30,240 exceeded seconds, unless its current value is 90 or
        // more.
        var cpuPressure = HasPressure(input.Cpu, minimumObservedSeconds, cpuExceeded, sufficientHistory);
        var memoryPressure = HasPressure(input.Memory, minimumObservedSeconds, memoryExceeded, sufficientHistory);
        var diskPressure = HasPressure(input.Disk, minimumObservedSeconds, diskExceeded, sufficientHistory);

        // Playwright memory is judged on its own observed span, not the host minimum.
        var playwrightObservedSeconds = input.PlaywrightMemory is null ? 0 : ObservedSeconds(input.PlaywrightMemory);
        var playwrightExceededSeconds = input.PlaywrightMemory is null ? 0 : ExceededSeconds(input.PlaywrightMemory);
        var playwrightMemoryPressure = input.PlaywrightMemory is not null
            && HasPressure(
                input.PlaywrightMemory,
                playwrightObservedSeconds,
                playwrightExceededSeconds,
                playwrightObservedSeconds >= MinimumHistorySeconds);
        // Any current event, or any interval with a nonzero average or maximum, counts as an
        // out-of-memory occurrence.
        var playwrightOomOccurred = input.PlaywrightOomEvents is not null
            && (input.PlaywrightOomEvents.Current > 0 || input.PlaywrightOomEvents.Intervals.Any(item => item.Average > 0 || item.Maximum > 0));

        // Example: 4 CPUs at a relevant 91% gives 4 × 91 / 65 = 5.6, which rounds up to 6. The Max
        // with LogicalCpu + 1 ensures a recommendation always adds at least one CPU.
        var cpuTarget = cpuPressure
            ? Math.Max(input.LogicalCpu + 1, (int)Math.Ceiling(input.LogicalCpu * RelevantPercent(input.Cpu) / CpuTargetPercent))
            : (int?)null;
        // Example: 8192 MiB at 84% gives 8192 × 84 / 70 = 9830.4 MiB, which rounds up to 10240.
        // The Max keeps the result above the current total.
        var memoryTarget = memoryPressure
            ? RoundUpGibibytes(Math.Max(input.MemoryTotalMib + 1.0, input.MemoryTotalMib * RelevantPercent(input.Memory) / MemoryTargetPercent))
            : (long?)null;
        // Example: 102400 MiB at 77% gives 112640 MiB as the target, and 102400 × 7 / 70 = 10240
        // MiB as the delta.
        var diskTarget = diskPressure
            ? RoundUpGibibytes(Math.Max(input.DiskTotalMib + 1.0, input.DiskTotalMib * RelevantPercent(input.Disk) / DiskTargetPercent))
            : (long?)null;
        // The delta is the MiB to add so the used space lands at 70%, rounded up to whole GiB, and
        // is never negative.
        var diskDeltaFromCurrent = diskPressure
            ? RoundUpGibibytes(Math.Max(0.0, input.DiskTotalMib * (RelevantPercent(input.Disk) - DiskTargetPercent) / DiskTargetPercent))
            : (long?)null;

        // An interval counts as waiting if either its average or its maximum is above zero.
        var waitingIntervalCount = input.WaitingExecutions.Intervals.Count(item => item.Average > 0 || item.Maximum > 0);
        var activePeak = input.ActiveExecutions.Intervals.Count == 0 ? 0 : input.ActiveExecutions.Intervals.Max(item => item.Maximum);
        // Saturation needs a nonzero concurrency, at least two waiting intervals, and an active
        // peak of at least 90% of the concurrency. For example, a concurrency of 10 needs a peak
        // of 9 or more.
        var saturatedWorkerCapacity = input.WorkerConcurrency > 0
            && waitingIntervalCount >= 2
            && activePeak >= input.WorkerConcurrency * 0.9;
        // More concurrency is only suggested when no CPU, memory or Playwright pressure or
        // out-of-memory event argues against adding load.
        var workerConcurrency = saturatedWorkerCapacity && !cpuPressure && !memoryPressure && !playwrightMemoryPressure && !playwrightOomOccurred
            ? input.WorkerConcurrency + WorkerConcurrencyStep
            : (int?)null;

        // A limit of 0 means no Playwright limit is configured, and then no Playwright
        // recommendation is made.
        var playwrightClearEvidence = input.PlaywrightMemoryLimitMib > 0
            && (playwrightMemoryPressure || playwrightOomOccurred);
        // When the limit already equals the module maximum, no larger value can be proposed, so
        // this flag is returned instead of a number.
        var playwrightOomClearGuidance = playwrightClearEvidence
            && input.PlaywrightMemoryLimitMib >= PlaywrightManagedContainerModule.MaximumMemoryMib;
        long? playwrightMemoryLimit = null;
        if (playwrightClearEvidence && !playwrightOomClearGuidance)
        {
            // With only out-of-memory evidence and no memory series, the percent equals the
            // target, so the result is the next whole GiB. For example, 4096 becomes max(4097,
            // 4096), which rounds up to 5120, then the module maximum caps it.
            var memoryPercent = input.PlaywrightMemory is null ? PlaywrightMemoryTargetPercent : RelevantPercent(input.PlaywrightMemory);
            playwrightMemoryLimit = Math.Min(
                PlaywrightManagedContainerModule.MaximumMemoryMib,
                RoundUpGibibytes(Math.Max(
                    input.PlaywrightMemoryLimitMib + 1.0,
                    input.PlaywrightMemoryLimitMib * memoryPercent / PlaywrightMemoryTargetPercent)));
        }

        return new ServerResourceHistoryAnalysis(
            MinimumSufficientHistorySeconds: minimumObservedSeconds,
            SufficientHistoryExists: sufficientHistory,
            CpuThresholdExceededSeconds: cpuExceeded,
            MemoryThresholdExceededSeconds: memoryExceeded,
            DiskThresholdExceededSeconds: diskExceeded,
            RecommendedLogicalCpu: cpuTarget,
            RecommendedMemoryTotalMib: memoryTarget,
            RecommendedDiskTotalMib: diskTarget,
            RecommendedDiskDeltaMib: diskDeltaFromCurrent,
            RecommendedWorkerConcurrency: workerConcurrency,
            CurrentPlaywrightMemoryLimitMib: input.PlaywrightMemoryLimitMib > 0 ? input.PlaywrightMemoryLimitMib : null,
            RecommendedPlaywrightMemoryLimitMib: playwrightMemoryLimit,
            RecommendPlaywrightMemoryLimitReduction: playwrightOomClearGuidance);
    }

    /// <summary>
    /// The Playwright limit must be 0, or a whole number of GiB within the module's bounds. This
    /// keeps the rounding and the cap consistent.
    /// </summary>
    private static void Validate(ServerResourceHistoryInput input)
    {
        if (input.LogicalCpu < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(input.LogicalCpu));
        }
        if (input.MemoryTotalMib < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(input.MemoryTotalMib));
        }
        if (input.DiskTotalMib < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(input.DiskTotalMib));
        }
        if (input.WorkerConcurrency < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(input.WorkerConcurrency));
        }
        if (input.PlaywrightMemoryLimitMib != 0
            && (input.PlaywrightMemoryLimitMib < PlaywrightManagedContainerModule.MinimumMemoryMib
                || input.PlaywrightMemoryLimitMib > PlaywrightManagedContainerModule.MaximumMemoryMib
                || input.PlaywrightMemoryLimitMib % 1024 != 0))
        {
            throw new ArgumentOutOfRangeException(nameof(input.PlaywrightMemoryLimitMib));
        }
    }

    /// <summary>
    /// A current reading of 90% or more is pressure on its own. Otherwise the exceeded seconds must
    /// reach 5% of the observed seconds, and only with sufficient history.
    /// </summary>
    private static bool HasPressure(ResourceHistorySeries series, int observedSeconds, int exceededSeconds, bool hasSufficientHistory)
        => series.Current >= CriticalCurrentPercent
            || (hasSufficientHistory && observedSeconds > 0 && exceededSeconds >= observedSeconds * SustainedExceededFraction);

    /// <summary>
    /// Negative interval values are clamped to zero, and a missing exceeded count adds nothing.
    /// </summary>
    private static int ObservedSeconds(ResourceHistorySeries series) => series.Intervals.Sum(item => Math.Max(0, item.ObservedSeconds));

    private static int ExceededSeconds(ResourceHistorySeries series) => series.Intervals.Sum(item => Math.Max(0, item.ThresholdExceededSeconds ?? 0));

    /// <summary>
    /// Takes the largest of the threshold, the current reading and the 95th percentile of the
    /// interval averages, so the result never falls below the threshold.
    /// </summary>
    private static double RelevantPercent(ResourceHistorySeries series)
        => Math.Max(series.Threshold, Math.Max(series.Current, Percentile95(series.Intervals.Select(item => item.Average))));

    private static double Percentile95(IEnumerable<double> values)
    {
        var ordered = values.Order().ToArray();
        if (ordered.Length == 0)
        {
            return 0;
        }
        // Nearest-rank index. For 20 values, ceil(19) − 1 = 18, which picks the 19th smallest. A
        // single value gives index 0.
        var index = Math.Max(0, (int)Math.Ceiling(ordered.Length * 0.95) - 1);
        return ordered[index];
    }

    /// <summary>
    /// Rounds up to a whole GiB in MiB. For example, 9830.4 becomes 10240, and exact multiples stay
    /// unchanged.
    /// </summary>
    private static long RoundUpGibibytes(double mebibytes) => (long)Math.Ceiling(mebibytes / 1024.0) * 1024L;
}
