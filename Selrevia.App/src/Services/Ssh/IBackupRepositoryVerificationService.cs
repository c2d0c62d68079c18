namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Verifies that a backup repository can be used.
/// </summary>
public interface IBackupRepositoryVerificationService
{
    /// <summary>Verifies the requested repository.</summary>
    Task VerifyAsync(BackupRepositoryVerificationRequest request, CancellationToken cancellationToken = default);
}
