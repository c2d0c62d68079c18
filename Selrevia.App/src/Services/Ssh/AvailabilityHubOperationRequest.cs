using Selrevia.Core.Availability;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Request for an Availability Hub SSH operation. PausedTargetIds names the targets of
/// Configuration.Targets (by InstallationId) that the hub keeps but does not check; the hub reports
/// them with status Paused. Null or empty: every target is checked.
/// </summary>
public sealed record AvailabilityHubOperationRequest(
	SshConnectionRequest Connection,
	SshHostKey AcceptedHostKey,
	AvailabilityHubConfiguration Configuration,
	AvailabilityHubSecrets Secrets,
	IReadOnlyList<string>? PausedTargetIds = null);
