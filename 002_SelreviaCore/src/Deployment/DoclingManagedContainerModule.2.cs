using Selrevia.Core.Containers;

namespace Selrevia.Core.Deployment;

/// <summary>
/// Describes the optional document-conversion container and which resource settings it accepts.
/// </summary>
public static class DoclingManagedContainerModule
{
    public const string ModuleId = "docling";
    public const int SchemaVersion = 1;
    public const string ImageReference = "quay.io/docling-project/docling-serve-cpu:latest";
    public const string VersionPrefix = "1";
    public const string InternalEndpoint = "http://docling:5001";
    public const int WorkerCount = 1;
    public const long MinimumMemoryMib = 4096;
    public const long MaximumMemoryMib = 16384;
    public const long DefaultMemoryMib = 4096;

    public static ManagedContainerModuleDefinition Definition { get; } = new(
        ModuleId,
        SchemaVersion,
        new ManagedContainerRuntimeDefinition("docling", new ManagedContainerImagePolicy(ImageReference, false, VersionPrefix), ["default"], [5001], hasPersistentStorage: false),
        new ManagedContainerResourceLimits(CpuLimitPercent: 0, MemoryMib: 4096, SharedMemoryMib: 1024),
        [],
        new HashSet<string>(StringComparer.Ordinal)
        {
            "DOCLING_SERVE_API_KEY",
            "DOCLING_SERVE_ENABLE_UI",
            "DOCLING_SERVE_ENG_KIND",
            "DOCLING_SERVE_ENG_LOC_NUM_WORKERS",
            "DOCLING_SERVE_OTEL_ENABLE_METRICS",
            "DOCLING_SERVE_OTEL_ENABLE_PROMETHEUS"
        },
        [new ManagedContainerHealthCheckDefinition("ready", ManagedContainerHealthCheckKind.Tcp, "docling:5001")],
        new ManagedContainerLifecycleDefinition(ManagedContainerBackupDisposition.Reconstructible, ["core.n8n"]),
        "CompositionDoclingTitle",
        "CompositionDoclingDescription",
        ManagedContainerModuleRole.Optional,
        InstallationOrder: 200);

    /// <summary>
    /// Built through Create so the disabled configuration passes the same validation as an enabled
    /// one.
    /// </summary>
    public static ManagedContainerModuleConfiguration Disabled { get; } = Create(false, suspended: false, memoryMib: DefaultMemoryMib);

    public static ManagedContainerModuleConfiguration Create(
        bool enabled,
        bool suspended = false,
        long memoryMib = DefaultMemoryMib)
    {
        // Only memory is taken from the caller, and CPU and shared memory always come from the
        // definition defaults, so any value given outside the allowed range throws here.
        var configuration = new ManagedContainerModuleConfiguration(
            Definition.SchemaVersion, Definition.ModuleId, enabled, Definition.DefaultResources with { MemoryMib = memoryMib }, suspended: suspended);
        EnsureValid(configuration);
        return configuration;
    }

    public static void EnsureValid(ManagedContainerModuleConfiguration configuration)
    {
        // The generic definition checks run first, and the Docling-specific resource limits are
        // checked only after they pass.
        ManagedContainerModuleValidation.EnsureValidConfiguration(Definition, configuration);
        // CPU may only be unlimited (0) or 200, shared memory is pinned at 1024, and memory must
        // be a whole number of GiB from 4096 to 16384 MiB, so 6144 passes while 6000 or 20480
        // throws.
        if (configuration.Resources.CpuLimitPercent is not 0 and not 200
            || configuration.Resources.SharedMemoryMib != 1024
            || configuration.Resources.MemoryMib is < MinimumMemoryMib or > MaximumMemoryMib
            || configuration.Resources.MemoryMib % 1024 != 0)
            throw new InvalidOperationException("Docling resource limits are invalid.");
    }
}
