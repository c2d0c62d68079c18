namespace Selrevia.Core.Deployment;

/// <summary>
/// Caddy settings of an installation; InstallationCompositionConfigurationJson.ValidateCaddy holds
/// the rules.
/// </summary>
public sealed record CaddyConfiguration(CaddyInterServerCommunication InterServerCommunication)
{
    /// <summary>Inter-server communication switched off, with no endpoint and no authorities.</summary>
    public static CaddyConfiguration Default { get; } = new(new CaddyInterServerCommunication(false, null, null, []));
}

/// <summary>
/// A webhook endpoint on its own domain that only clients with a certificate from one of the
/// trusted authorities may call.
/// </summary>
public sealed record CaddyInterServerCommunication(
    bool Enabled,
    string? Domain,
    string? WebhookPath,
    IReadOnlyList<CaddyTrustedClientCertificateAuthority> TrustedClientCertificateAuthorities);

/// <summary>
/// A trusted client certificate authority; State is "active" or "transition", and only a
/// transition authority may carry a retire time.
/// </summary>
public sealed record CaddyTrustedClientCertificateAuthority(
    string Id,
    string CertificatePem,
    string Sha256Fingerprint,
    string State,
    DateTimeOffset? RetireAfterUtc = null);
