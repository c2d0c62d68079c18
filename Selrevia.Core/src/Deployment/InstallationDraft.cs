using System;
using Selrevia.Core.Containers;

namespace Selrevia.Core.Deployment;

/// <summary>
/// Mutable client-side state containing all values collected by the admin
/// installation dialog before the immutable configuration is submitted to a
/// hosted worker.
/// </summary>
public sealed class InstallationDraft
{
    public string ProfileName { get; set; } = string.Empty;

    public string Host { get; set; } = string.Empty;

    public int SshPort { get; set; } = 22;

    /// <summary>
    /// Fixed to root with no setter, because Validate rejects any other user.
    /// </summary>
    public string User { get; } = "root";

    public string BaseDomain { get; set; } = string.Empty;

    public bool UsePubliclyTrustedCertificate { get; set; } = true;

    public string Timezone { get; set; } = "UTC";

    public string AcceptedHostFingerprint { get; set; } = string.Empty;

    public bool UseBackup { get; set; }

    public bool UseValkey { get; set; }

    public int ValkeyWorkerCount { get; set; } = 1;

    public ManagedContainerModuleConfiguration Playwright { get; set; }
        = PlaywrightManagedContainerModule.Disabled;

    public ManagedContainerModuleConfiguration Monitoring { get; set; }
        = MonitoringManagedContainerModule.Disabled;

    public ManagedContainerModuleConfiguration Qdrant { get; set; }
        = QdrantManagedContainerModule.Disabled;

    public ManagedContainerModuleConfiguration Docling { get; set; }
        = DoclingManagedContainerModule.Disabled;

    public ManagedContainerModuleConfiguration Gotenberg { get; set; }
        = GotenbergManagedContainerModule.Disabled;

    public CaddyConfiguration Caddy { get; set; }
        = CaddyConfiguration.Default;

    public string BackupEndpoint { get; set; } = string.Empty;

    public string BackupBucket { get; set; } = string.Empty;

    public string BackupRegion { get; set; } = "us-east-1";

    /// <summary>
    /// When set, this repository takes precedence over the S3 endpoint, bucket and region fields.
    /// </summary>
    public BackupRepository? BackupRepository { get; set; }

    public string BackupSchedule { get; set; } = "03:30";

    public int BackupAllCopiesRetentionDays { get; set; } = 7;

    public int BackupDailyRetention { get; set; } = 30;

    public int BackupMonthlyRetention { get; set; } = 12;

    /// <summary>
    /// Converts the currently validated form values into an immutable
    /// installation configuration for one submitted operation.
    /// </summary>
    public InstallationConfiguration CreateConfiguration(string operationId, string profileId)
    {
        // The newest version Validate accepts. Valkey, Playwright, Monitoring, Caddy, Docling,
        // Gotenberg and backup must therefore all be non-null.
        const int SchemaVersion = InstallationConfiguration.CurrentSchemaVersion;
        var target = new ServerTarget(Host.Trim(), SshPort, User, AcceptedHostFingerprint);
        // Both domains are derived from the same normalization, which keeps them consistent with
        // the domain rule in Validate.
        var installation = new N8nInstallation(
            NormalizeDomain(BaseDomain),
            BuildN8nDomain(BaseDomain),
            null,
            Timezone.Trim(),
            new[] { "n8n", "postgresql", "caddy" },
            UsePubliclyTrustedCertificate);
        // A disabled backup gets a null repository, because Validate refuses a repository on a
        // disabled backup.
        var backup = new BackupConfiguration(
            UseBackup,
            UseBackup
                ? BackupRepository
                    ?? new S3BackupRepository(
                        BackupEndpoint.Trim().TrimEnd('/'),
                        BackupBucket.Trim().Trim('/'),
                        BackupRegion.Trim())
                : null,
            BackupSchedule.Trim(),
            new BackupRetention(
                BackupAllCopiesRetentionDays,
                BackupDailyRetention,
                BackupMonthlyRetention));
        return new InstallationConfiguration(
            SchemaVersion,
            operationId,
            profileId,
            target,
            installation,
            backup,
            new ValkeyConfiguration(UseValkey, ValkeyWorkerCount, 5, false),
            Playwright,
            Monitoring,
            Qdrant,
            Caddy,
            Docling,
            Gotenberg);
    }

    /// <summary>
    /// Normalizes a domain entered by the operator without otherwise changing
    /// host names or allowing URL paths into the deployment model.
    /// </summary>
    public static string NormalizeDomain(string domain)
    {
        var normalized = domain.Trim().TrimEnd('/');
        if (normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[8..];
        }
        else if (normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[7..];
        }
        return normalized.TrimEnd('/');
    }

    /// <summary>
    /// Builds the fixed-purpose n8n hostname below the parent domain.
    /// </summary>
    public static string BuildN8nDomain(string baseDomain)
    {
        var normalized = NormalizeDomain(baseDomain);
        // A blank base domain yields an empty string rather than a bare "n8n." prefix.
        return string.IsNullOrWhiteSpace(normalized) ? string.Empty : $"n8n.{normalized}";
    }
}
