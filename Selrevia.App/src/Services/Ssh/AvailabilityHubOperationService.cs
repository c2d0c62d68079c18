using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Runs the hub's preflight (engine action availability-preflight, configuration only) and its
/// install or update steps (availability-apply, configuration plus PausedTargetIds and the
/// secrets) in a folder that the command removes again. Both print one result event, read here as
/// camelCase JSON. Failures: EngineTransportException from the transport, JsonException or
/// InvalidOperationException for an answer that does not follow the protocol.
/// </summary>
public sealed class AvailabilityHubOperationService(IEngineTransport transport) : IAvailabilityHubOperationService
{
	/// <summary>The apply step checks every target, each for at most ten seconds.</summary>
	private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(10);

	private static readonly JsonSerializerOptions Options = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		RespectNullableAnnotations = true,
		RespectRequiredConstructorParameters = true,
		Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) },
	};

	private readonly IEngineTransport _transport = transport;

	/// <inheritdoc />
	public Task<AvailabilityHubPreflightResult> PreflightAsync(AvailabilityHubPreflightRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		return RunAsync<AvailabilityHubPreflightResult>(
			request.Connection,
			request.AcceptedHostKey,
			request.Configuration.OperationId,
			"availability-preflight",
			"availability_preflight",
			JsonSerializer.SerializeToUtf8Bytes(request.Configuration, Options),
			null,
			cancellationToken);
	}

	/// <inheritdoc />
	public Task<AvailabilityHubOperationResult> ExecuteAsync(AvailabilityHubOperationRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		JsonObject configuration = JsonSerializer.SerializeToNode(request.Configuration, Options)!.AsObject();
		configuration["pausedTargetIds"] = JsonSerializer.SerializeToNode(request.PausedTargetIds ?? [], Options);
		return RunAsync<AvailabilityHubOperationResult>(
			request.Connection,
			request.AcceptedHostKey,
			request.Configuration.OperationId,
			"availability-apply",
			"availability_result",
			Encoding.UTF8.GetBytes(configuration.ToJsonString()),
			JsonSerializer.SerializeToUtf8Bytes(request.Secrets with { NotificationSecrets = request.Secrets.NotificationSecrets ?? [] }, Options),
			cancellationToken);
	}

	private async Task<T> RunAsync<T>(
		SshConnectionRequest connection,
		SshHostKey acceptedHostKey,
		string operationId,
		string action,
		string resultType,
		byte[] configuration,
		byte[]? secrets,
		CancellationToken cancellationToken)
	{
		// The id names the folder the command removes, so it must be a plain id.
		if (!OperationIdValidation.IsValid(operationId))
		{
			throw new InvalidOperationException("The operation identifier is invalid.");
		}

		EnginePayload engine = EnginePayload.Base64Line(ServerReadinessService.LoadEngine());
		EnginePayload config = EnginePayload.Base64Line(configuration);
		EnginePayload? secretPayload = secrets is null ? null : EnginePayload.Base64Line(secrets, isSensitive: true);
		string root = $"/tmp/selrevia-{action}-{operationId}";
		EngineTransportResult result = await _transport.ExecuteAsync(
			new EngineTransportRequest(
				connection,
				acceptedHostKey,
				secretPayload is null
					? EngineRemoteCommandBuilder.BuildTwoPayloadInspection(root, operationId, engine.Checksum, config.Checksum, action)
					: EngineRemoteCommandBuilder.BuildThreePayloadInspection(root, operationId, engine.Checksum, config.Checksum, secretPayload.Checksum, action),
				CommandTimeout,
				secretPayload is null ? [engine, config] : [engine, config, secretPayload]),
			cancellationToken);
		try
		{
			InstallationOperationEvent answer = InstallationOperationProtocolParser.Parse(result.StandardOutput, operationId, 0)
				.LastOrDefault(item => item.Type == resultType)
				?? throw new InvalidOperationException($"The hub did not answer with {resultType}.");
			return answer.Data.Deserialize<T>(Options) ?? throw new InvalidOperationException($"The {resultType} event is empty.");
		}
		catch (Exception exception) when (exception is FormatException or KeyNotFoundException or ArgumentException)
		{
			throw new InvalidOperationException("The hub's answer does not follow the protocol.", exception);
		}
	}
}
