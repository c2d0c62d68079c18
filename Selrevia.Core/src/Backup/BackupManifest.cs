namespace Selrevia.Core.Backup;

/// <summary>Describes the complete sealed generation.</summary>
/// <param name="SchemaVersion">Manifest schema version.</param>
/// <param name="GenerationId">Generation identifier.</param>
/// <param name="CreatedAt">Generation creation time.</param>
/// <param name="Modules">Manifests for every participating module.</param>
public sealed record BackupGenerationManifest(
    int SchemaVersion,
    string GenerationId,
    DateTimeOffset CreatedAt,
    IReadOnlyList<BackupModuleManifest> Modules)
{
    /// <summary>Current manifest schema.</summary>
    public const int CurrentSchemaVersion = 1;
}

/// <summary>
/// Represents an online artifact captured by a backup collector.
/// </summary>
/// <param name="ModuleId">Module identifier.</param>
/// <param name="AssetId">Dataset identifier.</param>
/// <param name="RelativePath">Generation-relative artefact path.</param>
/// <param name="Length">Artefact length in bytes.</param>
/// <param name="Sha256">Lower-case SHA-256 digest.</param>
public sealed record CollectedBackupArtifact(
    string ModuleId,
    string AssetId,
    string RelativePath,
    long Length,
    string Sha256);

/// <summary>
/// Collects and verifies the online artifacts of one module.
/// </summary>
public interface IBackupModuleCollector
{
    /// <summary>
    /// Gets the collected module.
    /// </summary>
    string ModuleId { get; }

    /// <summary>
    /// Materializes read-only online artifacts in the writable generation.
    /// </summary>
    /// <param name="generation">Writable generation.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Digest-bound artifacts for every online asset.</returns>
    Task<IReadOnlyList<CollectedBackupArtifact>> CollectAsync(
        BackupGeneration generation,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Verifies artifacts after all modules finish collection.
    /// </summary>
    /// <param name="generation">Writable generation.</param>
    /// <param name="artifacts">Artifacts collected by this module.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task that completes after verification.</returns>
    Task VerifyAsync(
        BackupGeneration generation,
        IReadOnlyList<CollectedBackupArtifact> artifacts,
        CancellationToken cancellationToken = default);
}
