using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;

namespace Selrevia.App.Services.Installation;

/// <summary>
/// Callback used to let an active screen render operation events.
/// </summary>
public delegate Task InstallationOperationEventHandler(
    InstallationOperationEvent operationEvent,
    CancellationToken cancellationToken);

/// <summary>
/// Represents in-memory state for the one operation the application can own at a time. Persisted state is used
/// when the service is not yet running.
/// </summary>
public interface IInstallationOperationCoordinator
{
    /// <summary>Raised for all visible state changes.</summary>
    event EventHandler? StateChanged;

    /// <summary>Gets latest in-memory state.</summary>
    InstallationOperationCoordinatorSnapshot Snapshot { get; }

    /// <summary>Gets the last persisted active operation, used before the service is resumed.</summary>
    ActiveInstallationOperation? PersistedActiveOperation { get; }

    /// <summary>Gets whether an operation remains persisted as active.</summary>
    bool HasPersistedOperation { get; }

    /// <summary>Gets whether the current in-memory operation is still running and can be cancelled.</summary>
    bool CanCancel { get; }

    /// <summary>Gets whether a failed operation has a redacted request prepared for explicit replay.</summary>
    bool HasPreparedRetry { get; }

    /// <summary>Gets whether stored diagnostic data exists for the current operation.</summary>
    bool HasDiagnosticRequest { get; }

    /// <summary>Marks the current operation as visible by its owning workflow.</summary>
    void Activate();

    /// <summary>Prepares a persisted active operation, optionally replaying it from its first event.</summary>
    void PrepareActiveOperation(ActiveInstallationOperation operation, bool replayFromBeginning);

    /// <summary>Prepares a previously failed recent operation for explicit replay with redacted options.</summary>
    void PrepareFailedRecentOperation(RecentInstallationOperation operation);

    /// <summary>Clears an already prepared active operation because a newer persisted operation replaced it.</summary>
    void ClearInvalidActiveOperation(string operationId);

    /// <summary>Removes an expired failed operation that is no longer retryable.</summary>
    void DismissRecentRetry(string operationId);

    /// <summary>Clears transient in-memory state that is not persisted.</summary>
    void ResetTransientState();

    /// <summary>Starts and observes a new operation.</summary>
    Task StartAsync(
        InstallationOperationRequest request,
        string? backupProfileId,
        InstallationOperationEventHandler eventHandler);

    /// <summary>Resumes and observes a confirmed persisted operation.</summary>
    Task ResumeAsync(
        ActiveInstallationOperation operation,
        InstallationOperationRequest request,
        string? backupProfileId,
        InstallationOperationEventHandler eventHandler);
    /// <summary>Replays a failed recent operation and its retryable events without altering its recent-history identity.</summary>
    Task ReplayRecentAsync(
        InstallationOperationRequest request,
        InstallationOperationEventHandler eventHandler,
        CancellationToken cancellationToken = default);

    /// <summary>Requests cancellation of the current in-memory operation.</summary>
    Task CancelAsync(CancellationToken cancellationToken = default);

    /// <summary>Reads stored diagnostic text for the current operation.</summary>
    Task<string> ReadDiagnosticLogAsync(CancellationToken cancellationToken = default);
}
