using System.Text;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Launches the engine's install operation with the configuration (and, when the request has
/// any, the backup and module secrets), observes and cancels it and reads its diagnostic log.
/// </summary>
public sealed class InstallationOperationService(IEngineTransport transport) : IInstallationOperationService
{
	/// <inheritdoc />
	public async Task StartAsync(InstallationOperationRequest request, CancellationToken cancellationToken = default)
	{
		// Serialize validates the configuration, its operation id included.
		EnginePayload configuration = EnginePayload.Base64Line(Encoding.UTF8.GetBytes(InstallationConfigurationJson.Serialize(request.Configuration)));
		EnginePayload engine = EnginePayload.Base64Line(ServerReadinessService.LoadEngine());
		byte[]? secrets = InstallationCompositionOperationService.BuildSecretsPayload(request.BackupSecrets, request.ModuleSecrets);
		EnginePayload? secretPayload = secrets is null ? null : EnginePayload.Base64Line(secrets, isSensitive: true);
		await transport.RunAsync(
			request.Connection,
			request.AcceptedHostKey,
			EngineRemoteCommandBuilder.BuildInstallationLaunch(request.OperationId, engine.Checksum, configuration.Checksum, secretPayload?.Checksum),
			secretPayload is null ? [engine, configuration] : [engine, configuration, secretPayload],
			InstallationOperationFailure.Launch,
			cancellationToken);
	}

	/// <summary>Stops the operation's unit and records the cancellation; no running unit is accepted.</summary>
	public Task CancelAsync(InstallationOperationRequest request, CancellationToken cancellationToken = default) =>
		transport.CancelAsync(request.Connection, request.AcceptedHostKey, request.OperationId, cancellationToken);

	/// <inheritdoc />
	public Task<string> ReadDiagnosticLogAsync(InstallationOperationRequest request, CancellationToken cancellationToken = default) =>
		transport.ReadDiagnosticLogAsync(request.Connection, request.AcceptedHostKey, request.OperationId, cancellationToken);

	/// <inheritdoc />
	public Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(InstallationOperationRequest request, long afterSequence, CancellationToken cancellationToken = default) =>
		transport.ObserveAsync(request.Connection, request.AcceptedHostKey, request.OperationId, afterSequence, cancellationToken);
}
