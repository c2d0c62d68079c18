namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Inspects, starts and rolls back installation updates.
/// </summary>
public interface IInstallationUpdateOperationService
{
    /// <summary>Inspects whether an update can be applied.</summary>
    Task<InstallationUpdateInspectionResult> InspectAsync(InstallationUpdateOperationRequest request, CancellationToken cancellationToken = default);

    /// <summary>Starts an update operation.</summary>
    Task StartAsync(InstallationUpdateOperationRequest request, CancellationToken cancellationToken = default);

    /// <summary>Starts a rollback to the given snapshot.</summary>
    Task StartRollbackAsync(InstallationUpdateOperationRequest request, string snapshotId, CancellationToken cancellationToken = default);

    /// <summary>Reads operation events after the given sequence.</summary>
    Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(InstallationUpdateOperationRequest request, long afterSequence, CancellationToken cancellationToken = default);

    /// <summary>Reads the diagnostic log of an operation.</summary>
    Task<string> ReadDiagnosticLogAsync(InstallationUpdateOperationRequest request, CancellationToken cancellationToken = default);
}
