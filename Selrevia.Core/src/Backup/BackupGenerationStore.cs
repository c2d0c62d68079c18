namespace Selrevia.Core.Backup;

/// <summary>
/// Identifies one read-only generation payload.
/// </summary>
/// <param name="GenerationId">Stable generation identifier.</param>
/// <param name="CreatedAt">UTC creation timestamp.</param>
public sealed record BackupGeneration(string GenerationId, DateTimeOffset CreatedAt);

/// <summary>
/// Completes a generation's read-only and manifest contents.
/// </summary>
public interface IBackupGenerationStore
{
    /// <summary>
    /// Creates an isolated writable generation.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Generation identifier and creation time.</returns>
    Task<BackupGeneration> CreateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Verifies all artefacts and makes the generation read-only.
    /// </summary>
    /// <param name="generation">Writable generation.</param>
    /// <param name="manifest">Complete manifest.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task that completes when sealed.</returns>
    Task SealAsync(BackupGeneration generation, BackupGenerationManifest manifest, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a writable generation after a failed cycle.
    /// </summary>
    /// <param name="generation">Writable generation.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task that completes after cleanup.</returns>
    Task CleanupAsync(BackupGeneration generation, CancellationToken cancellationToken = default);
}
