namespace Selrevia.Core.Deployment;

/// <summary>
/// Calculates server resource requirements.
/// </summary>
public static class ServerResourceCalculator
{
    /// <summary>Base operating system and container-runtime CPU requirement.</summary>
    public const int BaseMinimumLogicalCpu = 1;

    /// <summary>Base operating system and container-runtime CPU recommendation.</summary>
    public const int BaseRecommendedLogicalCpu = 2;

    /// <summary>Base operating system and container-runtime memory requirement.</summary>
    public const long BaseMinimumMemoryMib = 2048;

    /// <summary>Base operating system and container-runtime memory recommendation.</summary>
    public const long BaseRecommendedMemoryMib = 4096;

    /// <summary>Base operating system and container-runtime disk requirement.</summary>
    public const long BaseMinimumDiskMib = 10240;

    /// <summary>Base operating system and container-runtime disk recommendation.</summary>
    public const long BaseRecommendedDiskMib = 20480;

    /// <summary>Valkey memory contribution.</summary>
    public const long ValkeyMemoryMib = 512;

    /// <summary>Per-worker-instance memory contribution.</summary>
    public const long WorkerMemoryMib = 1024;

    /// <summary>Playwright minimum logical CPU.</summary>
    public const int PlaywrightMinimumLogicalCpu = 2;

    /// <summary>Playwright recommended logical CPU.</summary>
    public const int PlaywrightRecommendedLogicalCpu = 4;

    /// <summary>Playwright disk contribution.</summary>
    public const long PlaywrightDiskMib = 2048;

    /// <summary>Monitoring memory contribution.</summary>
    public const long MonitoringMemoryMib = 512;

    /// <summary>Monitoring disk contribution.</summary>
    public const long MonitoringDiskMib = 1024;

    /// <summary>Qdrant minimum dedicated memory.</summary>
    public const long QdrantMinimumMemoryMib = 1024;

    /// <summary>Qdrant recommended dedicated memory.</summary>
    public const long QdrantRecommendedMemoryMib = 2048;

    /// <summary>Qdrant minimum dedicated storage.</summary>
    public const long QdrantMinimumDiskMib = 4096;

    /// <summary>Qdrant recommended dedicated storage.</summary>
    public const long QdrantRecommendedDiskMib = 8192;

    /// <summary>Docling-Serve minimum logical CPU.</summary>
    public const int DoclingMinimumLogicalCpu = 4;

    /// <summary>Docling-Serve recommended logical CPU.</summary>
    public const int DoclingRecommendedLogicalCpu = 8;

    /// <summary>Docling-Serve recommended dedicated memory.</summary>
    public const long DoclingRecommendedMemoryMib = 8192;

    /// <summary>Docling-Serve minimum dedicated storage.</summary>
    public const long DoclingMinimumDiskMib = 5120;

    /// <summary>Docling-Serve recommended dedicated storage.</summary>
    public const long DoclingRecommendedDiskMib = 10240;

    /// <summary>Gotenberg disk contribution.</summary>
    public const long GotenbergDiskMib = 2048;

    /// <summary>Memory observation tolerance.</summary>
    public const int MemoryCapacityTolerancePercent = 5;

