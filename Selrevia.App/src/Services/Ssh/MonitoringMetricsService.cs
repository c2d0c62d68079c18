// Monitoring query: the protocol between MonitoringMetricsService and the engine verb
// `machine monitoring-query --operation-id <id> --period <period>`.
//
// <period> is the MonitoringPeriod name in lower case: hour, day, week, month or year.
// The command runs synchronously, exits 0 and prints event lines on stdout (EngineProtocol.cs):
//   {"protocolVersion":1,"operationId":"<id>","sequence":1,"type":"monitoring_snapshot",
//    "occurredAt":"2025-01-01T12:00:00Z","data":{...}}
// one JSON object per line, sequence from 1 and rising; exactly one line has the type
// monitoring_snapshot (lines of other types are ignored). Its data is the MonitoringSnapshot
// (Services/Ssh/MonitoringSnapshot.cs) in camelCase, enums as camelCase strings:
//   {
//     "measuredAt": "2025-01-01T12:00:00Z",   // when the current values were read, ISO 8601
//     "period": "hour",                       // the requested period
//     "intervalSeconds": 60,                  // length of every interval of every series
//     "current": [
//       {"metricId": "server.cpu", "unit": "percent", "value": 12.5},
//       ...
//     ],
//     "series": [
//       {"metricId": "server.cpu", "unit": "percent", "threshold": 80,
//        "intervals": [
//          {"startedAt": "2025-01-01T11:00:00Z", "endedAt": "2025-01-01T11:01:00Z",
//           "average": 10.2, "maximum": 35.0, "observedSeconds": 60, "thresholdExceededSeconds": 0},
//          ...
//        ]},
//       ...
//     ]
//   }
// Every member shown is always written; "threshold" and "thresholdExceededSeconds" are written as
// null when the series has no threshold. intervalSeconds, observedSeconds and
// thresholdExceededSeconds are whole numbers; times are ISO 8601 in UTC ("...Z").
// units: count, percent, bytes, bytesPerSecond, countPerSecond, seconds.
// Interval length per period: hour 60 s, day 900 s, week 3600 s, month 21600 s, year 86400 s.
// Intervals are aligned to multiples of intervalSeconds (UTC), oldest first, and cover the period
// back from measuredAt; an interval without samples is left out. average and maximum are taken
// over the samples in the interval. Each sample stands for the seconds since the previous sample
// (at most intervalSeconds; a first sample for intervalSeconds): observedSeconds adds these up for
// the interval, thresholdExceededSeconds adds up those of samples above the threshold (null when
// the series has no threshold). The engine keeps its samples between calls (every call takes one
// sample of each metric and stores it; samples older than a year are dropped).
// A metric the engine cannot measure (its component is not installed or not running) is left out
// of both lists. A rate (per second) comes from two readings of a counter, so it has no value (in
// "current" or as a sample) before the second call.
//
// Metric ids (unit; C = in "current", S = has a series; threshold of the series):
//   server.cpu                      percent         C S  80   busy share of all logical CPUs (/proc/stat)
//   server.memory                   percent         C S  80   (MemTotal - MemAvailable) / MemTotal (/proc/meminfo)
//   server.disk                     percent         C S  80   used / (used + available) of the filesystem of / (df)
//   server.network                  bytesPerSecond  C S  -    received + sent on all interfaces but lo (/proc/net/dev)
//   server.uptime                   seconds         C         /proc/uptime
//   server.cpu.count                count           C         logical CPUs (nproc)
//   server.memory.total             bytes           C         MemTotal
//   server.disk.total               bytes           C         size of the filesystem of /
//   server.disk.available           bytes           C         space of / free for use (df "Available")
//   n8n.executions.active           count           C S  -    running executions
//   n8n.executions.waiting          count           C S  -    queued executions
//   n8n.executions.errors           countPerSecond  C S  -    failed executions
//   n8n.executions.duration.p95     seconds         C S  -    95th percentile of execution time
//   postgresql.database.size        bytes           C S  -    size of the n8n database
//   postgresql.connections          count           C S  80 % of max_connections
//   postgresql.transactions         countPerSecond  C S  -    commits + rollbacks
//   valkey.memory                   bytes           C S  80 % of maxmemory when set, else none
//   valkey.clients                  count           C         connected clients
//   valkey.operations               countPerSecond  C S  -    commands processed
//   valkey.network                  bytesPerSecond  C S  -    input + output
//   valkey.evictions                countPerSecond  C S  -    evicted keys
//   playwright.memory               bytes           C S  -    container memory use
//   playwright.oom                  count           C S  -    out-of-memory kills (current: within the period)
//   gotenberg.memory                bytes           C S  -    container memory use
//   gotenberg.oom                   count           C S  -    out-of-memory kills (current: within the period)
//   qdrant.memory                   bytes           C S  -    container memory use
//   qdrant.requests                 countPerSecond  C S  -    REST and gRPC requests
//   qdrant.requests.errors          countPerSecond  C S  -    requests answered with an error
//   qdrant.collections              count           C         collections
//   qdrant.vectors                  count           C         vectors in all collections
//   qdrant.volume                   bytes           C         size of the data volume
//   qdrant.snapshot.estimated       bytes           C         expected size of a full snapshot
//   docling.cpu                     percent         C S  80   container CPU use, share of all logical CPUs
//   docling.memory                  bytes           C S  -    container memory use
//   docling.requests                countPerSecond  C S  -    conversion requests
//   docling.requests.errors         countPerSecond  C S  -    failed conversion requests
//   docling.requests.duration.p95   seconds         C S  -    95th percentile of request time
//   docling.oom                     count           C S  -    out-of-memory kills (current: within the period)
// Memory limits of the containers are not part of the snapshot: the program takes them from the
// installation's configuration.

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Reads an installation's metrics for a period by running the engine's monitoring query.
/// </summary>
public sealed class MonitoringMetricsService(IEngineTransport transport) : IMonitoringMetricsService
{
	/// <summary>The event that carries the snapshot.</summary>
	public const string SnapshotEventType = "monitoring_snapshot";

