/*
 * Describes a document-conversion service as a managed container module and builds checked
 * configurations for it. Definition holds the fixed runtime, image, health-check and lifecycle
 * settings. Create copies its default resources with a chosen memory size and passes the result
 * through EnsureValid before returning it. EnsureValid runs the shared module validation first,
 * then limits specific to this module. Disabled is one such configuration, built when the type is
 * initialized.
 */
using Selrevia.Core.Containers;

namespace Selrevia.Core.Deployment;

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
        new ManagedContainerRuntimeDefinition("docling",
            new ManagedContainerImagePolicy(ImageReference, false, VersionPrefix, false),
            ["default"], [5001], false, true,
            null, null),
        new ManagedContainerResourceLimits(0, DefaultMemoryMib, 1024),
        [],
        new HashSet<string>(StringComparer.Ordinal)
        {
            "DOCLING_SERVE_API_KEY", "DOCLING_SERVE_ENABLE_UI",
            "DOCLING_SERVE_ENG_KIND", "DOCLING_SERVE_ENG_LOC_NUM_WORKERS",
            "DOCLING_SERVE_OTEL_ENABLE_METRICS", "DOCLING_SERVE_OTEL_ENABLE_PROMETHEUS"
        },
        [new ManagedContainerHealthCheckDefinition("ready",
            ManagedContainerHealthCheckKind.Tcp, "docling:5001", 10)],
        new ManagedContainerLifecycleDefinition(
            ManagedContainerBackupDisposition.Reconstructible,
            [CoreManagedContainerModules.N8nModuleId], [], true, true, true, true),
        "CompositionDoclingTitle", "CompositionDoclingDescription",
        ManagedContainerModuleRole.Optional, 200);

    /// <summary>
    /// Static initializers run in declaration order, so this must stay after Definition, which
    /// Create reads; moved above it, Create would see a null Definition.
    /// </summary>
    public static ManagedContainerModuleConfiguration Disabled { get; } =
        Create(false, false, DefaultMemoryMib);

    public static ManagedContainerModuleConfiguration Create(
        bool enabled, bool suspended = false, long memoryMib = DefaultMemoryMib)
    {
        // Only memory is replaced in the defaults, so the CPU and shared-memory values come
        // unchanged from Definition.
        var configuration = new ManagedContainerModuleConfiguration(
            Definition.SchemaVersion, Definition.ModuleId, enabled,
            Definition.DefaultResources with { MemoryMib = memoryMib },
            [], [], suspended);
        EnsureValid(configuration);
        return configuration;
    }

    public static void EnsureValid(ManagedContainerModuleConfiguration configuration)
    {
        ManagedContainerModuleValidation.EnsureValidConfiguration(Definition, configuration);
        var resources = configuration.Resources;
        // Memory must lie in 4096–16384 MiB and be a whole multiple of 1024: 6144 passes, 5000
        // fails (5000 % 1024 = 904), and 20480 fails the range.
        if ((resources.CpuLimitPercent is not (0 or 200)) || resources.SharedMemoryMib != 1024 ||
            resources.MemoryMib is < MinimumMemoryMib or > MaximumMemoryMib || resources.MemoryMib % 1024 != 0)
        {
            throw new InvalidOperationException("Docling resource limits are invalid.");
        }
    }
}
