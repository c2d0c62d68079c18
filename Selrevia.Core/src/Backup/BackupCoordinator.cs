/*
 * Runs one backup cycle as a fixed sequence. It validates the module contracts, orders them so
 * dependencies come first and pairs each module with exactly one collector. It then creates a
 * generation, collects and checks each module's artifacts, verifies them, builds and seals a
 * manifest, uploads it, applies retention and checks the repository. A
 * BackupCoordinatorStateMachine records every step and rejects out-of-order transitions, and its
 * history is returned with the manifest. Any failure after a generation exists is held until the
 * store's cleanup has run, and cleanup also runs after a successful cycle.
 */
using System.Runtime.ExceptionServices;

namespace Selrevia.Core.Backup;

/// <summary>
/// Collects a generation, seals its manifest, uploads it and applies retention.
/// </summary>
public sealed partial class BackupCoordinator
{
    /// <summary>
    /// Owns the generation's lifecycle: ExecuteAsync creates it, seals it after verification and
    /// always cleans it up once it exists.
    /// </summary>
    private readonly IBackupGenerationStore generationStore;
    /// <summary>
    /// Receives the sealed generation, then applies retention and runs the repository check,
    /// strictly in that order.
    /// </summary>
    private readonly IBackupRepositoryTransport repository;

    /// <summary>
    /// Creates a coordinator.
    /// </summary>
    /// <param name="generationStore">Atomic generation store.</param>
    /// <param name="repository">Restic-compatible repository transport.</param>
    public BackupCoordinator(IBackupGenerationStore generationStore, IBackupRepositoryTransport repository)
    {
        this.generationStore = generationStore;
        this.repository = repository;
    }