	private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(45);

	/// <summary>
	/// camelCase names and enum values; a missing or null member of a record is an error.
	/// </summary>
	private static readonly JsonSerializerOptions SnapshotOptions = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		RespectNullableAnnotations = true,
		RespectRequiredConstructorParameters = true,
		Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) },
	};

	private readonly IEngineTransport _transport = transport;

	/// <inheritdoc />
	public async Task<MonitoringSnapshot> QueryAsync(MonitoringMetricsRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		OperationIdValidation.Validate(request.OperationId);
		EnginePayload engine = EnginePayload.Base64Line(ServerReadinessService.LoadEngine());
		EngineTransportResult result;
		try
		{
			result = await _transport.ExecuteAsync(
				new EngineTransportRequest(
					request.Connection,
					request.AcceptedHostKey,
					EngineRemoteCommandBuilder.BuildMonitoringQuery(
						request.OperationId,
						engine.Checksum,
						request.Period.ToString().ToLowerInvariant()),
					CommandTimeout,
					[engine]),
				cancellationToken);
		}
		catch (EngineTransportException exception)
		{
			// The query only reads the server's state, so a failing engine counts as an
			// observation failure.
			throw exception.ToInstallationException(InstallationOperationFailure.Observation);
		}

		return Parse(result.StandardOutput, request);
	}

	private static MonitoringSnapshot Parse(string output, MonitoringMetricsRequest request)
	{
		try
		{
			InstallationOperationEvent snapshotEvent = InstallationOperationProtocolParser
				.Parse(output, request.OperationId, 0)
				.SingleOrDefault(item => item.Type == SnapshotEventType)
				?? throw new FormatException("The monitoring query returned no snapshot.");
			MonitoringSnapshot snapshot = snapshotEvent.Data.Deserialize<MonitoringSnapshot>(SnapshotOptions)
				?? throw new FormatException("The monitoring snapshot is empty.");
			// The view model reuses a week snapshot for the recommendation, so the period must be
			// the one asked for.
			return snapshot.Period == request.Period
				? snapshot
				: throw new FormatException("The monitoring snapshot covers another period.");
		}
		catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
		{
			throw new InstallationOperationException(InstallationOperationFailure.Protocol, exception);
		}
	}
}
