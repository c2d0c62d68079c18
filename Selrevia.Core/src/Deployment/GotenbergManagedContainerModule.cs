/*
 * Declares the optional Gotenberg module: a static definition with no user settings, and factory
 * and check methods for its configuration. Create overrides only the memory of the definition's
 * default resources and leaves settings and environment variables empty. It runs EnsureValid
 * before returning, so an out-of-range value throws instead of producing a configuration.
 * EnsureValid first applies the shared module validation and then this module's own resource
 * rules.
 */
using Selrevia.Core.Containers;

namespace Selrevia.Core.Deployment;

/// <summary>
/// Describes the optional document-to-PDF conversion container and which resource settings it
/// accepts.
/// </summary>
public static class GotenbergManagedContainerModule
{
    public const string ModuleId = "gotenberg";
    public const int SchemaVersion = 1;
    public const string ImageReference = "gotenberg/gotenberg:8";
    public const string VersionPrefix = "8";
    /// <summary>
    /// Port 3000 here matches the runtime's exposed port and the health check target.
    /// </summary>
    public const string InternalEndpoint = "http://gotenberg:3000";
    /// <summary>
    /// Memory values are in MiB; the default equals the minimum.
    /// </summary>
    public const long MinimumMemoryMib = 1024;
    public const long MaximumMemoryMib = 8192;
    public const long DefaultMemoryMib = 1024;

    /// <summary>
    /// Depends on the n8n core module, has the Reconstructible backup disposition, and allows
    /// addition, removal, suspension and reconfiguration.
    /// </summary>
    public static ManagedContainerModuleDefinition Definition { get; } = new(
        ModuleId,
        SchemaVersion,
        new ManagedContainerRuntimeDefinition("gotenberg",
            new ManagedContainerImagePolicy(ImageReference, false, VersionPrefix, false),
            ["default"], [3000], false, true,
            null, null),
        new ManagedContainerResourceLimits(0, DefaultMemoryMib, 1024),
        [],
        new HashSet<string>(StringComparer.Ordinal),
        [new ManagedContainerHealthCheckDefinition("ready",
            ManagedContainerHealthCheckKind.Tcp, "gotenberg:3000", 5)],
        new ManagedContainerLifecycleDefinition(
            ManagedContainerBackupDisposition.Reconstructible,
            [CoreManagedContainerModules.N8nModuleId], [], true, true, true, true),
        "CompositionGotenbergTitle", "CompositionGotenbergDescription",
        ManagedContainerModuleRole.Optional, 100);

    /// <summary>
    /// Must stay below Definition: static initializers run in declaration order.
    /// </summary>
    public static ManagedContainerModuleConfiguration Disabled { get; } =
        Create(false, false, DefaultMemoryMib);

    /// <summary>
    /// For example, memoryMib 2048 passes, while 1536 throws because 1536 % 1024 is 512.
    /// </summary>
    public static ManagedContainerModuleConfiguration Create(
        bool enabled, bool suspended = false, long memoryMib = DefaultMemoryMib)
    {
        var configuration = new ManagedContainerModuleConfiguration(
            Definition.SchemaVersion, Definition.ModuleId, enabled,
            Definition.DefaultResources with { MemoryMib = memoryMib },
            [], [], suspended);
        EnsureValid(configuration);
        return configuration;
    }

    public static void EnsureValid(ManagedContainerModuleConfiguration configuration)
    {
        // The shared checks run first, so their errors come before the resource check.
        ManagedContainerModuleValidation.EnsureValidConfiguration(Definition, configuration);
        var resources = configuration.Resources;
        // CPU must be 0 or 100, shared memory exactly 1024, and memory a multiple of 1024 from
        // 1024 to 8192, the range ServerResourceCalculator accepts.
        if ((resources.CpuLimitPercent is not (0 or 100)) || resources.SharedMemoryMib != 1024 ||
            resources.MemoryMib is < MinimumMemoryMib or > MaximumMemoryMib || resources.MemoryMib % 1024 != 0)
        {
            throw new InvalidOperationException("Gotenberg resource limits are invalid.");
        }
    }
}
