/*
 * Tests the restore wizard view model with hand-written fakes for every service. CreateWizard
 * builds one managed installation backed by an S3 repository. StorageProfiles resolves any profile
 * to that repository with an empty repository password, so the wizard must ask for one. Inspection
 * returns two fixed snapshots and records its request. Operations records started restores, can
 * hold repository preparation open and replays two events on its first poll. The tests set the
 * inputs step by step and check the wizard's Can gates after each one.
 */
using System.Globalization;
using System.Text.Json;
using ReactiveUI.Primitives;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.App.ViewModels;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Tests;

public sealed class RestoreWizardTests
{
    /// <summary>
    /// Both the installation configuration and the storage resolution use this instance, so they
    /// describe the same repository.
    /// </summary>
    private static readonly S3BackupRepository Repository = new("https://s3.example.com", "backups", "eu-central-1");

    [Fact]
    public async Task LoadDryRunAndStartAreAllowedOnlyWithCompleteInputsAndASelectedSnapshot()
    {
        var inspection = new Inspection();
        var operations = new Operations();
        var wizard = CreateWizard(inspection, operations);

        // The storage profile has no repository password, and no target is given yet.
        Assert.True(wizard.IsPasswordRequired);
        Assert.False(wizard.CanLoadSnapshots);
        // The test expects a warning for the Admin profile's host and none for the Target
        // profile's host.
        wizard.TargetHost = "203.0.113.9";
        Assert.True(wizard.HasTargetWarning);
        wizard.TargetHost = "203.0.113.5";
        Assert.False(wizard.HasTargetWarning);
        Assert.False(wizard.CanLoadSnapshots);
        // Target and password together complete the inputs needed to load snapshots.
        wizard.Password = "repository-password";
        Assert.True(wizard.CanLoadSnapshots);
        Assert.False(wizard.CanDryRun || wizard.CanStartRestore);

        await wizard.LoadSnapshotsCommand.Execute().ToTask();
        // The typed password reaches the inspection request.
        Assert.Equal("repository-password", inspection.Request!.Secrets.RepositoryPassword);
        Assert.Equal(2, wizard.Snapshots.Count);
        Assert.False(wizard.CanDryRun || wizard.CanStartRestore);

        // Index 1 is the older "b" snapshot, whose id appears in the start request below.
        wizard.SelectedSnapshot = wizard.Snapshots[1];
        Assert.True(wizard.CanDryRun && wizard.CanStartRestore);

        // A dry run leaves the snapshot selected; a finished restore allows neither again.
        await wizard.DryRunCommand.Execute().ToTask();
        // The dry run finishes through the success event, and a real start remains allowed.
        Assert.True(wizard.IsRestoreSucceeded && wizard.CanStartRestore);
        await wizard.StartRestoreCommand.Execute().ToTask();
        // Both runs were started, first the dry run and then the real one.
        Assert.Equal(new[] { true, false }, operations.Started.Select(request => request.DryRun));
        Assert.Equal(new string('b', 64), operations.Started[1].Configuration.SnapshotId);
        Assert.True(wizard.IsRestoreSucceeded);
        Assert.False(wizard.CanDryRun || wizard.CanStartRestore);

        // Changing an input discards the snapshots, so they must be loaded again.
        await wizard.LoadSnapshotsCommand.Execute().ToTask();
        wizard.SelectedSnapshot = wizard.Snapshots[0];
        wizard.Password = "another-password";
        Assert.Empty(wizard.Snapshots);
        Assert.False(wizard.CanDryRun || wizard.CanStartRestore);
    }

    [Fact]
    public async Task ACancelWhilePreparingKeepsTheRestoreFromStarting()
    {
        // Repository preparation stays pending until the test completes this source.
        var operations = new Operations { Preparing = new TaskCompletionSource() };
        var wizard = CreateWizard(new Inspection(), operations);
        wizard.TargetHost = "203.0.113.5";
        wizard.Password = "repository-password";
        await wizard.LoadSnapshotsCommand.Execute().ToTask();
        wizard.SelectedSnapshot = wizard.Snapshots[0];

        // The run ends before the cancel command returns, as when no unit was left to stop.
        var run = wizard.StartRestoreCommand.Execute().ToTask();
        var cancel = wizard.CancelRestoreCommand.Execute().ToTask();
        // Preparation ends after cancel was requested, so the run finishes without calling
        // StartAsync.
        operations.Preparing.SetResult();
        await run;
        // Cancellation is completed only after the run has ended.
        operations.Cancelling.SetResult();
        await cancel;
        // Nothing was started, and the status shows the cancelled key.
        Assert.Empty(operations.Started);
        Assert.Equal("RestoreCancelled", wizard.RestoreStatusMessage);
    }

