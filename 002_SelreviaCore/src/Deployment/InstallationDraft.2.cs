using System.Net;
using System.Net.Sockets;

namespace Selrevia.Core.Deployment;

/// <summary>
/// Mutable form state that is turned into a configuration. The defaults are port 22, UTC, backups
/// at "03:30", and retention of 7 days for all copies, 30 daily and 12 monthly.
/// </summary>
public sealed class InstallationDraft
{
    public string ProfileName { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int SshPort { get; set; } = 22;
    /// <summary>
    /// This property is read-only because Validate accepts only "root".
    /// </summary>
    public string User { get; } = "root";
    public string BaseDomain { get; set; } = string.Empty;
    public bool UsePubliclyTrustedCertificate { get; set; } = true;
    public string Timezone { get; set; } = "UTC";
    public string AcceptedHostFingerprint { get; set; } = string.Empty;
    public bool UseBackup { get; set; }
    public bool UseValkey { get; set; }
    public int ValkeyWorkerCount { get; set; } = 1;
    public Selrevia.Core.Containers.ManagedContainerModuleConfiguration Playwright { get; set; } = PlaywrightManagedContainerModule.Disabled;
    public Selrevia.Core.Containers
        .ManagedContainerModuleConfiguration Monitoring
    { get; set; } = MonitoringManagedContainerModule.Disabled;
    public Selrevia.Core.Containers.ManagedContainerModuleConfiguration Qdrant
    {
        get;
        set;
    } = QdrantManagedContainerModule.Disabled;
    public Selrevia.Core.Containers
        .ManagedContainerModuleConfiguration Docling
    { get; set; } = DoclingManagedContainerModule.Disabled;
    public Selrevia.Core.Containers
        .ManagedContainerModuleConfiguration Gotenberg
    { get; set; } = GotenbergManagedContainerModule.Disabled;
    public CaddyConfiguration Caddy { get; set; } = CaddyConfiguration.Default;
    public BackupRepository? BackupRepository { get; set; }
    public string BackupEndpoint { get; set; } = string.Empty;
    public string BackupBucket { get; set; } = string.Empty;
    public string BackupRegion { get; set; } = "us-east-1";
    public string BackupSchedule { get; set; } = "03:30";
    public int BackupAllCopiesRetentionDays { get; set; } = 7;
    public int BackupDailyRetention { get; set; } = 30;
    public int BackupMonthlyRetention { get; set; } = 12;

    public InstallationConfiguration CreateConfiguration(
        string operationId,
        string profileId)
    {
        // Always emits the newest schema version, so every section that version 14 requires must
        // be populated here.
        const int schemaVersion = 14;
        var target = new ServerTarget(
            Host.Trim(),
            SshPort,
            User,
            AcceptedHostFingerprint);
        var installation = new N8nInstallation(
            NormalizeDomain(BaseDomain),
            BuildN8nDomain(BaseDomain),
            null,
            Timezone.Trim(),
            ["n8n", "postgresql", "caddy"],
            UsePubliclyTrustedCertificate);
        // An explicitly set repository takes precedence over the S3 fields. The S3 fields are
        // trimmed, the endpoint loses trailing slashes, and the bucket loses slashes at both ends.
        var backupRepository = UseBackup
            ? BackupRepository ?? new S3BackupRepository(
                BackupEndpoint.Trim().TrimEnd('/'),
                BackupBucket.Trim().Trim('/'),
                BackupRegion.Trim())
            : null;
        var backup = new BackupConfiguration(
            UseBackup,
            backupRepository,
            BackupSchedule.Trim(),
            new BackupRetention(
                BackupAllCopiesRetentionDays,
                BackupDailyRetention,
                BackupMonthlyRetention));
        return new InstallationConfiguration(
            schemaVersion,
            operationId,
            profileId,
            target,
            installation,
            backup,
            new ValkeyConfiguration(
                UseValkey,
                ValkeyWorkerCount,
                5,
                false),
            Playwright,
            Monitoring,
            Qdrant,
            Caddy,
            Docling,
            Gotenberg);
    }

    public static string NormalizeDomain(string domain)
    {
        var trimmed = domain.Trim().TrimEnd('/');
        if (trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[8..];
        }
        else if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[7..];
        }
        return trimmed.TrimEnd('/');
    }

    public static string BuildN8nDomain(string baseDomain)
    {
        var trimmed = NormalizeDomain(baseDomain);
        // An empty or whitespace base domain yields an empty string instead of "n8n.", so the
        // Require check on Domain fails for it.
        return string.IsNullOrWhiteSpace(trimmed) ? string.Empty : $"n8n.{trimmed}";
    }
}

/// <summary>
/// Guards the lifecycle of an installation operation. Any transition not listed in CanMove throws,
/// and the state is left unchanged.
/// </summary>
public sealed class InstallationOperationCoordinationStateMachine
{
    public InstallationOperationCoordinationState State { get; private set; }

    public void PrepareResume() => MoveTo(
        InstallationOperationCoordinationState.ResumePending);
    public void BeginStart() => MoveTo(
        InstallationOperationCoordinationState.Starting);
    public void MarkRunning() => MoveTo(
        InstallationOperationCoordinationState.Running);
    public void MarkReconnecting() => MoveTo(
        InstallationOperationCoordinationState.Reconnecting);
    public void BeginCancellation() => MoveTo(
        InstallationOperationCoordinationState.Cancelling);

