/*
 * Inspection runs synchronously and returns the parsed components and a restore point, while the
 * update and the rollback are only launched and are then followed with ObserveAsync and
 * ReadDiagnosticLogAsync. Inspection and update send the same configuration payload built from the
 * request and differ only in the launchInBackground flag. The rollback sends only the engine, with
 * the snapshot id passed to the command builder.
 */
using System.Text.Json;
using Selrevia.Core.Updates;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Inspects, applies and rolls back component updates through the engine. Inspection prints an
/// update_component event per component and update_inspection_completed {restorePoint}; the update
/// and the rollback run in the background and are observed like any operation. The update's
/// configuration payload is {schemaVersion, operationId, componentIds}.
/// </summary>
public sealed class InstallationUpdateOperationService(IEngineTransport transport) : IInstallationUpdateOperationService
{
	/// <inheritdoc />
	public async Task<InstallationUpdateInspectionResult> InspectAsync(InstallationUpdateOperationRequest request, CancellationToken cancellationToken = default)
	{
		// Built before the call because the command needs this payload's checksum, and the payload
		// itself is sent after the engine.
		EnginePayload configuration = Configuration(request);
		IReadOnlyList<InstallationOperationEvent> events = await transport.RunEngineVerbAsync(
			request.Connection,
			request.AcceptedHostKey,
			request.OperationId,
			checksum => EngineRemoteCommandBuilder.BuildUpdate(request.OperationId, checksum, configuration.Checksum, launchInBackground: false),
			"update_inspection_completed",
			cancellationToken,
			configuration);
		return EngineOperationCommands.Read(() =>
		{
			// The restore point comes from the last completed event; a missing restorePoint or
			// snapshotId, or a createdAt that is not a date, becomes a Protocol failure through
			// Read.
			JsonElement restorePoint = events.Last(item => item.Type == "update_inspection_completed").Data.GetProperty("restorePoint");
			return new InstallationUpdateInspectionResult(
				events.Where(item => item.Type == "update_component").Select(item => ReadComponent(item.Data)).ToArray(),
				new InstallationUpdateRestorePoint(restorePoint.Text("snapshotId"), restorePoint.GetProperty("createdAt").GetDateTimeOffset()));
		});
	}

	/// <inheritdoc />
	public async Task StartAsync(InstallationUpdateOperationRequest request, CancellationToken cancellationToken = default)
	{
		// Unlike inspection, the launch does not go through RunEngineVerbAsync, so the id is
		// validated here and no output is parsed; progress comes only from ObserveAsync.
		OperationIdValidation.Validate(request.OperationId);
		EnginePayload engine = EnginePayload.Base64Line(ServerReadinessService.LoadEngine());
		EnginePayload configuration = Configuration(request);
		await transport.RunAsync(
			request.Connection,
			request.AcceptedHostKey,
			EngineRemoteCommandBuilder.BuildUpdate(request.OperationId, engine.Checksum, configuration.Checksum, launchInBackground: true),
			[engine, configuration],
			InstallationOperationFailure.Launch,
			cancellationToken);
	}

	/// <inheritdoc />
	public async Task StartRollbackAsync(InstallationUpdateOperationRequest request, string snapshotId, CancellationToken cancellationToken = default)
	{
		OperationIdValidation.Validate(request.OperationId);
		// The snapshot id is passed to the command builder, so it is held to the same character
		// rule as operation ids.
		OperationIdValidation.Validate(snapshotId);
		EnginePayload engine = EnginePayload.Base64Line(ServerReadinessService.LoadEngine());
		await transport.RunAsync(
			request.Connection,
			request.AcceptedHostKey,
			EngineRemoteCommandBuilder.BuildUpdateRollback(request.OperationId, engine.Checksum, snapshotId),
			[engine],
			InstallationOperationFailure.Launch,
			cancellationToken);
	}

	/// <inheritdoc />
	public Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(InstallationUpdateOperationRequest request, long afterSequence, CancellationToken cancellationToken = default) =>
		transport.ObserveAsync(request.Connection, request.AcceptedHostKey, request.OperationId, afterSequence, cancellationToken);

	/// <inheritdoc />
	public Task<string> ReadDiagnosticLogAsync(InstallationUpdateOperationRequest request, CancellationToken cancellationToken = default) =>
		transport.ReadDiagnosticLogAsync(request.Connection, request.AcceptedHostKey, request.OperationId, cancellationToken);

	/// <summary>
	/// componentIds is written as the request holds it, so a null list is sent as JSON null.
	/// </summary>
	private static EnginePayload Configuration(InstallationUpdateOperationRequest request) =>
		EnginePayload.Base64Line(JsonSerializer.SerializeToUtf8Bytes(new
		{
			schemaVersion = 1,
			operationId = request.OperationId,
			componentIds = request.ComponentIds,
		}));

	/// <summary>
	/// Every field is required: a missing or null string, or an availability name that matches no
	/// ComponentUpdateAvailability member, throws, and Read in InspectAsync turns that into a
	/// Protocol failure.
	/// </summary>
	private static ComponentUpdateInfo ReadComponent(JsonElement data) => new(
		data.Text("componentId"),
		Enum.Parse<ComponentUpdateAvailability>(data.Text("availability"), ignoreCase: true),
		data.Text("currentVersion"),
		data.Text("targetVersion"),
		data.Text("currentImage"),
		data.Text("targetImage"),
		data.Text("currentDigest"),
		data.Text("targetDigest"),
		data.Text("detail"));
}
