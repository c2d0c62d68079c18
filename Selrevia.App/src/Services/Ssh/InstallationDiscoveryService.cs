/*
 * Runs discover as one synchronous engine call and turns every discovery_result event into a
 * DiscoveredInstallation built from the saved configuration that the event carries.
 */
using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Runs the engine's discover verb: a discovery_result event {configuration} per installation
/// found (the configuration its install saved), then discovery_completed.
/// </summary>
public sealed class InstallationDiscoveryService(IEngineTransport transport) : IInstallationDiscoveryService
{
	/// <inheritdoc />
	public async Task<InstallationDiscoveryResult> DiscoverAsync(
		string operationId,
		SshConnectionRequest connection,
		SshHostKey acceptedHostKey,
		CancellationToken cancellationToken = default)
	{
		// The helper validates the id and sends only the engine; output without
		// discovery_completed is a Protocol failure, so even an empty result needs the completed
		// event.
		IReadOnlyList<InstallationOperationEvent> events = await transport.RunEngineVerbAsync(
			connection,
			acceptedHostKey,
			operationId,
			checksum => EngineRemoteCommandBuilder.BuildDiscovery(operationId, checksum),
			"discovery_completed",
			cancellationToken);
		// A discovery_result without a configuration property throws KeyNotFoundException, which
		// Read turns into a Protocol failure; the repository stays null when the configuration has
		// no Backup.
		return EngineOperationCommands.Read(() => new InstallationDiscoveryResult(
			events.Where(item => item.Type == "discovery_result")
				.Select(item => InstallationConfigurationJson.Deserialize(item.Data.GetProperty("configuration").GetRawText()))
				.Select(configuration => new DiscoveredInstallation(
					configuration.ProfileId,
					configuration.Installation.BaseDomain,
					configuration.Installation.Domain,
					configuration,
					configuration.Backup?.Repository))
				.ToArray()));
	}
}
