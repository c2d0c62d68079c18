/*
 * Defines the PostgreSQL, n8n and Caddy module definitions once, in the static constructor, and
 * turns an N8nInstallation into one configuration per module. ToManagedConfigurations checks the
 * component list first. It then builds each configuration from its definition's schema version, id
 * and default resources, plus settings taken from the installation. Finally it validates every
 * configuration against the definition with the same module id. EnsureValid runs that same path
 * only for its exceptions. The setting keys used on both sides are the constants declared here.
 */
using System.Linq;
using Selrevia.Core.Containers;

namespace Selrevia.Core.Deployment;

/// <summary>
/// Declares the core managed container modules that make up the n8n production runtime.
/// </summary>
public static partial class CoreManagedContainerModules
{
    public const string PostgreSqlModuleId = "core.postgresql";
    public const string N8nModuleId = "core.n8n";
    public const string CaddyModuleId = "core.caddy";
    public const string PostgreSqlImageReference = "postgres:17-alpine";
    public const string PostgreSqlVersionPrefix = "17";
    public const string N8nImageReference = "docker.n8n.io/n8nio/n8n:stable";
    /// <summary>
    /// The n8n task-runner supporting image is given this same prefix, and its reference is tagged
    /// 2 to match.
    /// </summary>
    public const string N8nVersionPrefix = "2";
    public const string N8nRunnerImageReference = "n8nio/runners:2";
    public const string CaddyImageReference = "caddy:2-alpine";
    public const string CaddyVersionPrefix = "2";
    /// <summary>
    /// Stamped on all three definitions and copied into each configuration by CreateConfiguration.
    /// </summary>
    private const int SchemaVersion = 1;
    /// <summary>
    /// Each key is used both in a setting definition and in the matching value
    /// ToManagedConfigurations supplies, so changing one here keeps them aligned. The domain key
    /// serves both n8n and Caddy.
    /// </summary>
    private const string DomainSettingKey = "domain";
    private const string TimezoneSettingKey = "timezone";
    private const string CertificateModeSettingKey = "certificate-mode";

    /// <summary>
    /// Assigned only in the static constructor; Definitions lists them in the order PostgreSQL,
    /// n8n, Caddy.
    /// </summary>
    public static ManagedContainerModuleDefinition PostgreSqlDefinition { get; }
    public static ManagedContainerModuleDefinition N8nDefinition { get; }
    public static ManagedContainerModuleDefinition CaddyDefinition { get; }
    public static IReadOnlyList<ManagedContainerModuleDefinition> Definitions { get; }

    public static IReadOnlyList<ManagedContainerModuleConfiguration> ToManagedConfigurations(N8nInstallation installation)
    {
        ArgumentNullException.ThrowIfNull(installation);
        // The component check runs before any configuration is built, so a wrong list throws
        // InvalidOperationException without reaching module validation.
        ValidateComponentList(installation.Components);
        // Built in the same order as Definitions. PubliclyTrustedCertificate true becomes
        // "production" and false becomes "staging", the only two choices the Caddy definition
        // declares. PostgreSQL gets no settings.
        var configurations = new[]
        {
            CreateConfiguration(PostgreSqlDefinition),
            CreateConfiguration(N8nDefinition,
            [
                new ManagedContainerSettingValue(DomainSettingKey, installation.Domain),
                new ManagedContainerSettingValue(TimezoneSettingKey, installation.Timezone)
            ]),
            CreateConfiguration(CaddyDefinition,
            [
                new ManagedContainerSettingValue(DomainSettingKey, installation.Domain),
                new ManagedContainerSettingValue(CertificateModeSettingKey,
                    installation.PubliclyTrustedCertificate ? "production" : "staging")
            ])
        };
        // Single finds exactly one definition per module id, which holds because the three ids
        // differ. A validation failure propagates to the caller and stops at the first bad
        // configuration.
        foreach (var configuration in configurations)
            ManagedContainerModuleValidation.EnsureValidConfiguration(Definitions.Single(item => item.ModuleId == configuration.ModuleId), configuration);
        return configurations;
    }

    /// <summary>
    /// Serves as a pure check: the configurations are built and validated, then discarded.
    /// </summary>
    public static void EnsureValid(N8nInstallation installation) => ToManagedConfigurations(installation);

