using System.Text.Json;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// The engine calls the operation services share: one command through the transport with its
/// failures mapped, synchronous verbs that answer with event lines, observation polls, the
/// diagnostic log and the three-payload inspections of backup repositories.
/// </summary>
internal static class EngineOperationCommands
{
	/// <summary>One limit for every call, observation polls included.</summary>
	private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(5);

	/// <summary>The exit code of a synchronous verb that reported operation_failed {code, message}.</summary>
	private static readonly IReadOnlySet<int> FailedExitCode = new HashSet<int> { 1 };
	private static readonly JsonSerializerOptions SecretsOptions = new(JsonSerializerDefaults.Web);

	/// <summary>Backup secrets as the engine reads them: camelCase JSON.</summary>
	public static byte[] SerializeSecrets(BackupSecrets secrets) => JsonSerializer.SerializeToUtf8Bytes(secrets, SecretsOptions);

	/// <summary>
	/// Runs one command; a transport failure becomes an InstallationOperationException, a failed
	/// remote command the given failure.
	/// </summary>
	public static async Task<EngineTransportResult> RunAsync(
		this IEngineTransport transport,
		SshConnectionRequest connection,
		SshHostKey acceptedHostKey,
		string commandText,
		IReadOnlyList<EnginePayload> payloads,
		InstallationOperationFailure failure,
		CancellationToken cancellationToken,
		IReadOnlySet<int>? acceptedExitCodes = null)
	{
		try
		{
			return await transport.ExecuteAsync(
				new EngineTransportRequest(connection, acceptedHostKey, commandText, CommandTimeout, payloads, acceptedExitCodes),
				cancellationToken);
		}
		catch (EngineTransportException exception)
		{
			throw exception.ToInstallationException(failure);
		}
	}

	/// <summary>
	/// Runs a synchronous engine verb: the command built for the engine's checksum, with the engine
	/// and then the given payloads. Its events must include completedType.
	/// </summary>
	public static async Task<IReadOnlyList<InstallationOperationEvent>> RunEngineVerbAsync(
		this IEngineTransport transport,
		SshConnectionRequest connection,
		SshHostKey acceptedHostKey,
		string operationId,
		Func<string, string> buildCommand,
		string completedType,
		CancellationToken cancellationToken,
		params EnginePayload[] payloads)
	{
		OperationIdValidation.Validate(operationId);
		EnginePayload engine = EnginePayload.Base64Line(ServerReadinessService.LoadEngine());
		EngineTransportResult result = await transport.RunAsync(
			connection, acceptedHostKey, buildCommand(engine.Checksum), [engine, .. payloads], InstallationOperationFailure.Launch, cancellationToken);
		IReadOnlyList<InstallationOperationEvent> events = Parse(result.StandardOutput, operationId, 0);
		return events.Any(item => item.Type == completedType)
			? events
			: throw new InstallationOperationException(InstallationOperationFailure.Protocol);
	}

	/// <summary>Reads the operation's events after the given sequence (zero: all).</summary>
	public static async Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(
		this IEngineTransport transport,
		SshConnectionRequest connection,
		SshHostKey acceptedHostKey,
		string operationId,
		long afterSequence,
		CancellationToken cancellationToken)
	{
		OperationIdValidation.Validate(operationId);
		ArgumentOutOfRangeException.ThrowIfNegative(afterSequence);
		EngineTransportResult result = await transport.RunAsync(
			connection,
			acceptedHostKey,
			EngineRemoteCommandBuilder.BuildObserve(operationId, afterSequence),
			[],
			InstallationOperationFailure.Observation,
			cancellationToken);
		return Parse(result.StandardOutput, operationId, afterSequence);
	}

	/// <summary>The operation's state and engine log as the server prints them.</summary>
	public static async Task<string> ReadDiagnosticLogAsync(
		this IEngineTransport transport,
		SshConnectionRequest connection,
		SshHostKey acceptedHostKey,
		string operationId,
		CancellationToken cancellationToken)
	{
		OperationIdValidation.Validate(operationId);
		EngineTransportResult result = await transport.RunAsync(
			connection, acceptedHostKey, EngineRemoteCommandBuilder.BuildDiagnosticLog(operationId), [], InstallationOperationFailure.Observation, cancellationToken);
		return result.StandardOutput;
	}

	/// <summary>Stops the operation's unit and records the cancellation; exit 87 (no running unit) is accepted.</summary>
	public static Task CancelAsync(
		this IEngineTransport transport,
		SshConnectionRequest connection,
		SshHostKey acceptedHostKey,
		string operationId,
		CancellationToken cancellationToken)
	{
		OperationIdValidation.Validate(operationId);
		return transport.RunAsync(
			connection, acceptedHostKey, EngineRemoteCommandBuilder.BuildCancel(operationId), [], InstallationOperationFailure.Cancellation, cancellationToken, NoActiveUnit);
	}

	private static readonly IReadOnlySet<int> NoActiveUnit = new HashSet<int> { 87 };

	/// <summary>Parses event lines; malformed output is a Protocol failure.</summary>
	public static IReadOnlyList<InstallationOperationEvent> Parse(string output, string operationId, long afterSequence) =>
		Read(() => InstallationOperationProtocolParser.Parse(output, operationId, afterSequence));

	/// <summary>Reads a result from event data; data that does not fit is a Protocol failure.</summary>
	public static T Read<T>(Func<T> read)
	{
		try
		{
			return read();
		}
		catch (Exception exception)
			when (exception is JsonException or FormatException or InvalidOperationException or KeyNotFoundException or ArgumentException)
		{
			throw new InstallationOperationException(InstallationOperationFailure.Protocol, exception);
		}
	}

	/// <summary>The string property of event data; a missing or null one is a FormatException.</summary>
	public static string Text(this JsonElement element, string name) =>
		element.GetProperty(name).GetString() ?? throw new FormatException($"The event data has no {name}.");

	/// <summary>
	/// Runs `machine &lt;action&gt;` with the engine, the configuration and the secrets as the three
	/// payloads and returns its events, which must include completedType. Failures become
	/// fail(failure, inner): operation_failed the failure its code names ("snapshot_missing" is
	/// SnapshotMissing), a transport failure the like-named one (connection, login and timeout
	/// Connection), malformed output Protocol, anything else Execution.
	/// </summary>
	public static async Task<IReadOnlyList<InstallationOperationEvent>> InspectAsync<TFailure>(
		this IEngineTransport transport,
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
						$"/tmp/selrevia-{action}-{operationId}", operationId, engine.Checksum, configurationPayload.Checksum, secretsPayload.Checksum, action),
					CommandTimeout,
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
