namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Lists, makes, verifies and deletes an installation's backups as background engine operations
/// (backup-list, backup, backup-verify, backup-delete) and follows their events: backup_snapshot
/// {id, time, hostname, sizeBytes, fileCount, tags}, backup_completed, backup_verified and
/// backup_deleted {snapshotId}.
/// </summary>
public sealed class BackupManagementOperationService(IEngineTransport transport) : IBackupManagementOperationService
{
	/// <inheritdoc />
	public async Task StartAsync(BackupManagementOperationRequest request, CancellationToken cancellationToken = default)
	{
		OperationIdValidation.Validate(request.OperationId);
		EnginePayload engine = EnginePayload.Base64Line(ServerReadinessService.LoadEngine());
		// The launcher always reads a comment line after the engine; these actions send an empty one.
		await transport.RunAsync(
			request.Connection,
			request.AcceptedHostKey,
			EngineRemoteCommandBuilder.BuildBackupManagement(request, engine.Checksum),
			[engine, EnginePayload.Base64Line([], isSensitive: true)],
			InstallationOperationFailure.Launch,
			cancellationToken);
	}

	/// <inheritdoc />
	public Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(
		BackupManagementOperationRequest request,
		long afterSequence,
		CancellationToken cancellationToken = default) =>
		transport.ObserveAsync(request.Connection, request.AcceptedHostKey, request.OperationId, afterSequence, cancellationToken);

	/// <inheritdoc />
	public Task<string> ReadDiagnosticLogAsync(BackupManagementOperationRequest request, CancellationToken cancellationToken = default) =>
		transport.ReadDiagnosticLogAsync(request.Connection, request.AcceptedHostKey, request.OperationId, cancellationToken);
}