    /// <summary>
    /// Omitted settings become an empty list. Every configuration gets the definition's schema
    /// version, id and default resources, the fixed true flag, and no environment variables.
    /// </summary>
    private static ManagedContainerModuleConfiguration CreateConfiguration(
        ManagedContainerModuleDefinition definition,
        IReadOnlyList<ManagedContainerSettingValue>? settings = null) =>
        new(definition.SchemaVersion, definition.ModuleId, true,
            definition.DefaultResources,
            settings ?? Array.Empty<ManagedContainerSettingValue>(),
            Array.Empty<ManagedContainerEnvironmentVariable>());

    /// <summary>
    /// A fresh ordinal set is made per call, so names match only with exact case (TZ, not tz). It
    /// is used once, for the n8n definition.
    /// </summary>
    private static IReadOnlySet<string> CreateN8nReservedEnvironmentVariables() =>
        new HashSet<string>(StringComparer.Ordinal)
        {
            "DB_TYPE", "DB_POSTGRESDB_HOST", "DB_POSTGRESDB_PORT",
            "DB_POSTGRESDB_DATABASE", "DB_POSTGRESDB_USER", "DB_POSTGRESDB_PASSWORD",
            "N8N_ENCRYPTION_KEY", "N8N_HOST", "N8N_PROTOCOL", "N8N_PORT",
            "WEBHOOK_URL", "N8N_WEBHOOK_URL", "N8N_PROXY_HOPS", "GENERIC_TIMEZONE", "TZ",
            "N8N_ENFORCE_SETTINGS_FILE_PERMISSIONS", "N8N_RUNNERS_MODE", "N8N_RUNNERS_AUTH_TOKEN",
            "N8N_RUNNERS_BROKER_LISTEN_ADDRESS", "N8N_RUNNERS_TASK_TIMEOUT",
            "N8N_UNVERIFIED_PACKAGES_ENABLED", "N8N_COMPRESSION_NODE_MAX_DECOMPRESSED_SIZE_BYTES",
            "N8N_COMPRESSION_NODE_MAX_ZIP_ENTRIES", "N8N_DEFAULT_BINARY_DATA_MODE", "EXECUTIONS_MODE",
            "QUEUE_BULL_PREFIX", "QUEUE_BULL_REDIS_HOST", "QUEUE_BULL_REDIS_PORT",
            "QUEUE_BULL_REDIS_PASSWORD", "QUEUE_HEALTH_CHECK_ACTIVE", "OFFLOAD_MANUAL_EXECUTIONS_TO_WORKERS"
        };

    /// <summary>
    /// An installation runs exactly n8n, PostgreSQL and Caddy, each once and in any order.
    /// </summary>
    private static void ValidateComponentList(IReadOnlyList<string>? components)
    {
        // Sorting before the comparison makes order irrelevant, while the count check and exact
        // sorted match reject null, duplicates such as n8n twice, missing entries and other
        // casing. For example, postgresql, caddy, n8n sorts to caddy, n8n, postgresql and passes.
        if (components is null
            || components.Count != 3
            || !components.Order(StringComparer.Ordinal).SequenceEqual(["caddy", "n8n", "postgresql"], StringComparer.Ordinal))
        {
            throw new InvalidOperationException("The installation components must be n8n, postgresql and caddy.");
        }
    }

