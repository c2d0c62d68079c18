/*
 * Starts a backup through the engine transport and polls its progress events. StartAsync checks
 * the operation id and comment, then sends the backup command with the engine and the encoded
 * comment as payloads. ObserveAsync sends an observe command and parses the events after a given
 * sequence, turning parse errors into Protocol failures. Both calls go through RunTransportAsync,
 * which applies one shared timeout and rethrows transport errors as installation errors tagged
 * with the failure kind the caller chose.
 */
using System.Text;
using System.Text.Json;
using Selrevia.App.Validation;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Starts and observes the remote backup operation without coupling view models to transport details.
/// </summary>
public sealed class ManualBackupOperationService(IEngineTransport transport) : IManualBackupOperationService
{
	/// <summary>
	/// The limit applies to each single transport call, both start and observe, not to the whole
	/// backup.
	/// </summary>
	private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(45);
	private readonly IEngineTransport _transport = transport;

	/// <inheritdoc />
	public async Task StartAsync(
		ManualBackupOperationRequest request,
		CancellationToken cancellationToken = default)
	{
		ValidateOperationId(request.OperationId);
		// A null comment is checked as an empty string, while Normalize still receives the
		// original value.
		if (!BackupCommentValidation.IsValid(request.Comment ?? string.Empty))
		{
			throw new FormatException("Invalid backup comment.");
		}

		var engine = EnginePayload.Base64Line(ServerReadinessService.LoadEngine());
		// The comment travels as a payload, UTF-8 encoded, and never appears in the command text.
		var commentPayload = EnginePayload.Base64Line(Encoding.UTF8.GetBytes(BackupCommentValidation.Normalize(request.Comment)), true);
		// The command carries only the engine checksum, and the engine bytes follow as the first
		// payload.
		await RunTransportAsync(
				request,
				EngineRemoteCommandBuilder.BuildBackup(
					request.OperationId,
					engine.Checksum,
					"backup",
					null,
					request.IncludeQdrantData),
				[engine, commentPayload],
				InstallationOperationFailure.Launch,
				cancellationToken);
	}

	/// <inheritdoc />
	public async Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(
		ManualBackupOperationRequest request,
		long afterSequence,
		CancellationToken cancellationToken = default)
	{
		ValidateOperationId(request.OperationId);
		// A negative sequence is rejected before any transport call is made.
		if (afterSequence < 0)
		{
			throw new ArgumentOutOfRangeException(nameof(afterSequence));
		}

		var result = await RunTransportAsync(
				request,
				EngineRemoteCommandBuilder.BuildObserve(request.OperationId, afterSequence),
				[],
				InstallationOperationFailure.Observation,
				cancellationToken);

		try
		{
			return InstallationOperationProtocolParser.Parse(result.StandardOutput, request.OperationId, afterSequence);
		}
		catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException)
		{
			throw new InstallationOperationException(InstallationOperationFailure.Protocol, exception);
		}
	}

	private async Task<EngineTransportResult> RunTransportAsync(
		ManualBackupOperationRequest request,
		string commandText,
		IReadOnlyList<EnginePayload> payloads,
		InstallationOperationFailure commandFailure,
		CancellationToken cancellationToken)
	{
		try
		{
			return await _transport.ExecuteAsync(
					new EngineTransportRequest(request.Connection, request.AcceptedHostKey, commandText, CommandTimeout, payloads),
					cancellationToken);
		}
		catch (EngineTransportException exception)
		{
			// The failure kind comes from the caller: Launch for StartAsync and Observation for
			// ObserveAsync.
			throw exception.ToInstallationException(commandFailure);
		}
	}

	private static void ValidateOperationId(string operationId) => OperationIdValidation.Validate(operationId);
}
