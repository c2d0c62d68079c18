/*
 * Describes a managed container module for a vector database service and builds and checks its
 * configurations. Definition holds the module's fixed shape: its image, ports, one backup-mode
 * choice setting, a set of environment variable names, an HTTP readiness check and its backup
 * relations. Create starts from the definition's default resources, applies the caller's memory
 * and backup choice, and passes the result through EnsureValid before returning it.
 * IncludesDataInScheduledBackup also validates before it reads the stored choice. EnsureValid runs
 * the shared validation against Definition first, then adds this module's own resource limits.
 */
using Selrevia.Core.Containers;

namespace Selrevia.Core.Deployment;

public static class QdrantManagedContainerModule
{
    public const string ModuleId = "qdrant";
    public const int SchemaVersion = 1;
    public const string ImageReference = "qdrant/qdrant:latest";
    public const string VersionPrefix = "1";
    public const string InternalEndpoint = "http://qdrant:6333";
    public const string BackupModeSettingKey = "backup-mode";
    public const string BackupModeConfigurationAndData =
        "configuration-and-data";
    public const string BackupModeConfigurationOnly = "configuration-only";
    public const long MinimumMemoryMib = 1024;
    public const long MaximumMemoryMib = 8192;
    public const long DefaultMemoryMib = 1024;

    public static ManagedContainerModuleDefinition Definition { get; } =
        new(
            ModuleId,
            SchemaVersion,
            new(
                ModuleId,
                new(ImageReference, false, VersionPrefix),
                ["default"],
                [6333, 6334],
                false,
                true
            ),
            new(0, DefaultMemoryMib, 64),
            [
                new(
                    BackupModeSettingKey,
                    ManagedContainerSettingKind.Choice,
                    true,
                    new(ManagedContainerSettingBindingKind.Runtime, "backupMode"),
                    BackupModeConfigurationAndData,
                    null,
                    null,
                    [
                        BackupModeConfigurationAndData,
                        BackupModeConfigurationOnly
                    ],
                    "QdrantBackupModeLabel",
                    "QdrantBackupModeDescription",
                    true
                )
            ],
            new HashSet<string>(StringComparer.Ordinal)
            {
                "QDRANT__SERVICE__API_KEY",
                "QDRANT__TELEMETRY_DISABLED",
                "QDRANT__SERVICE__HOST",
                "QDRANT__SERVICE__HTTP_PORT",
                "QDRANT__SERVICE__GRPC_PORT",
                "QDRANT__STORAGE__STORAGE_PATH",
                "QDRANT__STORAGE__SNAPSHOTS_PATH"
            },
            [
                new(
                    "ready",
                    ManagedContainerHealthCheckKind.Http,
                    "http://127.0.0.1:6333/readyz",
                    5
                )
            ],
            new(
                ManagedContainerBackupDisposition.OnlineData,
                [CoreManagedContainerModules.N8nModuleId],
                [],
                true,
                true,
                true,
                true
            ),
            "CompositionQdrantTitle",
            "CompositionQdrantDescription",
            ManagedContainerModuleRole.Optional,
            100
        );

    /// <summary>
    /// Static initializers run in textual order, so Definition is already set when Create reads it
    /// here; if validation threw at this point, the type would fail to initialize.
    /// </summary>
    public static ManagedContainerModuleConfiguration Disabled { get; } =
        Create(false);

    /// <summary>
    /// Example: Create(true, includeDataInScheduledBackup: false, memoryMib: 2048) yields an
    /// enabled configuration with backup-mode set to configuration-only and 2048 MiB, which passes.
    /// memoryMib 1536 throws, because 1536 % 1024 is 512.
    /// </summary>
    public static ManagedContainerModuleConfiguration Create(
        bool enabled,
        bool includeDataInScheduledBackup = true,
        bool suspended = false,
        long memoryMib = DefaultMemoryMib
    )
    {
        var configuration = new ManagedContainerModuleConfiguration(
            Definition.SchemaVersion,
            Definition.ModuleId,
            enabled,
            Definition.DefaultResources with { MemoryMib = memoryMib },
            [
                new(
                    BackupModeSettingKey,
                    includeDataInScheduledBackup
                        ? BackupModeConfigurationAndData
                        : BackupModeConfigurationOnly,
                    false
                )
            ],
            [],
            suspended
        );
        // The new configuration is validated before it is returned, so an out-of-range memoryMib
        // surfaces as an exception here rather than later.
        EnsureValid(configuration);
        return configuration;
    }

    public static bool IncludesDataInScheduledBackup(
        ManagedContainerModuleConfiguration configuration
    )
    {
        EnsureValid(configuration);
        // Single throws unless exactly one setting has this key. The ordinal string comparison
        // makes any value other than configuration-and-data, including configuration-only, return
        // false.
        return configuration.Settings.Single(item =>
            item.Key == BackupModeSettingKey
        ).Value == BackupModeConfigurationAndData;
    }

    public static void EnsureValid(
        ManagedContainerModuleConfiguration configuration
    )
    {
        ManagedContainerModuleValidation.EnsureValidConfiguration(
            Definition,
            configuration
        );
        // Allowed values are a CPU limit of 0 or 100, shared memory of exactly 64, and memory from
        // 1024 to 8192 in whole multiples of 1024. That leaves eight memory sizes: 8192 passes,
        // 9216 is out of range, and 3000 is not a multiple.
        if (
            (configuration.Resources.CpuLimitPercent != 0
                && configuration.Resources.CpuLimitPercent != 100)
            || configuration.Resources.SharedMemoryMib != 64
            || configuration.Resources.MemoryMib is < MinimumMemoryMib
                or > MaximumMemoryMib
            || configuration.Resources.MemoryMib % 1024 != 0
        )
        {
            throw new InvalidOperationException(
                "Qdrant resource limits are invalid."
            );
        }
    }
}