    /// <summary>
    /// Runs once before the static properties are first read. An exception in any definition
    /// constructor leaves the type unusable.
    /// </summary>
    static CoreManagedContainerModules()
    {
        // The health check connects as selrevia_admin to the postgres database, so that role and
        // database must exist in the container.
        PostgreSqlDefinition = new ManagedContainerModuleDefinition(PostgreSqlModuleId, SchemaVersion,
            new ManagedContainerRuntimeDefinition("postgres",
                new ManagedContainerImagePolicy(PostgreSqlImageReference, false, PostgreSqlVersionPrefix, false),
                ["default"], [5432]),
            new ManagedContainerResourceLimits(0, 1024, 64),
            [],
            new HashSet<string>(StringComparer.Ordinal) { "POSTGRES_DB", "POSTGRES_USER", "POSTGRES_PASSWORD", "N8N_POSTGRES_PASSWORD" },
            [new ManagedContainerHealthCheckDefinition("ready", ManagedContainerHealthCheckKind.Command,
                "pg_isready -U selrevia_admin -d postgres")],
            new ManagedContainerLifecycleDefinition(ManagedContainerBackupDisposition.OnlineData, [], []),
            "InstallComponentPostgreSqlTitle", "InstallComponentPostgreSqlDescription",
            ManagedContainerModuleRole.Core, 100);
        // n8n listens on 5678 and 5679 and is health-checked on 5678 over loopback. Its domain and
        // timezone settings bind to N8N_HOST and GENERIC_TIMEZONE, names that also appear in its
        // reserved variable set. Its lifecycle entry names the PostgreSQL module id.
        N8nDefinition = new ManagedContainerModuleDefinition(N8nModuleId, SchemaVersion,
            new ManagedContainerRuntimeDefinition("n8n",
                new ManagedContainerImagePolicy(N8nImageReference, false, N8nVersionPrefix, false), ["default"],
                [5678, 5679],
                SupportingImages:
                [
                    new ManagedContainerSupportingImage("task-runner", new ManagedContainerImagePolicy(
                        N8nRunnerImageReference, false, N8nVersionPrefix, true))
                ]),
            new ManagedContainerResourceLimits(0, 1024, 64),
            [
                new ManagedContainerSettingDefinition(DomainSettingKey, ManagedContainerSettingKind.Text, true,
                    new ManagedContainerSettingBinding(ManagedContainerSettingBindingKind.EnvironmentVariable, "N8N_HOST"),
                    null, null, null, null, "InstallTestDomainLabel"),
                new ManagedContainerSettingDefinition(TimezoneSettingKey, ManagedContainerSettingKind.Text, true,
                    new ManagedContainerSettingBinding(ManagedContainerSettingBindingKind.EnvironmentVariable, "GENERIC_TIMEZONE"),
                    null, null, null, null, "InstallTimezoneLabel")
            ],
            CreateN8nReservedEnvironmentVariables(),
            [new ManagedContainerHealthCheckDefinition("healthz", ManagedContainerHealthCheckKind.Http,
                "http://127.0.0.1:5678/healthz")],
            new ManagedContainerLifecycleDefinition(ManagedContainerBackupDisposition.Reconstructible,
                [PostgreSqlModuleId], []),
            "InstallComponentN8nTitle", "InstallComponentN8nDescription",
            ManagedContainerModuleRole.Core, 100);
        // Caddy takes ports 80 and 443 and reads domain and certificate mode through Caddyfile
        // bindings. It checks health through a public https URL with a {domain} placeholder,
        // passing 15 as an extra argument. Its reserved set is empty, and its lifecycle entry
        // names the n8n module id.
        CaddyDefinition = new ManagedContainerModuleDefinition(CaddyModuleId, SchemaVersion,
            new ManagedContainerRuntimeDefinition("caddy",
                new ManagedContainerImagePolicy(CaddyImageReference, false, CaddyVersionPrefix, false), ["default"],
                [80, 443]),
            new ManagedContainerResourceLimits(0, 128, 64),
            [
                new ManagedContainerSettingDefinition(DomainSettingKey, ManagedContainerSettingKind.Text, true,
                    new ManagedContainerSettingBinding(ManagedContainerSettingBindingKind.ConfigurationFile,
                        "Caddyfile.domain"), null, null, null, null, "InstallTestDomainLabel"),
                new ManagedContainerSettingDefinition(CertificateModeSettingKey, ManagedContainerSettingKind.Choice,
                    true, new ManagedContainerSettingBinding(ManagedContainerSettingBindingKind.ConfigurationFile,
                        "Caddyfile.certificateMode"), null, null, null, ["production", "staging"],
                    "InstallInstallationCertificateLabel")
            ],
            new HashSet<string>(StringComparer.Ordinal),
            [new ManagedContainerHealthCheckDefinition("public-healthz", ManagedContainerHealthCheckKind.Http,
                "https://{domain}/healthz", 15)],
            new ManagedContainerLifecycleDefinition(ManagedContainerBackupDisposition.Reconstructible, [N8nModuleId], []),
            "InstallComponentCaddyTitle", "InstallComponentCaddyDescription",
            ManagedContainerModuleRole.Core, 100);
        // Assigned last, after all three definitions exist, so the list holds no null entries.
        Definitions =
        [
            PostgreSqlDefinition, N8nDefinition, CaddyDefinition
        ];
    }
}
