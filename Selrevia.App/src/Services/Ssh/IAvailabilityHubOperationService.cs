namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Inspects and changes one availability hub without allowing it to ask the person for another host key.
/// Secrets remain in the request only for the duration of this authenticated SSH operation.
/// </summary>
public interface IAvailabilityHubOperationService
{
    /// <summary>
    /// Runs a minimal sequence-independent preflight.
    /// </summary>
    /// <param name="request">Operation request.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Preflight result.</returns>
    Task<AvailabilityHubPreflightResult> PreflightAsync(
        AvailabilityHubPreflightRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes one server-owned install or update step.
    /// </summary>
    /// <param name="request">Operation request.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Operation result.</returns>
    Task<AvailabilityHubOperationResult> ExecuteAsync(
        AvailabilityHubOperationRequest request,
        CancellationToken cancellationToken = default);
}
