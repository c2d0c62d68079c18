/*
 * Tests BackupCoordinator with fake collaborators that record their calls instead of doing work.
 * Store hands out one fixed generation and logs seal and cleanup, Transport logs upload, retention
 * and check and can fail the upload, and each Collector returns one artifact for its module. Two
 * module contracts, where app depends on database, let the tests check the manifest's module
 * order, asset dispositions and the order of calls on success and on a failed upload.
 */
using Selrevia.Core.Backup;

namespace Selrevia.Core.Tests;

public sealed class BackupCoordinatorTests
{
    /// <summary>
    /// One 64-character hex digest is used for every artifact, and the manifest must carry it
    /// unchanged.
    /// </summary>
    private const string Digest = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// The final true on the dump marks it as holding secrets, which the manifest reports as
    /// ContainsSecrets.
    /// </summary>
    private static readonly BackupModuleContract[] Contracts =
    [
        new("database", [], [new OnlineBackupAssetContract("dump", OnlineBackupMethod.LogicalDump, BackupConsistencyLevel.ApplicationConsistent, true)]),
        new("app", ["database"], [new ReconstructibleBackupAssetContract("container", "settings"),
            new OnlineBackupAssetContract("settings", OnlineBackupMethod.FileCopy, BackupConsistencyLevel.CrashConsistent)])
    ];

    private sealed class Store : IBackupGenerationStore
    {
        public List<string> Calls { get; } = [];
        /// <summary>
        /// The generation id and timestamp are fixed, so the manifest's GenerationId is always
        /// gen-1.
        /// </summary>
        public Task<BackupGeneration> CreateAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new BackupGeneration("gen-1", new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero)));
        public Task SealAsync(BackupGeneration generation, BackupGenerationManifest manifest, CancellationToken cancellationToken = default)
        { Calls.Add("seal"); return Task.CompletedTask; }
        public Task CleanupAsync(BackupGeneration generation, CancellationToken cancellationToken = default)
        { Calls.Add("cleanup"); return Task.CompletedTask; }
    }

    private sealed class Transport(Exception? uploadError = null) : IBackupRepositoryTransport
    {
        public List<string> Calls { get; } = [];
        public Task UploadAsync(BackupGeneration generation, BackupGenerationManifest manifest, CancellationToken cancellationToken = default)
        { Calls.Add("upload"); return uploadError is null ? Task.CompletedTask : Task.FromException(uploadError); }
        public Task ApplyRetentionAsync(CancellationToken cancellationToken = default) { Calls.Add("retention"); return Task.CompletedTask; }
        public Task CheckAsync(CancellationToken cancellationToken = default) { Calls.Add("check"); return Task.CompletedTask; }
    }

    private sealed class Collector(string moduleId, string assetId) : IBackupModuleCollector
    {
        public string ModuleId => moduleId;
        public Task<IReadOnlyList<CollectedBackupArtifact>> CollectAsync(BackupGeneration generation, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<CollectedBackupArtifact>>([new(moduleId, assetId, $"{moduleId}/{assetId}", 42, Digest)]);
        public Task VerifyAsync(BackupGeneration generation, IReadOnlyList<CollectedBackupArtifact> artifacts, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;
    }

    /// <summary>
    /// App is listed before database, so the manifest order the tests check cannot come from this
    /// array.
    /// </summary>
    private static IBackupModuleCollector[] Collectors() => [new Collector("app", "settings"), new Collector("database", "dump")];

    [Fact]
    public async Task SuccessfulRunCompletesWithTheManifest()
    {
        var store = new Store();
        var transport = new Transport();

        var result = await new BackupCoordinator(store, transport).ExecuteAsync(Contracts, Collectors());

        Assert.Equal(BackupCoordinatorState.Completed, result.StateHistory[^1]);
        // Cleanup is the last state before Completed, after all store and transport calls.
        Assert.Equal(BackupCoordinatorState.CleaningUp, result.StateHistory[^2]);
        Assert.Equal(["seal", "cleanup"], store.Calls);
        Assert.Equal(["upload", "retention", "check"], transport.Calls);
        Assert.Equal("gen-1", result.Manifest.GenerationId);
        // Dependency order puts the database first; assets keep their contract order.
        Assert.Equal(["database", "app"], result.Manifest.Modules.Select(module => module.ModuleId));
        var dump = Assert.Single(result.Manifest.Modules[0].Assets);
        Assert.Equal((BackupAssetDisposition.Archived, "database/dump", 42L, Digest, true),
            (dump.Disposition, dump.RelativePath, dump.Length, dump.Sha256, dump.ContainsSecrets));
        // The reconstructible container is the first asset of app, because assets keep their
        // contract order.
        var container = result.Manifest.Modules[1].Assets[0];
        Assert.Equal((BackupAssetDisposition.Reconstruct, "settings"), (container.Disposition, container.DeclarationAssetId));
    }

    [Fact]
    public async Task FailedUploadCleansUpAndRethrows()
    {
        var store = new Store();
        var uploadError = new IOException("network down");
        var transport = new Transport(uploadError);

        // The coordinator moves through CleaningUp to Failed; an illegal move there would throw
        // InvalidOperationException instead of the upload error.
        var thrown = await Assert.ThrowsAsync<IOException>(
            () => new BackupCoordinator(store, transport).ExecuteAsync(Contracts, Collectors()));

        // The upload exception must come out as the same instance, not wrapped.
        Assert.Same(uploadError, thrown);
        // Sealing happens before upload, and cleanup still runs after the upload fails, while
        // retention and check are never reached.
        Assert.Equal(["seal", "cleanup"], store.Calls);
        Assert.Equal(["upload"], transport.Calls);
    }
}