    /// <summary>
    /// Executes one complete backup transaction.
    /// </summary>
    /// <param name="contracts">Module contracts known to the runtime.</param>
    /// <param name="collectors">Module collectors for every contract.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Successful result.</returns>
    public async Task<BackupCoordinatorResult> ExecuteAsync(
        IReadOnlyList<BackupModuleContract> contracts,
        IReadOnlyList<IBackupModuleCollector> collectors,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(contracts);
        ArgumentNullException.ThrowIfNull(collectors);

        // Catalog errors are joined with spaces into one exception. It is thrown before any
        // generation exists, so nothing needs cleanup and no state is recorded.
        IReadOnlyList<string> validationErrors = BackupModuleContractValidation.ValidateCatalog(contracts);
        if (validationErrors.Count > 0)
        {
            throw new InvalidOperationException(string.Join(" ", validationErrors));
        }

        // Ordering comes before the collector catalog, so an unknown dependency or a collector
        // mismatch fails before the store is touched.
        IReadOnlyList<BackupModuleContract> orderedContracts = OrderByDependencies(contracts);
        IReadOnlyDictionary<string, IBackupModuleCollector> collectorsByModule = BuildCollectorCatalog(orderedContracts, collectors);
        var state = new BackupCoordinatorStateMachine();

        BackupGeneration? generation = null;
        BackupGenerationManifest? manifest = null;
        Exception? operationError = null;

        // Every step from here on is caught rather than propagated, so the generation can be
        // cleaned up before any error leaves the method.
        try
        {
            generation = await generationStore.CreateAsync(cancellationToken).ConfigureAwait(false);
            // A bad identifier or timestamp throws after generation is assigned, so cleanup still
            // runs, moving from Created straight to CleaningUp.
            ValidateGeneration(generation);
            state.MoveTo(BackupCoordinatorState.Collecting);

            var artifactsByModule = new Dictionary<string, IReadOnlyList<CollectedBackupArtifact>>(StringComparer.Ordinal);
            foreach (BackupModuleContract contract in orderedContracts)
            {
                // The indexer cannot miss, because BuildCollectorCatalog already rejected
                // contracts without a collector.
                IBackupModuleCollector collector = collectorsByModule[contract.ModuleId];
                IReadOnlyList<CollectedBackupArtifact> artifacts = await collector
                    .CollectAsync(generation, cancellationToken)
                    .ConfigureAwait(false);
                // Each list is checked before it is stored, so verification and manifest building
                // only ever see validated artifacts.
                ValidateArtifacts(contract, artifacts);
                artifactsByModule.Add(contract.ModuleId, artifacts);
            }

            // Verification starts only after every module has collected, and it uses the same
            // dependency order.
            state.MoveTo(BackupCoordinatorState.Verifying);
            foreach (BackupModuleContract contract in orderedContracts)
            {
                await collectorsByModule[contract.ModuleId]
                    .VerifyAsync(generation, artifactsByModule[contract.ModuleId], cancellationToken)
                    .ConfigureAwait(false);
            }

            // The manifest is kept in the outer variable because it is returned only after cleanup
            // succeeds.
            manifest = BuildManifest(generation, orderedContracts, artifactsByModule);
            state.MoveTo(BackupCoordinatorState.Sealing);
            await generationStore.SealAsync(generation, manifest, cancellationToken).ConfigureAwait(false);

            state.MoveTo(BackupCoordinatorState.Uploading);
            // Upload follows sealing, so the repository only receives a generation whose manifest
            // has been sealed.
            await repository.UploadAsync(generation, manifest, cancellationToken).ConfigureAwait(false);

            state.MoveTo(BackupCoordinatorState.ApplyingRetention);
            await repository.ApplyRetentionAsync(cancellationToken).ConfigureAwait(false);

            state.MoveTo(BackupCoordinatorState.CheckingRepository);
            await repository.CheckAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // All exceptions are held here, cancellation included, so the cleanup below still
            // runs.
            operationError = exception;
        }

        Exception? cleanupError = null;
        // Generation is null only if CreateAsync threw or returned null, and then there is nothing
        // to remove.
        if (generation is not null)
        {
            state.MoveTo(BackupCoordinatorState.CleaningUp);
            try
            {
                // CancellationToken.None keeps a cancelled caller token from cutting cleanup
                // short.
                await generationStore.CleanupAsync(generation, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                cleanupError = exception;
            }
        }

        if (operationError is not null || cleanupError is not null)
        {
            // The check is needed because CleaningUp to CleaningUp is refused. It only triggers
            // when no generation existed, and the state is then still Created.
            if (state.State != BackupCoordinatorState.CleaningUp)
            {
                state.MoveTo(BackupCoordinatorState.CleaningUp);
            }

            state.MoveTo(BackupCoordinatorState.Failed);
            if (operationError is not null && cleanupError is not null)
            {
                // When both the operation and cleanup fail, both errors are kept, with the
                // operation error first.
                throw new AggregateException(operationError, cleanupError);
            }

            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace. The
            // null-forgiving operator holds because at least one error is non-null here.
            ExceptionDispatchInfo.Capture(operationError ?? cleanupError!).Throw();
        }

        // On success the history is Created, Collecting, Verifying, Sealing, Uploading,
        // ApplyingRetention, CheckingRepository, CleaningUp, Completed, which is nine entries.
        state.MoveTo(BackupCoordinatorState.Completed);
        return new BackupCoordinatorResult(
            manifest ?? throw new InvalidOperationException("The backup manifest was not created."),
            state.History.ToArray());
    }

    /// <summary>
    /// Requires a one-to-one match between collectors and contracts under ordinal, case-sensitive
    /// ids. Null collectors, blank ids, duplicate collectors, a contract with no collector and a
    /// collector with no contract are each rejected.
    /// </summary>
    private static IReadOnlyDictionary<string, IBackupModuleCollector> BuildCollectorCatalog(
        IReadOnlyList<BackupModuleContract> contracts,
        IReadOnlyList<IBackupModuleCollector> collectors)
    {
        var byModule = new Dictionary<string, IBackupModuleCollector>(StringComparer.Ordinal);
        foreach (IBackupModuleCollector collector in collectors)
        {
            ArgumentNullException.ThrowIfNull(collector);
            if (string.IsNullOrWhiteSpace(collector.ModuleId))
            {
                throw new InvalidOperationException("A backup collector module identifier is required.");
            }

            if (!byModule.TryAdd(collector.ModuleId, collector))
            {
                throw new InvalidOperationException(
                    $"Backup collector '{collector.ModuleId}' is duplicated.");
            }
        }

        foreach (BackupModuleContract contract in contracts)
        {
            if (!byModule.ContainsKey(contract.ModuleId))
            {
                throw new InvalidOperationException(
                    $"Backup collector '{contract.ModuleId}' is missing.");
            }
        }

        var expectedModules = contracts.Select(contract => contract.ModuleId).ToHashSet(StringComparer.Ordinal);
        // The first extra collector found is the one named in the error.
        string? unexpectedModule = byModule.Keys.FirstOrDefault(moduleId => !expectedModules.Contains(moduleId));
        if (unexpectedModule is not null)
        {
            throw new InvalidOperationException(
                $"Backup collector '{unexpectedModule}' has no module contract.");
        }

        return byModule;
    }

    /// <summary>
    /// Depth-first post-order: each contract is added only after its dependencies. For A depending
    /// on B, then B, then C depending on A, the order is B, A, C, and independent modules keep
    /// their input order.
    /// </summary>
    private static IReadOnlyList<BackupModuleContract> OrderByDependencies(
        IReadOnlyList<BackupModuleContract> contracts)
    {
        // ToDictionary throws on duplicate module ids, and modules[dependency] throws
        // KeyNotFoundException for a dependency with no contract.
        var modules = contracts.ToDictionary(contract => contract.ModuleId, StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<BackupModuleContract>(contracts.Count);

        void Visit(BackupModuleContract contract)
        {
            // A module is marked visited on entry, so each one is added once even if several
            // contracts depend on it.
            if (!visited.Add(contract.ModuleId))
            {
                return;
            }

            foreach (string dependency in contract.Dependencies)
            {
                Visit(modules[dependency]);
            }

            ordered.Add(contract);
        }

        foreach (BackupModuleContract contract in contracts)
        {
            Visit(contract);
        }

        return ordered;
    }

    private static void ValidateGeneration(BackupGeneration generation)
    {
        ArgumentNullException.ThrowIfNull(generation);
        // The pattern allows 1 to 128 characters, starting with a letter or digit and continuing
        // with letters, digits, underscores or hyphens.
        if (!IdentifierPattern().IsMatch(generation.GenerationId))
        {
            throw new InvalidOperationException("The backup generation identifier is invalid.");
        }
        // A default DateTimeOffset, the minimum value with zero offset, counts as an unset
        // timestamp.
        if (generation.CreatedAt == default)
        {
            throw new InvalidOperationException("The backup generation timestamp is invalid.");
        }
    }

    /// <summary>
    /// Only online assets need an artifact. Reconstructible and external assets are expected to be
    /// absent, so a module with none of its own online assets must return an empty list.
    /// </summary>
    private static void ValidateArtifacts(
        BackupModuleContract contract,
        IReadOnlyList<CollectedBackupArtifact> artifacts)
    {
        ArgumentNullException.ThrowIfNull(artifacts);
        var expectedAssets = contract.Assets
            .OfType<OnlineBackupAssetContract>()
            .Select(asset => asset.AssetId)
            .ToHashSet(StringComparer.Ordinal);
        var archivedAssets = new HashSet<string>(StringComparer.Ordinal);

        foreach (CollectedBackupArtifact artifact in artifacts)
        {
            ArgumentNullException.ThrowIfNull(artifact);
            // Conditions short-circuit in order, so an asset id is recorded as archived only after
            // the module and asset checks pass. A repeated asset fails the Add, and any failure
            // throws the same generic error.
            if (!string.Equals(artifact.ModuleId, contract.ModuleId, StringComparison.Ordinal) ||
                !expectedAssets.Contains(artifact.AssetId) ||
                !archivedAssets.Add(artifact.AssetId) ||
                artifact.Length < 0 ||
                artifact.Sha256 is null ||
                !Sha256Pattern().IsMatch(artifact.Sha256) ||
                !IsSafeRelativePath(artifact.RelativePath))
            {
                throw new InvalidOperationException(
                    $"Module '{contract.ModuleId}' returned an invalid backup artifact.");
            }
        }

        // Every archived id is already known to be expected, so this only catches online assets
        // that no artifact covered.
        if (!expectedAssets.SetEquals(archivedAssets))
        {
            throw new InvalidOperationException(
                $"Module '{contract.ModuleId}' did not collect every online asset.");
        }
    }

    /// <summary>
    /// Module entries follow dependency order and asset entries follow contract order. Every asset
    /// of every contract appears, not only the archived ones.
    /// </summary>
    private static BackupGenerationManifest BuildManifest(
        BackupGeneration generation,
        IReadOnlyList<BackupModuleContract> contracts,
        IReadOnlyDictionary<string, IReadOnlyList<CollectedBackupArtifact>> artifactsByModule)
    {
        return new BackupGenerationManifest(
            BackupGenerationManifest.CurrentSchemaVersion,
            generation.GenerationId,
            generation.CreatedAt,
            contracts.Select(contract =>
            {
                // ToDictionary cannot hit a duplicate key here, because ValidateArtifacts rejected
                // repeated asset ids.
                Dictionary<string, CollectedBackupArtifact> artifacts =
                    artifactsByModule[contract.ModuleId].ToDictionary(
                        artifact => artifact.AssetId,
                        StringComparer.Ordinal);
                return new BackupModuleManifest(
                    contract.ModuleId,
                    contract.Assets.Select(asset => BuildAssetManifest(asset, artifacts)).ToArray());
            }).ToArray());
    }

    private static BackupAssetManifest BuildAssetManifest(
        BackupAssetContract asset,
        IReadOnlyDictionary<string, CollectedBackupArtifact> artifacts)
    {
        // The lookup for online assets cannot miss after the SetEquals check. An unknown contract
        // subtype throws inside the coordinator's try block, before sealing, so the generation is
        // still cleaned up.
        return asset switch
        {
            OnlineBackupAssetContract onlineAsset => BuildOnlineManifest(
                onlineAsset,
                artifacts[onlineAsset.AssetId]),
            ReconstructibleBackupAssetContract reconstructibleAsset => new BackupAssetManifest(
                reconstructibleAsset.AssetId,
                BackupAssetDisposition.Reconstruct,
                reconstructibleAsset.ContainsSecrets,
                null,
                null,
                reconstructibleAsset.DeclarationAssetId),
            ExternalBackupAssetContract externalAsset => new BackupAssetManifest(
                externalAsset.AssetId,
                BackupAssetDisposition.External,
                externalAsset.ContainsSecrets,
                null,
                null,
                null,
                externalAsset.Provider),
            _ => throw new InvalidOperationException($"Backup asset '{asset.AssetId}' uses an unsupported contract.")
        };
    }

    private static BackupAssetManifest BuildOnlineManifest(
        OnlineBackupAssetContract asset,
        CollectedBackupArtifact artifact)
    {
        // Method and consistency come from the contract, while path, length and digest come from
        // the collected artifact.
        return new BackupAssetManifest(
            asset.AssetId,
            BackupAssetDisposition.Archived,
            asset.ContainsSecrets,
            asset.Method,
            asset.Consistency,
            RelativePath: artifact.RelativePath,
            Length: artifact.Length,
            Sha256: artifact.Sha256);
    }

    /// <summary>
    /// Paths must be non-empty, forward-slash relative paths with no empty, dot or dot-dot
    /// segments. For example, "db/main.bak" passes, while "db/../x", "a//b", "/a" and "a/" fail.
    /// Backslashes are refused so splitting on '/' sees every segment, and Path.IsPathRooted
    /// applies the rules of the current OS.
    /// </summary>
    private static bool IsSafeRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) ||
            Path.IsPathRooted(path) ||
            path.Contains('\\', StringComparison.Ordinal) ||
            path.StartsWith('/') ||
            path.EndsWith('/') ||
            path.Contains("//", StringComparison.Ordinal))
        {
            return false;
        }

