namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Checks whether a server is ready for installation.
/// </summary>
public interface IServerReadinessService
{
    /// <summary>Runs the readiness checks.</summary>
    Task<ServerReadinessResult> RunAsync(ServerReadinessRequest request, CancellationToken cancellationToken = default);
}
