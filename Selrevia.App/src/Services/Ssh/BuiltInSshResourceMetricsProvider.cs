using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Reads a server's capacity and use for the sizing calculator from the current figures of the
/// engine's monitoring query (period hour).
/// </summary>
public sealed class BuiltInSshResourceMetricsProvider(IMonitoringMetricsService monitoring) : IServerResourceMetricsProvider
{
	private const double BytesPerMebibyte = 1024 * 1024;

	private readonly IMonitoringMetricsService _monitoring = monitoring;

	/// <inheritdoc />
	/// <exception cref="InstallationOperationException">The query failed, or lacks a server figure (Protocol).</exception>
	public async Task<ServerResourceMetricsSnapshot> InspectAsync(InstallationDiagnosticRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		MonitoringSnapshot snapshot = await _monitoring.QueryAsync(
			new MonitoringMetricsRequest(request.OperationId, request.Connection, request.AcceptedHostKey, MonitoringPeriod.Hour),
			cancellationToken);
		double Value(string metricId) =>
			snapshot.Current.FirstOrDefault(metric => metric.MetricId == metricId)?.Value
				?? throw new InstallationOperationException(InstallationOperationFailure.Protocol);
		long Mebibytes(double bytes) => (long)(bytes / BytesPerMebibyte);

		long diskTotal = Mebibytes(Value("server.disk.total"));
		long diskAvailable = Mebibytes(Value("server.disk.available"));
		double memoryTotal = Value("server.memory.total");
		return new ServerResourceMetricsSnapshot(
			snapshot.MeasuredAt,
			new ServerResourceCapacity((int)Value("server.cpu.count"), Mebibytes(memoryTotal), diskAvailable, diskTotal),
			Value("server.cpu"),
			Mebibytes(memoryTotal * Value("server.memory") / 100),
			diskTotal - diskAvailable);
	}
}