        return path.Split('/').All(segment => segment is not "." and not "..");
    }

    [System.Text.RegularExpressions.GeneratedRegex("^[a-zA-Z0-9][a-zA-Z0-9_-]{0,127}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex IdentifierPattern();

    /// <summary>
    /// The digest must be exactly 64 lowercase hex characters, so an uppercase digest is rejected.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-f0-9]{64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex Sha256Pattern();
}

/// <summary>
/// Dependencies name other module ids and decide collection order. Assets drive both artifact
/// validation and manifest content.
/// </summary>
public sealed record BackupModuleContract(
    string ModuleId,
    IReadOnlyList<string> Dependencies,
    IReadOnlyList<BackupAssetContract> Assets);

/// <summary>
/// BuildAssetManifest handles three subtypes: online, reconstructible and external. Any other
/// subtype fails the backup.
/// </summary>
public abstract record BackupAssetContract(
    string AssetId,
    bool ContainsSecrets);

/// <summary>
/// This is the only asset kind that needs a collected artifact and ends up Archived.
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

/// <summary>
/// Which optional fields are set depends on Disposition. Archived sets method, consistency, path,
/// length and digest. Reconstruct sets DeclarationAssetId, and External sets ExternalProvider.
/// </summary>
public sealed record BackupAssetManifest(
    string AssetId,
    BackupAssetDisposition Disposition,
    bool ContainsSecrets,
    OnlineBackupMethod? Method,
    BackupConsistencyLevel? Consistency,
    string? DeclarationAssetId = null,
    string? ExternalProvider = null,
    string? RelativePath = null,
    long? Length = null,
    string? Sha256 = null);

/// <summary>
/// ExecuteAsync passes a copy of the history made with ToArray, so the result does not share the
/// state machine's list.
/// </summary>
public sealed record BackupCoordinatorResult(
    BackupGenerationManifest Manifest,
    IReadOnlyList<BackupCoordinatorState> StateHistory);

public sealed class BackupCoordinatorStateMachine
{
    /// <summary>
    /// The history always starts with Created, and State is simply its last entry.
    /// </summary>
    private readonly List<BackupCoordinatorState> history = [BackupCoordinatorState.Created];

    public BackupCoordinatorState State => history[^1];

    public IReadOnlyList<BackupCoordinatorState> History => history;

    /// <summary>
    /// An illegal transition throws and leaves the history unchanged.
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
    /// The working states advance one step at a time. Every state from Created through
    /// CheckingRepository may jump to CleaningUp. Only CleaningUp leads to Completed or Failed, and
    /// those two allow no further moves.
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
