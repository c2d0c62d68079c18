using System.Text.Json;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Sends the engine to a server and runs its readiness checks there. The engine is the script the
/// application embeds as the resource "selrevia-engine.sh".
/// </summary>
public sealed class ServerReadinessService(IEngineTransport transport) : IServerReadinessService
{
	private const string EngineResourceName = "selrevia-engine.sh";
	private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(2);
	/// <summary>
	/// Lazy reads the resource once, on first use, even under concurrent callers. If ReadEngine
	/// throws, the same exception is rethrown on every later access.
	/// </summary>
	private static readonly Lazy<byte[]> Engine = new(ReadEngine);

	/// <summary>The engine's bytes, read once from the embedded resource.</summary>
	public static byte[] LoadEngine() => Engine.Value;

	/// <inheritdoc />
	public async Task<ServerReadinessResult> RunAsync(ServerReadinessRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		// The operation id goes into the remote file path and the command line, so it is validated
		// before either is built.
		OperationIdValidation.Validate(request.OperationId);
		EnginePayload engine = EnginePayload.Raw(LoadEngine());
		EngineTransportResult result;
		try
		{
			result = await transport.ExecuteAsync(
				new EngineTransportRequest(
					request.Connection,
					request.AcceptedHostKey,
					EngineRemoteCommandBuilder.BuildPreflight(
						$"/tmp/selrevia-preflight-{request.OperationId}.sh",
						engine.Checksum,
						request.OperationId,
						request.Domain,
						request.TargetHost),
					CommandTimeout,
					[engine]),
				cancellationToken);
		}
		catch (EngineTransportException exception)
		{
			// Callers of this service only see ServerReadinessException, never the transport's own
			// exception type.
			throw exception.ToReadinessException();
		}

		try
		{
			// Only preflight_check and preflight_completed events are used; other event types are
			// skipped.
			IReadOnlyList<InstallationOperationEvent> events = InstallationOperationProtocolParser.Parse(result.StandardOutput, request.OperationId, 0);
			List<ServerReadinessCheck> checks = [];
			ServerResourceCapacity? capacity = null;
			foreach (InstallationOperationEvent item in events)
			{
				if (item.Type == "preflight_check")
				{
					checks.Add(new ServerReadinessCheck(
						item.Data.GetProperty("id").GetString()!,
						Enum.Parse<PreflightCheckStatus>(item.Data.GetProperty("status").GetString()!, ignoreCase: true),
						item.Data.GetProperty("detail").GetString() ?? string.Empty));
				}
				else if (item.Type == "preflight_completed")
				{
					capacity = new ServerResourceCapacity(
						item.Data.GetProperty("logicalCpu").GetInt32(),
						item.Data.GetProperty("memoryTotalMib").GetInt64(),
						item.Data.GetProperty("diskAvailableMib").GetInt64(),
						item.Data.GetProperty("diskTotalMib").GetInt64());
				}
			}

			// A run that reports no preflight_completed event is a protocol failure, even if it
			// reported checks. If it reports several, the last one wins.
			return capacity is null
				? throw new ServerReadinessException(ServerReadinessFailure.Protocol)
				: new ServerReadinessResult(checks, capacity);
		}
		catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException or ArgumentException or KeyNotFoundException)
		{
			// A missing property, a JSON value of the wrong kind, or a status name that
			// PreflightCheckStatus lacks all surface here as a protocol failure.
			throw new ServerReadinessException(ServerReadinessFailure.Protocol, exception);
		}
	}

	private static byte[] ReadEngine()
	{
		using Stream stream = typeof(ServerReadinessService).Assembly.GetManifestResourceStream(EngineResourceName)
			?? throw new InvalidOperationException("The engine resource is missing.");
		using MemoryStream buffer = new();
		stream.CopyTo(buffer);
		return buffer.ToArray();
	}
}
