using System.Text;
using Selrevia.Core.Recovery;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Runs a restore as two background engine operations under one operation id, each with the
/// restore configuration and the secrets as payloads: restore-prepare (phases check_repository and
/// download_snapshot, then restore_prepared) and restore (verify_backup, restore_stack,
/// verify_stack and initial_backup when the restored installation backs up). A dry run passes
/// --dry-run: after verify_backup the engine only reports restore_plan {snapshotId, target,
/// fileCount, changedFiles} and changes nothing.
/// </summary>
public sealed class RestoreOperationService(IEngineTransport transport) : IRestoreOperationService
{
	private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

	/// <summary>
	/// Returns once the preparation emitted restore_prepared; operation_failed and
	/// operation_cancelled throw (Launch, Cancellation).
	/// </summary>
	public async Task PrepareRepositoryAsync(RestoreOperationRequest request, CancellationToken cancellationToken = default)
	{
		await LaunchAsync(request, prepare: true, cancellationToken);
		long cursor = 0;
		while (true)
		{
			foreach (InstallationOperationEvent item in await ObserveAsync(request, cursor, cancellationToken))
			{
				cursor = item.Sequence;
				switch (item.Type)
				{
					case "restore_prepared":
						return;
					case "operation_failed":
						throw new InstallationOperationException(InstallationOperationFailure.Launch);
					case "operation_cancelled":
						throw new InstallationOperationException(InstallationOperationFailure.Cancellation);
				}
			}

			await Task.Delay(PollInterval, cancellationToken);
		}
	}

	/// <inheritdoc />
	public Task StartAsync(RestoreOperationRequest request, CancellationToken cancellationToken = default) =>
		LaunchAsync(request, prepare: false, cancellationToken);

	/// <inheritdoc />
	public Task CancelAsync(RestoreOperationRequest request, CancellationToken cancellationToken = default) =>
		transport.CancelAsync(request.Connection, request.AcceptedHostKey, request.OperationId, cancellationToken);

	/// <inheritdoc />
	public Task<string> ReadDiagnosticLogAsync(RestoreOperationRequest request, CancellationToken cancellationToken = default) =>
		transport.ReadDiagnosticLogAsync(request.Connection, request.AcceptedHostKey, request.OperationId, cancellationToken);

	/// <inheritdoc />
	public Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(
		RestoreOperationRequest request,
		long afterSequence,
		CancellationToken cancellationToken = default) =>
		transport.ObserveAsync(request.Connection, request.AcceptedHostKey, request.OperationId, afterSequence, cancellationToken);

	private async Task LaunchAsync(RestoreOperationRequest request, bool prepare, CancellationToken cancellationToken)
	{
		EnginePayload engine = EnginePayload.Base64Line(ServerReadinessService.LoadEngine());
		EnginePayload configuration = EnginePayload.Base64Line(Encoding.UTF8.GetBytes(RestoreConfigurationJson.Serialize(request.Configuration)));
		EnginePayload secrets = EnginePayload.Base64Line(EngineOperationCommands.SerializeSecrets(request.Secrets), isSensitive: true);
		await transport.RunAsync(
			request.Connection,
			request.AcceptedHostKey,
			prepare
				? EngineRemoteCommandBuilder.BuildRestorePreparationLaunch(request.OperationId, engine.Checksum, configuration.Checksum, secrets.Checksum)
				: EngineRemoteCommandBuilder.BuildRestoreLaunch(request.OperationId, engine.Checksum, configuration.Checksum, secrets.Checksum, request.DryRun),
			[engine, configuration, secrets],
			InstallationOperationFailure.Launch,
			cancellationToken);
	}
}