    /// <summary>Calculates minimum and recommended requirements.</summary>
    /// <param name="valkeyEnabled">Whether Valkey/local queue services are selected.</param>
    /// <param name="workerCount">One through eight worker instances.</param>
    /// <param name="playwrightEnabled">Whether Playwright is selected.</param>
    /// <param name="monitoringEnabled">Whether Monitoring is selected.</param>
    /// <param name="playwrightMemoryMib">Configured Playwright memory limit, 1024 MiB through 8192 MiB.</param>
    /// <param name="qdrantEnabled">Whether Qdrant is selected.</param>
    /// <param name="qdrantMemoryMib">Configured Qdrant memory, 1024 MiB through 8192 MiB.</param>
    /// <param name="doclingEnabled">Whether Docling-Serve is selected.</param>
    /// <param name="doclingMemoryMib">Configured Docling-Serve memory, 4096 MiB through 16384 MiB.</param>
    /// <param name="gotenbergEnabled">Whether Gotenberg is selected.</param>
    /// <param name="gotenbergMemoryMib">Configured Gotenberg memory, 1024 MiB through 8192 MiB.</param>
    public static ServerResourceRequirements Calculate(
        bool valkeyEnabled,
        int workerCount,
        bool playwrightEnabled = false,
        bool monitoringEnabled = false,
        long playwrightMemoryMib = WorkerMemoryMib,
        bool qdrantEnabled = false,
        long qdrantMemoryMib = WorkerMemoryMib,
        bool doclingEnabled = false,
        long doclingMemoryMib = DoclingManagedContainerModule.DefaultMemoryMib,
        bool gotenbergEnabled = false,
        long gotenbergMemoryMib = WorkerMemoryMib)
    {
        // Worker counts outside one through eight throw before any requirement is worked out.
        if (workerCount < ValkeyConfiguration.MinimumWorkerCount || workerCount > ValkeyConfiguration.MaximumWorkerCount)
        {
            throw new ArgumentOutOfRangeException(nameof(workerCount));
        }

        // Worker count only raises CPU and memory when Valkey is on. Without it, the worker count
        // is still range-checked but otherwise ignored.
        int minimumCpu = valkeyEnabled ? Math.Max(BaseMinimumLogicalCpu, workerCount + 1) : BaseMinimumLogicalCpu;
        int recommendedCpu = valkeyEnabled
            ? Math.Max(BaseRecommendedLogicalCpu, workerCount + 1)
            : BaseRecommendedLogicalCpu;
        long minimumMemory = BaseMinimumMemoryMib +
                             (valkeyEnabled ? ValkeyMemoryMib + (workerCount * WorkerMemoryMib) : 0);
        // The recommended base already covers one worker's memory, so only workers beyond the
        // first add to it. Example: 3 workers with Valkey give 4096 + 2048 = 6144 MiB.
        long recommendedMemory = BaseRecommendedMemoryMib +
                                 (valkeyEnabled ? Math.Max(0, workerCount - 1) * WorkerMemoryMib : 0);

        // Monitoring adds memory only to the minimum. The recommended memory does not change.
        if (monitoringEnabled)
        {
            minimumMemory += MonitoringMemoryMib;
        }

        if (qdrantEnabled)
        {
            ValidateQdrantMemory(qdrantMemoryMib);
            minimumMemory += qdrantMemoryMib;
            // The recommendation never drops below 2048 MiB for Qdrant, even when the configured
            // memory is the 1024 MiB minimum.
            recommendedMemory += Math.Max(QdrantRecommendedMemoryMib, qdrantMemoryMib);
        }

        if (playwrightEnabled)
        {
            ValidatePlaywrightMemory(playwrightMemoryMib);
            minimumCpu = Math.Max(minimumCpu, PlaywrightMinimumLogicalCpu);
            recommendedCpu = Math.Max(recommendedCpu, PlaywrightRecommendedLogicalCpu);
            // The Playwright limit counts only above 1024 MiB, which already sits in the
            // per-worker allowance, so the minimum of 1024 adds nothing to memory.
            long additionalPlaywrightMemory = playwrightMemoryMib - WorkerMemoryMib;
            minimumMemory += additionalPlaywrightMemory;
            recommendedMemory += additionalPlaywrightMemory;
        }

        if (doclingEnabled)
        {
            ValidateDoclingMemory(doclingMemoryMib);
            // CPU figures take the largest demand among the selected services rather than a sum,
            // so Playwright and Docling-Serve together need only Docling-Serve's 4 minimum and 8
            // recommended CPUs.
            minimumCpu = Math.Max(minimumCpu, DoclingMinimumLogicalCpu);
            recommendedCpu = Math.Max(recommendedCpu, DoclingRecommendedLogicalCpu);
            minimumMemory += doclingMemoryMib;
            // The recommendation is at least 8192 MiB for Docling-Serve, and a higher configured
            // value is used as it stands.
            recommendedMemory += Math.Max(DoclingRecommendedMemoryMib, doclingMemoryMib);
        }

        if (gotenbergEnabled)
        {
            ValidateGotenbergMemory(gotenbergMemoryMib);
            minimumMemory += gotenbergMemoryMib;
            recommendedMemory += gotenbergMemoryMib;
        }

        // This sidecar disk is added to both the minimum and the recommendation. Qdrant's disk is
        // left out here because its minimum and recommended amounts differ.
        long sidecarDisk =
            (playwrightEnabled ? PlaywrightDiskMib : 0) +
            (monitoringEnabled ? MonitoringDiskMib : 0) +
            (doclingEnabled ? DoclingMinimumDiskMib : 0) +
            (gotenbergEnabled ? GotenbergDiskMib : 0);
        ServerResourceRequirement minimum = new(
            minimumCpu,
            minimumMemory,
            BaseMinimumDiskMib + sidecarDisk + (qdrantEnabled ? QdrantMinimumDiskMib : 0));
        ServerResourceRequirement recommended = new(
            recommendedCpu,
            recommendedMemory,
            BaseRecommendedDiskMib + sidecarDisk +
            (qdrantEnabled ? QdrantRecommendedDiskMib : 0) +
            (doclingEnabled ? DoclingMinimumDiskMib : 0));
        return new ServerResourceRequirements(minimum, recommended);
    }

