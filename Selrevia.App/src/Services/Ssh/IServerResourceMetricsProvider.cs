namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Reads resource metrics of a server.
/// </summary>
public interface IServerResourceMetricsProvider
{
    /// <summary>Inspects the server's resources.</summary>
    Task<ServerResourceMetricsSnapshot> InspectAsync(InstallationDiagnosticRequest request, CancellationToken cancellationToken = default);
}
