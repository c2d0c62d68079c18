/*
 * Converts installation composition configurations to and from indented camel-case JSON and checks
 * them against one set of rules. Serialize validates before writing. Deserialize reads a document
 * and upgrades one with an older schema version by filling missing module sections with disabled
 * defaults and replacing its Caddy section. It then stamps the current version and runs the same
 * Validate. Validate checks the identifier and requires every module section, passing each module
 * to its own EnsureValid and Caddy to ValidateCaddy, then finishes with the backup schedule,
 * retention and repository rules.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Selrevia.Core.Deployment;

public static class InstallationCompositionConfigurationJson
{
    /// <summary>
    /// Property names must match camel case exactly; with case-insensitive matching off, a key such
    /// as SchemaVersion instead of schemaVersion is ignored and its property keeps its default.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        WriteIndented = true,
    };

    public static string Serialize(InstallationCompositionConfiguration configuration)
    {
        // Validating first means an invalid configuration throws instead of being written out.
        Validate(configuration);
        return JsonSerializer.Serialize(configuration, Options);
    }

    public static InstallationCompositionConfiguration Deserialize(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // A JSON null literal deserializes to null, which is turned into a JsonException here.
        var configuration = JsonSerializer.Deserialize<InstallationCompositionConfiguration>(json, Options)
            ?? throw new JsonException("Composition configuration is empty.");

        // Each upgrade step below applies only within its version range and, except for Caddy,
        // only when the section is absent; a version 5 document missing Qdrant, Docling and
        // Gotenberg gets all three as disabled defaults.
        if (configuration.SchemaVersion == 1 && configuration.Valkey is null)
        {
            configuration = configuration with { Valkey = ValkeyConfiguration.Disabled };
        }

        if (configuration.SchemaVersion is >= 1 and <= 2 && configuration.Playwright is null)
        {
            configuration = configuration with { Playwright = PlaywrightManagedContainerModule.Disabled };
        }

        if (configuration.SchemaVersion is >= 1 and <= 3 && configuration.Monitoring is null)
        {
            configuration = configuration with { Monitoring = MonitoringManagedContainerModule.Disabled };
        }

        if (configuration.SchemaVersion is >= 1 and <= 6 && configuration.Qdrant is null)
        {
            configuration = configuration with { Qdrant = QdrantManagedContainerModule.Disabled };
        }

        // Unlike the other steps, this replaces any Caddy section a version 1 to 7 document
        // carries, not only a missing one.
        if (configuration.SchemaVersion is >= 1 and <= 7)
        {
            configuration = configuration with { Caddy = CaddyConfiguration.Default };
        }

        if (configuration.SchemaVersion is >= 1 and <= 8 && configuration.Docling is null)
        {
            configuration = configuration with
            {
                Docling = DoclingManagedContainerModule.Disabled,
            };
        }

        if (configuration.SchemaVersion is >= 1 and <= 9 && configuration.Gotenberg is null)
        {
            configuration = configuration with
            {
                Gotenberg = GotenbergManagedContainerModule.Disabled,
            };
        }

        // A version of zero, a negative version or one above the current version is left
        // unchanged, so the Validate call below rejects it.
        if (configuration.SchemaVersion is >= 1 and < InstallationCompositionConfiguration.CurrentSchemaVersion)
        {
            configuration = configuration with { SchemaVersion = InstallationCompositionConfiguration.CurrentSchemaVersion };
        }

        Validate(configuration);

        return configuration;
    }

    public static void Validate(InstallationCompositionConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        if (configuration.SchemaVersion != InstallationCompositionConfiguration.CurrentSchemaVersion)
        {
            throw new InvalidOperationException(
                "Unsupported composition configuration version.");
        }

        // The identifier must be 1 to 128 ASCII letters, digits, underscores or hyphens;
        // "site_01-a" passes and "site 01" fails on the space.
        if (string.IsNullOrWhiteSpace(configuration.InstallationId)
            || configuration.InstallationId.Length > 128
            || configuration.InstallationId.Any(static character =>
                !char.IsAsciiLetterOrDigit(character)
                && character is not '_' and not '-'))
        {
            throw new InvalidOperationException(
                "The installation identifier is invalid.");
        }

        // Null sections are rejected here before the module checks below dereference them.
        ArgumentNullException.ThrowIfNull(configuration.Backup);
        ArgumentNullException.ThrowIfNull(configuration.Valkey);
        ArgumentNullException.ThrowIfNull(configuration.Playwright);
        ArgumentNullException.ThrowIfNull(configuration.Monitoring);
        ArgumentNullException.ThrowIfNull(configuration.Qdrant);
        ArgumentNullException.ThrowIfNull(configuration.Docling);
        ArgumentNullException.ThrowIfNull(configuration.Gotenberg);
        ArgumentNullException.ThrowIfNull(configuration.Caddy);
        ValkeyManagedContainerModule.EnsureValid(configuration.Valkey);
        PlaywrightManagedContainerModule.EnsureValid(configuration.Playwright);
        MonitoringManagedContainerModule.EnsureValid(configuration.Monitoring);
        QdrantManagedContainerModule.EnsureValid(configuration.Qdrant);
        DoclingManagedContainerModule.EnsureValid(configuration.Docling);
        GotenbergManagedContainerModule.EnsureValid(configuration.Gotenberg);
        ValidateCaddy(configuration.Caddy);

        if (!BackupSchedulePolicy.IsValid(configuration.Backup.Schedule)
            || !BackupRetentionPolicy.IsValid(configuration.Backup.Retention, InstallationConfiguration.CurrentSchemaVersion))
        {
            throw new InvalidOperationException(
                "The backup schedule or retention policy is invalid.");
        }

        // A disabled backup must have no repository; an enabled one must have a repository that
        // InstallationConfigurationJson.IsValidRepository accepts.
        if (!configuration.Backup.Enabled)
        {
            if (configuration.Backup.Repository is not null)
            {
                throw new InvalidOperationException(
                    "A disabled backup cannot define a repository.");
            }

            return;
        }

        if (!InstallationConfigurationJson.IsValidRepository(
            configuration.Backup.Repository
            ?? throw new InvalidOperationException(
                "An enabled backup requires a repository.")))
        {
            throw new InvalidOperationException(
                "The backup repository configuration is invalid.");
        }
    }

    /// <summary>
    /// Checks the trusted client CA list as a whole, then each entry's format and fingerprint, then
    /// that the endpoint fields agree with the Enabled flag.
    /// </summary>
    internal static void ValidateCaddy(CaddyConfiguration caddy)
    {
        ArgumentNullException.ThrowIfNull(caddy.InterServerCommunication);

        var interServer = caddy.InterServerCommunication;
        var authorities = interServer.TrustedClientCertificateAuthorities;
        ArgumentNullException.ThrowIfNull(authorities);
        // Allows at most two authorities with distinct ids and case-insensitively distinct
        // fingerprints, exactly one active when the list is non-empty, and at most one in
        // transition; one active plus one transition passes, two active fails.
        if (authorities.Count > 2
            || authorities.Select(static item => item.Id).Distinct(StringComparer.Ordinal).Count() != authorities.Count
            || authorities.Select(static item => item.Sha256Fingerprint).Distinct(StringComparer.OrdinalIgnoreCase).Count() != authorities.Count
            || authorities.Count(static item => string.Equals(item.State, "active", StringComparison.Ordinal))
                != (authorities.Count == 0 ? 0 : 1)
            || authorities.Count(static item => string.Equals(item.State, "transition", StringComparison.Ordinal)) > 1)
        {
            throw new InvalidOperationException(
                "The trusted client certificate authorities are invalid.");
        }

        foreach (var authority in authorities)
        {
            ArgumentNullException.ThrowIfNull(authority);
            // Because && binds tighter than ||, the last clause rejects only an active authority
            // that has a RetireAfterUtc value.
            if (string.IsNullOrWhiteSpace(authority.Id)
                || authority.Id.Length > 64
                || authority.Id.Any(static character =>
                    !char.IsAsciiLetterOrDigit(character)
                    && character is not '_' and not '-')
                || !authority.CertificatePem.StartsWith(
                    "-----BEGIN CERTIFICATE-----",
                    StringComparison.Ordinal)
                || !authority.CertificatePem.TrimEnd().EndsWith(
                    "-----END CERTIFICATE-----",
                    StringComparison.Ordinal)
                || authority.CertificatePem.Length > 16384
                || authority.Sha256Fingerprint.Length != 64
                || authority.Sha256Fingerprint.Any(static character =>
                    !char.IsAsciiHexDigit(character))
                || authority.State is not ("active" or "transition")
                || authority.State == "active"
                && authority.RetireAfterUtc is not null)
            {
                throw new InvalidOperationException(
                    "A trusted client certificate authority is invalid.");
            }

            // Parsing the PEM and hashing its DER bytes confirms the stated fingerprint belongs to
            // this certificate; parse errors surface as InvalidOperationException like the other
            // checks.
            try
            {
                using var certificate = X509Certificate2.CreateFromPem(
                    authority.CertificatePem.AsSpan());
                // Convert.ToHexString yields uppercase hex, so the ignore-case comparison also
                // accepts a lowercase fingerprint.
                var actual = Convert.ToHexString(
                    SHA256.HashData(certificate.RawData));
                if (!string.Equals(
                    actual,
                    authority.Sha256Fingerprint,
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "A trusted client CA fingerprint does not match its certificate.");
                }
            }
            catch (CryptographicException exception)
            {
                throw new InvalidOperationException(
                    "A trusted client CA certificate is invalid.",
                    exception);
            }
        }

        // When disabled, domain, webhook path and authorities must all be empty.
        if (!interServer.Enabled)
        {
            if (interServer.Domain is not null
                || interServer.WebhookPath is not null
                || authorities.Count != 0)
            {
                throw new InvalidOperationException(
                    "Disabled inter-server communication cannot expose an endpoint.");
            }

            return;
        }

        // When enabled, a valid domain, a valid webhook path and at least one authority are all
        // required.
        if (!IsValidDomain(interServer.Domain)
            || !IsValidWebhookPath(interServer.WebhookPath)
            || authorities.Count == 0)
        {
            throw new InvalidOperationException(
                "Inter-server communication requires a domain, exact n8n webhook path, and trusted client CA.");
        }
    }

    /// <summary>
    /// Accepts paths such as "/webhook/orders": at most 200 characters, something after the prefix,
    /// and no "..", '?', '#', '*' or whitespace.
    /// </summary>
    private static bool IsValidWebhookPath(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Length <= 200
            && value.StartsWith(
                "/webhook/",
                StringComparison.Ordinal)
            && value.Length > "/webhook/".Length
            && !value.Contains("..", StringComparison.Ordinal)
            && !value.Contains('?', StringComparison.Ordinal)
            && !value.Contains('#', StringComparison.Ordinal)
            && !value.Contains('*', StringComparison.Ordinal)
            && !value.Any(char.IsWhiteSpace);
    }

    /// <summary>
    /// Requires at least two dot-separated labels of 1 to 63 ASCII letters, digits or hyphens, each
    /// starting and ending with a letter or digit; "api.example.com" passes, while "localhost",
    /// "a..com", "-a.com" and a trailing dot fail.
    /// </summary>
    private static bool IsValidDomain(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > 253
            || value.EndsWith(".", StringComparison.Ordinal))
        {
            return false;
        }

        var labels = value.Split('.');
        return labels.Length >= 2
            && labels.All(static label =>
                label.Length is >= 1 and <= 63
                && char.IsAsciiLetterOrDigit(label[0])
                && char.IsAsciiLetterOrDigit(label[^1])
                && label.All(character => char.IsAsciiLetterOrDigit(character) || character == '-'));
    }
}