    private static RestoreWizardViewModel CreateWizard(Inspection inspection, Operations operations)
    {
        // The installation uses storage profile s3-1, a cron backup schedule and the shared S3
        // repository.
        var installation = new ManagedInstallation(
            "inst-1",
            "source",
            "n8n.example.com",
            "198.51.100.7",
            22,
            "s3-1",
            new InstallationConfiguration(
                InstallationConfiguration.CurrentSchemaVersion,
                "install-1",
                "source",
                new ServerTarget("198.51.100.7", 22, "root", "SHA256:src"),
                new N8nInstallation("example.com", "n8n.example.com", "admin@example.com", "UTC", []),
                new BackupConfiguration(true, Repository, "0 3 * * *", null)),
            DateTimeOffset.UnixEpoch);
        // The wizard is opened for this installation, with a no-op callback.
        return new RestoreWizardViewModel(
            new Localization(),
            new Dialogs(),
            new Help(),
            new ServerProfiles(),
            new Installations(installation),
            new StorageProfiles(),
            inspection,
            operations,
            () => { },
            installation);
    }

    private sealed class Localization : ILocalizationService
    {
        public CultureInfo CurrentCulture => CultureInfo.InvariantCulture;

        public IReadOnlyList<CultureInfo> SupportedCultures => [CultureInfo.InvariantCulture];

        public event EventHandler? CultureChanged { add { } remove { } }

        public string this[string key] => key;

        /// <summary>
        /// Any culture change attempt fails the test.
        /// </summary>
        public void SetCulture(CultureInfo culture) => throw new NotSupportedException();
    }

    private sealed class Dialogs : IUserDialogService
    {
        public Task ShowInformationAsync(string title, string message) => Task.CompletedTask;

        public Task ShowErrorAsync(string title, string message) => Task.CompletedTask;

        /// <summary>
        /// Every confirmation is declined.
        /// </summary>
        public Task<bool> ShowConfirmationAsync(string title, string message) => Task.FromResult(false);
    }

    private sealed class Help : IContextHelpService
    {
        public Task ShowAsync(string topicId) => Task.CompletedTask;
    }

    private sealed class ServerProfiles : IServerProfileService
    {
        public event EventHandler? ProfilesChanged { add { } remove { } }

        /// <summary>
        /// Two profiles whose hosts are the two target hosts typed in the first test.
        /// </summary>
        public IReadOnlyList<ServerProfileInfo> GetAll() =>
        [
            new("target", "Target", "203.0.113.5", 22, "root", "ssh-ed25519", "SHA256:target", true),
            new("admin", "Admin", "203.0.113.9", 22, "admin", "ssh-ed25519", "SHA256:admin", true),
        ];

        /// <summary>
        /// Every profile has the same stored SSH password.
        /// </summary>
        public bool TryGetSecret(string profileId, out string secret)
        {
            secret = "ssh-password";
            return true;
        }

        /// <summary>
        /// The members that throw are ones these tests expect the wizard not to call.
        /// </summary>
        public void Save(VerifiedServerProfile profile, string secret, bool rememberSecret) => throw new NotSupportedException();

        public void MarkVerified(string profileId) => throw new NotSupportedException();

        public void EnsureCanDelete(string profileId) => throw new NotSupportedException();

        public void Delete(string profileId) => throw new NotSupportedException();
    }

    private sealed class Installations(ManagedInstallation installation) : IManagedInstallationService
    {
        public event EventHandler? InstallationsChanged { add { } remove { } }

        public IReadOnlyList<ManagedInstallation> GetAll() => [installation];

        public bool SaveSuccessfulInstallation(InstallationConfiguration configuration, string backupProfileId, DateTimeOffset completedAt) =>
            throw new NotSupportedException();

        public bool SetStatus(string installationId, ManagedInstallationStatus status) => throw new NotSupportedException();

