
namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Represents one request/response snapshot for bare-metal monitoring.
/// </summary>
public sealed record MonitoringSnapshot(
	DateTimeOffset MeasuredAt,
	MonitoringPeriod Period,
	int IntervalSeconds,
	IReadOnlyList<MonitoringCurrentMetric> Current,
	IReadOnlyList<MonitoringMetricSeries> Series);

/// <summary>
/// Represents the current value reported by the remote host.
/// </summary>
public sealed record MonitoringCurrentMetric(string MetricId, MonitoringMetricUnit Unit, double Value);

/// <summary>
/// Represents one metric series from the monitoring protocol.
/// </summary>
public sealed record MonitoringMetricSeries(
	string MetricId,
	MonitoringMetricUnit Unit,
	double? Threshold,
	IReadOnlyList<MonitoringMetricInterval> Intervals);

/// <summary>
/// Represents a contiguous interval of one observed metric value.
/// </summary>
public sealed record MonitoringMetricInterval(
	DateTimeOffset StartedAt,
	DateTimeOffset EndedAt,
	double Average,
	double Maximum,
	int ObservedSeconds,
	int? ThresholdExceededSeconds);
