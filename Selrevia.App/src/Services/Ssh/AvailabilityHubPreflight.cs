/*
 * Immutable records carry a hub preflight request (SSH connection, accepted host key,
 * configuration) and its result, which lists per-check outcomes and an overall disposition.
 */
using System.Text.Json.Serialization;
using Selrevia.Core.Availability;

namespace Selrevia.App.Services.Ssh;

public sealed record AvailabilityHubPreflightRequest(
    SshConnectionRequest Connection,
    SshHostKey AcceptedHostKey,
    AvailabilityHubPreflightConfiguration Configuration);

public sealed record AvailabilityHubPreflightCheck(
    string Id,
    string Status,
    string Detail);

public sealed record AvailabilityHubPreflightResult(
    int ProtocolVersion,
    string EngineVersion,
    string Disposition,
    DateTimeOffset ObservedAt,
    IReadOnlyList<AvailabilityHubPreflightCheck> Checks,
    string? ExistingHubId = null)
{
    /// <summary>
    /// Ordinal comparison is case-sensitive, so a disposition of "Ready" or "READY" yields false.
    /// </summary>
    public bool Ready => string.Equals(Disposition, "ready", StringComparison.Ordinal);
}