        public bool Remove(string installationId) => throw new NotSupportedException();
    }

    private sealed class StorageProfiles : IBackupStorageProfileRegistry
    {
        public event EventHandler? ProfilesChanged { add { } remove { } }

        /// <summary>
        /// Any profile id resolves to the shared repository with access and secret keys but an
        /// empty repository password.
        /// </summary>
        public bool TryResolve(string profileId, BackupRepository repository, out BackupStorageSelection selection)
        {
            selection = new BackupStorageSelection(
                new S3StorageProfileInfo(profileId, "Backups", "https://s3.example.com", "backups", "eu-central-1", "other", true, DateTimeOffset.UnixEpoch),
                Repository,
                new BackupSecrets("access", "secret", string.Empty));
            return true;
        }

        public IReadOnlyList<IBackupStorageProfile> GetAll() => throw new NotSupportedException();

        public IBackupStorageProfile? FindById(string profileId) => throw new NotSupportedException();

        public IBackupStorageProfile? FindMatching(BackupRepository repository) => throw new NotSupportedException();

        public IReadOnlyList<IBackupStorageProfile> FindAllMatching(BackupRepository repository) => throw new NotSupportedException();

        public bool RepositoryMatches(BackupRepository repository, IBackupStorageProfile profile) => throw new NotSupportedException();

        public bool TryCreateSelection(IBackupStorageProfile profile, out BackupStorageSelection selection) => throw new NotSupportedException();
    }

    private sealed class Inspection : IRestoreInspectionService
    {
        public RestoreInspectionRequest? Request { get; private set; }

        /// <summary>
        /// Keeps the last request and returns a newer "a" snapshot with sizes and a daily tag, and
        /// an older "b" snapshot with no sizes and no tags.
        /// </summary>
        public Task<RestoreInspectionResult> InspectAsync(RestoreInspectionRequest request, CancellationToken cancellationToken = default)
        {
            Request = request;
            return Task.FromResult(new RestoreInspectionResult(
            [
                new RestoreSnapshotInfo(new string('a', 64), DateTimeOffset.UnixEpoch.AddDays(2), "source", 2048, 10, ["daily"]),
                new RestoreSnapshotInfo(new string('b', 64), DateTimeOffset.UnixEpoch.AddDays(1), "source", null, null, []),
            ]));
        }
    }

    /// <summary>Every operation reports one phase and then succeeds.</summary>
    private sealed class Operations : IRestoreOperationService
    {
        /// <summary>
        /// Requests handed to StartAsync, in call order.
        /// </summary>
        public List<RestoreOperationRequest> Started { get; } = [];

        /// <summary>
        /// While this is null, preparation completes at once.
        /// </summary>
        public TaskCompletionSource? Preparing { get; init; }

        public Task PrepareRepositoryAsync(RestoreOperationRequest request, CancellationToken cancellationToken = default) =>
            Preparing?.Task ?? Task.CompletedTask;

        public Task StartAsync(RestoreOperationRequest request, CancellationToken cancellationToken = default)
        {
            Started.Add(request);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Cancellation stays pending until the test completes this source.
        /// </summary>
        public TaskCompletionSource Cancelling { get; } = new();

        public Task CancelAsync(RestoreOperationRequest request, CancellationToken cancellationToken = default) => Cancelling.Task;

        public Task<string> ReadDiagnosticLogAsync(RestoreOperationRequest request, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        /// <summary>
        /// The first poll (sequence 0) returns a phase event and then success. Any later poll after
        /// sequence 2 gets nothing.
        /// </summary>
        public Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(
            RestoreOperationRequest request,
            long afterSequence,
            CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<InstallationOperationEvent>>(afterSequence > 0
                ? []
                : [
                    Event(request, 1, "phase_completed", """{"phaseId":"check_repository"}"""),
                    Event(request, 2, "operation_succeeded", "{}"),
                ]);

        /// <summary>
        /// Clone gives an element that no longer depends on the parsed JsonDocument.
        /// </summary>
        private static InstallationOperationEvent Event(RestoreOperationRequest request, long sequence, string type, string data) =>
            new(request.OperationId, sequence, type, DateTimeOffset.UnixEpoch, JsonDocument.Parse(data).RootElement.Clone());
    }
}
