/*
 * Describes an optional monitoring module as a single static definition: a Prometheus service with
 * five supporting exporter and collector services, module resources, three integer settings, a
 * readiness probe and backup rules. Callers get configurations from Create, which fills every
 * setting with its default and validates the result against Definition before returning it. The
 * shared Disabled instance is one such configuration. GetRetentionDays and EnsureValid run the
 * same validation before using a configuration, so a configuration that did not come from Create
 * is checked against this definition too.
 */
using System.Globalization;
using Selrevia.Core.Containers;

namespace Selrevia.Core.Deployment;

public static class MonitoringManagedContainerModule
{
    public const string ModuleId = "server-monitoring";
    /// <summary>
    /// Copied into every configuration Create builds, so each configuration records the schema
    /// version of the definition that produced it.
    /// </summary>
    public const int SchemaVersion = 1;
    /// <summary>
    /// Uses the floating latest tag, so the definition carries PrometheusVersionPrefix alongside
    /// it; node-exporter follows the same pattern, while the other images are pinned to explicit
    /// tags.
    /// </summary>
    public const string PrometheusImageReference = "prom/prometheus:latest";
    public const string PrometheusVersionPrefix = "3";
    public const string NodeExporterImageReference = "prom/node-exporter:latest";
    public const string NodeExporterVersionPrefix = "1";
    public const string CadvisorImageReference = "ghcr.io/google/cadvisor:v0.60.5";
    public const string PostgresExporterImageReference =
        "quay.io/prometheuscommunity/postgres-exporter:v0.20.1";
    public const string RedisExporterImageReference =
        "oliver006/redis_exporter:v1.84.0";
    public const string SummaryCollectorImageReference =
        "python:3.13.11-alpine3.23";
    /// <summary>
    /// GetRetentionDays finds this key by ordinal, case-sensitive equality, so it must match the
    /// key Create writes exactly.
    /// </summary>
    public const string RetentionDaysSettingKey = "retention-days";
    public const string StorageLimitMibSettingKey = "storage-limit-mib";
    public const string ScrapeIntervalSecondsSettingKey =
        "scrape-interval-seconds";
    /// <summary>
    /// Default retention, which must fall inside the 1 to 365 range declared for the setting.
    /// </summary>
    public const int DetailedRetentionDays = 30;
    public const int MinimumRetentionDays = 1;
    public const int MaximumRetentionDays = 365;
    /// <summary>
    /// StorageLimitMib is both the default and the maximum, so the storage limit can only be
    /// lowered, to anywhere from 1024 to 2048 MiB.
    /// </summary>
    public const int MinimumStorageLimitMib = 1024;
    public const int StorageLimitMib = 2048;
    /// <summary>
    /// Serves as the default, minimum and maximum of its setting, so the scrape interval is
    /// effectively fixed at 30.
    /// </summary>
    public const int ScrapeIntervalSeconds = 30;