    /// <summary>Assesses current capacity.</summary>
    public static ServerResourceFit Assess(
        ServerResourceCapacity? capacity,
        ServerResourceRequirements requirements)
    {
        // With no measured capacity the fit is Unknown rather than Insufficient.
        if (capacity is null)
        {
            return ServerResourceFit.Unknown;
        }

        // Each level must be met on CPU, memory and disk together. Memory alone gets the 5%
        // allowance, while CPU and disk must be met exactly.
        if (!Meets(capacity, requirements.Minimum))
        {
            return ServerResourceFit.Insufficient;
        }

        return Meets(capacity, requirements.Recommended)
            ? ServerResourceFit.Recommended
            : ServerResourceFit.Minimum;
    }

    /// <summary>
    /// Indicates whether the desired minimum requirements exceed the current ones in any resource.
    /// </summary>
    public static bool IncreasesMinimumRequirements(
        ServerResourceRequirements current,
        ServerResourceRequirements desired) =>
        desired.Minimum.LogicalCpu > current.Minimum.LogicalCpu ||
        desired.Minimum.MemoryMib > current.Minimum.MemoryMib ||
        desired.Minimum.DiskAvailableMib > current.Minimum.DiskAvailableMib;

    /// <summary>
    /// Calculates the largest supported worker count, one through eight, that the given capacity allows.
    /// CPU and memory limits are applied together.
    /// </summary>
    public static int MaximumWorkerCount(
        ServerResourceCapacity capacity,
        bool playwrightEnabled = false,
        bool monitoringEnabled = false,
        long playwrightMemoryMib = WorkerMemoryMib,
        bool qdrantEnabled = false,
        long qdrantMemoryMib = WorkerMemoryMib,
        bool doclingEnabled = false,
        long doclingMemoryMib = DoclingManagedContainerModule.DefaultMemoryMib,
        bool gotenbergEnabled = false,
        long gotenbergMemoryMib = WorkerMemoryMib)
    {
        // Sizes are checked only for selected services, so values given for unselected ones are
        // ignored even when out of range.
        if (playwrightEnabled)
        {
            ValidatePlaywrightMemory(playwrightMemoryMib);
        }

        if (qdrantEnabled)
        {
            ValidateQdrantMemory(qdrantMemoryMib);
        }

        if (doclingEnabled)
        {
            ValidateDoclingMemory(doclingMemoryMib);
        }

        if (gotenbergEnabled)
        {
            ValidateGotenbergMemory(gotenbergMemoryMib);
        }

        // One logical CPU is held back for the base system and each worker then needs one more,
        // matching the workerCount + 1 CPU minimum in Calculate. Example: 4 logical CPUs give a
        // CPU pool of 3.
        int cpuPool = Math.Max(0, capacity.LogicalCpu - 1);
        // The fixed memory mirrors the minimum memory in Calculate with Valkey assumed on, leaving
        // only the per-worker 1024 MiB to scale. Example: 8192 MiB total with no sidecars leaves
        // 8192 - 2560 = 5632, which allows 5 workers.
        long fixedMemory = BaseMinimumMemoryMib + ValkeyMemoryMib +
                           (monitoringEnabled ? MonitoringMemoryMib : 0) +
                           (playwrightEnabled ? playwrightMemoryMib - WorkerMemoryMib : 0) +
                           (qdrantEnabled ? qdrantMemoryMib : 0);
        fixedMemory += doclingEnabled ? doclingMemoryMib : 0;
        fixedMemory += gotenbergEnabled ? gotenbergMemoryMib : 0;
        long memoryPool = capacity.MemoryTotalMib - fixedMemory;
        // When the fixed services already use all memory, the pool is zero or negative and no
        // worker fits on memory alone.
        int memoryLimited = memoryPool <= 0 ? 0 : (int)(memoryPool / WorkerMemoryMib);
        // The lower of the CPU and memory limits applies, capped at the eight workers Calculate
        // accepts.
        int result = Math.Min(ValkeyConfiguration.MaximumWorkerCount, Math.Min(cpuPool, memoryLimited));
        // The result is floored at 1 even when CPU or memory allows none, so the returned count
        // can still fail Assess as Insufficient.
        return Math.Max(ValkeyConfiguration.MinimumWorkerCount, result);
    }

