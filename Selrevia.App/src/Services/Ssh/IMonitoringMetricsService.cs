namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Queries monitoring metrics from a server.
/// </summary>
public interface IMonitoringMetricsService
{
    /// <summary>Queries a monitoring snapshot.</summary>
    Task<MonitoringSnapshot> QueryAsync(MonitoringMetricsRequest request, CancellationToken cancellationToken = default);
}
