namespace Selrevia.App.Services.Storage;

/// <summary>
/// Connects a backup storage profile.
/// </summary>
public interface IBackupProfileConnectionService
{
    /// <summary>Connects the requested profile.</summary>
    Task<IBackupStorageProfile> ConnectAsync(BackupProfileConnectionRequest request, CancellationToken cancellationToken = default);
}
