namespace Selrevia.Core.Backup;

public sealed record BackupModuleContract(
    string ModuleId,
    IReadOnlyList<string> Dependencies,
    IReadOnlyList<BackupAssetContract> Assets);

public abstract record BackupAssetContract(
    string AssetId,
    bool ContainsSecrets);

/// <summary>
/// Secrets default to false, so an online asset has to opt in explicitly to being marked as
/// containing them.
/// </summary>
public sealed record OnlineBackupAssetContract(
    string AssetId,
    OnlineBackupMethod Method,
    BackupConsistencyLevel Consistency,
    bool ContainsSecrets = false)
    : BackupAssetContract(AssetId, ContainsSecrets);

public sealed record BackupModuleManifest(
    string ModuleId,
    IReadOnlyList<BackupAssetManifest> Assets);

public sealed record BackupAssetManifest(
    string AssetId,
    BackupAssetDisposition Disposition,
    bool ContainsSecrets,
    OnlineBackupMethod? Method,
    BackupConsistencyLevel? Consistency,
    string? DeclarationAssetId,
    string? ExternalProvider,
    string? RelativePath,
    long? Length,
    string? Sha256);

public sealed record BackupCoordinatorResult(
    BackupGenerationManifest Manifest,
    IReadOnlyList<BackupCoordinatorState> StateHistory);

/// <summary>
/// Holds the run's stage history and allows only forward moves through the fixed stage order. Not
/// synchronized, so one run should drive one instance.
/// </summary>
public sealed class BackupCoordinatorStateMachine
{
    /// <summary>
    /// Starts with Created so the history is never empty and State can always read the last entry.
    /// </summary>
    private readonly List<BackupCoordinatorState> history = [BackupCoordinatorState.Created];

    public BackupCoordinatorState State => history[^1];

    public IReadOnlyList<BackupCoordinatorState> History => history;

    /// <summary>
    /// Throws without recording anything when the move is not allowed, so History only ever holds
    /// legal transitions. Completed and Failed have no outgoing moves.
    /// </summary>
    public void MoveTo(BackupCoordinatorState next)
    {
        if (!CanMove(State, next))
        {
            throw new InvalidOperationException(
                $"Backup coordinator cannot move from {State} to {next}.");
        }

        history.Add(next);
    }

    /// <summary>
    /// Every stage before CheckingRepository may jump straight to CleaningUp, and CleaningUp is the
    /// only way into Completed or Failed, so each run ends with cleanup whether it succeeds or not.
    /// Any transition not listed, including a stage to itself, is rejected.
    /// </summary>
    private static bool CanMove(BackupCoordinatorState current, BackupCoordinatorState next) =>
        (current, next) switch
        {
            (BackupCoordinatorState.Created, BackupCoordinatorState.Collecting)
                or (BackupCoordinatorState.Collecting, BackupCoordinatorState.Verifying)
                or (BackupCoordinatorState.Verifying, BackupCoordinatorState.Sealing)
                or (BackupCoordinatorState.Sealing, BackupCoordinatorState.Uploading)
                or (BackupCoordinatorState.Uploading, BackupCoordinatorState.ApplyingRetention)
                or (BackupCoordinatorState.ApplyingRetention, BackupCoordinatorState.CheckingRepository)
                or (BackupCoordinatorState.CheckingRepository, BackupCoordinatorState.CleaningUp)
                or (BackupCoordinatorState.Created, BackupCoordinatorState.CleaningUp)
                or (BackupCoordinatorState.Collecting, BackupCoordinatorState.CleaningUp)
                or (BackupCoordinatorState.Verifying, BackupCoordinatorState.CleaningUp)
                or (BackupCoordinatorState.Sealing, BackupCoordinatorState.CleaningUp)
                or (BackupCoordinatorState.Uploading, BackupCoordinatorState.CleaningUp)
                or (BackupCoordinatorState.ApplyingRetention, BackupCoordinatorState.CleaningUp)
                or (BackupCoordinatorState.CleaningUp, BackupCoordinatorState.Completed)
                or (BackupCoordinatorState.CleaningUp, BackupCoordinatorState.Failed)
                => true,
            _ => false
        };
}
