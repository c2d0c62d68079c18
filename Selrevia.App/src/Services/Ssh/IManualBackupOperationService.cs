namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Starts and observes manual backup operations.
/// </summary>
public interface IManualBackupOperationService
{
    /// <summary>Starts a manual backup.</summary>
    Task StartAsync(ManualBackupOperationRequest request, CancellationToken cancellationToken = default);

    /// <summary>Reads operation events after the given sequence.</summary>
    Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(ManualBackupOperationRequest request, long afterSequence, CancellationToken cancellationToken = default);
}
