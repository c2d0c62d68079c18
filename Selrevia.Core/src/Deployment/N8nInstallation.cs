using System.Collections.Generic;

namespace Selrevia.Core.Deployment;

/// <summary>
/// Desired state of a managed n8n installation: identity, the opted-in n8n components,
/// and how the edge TLS certificate is issued.
/// </summary>
public sealed record N8nInstallation
{
    /// <summary>Creates a new <see cref="N8nInstallation"/>; publicly trusted certificate defaults to <see langword="false"/>.</summary>
    public N8nInstallation(string BaseDomain, string Domain, string CertificateEmail, string Timezone, IReadOnlyList<string> Components, bool PubliclyTrustedCertificate = false)
    {
        // BaseDomain and Domain are stored independently; nothing here enforces that Domain is
        // derived from BaseDomain, so callers must keep the two consistent.
        this.BaseDomain = BaseDomain;
        this.Domain = Domain;
        this.CertificateEmail = CertificateEmail;
        this.Timezone = Timezone;
        // The constructor takes a non-null list, but the property is nullable, so a deserialised
        // or with-expression copy may still carry null; readers should treat null like an empty
        // list.
        this.Components = Components;
        // Defaults to false when omitted, so older callers and envelopes without the flag keep the
        // non-public certificate behaviour.
        this.PubliclyTrustedCertificate = PubliclyTrustedCertificate;
    }

    /// <summary>The registrable base domain from which the Domain is derived.</summary>
    public string BaseDomain { get; init; }

    /// <summary>Fully-qualified DNS name of the installation.</summary>
    public string Domain { get; init; }
    /// <summary>Email address used for certificate-issuance notifications.</summary>
    public string CertificateEmail { get; init; }
    /// <summary>IANA time-zone identifier (for example <c>Europe/Amsterdam</c> or <c>UTC</c>).</summary>
    public string Timezone { get; init; }
    /// <summary>
    /// Optional add-on components the operator opted into.
    /// </summary>
    public IReadOnlyList<string>? Components { get; init; }

    /// <summary>
    /// Whether the edge certificate is publicly trusted; defaults to <see langword="false"/>.
    /// </summary>
    public bool PubliclyTrustedCertificate { get; init; }

    /// <summary>
    /// Deconstructs the record into its constructor parts.
    /// </summary>
    public void Deconstruct(out string BaseDomain, out string Domain, out string CertificateEmail, out string Timezone, out IReadOnlyList<string>? Components, out bool PubliclyTrustedCertificate)
    {
        BaseDomain = this.BaseDomain;
        Domain = this.Domain;
        CertificateEmail = this.CertificateEmail;
        Timezone = this.Timezone;
        // Passes the list reference through unchanged, which may be null as described on the
        // property.
        Components = this.Components;
        PubliclyTrustedCertificate = this.PubliclyTrustedCertificate;
    }
}
