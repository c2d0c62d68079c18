namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Prepares, starts, cancels and observes restore operations.
/// </summary>
public interface IRestoreOperationService
{
    /// <summary>Prepares the backup repository for a restore.</summary>
    Task PrepareRepositoryAsync(RestoreOperationRequest request, CancellationToken cancellationToken = default);

    /// <summary>Starts a restore operation.</summary>
    Task StartAsync(RestoreOperationRequest request, CancellationToken cancellationToken = default);

    /// <summary>Requests cancellation of a restore operation.</summary>
    Task CancelAsync(RestoreOperationRequest request, CancellationToken cancellationToken = default);

    /// <summary>Reads the diagnostic log of an operation.</summary>
    Task<string> ReadDiagnosticLogAsync(RestoreOperationRequest request, CancellationToken cancellationToken = default);

    /// <summary>Reads operation events after the given sequence.</summary>
    Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(RestoreOperationRequest request, long afterSequence, CancellationToken cancellationToken = default);
}
