using System.Text.Json;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// The engine commands that the backup, restore and operation-action services share: one call
/// through the transport with its failures mapped, observation polls, the diagnostic log and the
/// synchronous three-payload inspections.
/// </summary>
internal static class EngineOperationCommands
{
	/// <summary>The exit code of a synchronous verb that reported operation_failed {code, message}.</summary>
	private static readonly IReadOnlySet<int> FailedExitCode = new HashSet<int> { 1 };
	private static readonly TimeSpan InspectionTimeout = TimeSpan.FromMinutes(5);
	private static readonly JsonSerializerOptions SecretsOptions = new(JsonSerializerDefaults.Web);

	/// <summary>The secrets as the engine reads them: camelCase JSON.</summary>
	public static byte[] SerializeSecrets(BackupSecrets secrets) => JsonSerializer.SerializeToUtf8Bytes(secrets, SecretsOptions);

	/// <summary>
	/// Runs one command; a transport failure becomes an InstallationOperationException, a failed
	/// remote command the given failure.
	/// </summary>
	public static async Task<EngineTransportResult> RunAsync(
		IEngineTransport transport,
		SshConnectionRequest connection,
		SshHostKey acceptedHostKey,
		string commandText,
		IReadOnlyList<EnginePayload> payloads,
		InstallationOperationFailure failure,
		TimeSpan timeout,
		CancellationToken cancellationToken,
		IReadOnlySet<int>? acceptedExitCodes = null)
	{
		try
		{
			return await transport.ExecuteAsync(
				new EngineTransportRequest(connection, acceptedHostKey, commandText, timeout, payloads, acceptedExitCodes),
				cancellationToken);
		}
		catch (EngineTransportException exception)
		{
			throw exception.ToInstallationException(failure);
		}
	}

	/// <summary>Parses event lines; malformed output is a Protocol failure.</summary>
	public static IReadOnlyList<InstallationOperationEvent> Parse(string output, string operationId, long afterSequence)
	{
		try
		{
			return InstallationOperationProtocolParser.Parse(output, operationId, afterSequence);
		}
		catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException)
		{
			throw new InstallationOperationException(InstallationOperationFailure.Protocol, exception);
		}
	}

	/// <summary>Reads the operation's events after the given sequence (zero: all).</summary>
	public static async Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(
		IEngineTransport transport,
		SshConnectionRequest connection,
		SshHostKey acceptedHostKey,
		string operationId,
		long afterSequence,
		TimeSpan timeout,
		CancellationToken cancellationToken)
	{
		OperationIdValidation.Validate(operationId);
		ArgumentOutOfRangeException.ThrowIfNegative(afterSequence);
		EngineTransportResult result = await RunAsync(
			transport,
			connection,
			acceptedHostKey,
			EngineRemoteCommandBuilder.BuildObserve(operationId, afterSequence),
			[],
			InstallationOperationFailure.Observation,
			timeout,
			cancellationToken);
		return Parse(result.StandardOutput, operationId, afterSequence);
	}

	/// <summary>The operation's state and engine log as the server prints them.</summary>
	public static async Task<string> ReadDiagnosticLogAsync(
		IEngineTransport transport,
		SshConnectionRequest connection,
		SshHostKey acceptedHostKey,
		string operationId,
		TimeSpan timeout,
		CancellationToken cancellationToken)
	{
		OperationIdValidation.Validate(operationId);
		EngineTransportResult result = await RunAsync(
			transport,
			connection,
			acceptedHostKey,
			EngineRemoteCommandBuilder.BuildDiagnosticLog(operationId),
			[],
			InstallationOperationFailure.Observation,
			timeout,
			cancellationToken);
		return result.StandardOutput;
	}

	/// <summary>
	/// Runs `machine &lt;action&gt;` with the engine, the configuration and the secrets as the three
	/// payloads and returns its events, which must include completedType. Failures become
	/// fail(failure, inner): operation_failed the failure its code names ("snapshot_missing" is
	/// SnapshotMissing), a transport failure the like-named one (connection, login and timeout
	/// Connection), malformed output Protocol, anything else Execution.
	/// </summary>
	public static async Task<IReadOnlyList<InstallationOperationEvent>> InspectAsync<TFailure>(
		IEngineTransport transport,
		SshConnectionRequest connection,
		SshHostKey acceptedHostKey,
		string operationId,
		string action,
		byte[] configuration,
		BackupSecrets secrets,
		string completedType,
		Func<TFailure, Exception?, Exception> fail,
		CancellationToken cancellationToken)
		where TFailure : struct, Enum
	{
		OperationIdValidation.Validate(operationId);
		EnginePayload engine = EnginePayload.Base64Line(ServerReadinessService.LoadEngine());
		EnginePayload configurationPayload = EnginePayload.Base64Line(configuration);
		EnginePayload secretsPayload = EnginePayload.Base64Line(SerializeSecrets(secrets), isSensitive: true);
		EngineTransportResult result;
		try
		{
			result = await transport.ExecuteAsync(
				new EngineTransportRequest(
					connection,
					acceptedHostKey,
					EngineRemoteCommandBuilder.BuildThreePayloadInspection(
						$"/tmp/selrevia-{action}-{operationId}",
						operationId,
						engine.Checksum,
						configurationPayload.Checksum,
						secretsPayload.Checksum,
						action),
					InspectionTimeout,
					[engine, configurationPayload, secretsPayload],
					FailedExitCode),
				cancellationToken);
		}
		catch (EngineTransportException exception)
		{
			throw fail(Failure<TFailure>(exception.Failure switch
			{
				EngineTransportFailure.RemoteExecution => null,
				EngineTransportFailure.HostKeyChanged or EngineTransportFailure.Transfer or EngineTransportFailure.Checksum => exception.Failure.ToString(),
				_ => "Connection",
			}), exception);
		}

		IReadOnlyList<InstallationOperationEvent> events;
		try
		{
			events = InstallationOperationProtocolParser.Parse(result.StandardOutput, operationId, 0);
		}
		catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException)
		{
			throw fail(Failure<TFailure>("Protocol"), exception);
		}

		if (events.FirstOrDefault(item => item.Type == "operation_failed") is { } failed)
		{
			throw fail(Failure<TFailure>(failed.Data.TryGetProperty("code", out JsonElement code) ? code.GetString() : null), null);
		}

		return result.ExitCode == 0 && events.Any(item => item.Type == completedType)
			? events
			: throw fail(Failure<TFailure>(result.ExitCode == 0 ? "Protocol" : null), null);
	}

	/// <summary>The failure named like the value (snake_case allowed), else Execution.</summary>
	private static TFailure Failure<TFailure>(string? name)
		where TFailure : struct, Enum =>
		Enum.TryParse(name?.Replace("_", string.Empty, StringComparison.Ordinal), ignoreCase: true, out TFailure failure) && Enum.IsDefined(failure)
			? failure
			: Enum.Parse<TFailure>("Execution");
}
