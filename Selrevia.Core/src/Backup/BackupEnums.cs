namespace Selrevia.Core.Backup;

/// <summary>
/// Stages of one backup run, in the order BackupCoordinatorStateMachine allows them.
/// </summary>
public enum BackupCoordinatorState
{
    Created,
    Collecting,
    Verifying,
    Sealing,
    Uploading,
    ApplyingRetention,
    CheckingRepository,
    CleaningUp,
    Completed,
    Failed
}

/// <summary>
/// How an asset is kept in a backup generation; written into the manifest by name.
/// </summary>
public enum BackupAssetDisposition
{
    /// <summary>The asset's bytes are in the generation.</summary>
    Archived,

    /// <summary>Only the declaration is kept; the asset is rebuilt on restore.</summary>
    Reconstruct,

    /// <summary>The asset lives with an external provider and is only referenced.</summary>
    External
}

/// <summary>
/// How a running module's data is captured without stopping it.
/// </summary>
public enum OnlineBackupMethod
{
    LogicalDump,
    ApplicationSnapshot,
    FileCopy
}

/// <summary>
/// The consistency an online backup method guarantees.
/// </summary>
public enum BackupConsistencyLevel
{
    CrashConsistent,
    ApplicationConsistent
}

/// <summary>
/// Restic-compatible repository that receives sealed generations.
/// </summary>
public interface IBackupRepositoryTransport
{
    /// <summary>Uploads a sealed generation as one snapshot.</summary>
    Task UploadAsync(BackupGeneration generation, BackupGenerationManifest manifest, CancellationToken cancellationToken = default);

    /// <summary>Removes snapshots that the retention policy no longer keeps.</summary>
    Task ApplyRetentionAsync(CancellationToken cancellationToken = default);

    /// <summary>Checks the repository's integrity.</summary>
    Task CheckAsync(CancellationToken cancellationToken = default);
}
