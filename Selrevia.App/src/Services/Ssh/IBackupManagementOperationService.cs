/*
 * Starts a backup-management operation and reads its events after a given sequence number, plus an
 * optional diagnostic log.
 */
namespace Selrevia.App.Services.Ssh;

public interface IBackupManagementOperationService
{
    Task StartAsync(
        BackupManagementOperationRequest request,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(
        BackupManagementOperationRequest request,
        long afterSequence,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default body returns an empty string, so implementers need not override it.
    /// </summary>
    Task<string> ReadDiagnosticLogAsync(
        BackupManagementOperationRequest request,
        CancellationToken cancellationToken = default)
        => Task.FromResult(string.Empty);
}
