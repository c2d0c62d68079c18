/*
 * Checks installation form values without any network access and reports problems as a list of
 * error keys such as "host_invalid". Each failing check adds one key, and an empty list means the
 * step is valid. IsValidHost is also used to check SFTP backup hosts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Selrevia.Core.Deployment;

/// <summary>
/// Side-effect-free form validation shared by the installation form and its tests.
/// </summary>
public static class InstallationValidation
{
    /// <summary>
    /// Validates the server step without performing network access.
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

    /// <summary>
    /// Validates the installation step without making DNS or registry queries.
    /// </summary>
    public static IReadOnlyList<string> ValidateInstallation(InstallationDraft draft)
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

    /// <summary>
    /// Accepts IPv4, IPv6 and dotted DNS host names. TLD validity is
    /// deliberately not enforced against any registry cache.
    /// </summary>
    public static bool IsValidHost(string value)
    {
        var normalized = value.Trim();
        if (IsStrictIpv4Address(normalized))
        {
            return true;
        }
        // Requiring a colon keeps IPAddress.TryParse from accepting short IPv4 forms such as
        // "10.1" at this point.
        if (normalized.Contains(':', StringComparison.Ordinal)
            && IPAddress.TryParse(normalized, out var address)
            && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            return true;
        }
        // A string of digits and dots that failed the strict IPv4 check, such as "1.2.3", is
        // rejected rather than treated as a DNS name.
        if (normalized.Length > 0 && normalized.All(character => char.IsDigit(character) || character == '.'))
        {
            return false;
        }
        return IsDnsName(normalized);
    }

    private static bool IsStrictIpv4Address(string value)
    {
        var octets = value.Split('.', StringSplitOptions.None);
        if (octets.Length != 4)
        {
            return false;
        }
        foreach (var octet in octets)
        {
            if (octet.Length == 0
                || octet.Length > 1 && octet[0] == '0'
                || !octet.All(char.IsAsciiDigit)
                || !byte.TryParse(octet, out _))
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

    private static bool IsDnsName(string value)
    {
        // A dot is required, so single-label names such as "localhost" are rejected.
        return !string.IsNullOrWhiteSpace(value)
            && Uri.CheckHostName(value) == UriHostNameType.Dns
            && value.Contains('.', StringComparison.Ordinal)
            && !value.Contains('/', StringComparison.Ordinal);
    }
}
