using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selrevia.Core.Deployment;

/// <summary>
/// Serializes and validates installation configurations. Both directions run the same validation,
/// so an invalid configuration is never written out and never accepted back in.
/// </summary>
public static class InstallationConfigurationJson
{
    /// <summary>
    /// Property names are camelCase and matched case-sensitively, so a document whose keys differ
    /// only in casing does not bind to these properties.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        WriteIndented = true
    };

    public static string Serialize(InstallationConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Validation runs before serialization so that a rejected configuration produces no JSON
        // at all.
        Validate(configuration);
        return JsonSerializer.Serialize(configuration, Options);
    }

    public static InstallationConfiguration Deserialize(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // The literal JSON null deserializes to null instead of throwing, so it is turned into a
        // JsonException here.
        var configuration = JsonSerializer.Deserialize<InstallationConfiguration>(json, Options)
            ?? throw new JsonException("Installation configuration is empty.");
        Validate(configuration);
        return configuration;
    }

    public static void Validate(InstallationConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Only schema versions 2 through 14 are accepted. Every later check branches on this
        // number, so adding a version means reviewing each gate below.
        if (configuration.SchemaVersion is not 2 and not 3 and not 4
            and not 5 and not 6 and not 7 and not 8 and not 9 and not 10
            and not 11 and not 12 and not 13 and not 14)
        {
            throw new InvalidOperationException(
                $"Unsupported installation schema version {configuration.SchemaVersion}.");
        }
        Require(configuration.OperationId, nameof(configuration.OperationId));
        // The identifier is limited to 128 ASCII letters, digits, underscores and hyphens.
        if (configuration.OperationId.Length > 128 ||
            configuration.OperationId.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character is not '_' and not '-'))
        {
            throw new InvalidOperationException("The operation identifier contains unsupported characters.");
        }
        Require(configuration.ProfileId, nameof(configuration.ProfileId));
        ArgumentNullException.ThrowIfNull(configuration.Target);
        ArgumentNullException.ThrowIfNull(configuration.Installation);
        Require(configuration.Target.Host, nameof(configuration.Target.Host));
        Require(configuration.Target.User, nameof(configuration.Target.User));
        Require(configuration.Target.AcceptedHostFingerprint, nameof(configuration.Target.AcceptedHostFingerprint));
        Require(configuration.Installation.BaseDomain, nameof(configuration.Installation.BaseDomain));
        Require(configuration.Installation.Domain, nameof(configuration.Installation.Domain));
        Require(configuration.Installation.Timezone, nameof(configuration.Installation.Timezone));
        if (configuration.Target.SshPort is < 1 or > 65535)
        {
            throw new InvalidOperationException("The SSH port must be between 1 and 65535.");
        }
        // Every accepted schema version requires the root user. InstallationDraft.User is fixed to
        // "root" to match this.
        if (!string.Equals(configuration.Target.User, "root", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The first installation schema requires the root user.");
        }
        var expectedDomain = InstallationDraft.BuildN8nDomain(configuration.Installation.BaseDomain);
        if (!string.Equals(configuration.Installation.Domain, expectedDomain, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The n8n domain does not match the base domain.");
        }
        CoreManagedContainerModules
            .EnsureValid(configuration.Installation);
        // Public certificates are only allowed from version 5 onward.
        if (configuration.SchemaVersion < 5 &&
            configuration.Installation.PubliclyTrustedCertificate)
        {
            throw new InvalidOperationException(
                "Legacy installation schemas cannot request a public certificate.");
        }
        // Each optional section follows the same pattern. It must be absent before the version
        // that introduced it and present from that version on. Valkey starts at 6, and suspending
        // it only from 9.
        if (configuration.SchemaVersion < 6)
        {
            if (configuration.Valkey is not null)
            {
                throw new InvalidOperationException(
                    "Legacy installation schemas cannot define Valkey settings.");
            }
        }
        else
        {
            var valkey = configuration.Valkey
                ?? throw new InvalidOperationException(
                    "The installation schema requires Valkey settings.");
            ValkeyManagedContainerModule.EnsureValid(valkey);
            if (configuration.SchemaVersion < 9 && valkey.Suspended)
            {
                throw new InvalidOperationException(
                    "Legacy installation schemas cannot suspend Valkey.");
            }
        }
        if (configuration.SchemaVersion < 6)
        {
            if (configuration.Playwright is not null)
            {
                throw new InvalidOperationException(
                    "Legacy installation schemas cannot define Playwright settings.");
            }
        }
        else if (configuration.SchemaVersion == 6)
        {
            if (configuration.Playwright is not null)
            {
                PlaywrightManagedContainerModule
                    .EnsureValid(configuration.Playwright);
            }
        }
        else
        {
            PlaywrightManagedContainerModule
                .EnsureValid(configuration.Playwright
                    ?? throw new InvalidOperationException(
                        "The installation schema requires Playwright settings."));
        }
        if (configuration.SchemaVersion < 8)
        {
            if (configuration.Monitoring is not null)
            {
                throw new InvalidOperationException(
                    "Legacy installation schemas cannot define monitoring settings.");
            }
        }
        else
        {
            MonitoringManagedContainerModule.EnsureValid(
                configuration.Monitoring
                ?? throw new InvalidOperationException(
                    "The installation schema requires monitoring settings."));
        }
        if (configuration.SchemaVersion < 12)
        {
            if (configuration.Caddy is not null)
            {
                throw new InvalidOperationException(
                    "Legacy installation schemas cannot define Caddy settings.");
            }
        }
        else
        {
            var caddy = configuration.Caddy
                ?? throw new InvalidOperationException(
                    "The installation schema requires Caddy settings.");
            InstallationCompositionConfigurationJson.ValidateCaddy(caddy);
            // The inter-server domain is compared case-insensitively, because host names are.
            // "N8N.example.com" therefore clashes with "n8n.example.com".
            if (caddy.InterServerCommunication.Enabled &&
                string.Equals(
                    caddy.InterServerCommunication.Domain,
                    configuration.Installation.Domain,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The inter-server domain must differ from the n8n domain.");
            }
        }
        if (configuration.SchemaVersion < 13)
        {
            if (configuration.Docling is not null)
            {
                throw new InvalidOperationException(
                    "Legacy installation schemas cannot define Docling settings.");
            }
        }
        else
        {
            DoclingManagedContainerModule.EnsureValid(
                configuration.Docling
                ?? throw new InvalidOperationException(
                    "The installation schema requires Docling settings."));
        }
        if (configuration.SchemaVersion < 14)
        {
            if (configuration.Gotenberg is not null)
            {
                throw new InvalidOperationException(
                    "Legacy installation schemas cannot define Gotenberg settings.");
            }
        }
        else
        {
            GotenbergManagedContainerModule.EnsureValid(
                configuration.Gotenberg
                ?? throw new InvalidOperationException(
                    "The installation schema requires Gotenberg settings."));
        }
        // Version 2 has no backup section. It returns early here, so all backup checks below apply
        // only to version 3 and later.
        if (configuration.SchemaVersion == 2)
        {
            if (configuration.Backup is not null)
            {
                throw new InvalidOperationException(
                    "Installation schema version 2 cannot define backup settings.");
            }
            return;
        }
        var backup = configuration.Backup
            ?? throw new InvalidOperationException("The installation schema requires backup settings.");
        // Version 3 allows only a single start time. Later versions may parse more than one
        // schedule entry from the same string.
        var schedules = BackupSchedulePolicy.Parse(backup.Schedule);
        if (!BackupSchedulePolicy.IsValid(backup.Schedule) ||
            (configuration.SchemaVersion == 3 && schedules.Count != 1))
        {
            throw new InvalidOperationException("The backup schedule contains an invalid start time.");
        }
        // The allowed retention range depends on the schema version, so the version is passed
        // along with the retention values.
        if (!BackupRetentionPolicy.IsValid(backup.Retention, configuration.SchemaVersion))
        {
            throw new InvalidOperationException(
                "The backup retention policy is outside the supported range.");
        }
        // A repository is required when backup is enabled and must be absent when it is disabled.
        if (backup.Enabled)
        {
            if (!IsValidRepository(backup.Repository ?? throw new InvalidOperationException(
                    "An enabled backup requires a repository.")))
            {
                throw new InvalidOperationException("The backup repository configuration is invalid.");
            }
        }
        else if (backup.Repository is not null)
        {
            throw new InvalidOperationException("A disabled backup cannot define a repository.");
        }
    }

    private static void Require(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"{name} is required.");
        }
    }

    /// <summary>
    /// Any repository type other than S3 or SFTP is rejected.
    /// </summary>
    public static bool IsValidRepository(BackupRepository repository)
    {
        return repository switch
        {
            S3BackupRepository s3 =>
                Uri.TryCreate(s3.Endpoint, UriKind.Absolute, out var endpoint)
                && endpoint.Scheme == Uri.UriSchemeHttps
                && string.IsNullOrEmpty(endpoint.UserInfo)
                && !string.IsNullOrWhiteSpace(s3.Bucket)
                && s3.Bucket.All(character =>
                    char.IsAsciiLetterOrDigit(character) || character is '-' or '.')
                && !string.IsNullOrWhiteSpace(s3.Region),
            SftpBackupRepository sftp =>
                sftp.Profile is "synology" or "other"
                && InstallationValidation.IsValidHost(sftp.Host)
                && sftp.Port is >= 1 and <= 65535
                && IsSafeSftpUser(sftp.User)
                && IsSafeAbsoluteSftpPath(sftp.Path)
                && sftp.NetworkMode is "tailscale" or "direct"
                && (sftp.Profile != "synology" || sftp.NetworkMode == "tailscale")
                && (string.IsNullOrWhiteSpace(sftp.HostKeyAlgorithm) &&
                    string.IsNullOrWhiteSpace(sftp.AcceptedHostFingerprint) ||
                    !string.IsNullOrWhiteSpace(sftp.HostKeyAlgorithm) &&
                    IsValidSshFingerprint(sftp.AcceptedHostFingerprint)),
            _ => false
        };
    }

    private static bool IsSafeSftpUser(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Length <= 64
            && value.All(character =>
                char.IsAsciiLetterOrDigit(character)
                || character is '-' or '.' or '_');
    }

    /// <summary>
    /// The path must be absolute, with no NUL or line-break characters and no "." or ".." segments.
    /// Empty segments such as "//" are ignored by this check.
    /// </summary>
    private static bool IsSafeAbsoluteSftpPath(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Length <= 1024
            && value.StartsWith("/", StringComparison.Ordinal)
            && !value.Contains('\0')
            && !value.Contains('\r')
            && !value.Contains('\n')
            && !value.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Any(segment => segment is "." or "..");
    }

    private static bool IsValidSshFingerprint(string? value)
    {
        // The length must exceed 7 characters, so that something follows the 7-character "SHA256:"
        // prefix.
        if (value is null || value.Length is <= 7 or > 256)
        {
            return false;
        }
        const string prefix = "SHA256:";
        return value.StartsWith(prefix, StringComparison.Ordinal) &&
            value[prefix.Length..].All(character =>
                char.IsAsciiLetterOrDigit(character)
                || character is '+' or '/' or '=' or '_' or '-');
    }
}
