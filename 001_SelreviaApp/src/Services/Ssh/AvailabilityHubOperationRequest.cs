using Selrevia.Core.Availability;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Request for an Availability Hub SSH operation.
/// </summary>
public sealed record AvailabilityHubOperationRequest(
	SshConnectionRequest Connection,
	SshHostKey AcceptedHostKey,
	AvailabilityHubConfiguration Configuration,
	AvailabilityHubSecrets Secrets);
