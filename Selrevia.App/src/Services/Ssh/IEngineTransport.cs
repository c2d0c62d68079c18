namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Executes transport-backed SSH operations.
/// </summary>
public interface IEngineTransport
{
    /// <summary>Executes one transport request.</summary>
    Task<EngineTransportResult> ExecuteAsync(EngineTransportRequest request, CancellationToken cancellationToken = default);
}
