namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Starts, cancels and observes installation operations.
/// </summary>
public interface IInstallationOperationService
{
    /// <summary>Starts an installation operation.</summary>
    Task StartAsync(InstallationOperationRequest request, CancellationToken cancellationToken = default);

    /// <summary>Requests cancellation of an installation operation.</summary>
    Task CancelAsync(InstallationOperationRequest request, CancellationToken cancellationToken = default);

    /// <summary>Reads the diagnostic log of an operation.</summary>
    Task<string> ReadDiagnosticLogAsync(InstallationOperationRequest request, CancellationToken cancellationToken = default);

    /// <summary>Reads operation events after the given sequence.</summary>
    Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(InstallationOperationRequest request, long afterSequence, CancellationToken cancellationToken = default);
}