    /// <summary>
    /// Valid only while cancelling, and only back to Running or Reconnecting. This returns the
    /// operation to the state it was in before cancellation was requested.
    /// </summary>
    public void RestoreAfterCancellationFailure(
        InstallationOperationCoordinationState previous)
    {
        if (State != InstallationOperationCoordinationState.Cancelling ||
            previous is
                not InstallationOperationCoordinationState.Running
                and not InstallationOperationCoordinationState.Reconnecting)
        {
            throw new InvalidOperationException(
                $"Installation coordination cannot restore {previous} " +
                $"from {State}.");
        }
        State = previous;
    }

    public void MarkSucceeded() => MoveTo(
        InstallationOperationCoordinationState.Succeeded);
    public void MarkFailed() => MoveTo(
        InstallationOperationCoordinationState.Failed);
    public void MarkCancelled() => MoveTo(
        InstallationOperationCoordinationState.Cancelled);
    public void Reset() => MoveTo(
        InstallationOperationCoordinationState.Idle);

    private void MoveTo(
        InstallationOperationCoordinationState next)
    {
        if (!CanMove(State, next))
        {
            throw new InvalidOperationException(
                $"Installation coordination cannot move from {State} " +
                $"to {next}.");
        }
        State = next;
    }

    private static bool CanMove(
        InstallationOperationCoordinationState current,
        InstallationOperationCoordinationState next) => current switch
    {
        InstallationOperationCoordinationState.Idle =>
            next is InstallationOperationCoordinationState.ResumePending
                or InstallationOperationCoordinationState.Starting,
        InstallationOperationCoordinationState.ResumePending =>
            next is InstallationOperationCoordinationState.Idle
                or InstallationOperationCoordinationState.Starting,
        InstallationOperationCoordinationState.Starting =>
            next is InstallationOperationCoordinationState.Running
                or InstallationOperationCoordinationState.Failed,
        InstallationOperationCoordinationState.Running =>
            next is InstallationOperationCoordinationState
                .Reconnecting
                or InstallationOperationCoordinationState.Cancelling
                or InstallationOperationCoordinationState.Succeeded
                or InstallationOperationCoordinationState.Failed
                or InstallationOperationCoordinationState.Cancelled,
        InstallationOperationCoordinationState.Reconnecting =>
            next is InstallationOperationCoordinationState.Running
                or InstallationOperationCoordinationState.Cancelling
                or InstallationOperationCoordinationState.Succeeded
                or InstallationOperationCoordinationState.Failed
                or InstallationOperationCoordinationState.Cancelled,
        InstallationOperationCoordinationState.Cancelling =>
            next is InstallationOperationCoordinationState.Cancelled
                or InstallationOperationCoordinationState.Failed,
        InstallationOperationCoordinationState.Failed =>
            next is InstallationOperationCoordinationState.Idle
                or InstallationOperationCoordinationState.Starting
                or InstallationOperationCoordinationState
                    .ResumePending,
        InstallationOperationCoordinationState.Succeeded or InstallationOperationCoordinationState.Cancelled =>
            next is InstallationOperationCoordinationState.Idle,
        _ => false
    };
}

public static class InstallationValidation
{
    /// <summary>
    /// Returns error codes instead of throwing, so every problem with the draft is reported at
    /// once. An empty list means the draft is valid.
    /// </summary>
    public static IReadOnlyList<string> ValidateServer(InstallationDraft draft)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(draft.ProfileName))
        {
            errors.Add("profile_name_required");
        }
        if (!IsValidHost(draft.Host))
        {
            errors.Add("host_invalid");
        }
        if (draft.SshPort is < 1 or > 65535)
        {
            errors.Add("ssh_port_invalid");
        }
        return errors;
    }

    public static IReadOnlyList<string> ValidateInstallation(
        InstallationDraft draft)
    {
        var errors = new List<string>();
        if (!IsValidDomain(InstallationDraft.NormalizeDomain(draft.BaseDomain)))
        {
            errors.Add("domain_invalid");
        }
        if (string.IsNullOrWhiteSpace(draft.Timezone))
        {
            errors.Add("timezone_required");
        }
        return errors;
    }

    public static bool IsValidHost(string value)
    {
        var host = value.Trim();
        if (IsStrictIpv4Address(host))
        {
            return true;
        }
        if (host.Contains(':', StringComparison.Ordinal) &&
            System.Net.IPAddress.TryParse(host, out var address) &&
            address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            return true;
        }
        // Strings made up only of digits and dots that are not a strict IPv4 address are rejected,
        // so that malformed addresses are not accepted as DNS names.
        return host.Length > 0
            && host.All(character => char.IsDigit(character) || character == '.')
                ? false
                : IsDnsName(host);
    }

    private static bool IsStrictIpv4Address(string value)
    {
        var parts = value.Split('.');
        if (parts.Length != 4)
        {
            return false;
        }
        foreach (var part in parts)
        {
            if (part.Length == 0 ||
                (part.Length > 1 && part[0] == '0') ||
                !part.All(char.IsAsciiDigit) ||
                !byte.TryParse(part, out _))
            {
                return false;
            }
        }
        return true;
    }

    public static bool IsValidDomain(string value)
    {
        return IsDnsName(InstallationDraft.NormalizeDomain(value));
    }

    /// <summary>
    /// The name must be a valid DNS host containing at least one dot, so a bare single label such
    /// as "localhost" is rejected.
    /// </summary>
    private static bool IsDnsName(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && Uri.CheckHostName(value) == UriHostNameType.Dns
            && value.Contains('.', StringComparison.Ordinal)
            && !value.Contains('/', StringComparison.Ordinal);
    }
}