    /// <summary>
    /// Prometheus is the main service, on port 9090. Four of its five supporting services expose
    /// one port each and are checked by a TCP probe against service-name:port. The fifth,
    /// daily-summaries, opens no port and is checked by running python3 --version. Only
    /// host-metrics and container-metrics get read-only system-metrics host access. The
    /// module-level check is an HTTP probe of Prometheus's /-/ready endpoint on the loopback
    /// address. Retention and storage limit bind to Prometheus command arguments, and scrape
    /// interval binds to a configuration file entry. Backups treat the data as ephemeral telemetry
    /// and reference the n8n module id.
    /// </summary>
    public static ManagedContainerModuleDefinition Definition { get; } =
        new(
            ModuleId,
            SchemaVersion,
            new(
                "prometheus",
                new(PrometheusImageReference, false, PrometheusVersionPrefix),
                ["default"],
                [9090],
                false,
                false,
                SupportingServices:
                [
                    new(
                        "host-metrics",
                        "node-exporter",
                        new(
                            NodeExporterImageReference,
                            false,
                            NodeExporterVersionPrefix
                        ),
                        ["default"],
                        [9100],
                        new(0, 64, 16),
                        [
                            new(
                                "metrics-port",
                                ManagedContainerHealthCheckKind.Tcp,
                                "node-exporter:9100",
                                5
                            )
                        ],
                        ManagedContainerHostAccess.ReadOnlySystemMetrics
                    ),
                    new(
                        "container-metrics",
                        "cadvisor",
                        new(CadvisorImageReference, false),
                        ["default"],
                        [8080],
                        new(0, 96, 16),
                        [
                            new(
                                "metrics-port",
                                ManagedContainerHealthCheckKind.Tcp,
                                "cadvisor:8080",
                                5
                            )
                        ],
                        ManagedContainerHostAccess.ReadOnlySystemMetrics
                    ),
                    new(
                        "database-metrics",
                        "postgres-exporter",
                        new(PostgresExporterImageReference, false),
                        ["default"],
                        [9187],
                        new(0, 64, 16),
                        [
                            new(
                                "metrics-port",
                                ManagedContainerHealthCheckKind.Tcp,
                                "postgres-exporter:9187",
                                5
                            )
                        ],
                        ManagedContainerHostAccess.None
                    ),
                    new(
                        "queue-metrics",
                        "redis-exporter",
                        new(RedisExporterImageReference, false),
                        ["default"],
                        [9121],
                        new(0, 64, 16),
                        [
                            new(
                                "metrics-port",
                                ManagedContainerHealthCheckKind.Tcp,
                                "redis-exporter:9121",
                                5
                            )
                        ],
                        ManagedContainerHostAccess.None
                    ),
                    new(
                        "daily-summaries",
                        "monitoring-summary",
                        new(SummaryCollectorImageReference, false),
                        ["default"],
                        Array.Empty<int>(),
                        new(0, 64, 16),
                        [
                            new(
                                "collector-process",
                                ManagedContainerHealthCheckKind.Command,
                                "python3 --version",
                                5
                            )
                        ],
                        ManagedContainerHostAccess.None
                    )
                ]
            ),
            new(0, 256, 64),
            [
                new(
                    RetentionDaysSettingKey,
                    ManagedContainerSettingKind.Integer,
                    true,
                    new(
                        ManagedContainerSettingBindingKind.CommandArgument,
                        "--storage.tsdb.retention.time"
                    ),
                    DetailedRetentionDays.ToString(
                        CultureInfo.InvariantCulture
                    ),
                    MinimumRetentionDays,
                    MaximumRetentionDays
                ),
                new(
                    StorageLimitMibSettingKey,
                    ManagedContainerSettingKind.Integer,
                    true,
                    new(
                        ManagedContainerSettingBindingKind.CommandArgument,
                        "--storage.tsdb.retention.size"
                    ),
                    StorageLimitMib.ToString(CultureInfo.InvariantCulture),
                    MinimumStorageLimitMib,
                    StorageLimitMib
                ),
                new(
                    ScrapeIntervalSecondsSettingKey,
                    ManagedContainerSettingKind.Integer,
                    true,
                    new(
                        ManagedContainerSettingBindingKind.ConfigurationFile,
                        "prometheus.yml.scrape_interval"
                    ),
                    ScrapeIntervalSeconds.ToString(
                        CultureInfo.InvariantCulture
                    ),
                    ScrapeIntervalSeconds,
                    ScrapeIntervalSeconds
                )
            ],
            new HashSet<string>(StringComparer.Ordinal),
            [
                new(
                    "ready",
                    ManagedContainerHealthCheckKind.Http,
                    "http://127.0.0.1:9090/-/ready",
                    5
                )
            ],
            new(
                ManagedContainerBackupDisposition.EphemeralTelemetry,
                [CoreManagedContainerModules.N8nModuleId],
                [],
                true,
                true,
                true,
                true
            ),
            "CompositionMonitoringTitle",
            "CompositionMonitoringDescription",
            ManagedContainerModuleRole.Optional,
            25
        );

    /// <summary>
    /// Must stay below Definition because static initializers run in declaration order; if it were
    /// declared above, Create would read a null Definition. Holds a disabled, not suspended
    /// configuration with default settings.
    /// </summary>
    public static ManagedContainerModuleConfiguration Disabled { get; } =
        Create(false, false);

    /// <summary>
    /// Every call uses the module's default resources and default values for all three settings;
    /// only the enabled and suspended flags vary.
    /// </summary>
    public static ManagedContainerModuleConfiguration Create(
        bool enabled,
        bool suspended = false
    )
    {
        // Setting values are written as invariant-culture digit strings, so GetRetentionDays can
        // parse them back regardless of the current culture.
        var configuration = new ManagedContainerModuleConfiguration(
            Definition.SchemaVersion,
            Definition.ModuleId,
            enabled,
            Definition.DefaultResources,
            [
                new(
                    RetentionDaysSettingKey,
                    DetailedRetentionDays.ToString(
                        CultureInfo.InvariantCulture
                    ),
                    false
                ),
                new(
                    StorageLimitMibSettingKey,
                    StorageLimitMib.ToString(CultureInfo.InvariantCulture),
                    false
                ),
                new(
                    ScrapeIntervalSecondsSettingKey,
                    ScrapeIntervalSeconds.ToString(
                        CultureInfo.InvariantCulture
                    ),
                    false
                )
            ],
            [],
            suspended
        );
        // Because validation runs here, the default constants must stay inside the ranges
        // Definition declares, for example the 30-day default within 1 to 365.
        ManagedContainerModuleValidation.EnsureValidConfiguration(
            Definition,
            configuration
        );
        return configuration;
    }

    /// <summary>
    /// Returns the retention setting as an integer; for example, a stored value of "30" yields 30.
    /// </summary>
    public static int GetRetentionDays(
        ManagedContainerModuleConfiguration configuration
    )
    {
        // Validation comes first, so the lookup below only runs on configurations that passed the
        // module's checks.
        ManagedContainerModuleValidation.EnsureValidConfiguration(
            Definition,
            configuration
        );
        // Single throws when the key is missing or repeated. NumberStyles.None accepts digits
        // only, so values such as "-5", " 30" or "1,000" throw a FormatException instead of being
        // parsed.
        return int.Parse(
            configuration.Settings.Single(item =>
                item.Key == RetentionDaysSettingKey
            ).Value,
            NumberStyles.None,
            CultureInfo.InvariantCulture
        );
    }

    /// <summary>
    /// Lets callers check a configuration they built or loaded themselves against this module's
    /// definition without going through Create.
    /// </summary>
    public static void EnsureValid(
        ManagedContainerModuleConfiguration configuration
    ) =>
        ManagedContainerModuleValidation.EnsureValidConfiguration(
            Definition,
            configuration
        );
}