    private static bool Meets(ServerResourceCapacity capacity, ServerResourceRequirement requirement) =>
        capacity.LogicalCpu >= requirement.LogicalCpu &&
        MeetsMemoryRequirement(capacity.MemoryTotalMib, requirement.MemoryMib) &&
        capacity.DiskAvailableMib >= requirement.DiskAvailableMib;

    /// <summary>
    /// Determines whether the reported total memory satisfies a minimum or recommendation,
    /// allowing a shortfall of up to 5% of the required MiB.
    /// </summary>
    public static bool MeetsMemoryRequirement(long capacityMib, long requirementMib)
    {
        // Negative capacity is rejected, while zero is accepted and fails every positive
        // requirement. A requirement below 1 MiB throws, so callers must never pass a zero memory
        // figure.
        if (capacityMib < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacityMib));
        }

        if (requirementMib < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(requirementMib));
        }

        // The 5% allowance is rounded up, so any requirement of at least 1 MiB tolerates at least
        // 1 MiB of shortfall. Example: 4096 MiB required gives ceil(204.8) = 205, so 3891 MiB or
        // more passes.
        long tolerance = (long)Math.Ceiling(
            (requirementMib * MemoryCapacityTolerancePercent) / 100d);
        return capacityMib >= requirementMib - tolerance;
    }

    private static void ValidatePlaywrightMemory(long memoryMib)
    {
        // Memory limits must be whole multiples of 1024 MiB within their range, otherwise they
        // throw. Qdrant, Playwright and Gotenberg accept 1024 to 8192 MiB, and Docling-Serve
        // accepts 4096 to 16384 MiB.
        if (memoryMib < PlaywrightManagedContainerModule.MinimumMemoryMib || memoryMib > PlaywrightManagedContainerModule.MaximumMemoryMib || memoryMib % WorkerMemoryMib != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(memoryMib));
        }
    }

    private static void ValidateQdrantMemory(long memoryMib)
    {
        if (memoryMib < QdrantMinimumMemoryMib || memoryMib > QdrantManagedContainerModule.MaximumMemoryMib || memoryMib % WorkerMemoryMib != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(memoryMib));
        }
    }

    private static void ValidateDoclingMemory(long memoryMib)
    {
        if (memoryMib < DoclingManagedContainerModule.MinimumMemoryMib || memoryMib > DoclingManagedContainerModule.MaximumMemoryMib ||
            memoryMib % WorkerMemoryMib != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(memoryMib));
        }
    }

    private static void ValidateGotenbergMemory(long memoryMib)
    {
        if (memoryMib < GotenbergManagedContainerModule.MinimumMemoryMib || memoryMib > GotenbergManagedContainerModule.MaximumMemoryMib || memoryMib % WorkerMemoryMib != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(memoryMib));
        }
    }
}
