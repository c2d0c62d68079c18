/*
 * Converts an InstallationConfiguration to and from camel-cased, indented JSON and applies the
 * same rules on both sides, so a configuration is checked before it is written and again after
 * another process reads it. Validate first checks the schema version, the operation identity, the
 * target and the n8n domain. It then walks each module section in ascending schema order, where a
 * version either forbids a section, makes it optional or requires it, and it ends with the backup
 * section. IsValidRepository and its private helpers check S3 or SFTP repository details for
 * enabled backups, and IsValidRepository can also be called on its own.
 */
using System;
using System.Linq;
using System.Text.Json;
using Selrevia.Core.Containers;

namespace Selrevia.Core.Deployment;

/// <summary>
/// Serializes the single durable installation configuration handed from the
/// client to the worker.
/// </summary>
public static class InstallationConfigurationJson
{
    /// <summary>
    /// Serialize and Deserialize share these options, so both ends use the same property names.
    /// Case-insensitive matching is off, so a JSON property spelled in a different case from its
    /// camelCase name is not bound to that property.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        WriteIndented = true
    };

    /// <summary>
    /// Serializes the configuration using the schema consumed by both client
    /// and worker processes.
    /// </summary>
    public static string Serialize(InstallationConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Validation runs before serialization, so an invalid configuration throws
        // InvalidOperationException instead of producing JSON.
        Validate(configuration);
        return JsonSerializer.Serialize(configuration, Options);
    }

    /// <summary>
    /// Reads and validates an installation configuration received from another
    /// process.
    /// </summary>
    public static InstallationConfiguration Deserialize(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // A JSON literal null deserializes to null and is turned into a JsonException here;
        // malformed JSON already throws inside the serializer.
        var configuration = JsonSerializer.Deserialize<InstallationConfiguration>(json, Options)
            ?? throw new JsonException("Installation configuration is empty.");
        // Runs the same checks as Serialize, so data received from the other process is held to
        // the rules it was written under.
        Validate(configuration);
        return configuration;
    }

    /// <summary>
    /// Validates both the base installation and optional backup settings.
    /// </summary>
    public static void Validate(InstallationConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Accepted versions are 2 through 14, and 1, 15 or any other value is rejected. The checks
        // below depend on this number, so each section's presence is tied to the version that
        // introduced it.
        if (configuration.SchemaVersion != 2
            && configuration.SchemaVersion != 3
            && configuration.SchemaVersion != 4
            && configuration.SchemaVersion != 5
            && configuration.SchemaVersion != 6
            && configuration.SchemaVersion != 7
            && configuration.SchemaVersion != 8
            && configuration.SchemaVersion != 9
            && configuration.SchemaVersion != 10
            && configuration.SchemaVersion != 11
            && configuration.SchemaVersion != 12
            && configuration.SchemaVersion != 13
            && configuration.SchemaVersion != 14)
        {
            throw new InvalidOperationException(
                $"Unsupported installation schema version {configuration.SchemaVersion}.");
        }
        Require(configuration.OperationId, nameof(configuration.OperationId));
        // The identifier is limited to 128 characters made of ASCII letters, digits, underscore
        // and hyphen. For example "op_42-a" passes, while "op 42" and "op/42" fail.
        if (configuration.OperationId.Length > 128
            || configuration.OperationId.Any(
                character => !char.IsAsciiLetterOrDigit(character)
                             && character is not '_' and not '-'))
        {
            throw new InvalidOperationException(
                "The operation identifier contains unsupported characters.");
        }
        Require(configuration.ProfileId, nameof(configuration.ProfileId));
        // Target and Installation must be non-null before their members are read below. These two
        // checks throw ArgumentNullException rather than InvalidOperationException.
        ArgumentNullException.ThrowIfNull(configuration.Target);
        ArgumentNullException.ThrowIfNull(configuration.Installation);
        Require(configuration.Target.Host, nameof(configuration.Target.Host));
        Require(configuration.Target.User, nameof(configuration.Target.User));
        Require(configuration.Target.AcceptedHostFingerprint,
            nameof(configuration.Target.AcceptedHostFingerprint));
        Require(configuration.Installation.BaseDomain,
            nameof(configuration.Installation.BaseDomain));
        Require(configuration.Installation.Domain,
            nameof(configuration.Installation.Domain));
        Require(configuration.Installation.Timezone,
            nameof(configuration.Installation.Timezone));
        if (configuration.Target.SshPort is < 1 or > 65_535)
        {
            throw new InvalidOperationException("The SSH port must be between 1 and 65535.");
        }
        // The comparison is ordinal, so "Root" is rejected as well.
        if (!string.Equals(configuration.Target.User, "root", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The first installation schema requires the root user.");
        }
        var expectedDomain = InstallationDraft.BuildN8nDomain(
            configuration.Installation.BaseDomain);
        if (!string.Equals(configuration.Installation.Domain, expectedDomain, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The n8n domain does not match the base domain.");
        }
        CoreManagedContainerModules.EnsureValid(configuration.Installation);

        // Public certificates are allowed from version 5 on, so a version 2 to 4 configuration
        // with the flag set is rejected.
        if (configuration.SchemaVersion < 5 && configuration.Installation.PubliclyTrustedCertificate)
        {
            throw new InvalidOperationException(
                "Legacy installation schemas cannot request a public certificate.");
        }
        // Valkey settings are forbidden before version 6 and required from version 6 on.
        // Suspending Valkey is allowed only from version 9.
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
                ?? throw new InvalidOperationException("The installation schema requires Valkey settings.");
            ValkeyManagedContainerModule.EnsureValid(valkey);
            if (configuration.SchemaVersion < 9 && valkey.Suspended)
            {
                throw new InvalidOperationException(
                    "Legacy installation schemas cannot suspend Valkey.");
            }
        }
        // Playwright settings are forbidden before version 6, optional in exactly version 6, and
        // required from version 7 on.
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
                PlaywrightManagedContainerModule.EnsureValid(configuration.Playwright);
            }
        }
        else
        {
            PlaywrightManagedContainerModule.EnsureValid(
                configuration.Playwright
                ?? throw new InvalidOperationException(
                    "The installation schema requires Playwright settings."));
        }
        // Monitoring settings are forbidden before version 8 and required from version 8 on.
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
        // Caddy settings are forbidden before version 12 and required from version 12 on.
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
            // The inter-server domain is compared only when that feature is enabled, and case is
            // ignored, so "N8N.example.com" collides with "n8n.example.com".
            if (caddy.InterServerCommunication.Enabled
                && string.Equals(caddy.InterServerCommunication.Domain,
                    configuration.Installation.Domain,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The inter-server domain must differ from the n8n domain.");
            }
        }
        // Docling settings are forbidden before version 13 and required from version 13 on.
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
        // Gotenberg settings are forbidden before version 14 and required from version 14 on.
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
        // Version 2 has no backup section at all, so validation ends here; every later version
        // requires one.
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
        // The schedule string must pass IsValid. Version 3 also allows only a single start time,
        // while later versions accept as many times as the schedule policy parses.
        var times = BackupSchedulePolicy.Parse(backup.Schedule);
        if (!BackupSchedulePolicy.IsValid(backup.Schedule)
            || configuration.SchemaVersion == 3 && times.Count != 1)
        {
            throw new InvalidOperationException("The backup schedule contains an invalid start time.");
        }
        // Retention limits depend on the schema version and are delegated to
        // BackupRetentionPolicy.
        if (!BackupRetentionPolicy.IsValid(backup.Retention, configuration.SchemaVersion))
        {
            throw new InvalidOperationException("The backup retention policy is outside the supported range.");
        }
        // The repository must match the Enabled flag. An enabled backup needs a repository that
        // IsValidRepository accepts, and a disabled backup must carry none.
        if (backup.Enabled)
        {
            if (!IsValidRepository(backup.Repository
                ?? throw new InvalidOperationException("An enabled backup requires a repository.")))
            {
                throw new InvalidOperationException("The backup repository configuration is invalid.");
            }
        }
        else if (backup.Repository is not null)
        {
            throw new InvalidOperationException("A disabled backup cannot define a repository.");
        }
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only values and names the member in the message.
    /// </summary>
    private static void Require(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"{name} is required.");
        }
    }

    /// <summary>
    /// Determines whether a backup repository definition is complete enough for
    /// the server worker to configure restic safely.
    /// </summary>
    public static bool IsValidRepository(BackupRepository repository)
    {
        if (repository is S3BackupRepository s3)
        {
            return Uri.TryCreate(s3.Endpoint, UriKind.Absolute, out var endpoint)
                   && endpoint.Scheme == Uri.UriSchemeHttps
                   && string.IsNullOrEmpty(endpoint.UserInfo)
                   && !string.IsNullOrWhiteSpace(s3.Bucket)
                   && s3.Bucket.All(character => char.IsAsciiLetterOrDigit(character)
                       || character is '-' or '.')
                   && !string.IsNullOrWhiteSpace(s3.Region);
        }
        // Anything that is not S3 must be SFTP, so other subtypes and null return false. The
        // Synology profile is allowed only in Tailscale network mode. The host key algorithm and
        // fingerprint must be given together or both left blank, and when they are given the
        // fingerprint must be in SHA256 form.
        return repository is SftpBackupRepository sftp
               && sftp.Profile is "synology" or "other"
               && InstallationValidation.IsValidHost(sftp.Host)
               && sftp.Port is >= 1 and <= 65_535
               && IsSafeSftpUser(sftp.User)
               && IsSafeAbsoluteSftpPath(sftp.Path)
               && sftp.NetworkMode is "tailscale" or "direct"
               && (sftp.Profile != "synology" || sftp.NetworkMode == "tailscale")
               && (string.IsNullOrWhiteSpace(sftp.HostKeyAlgorithm)
                   == string.IsNullOrWhiteSpace(sftp.AcceptedHostFingerprint))
               && (string.IsNullOrWhiteSpace(sftp.HostKeyAlgorithm)
                   || IsValidSshFingerprint(sftp.AcceptedHostFingerprint));
    }

    /// <summary>
    /// Accepts up to 64 characters made of ASCII letters, digits, hyphens, dots or underscores.
    /// </summary>
    private static bool IsSafeSftpUser(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
               && value.Length <= 64
               && value.All(character => char.IsAsciiLetterOrDigit(character)
                   || character is '-' or '.' or '_');
    }

    /// <summary>
    /// Requires an absolute path of at most 1024 characters with no NUL, CR or LF and no "." or
    /// ".." segment. "/volume1/backup" passes and "/volume1/../etc" fails, while "/a//b" passes
    /// because empty segments are dropped before the check.
    /// </summary>
    private static bool IsSafeAbsoluteSftpPath(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
               && value.Length <= 1024
               && value.StartsWith('/')
               && !value.Contains('\0')
               && !value.Contains('\r')
               && !value.Contains('\n')
               && !value.Split('/', StringSplitOptions.RemoveEmptyEntries)
                   .Any(segment => segment is "." or "..");
    }

    /// <summary>
    /// A length over 7 guarantees at least one character after the seven-character "SHA256:"
    /// prefix. The rest may use base64 and base64url characters, so for example "SHA256:abc+/="
    /// passes.
    /// </summary>
    private static bool IsValidSshFingerprint(string? value)
    {
        return value is not null
               && value.Length is > 7 and <= 256
               && value.StartsWith("SHA256:", StringComparison.Ordinal)
               && value[7..].All(character => char.IsAsciiLetterOrDigit(character)
                   || character is '+' or '/' or '=' or '-' or '_');
    }
}
