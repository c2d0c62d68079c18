/*
 * Drives InstallationManagementViewModel through its commands, using in-memory stubs for dialogs,
 * profiles, installations, module secrets, storage profiles and the server, then asserts what each
 * stub recorded. One Server stub implements every operation service and the user action
 * coordinator. It records each request and reports success at once, and its inspection answers
 * depend on its own state, such as BackupEnabled and how many updates were started. The
 * localization stub returns keys unchanged, so status messages are compared with resource keys.
 * xUnit builds a new instance for each test, so no stub state carries over between tests.
 */
using System.Globalization;
using System.Text.Json;
using ReactiveUI.Primitives;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.App.ViewModels;
using Selrevia.App.ViewModels.ManagedContainers;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;
using Selrevia.Core.Updates;

namespace Selrevia.App.Tests;

public sealed class InstallationManagementTests
{
    /// <summary>
    /// Repository belongs to profile "s3-1" and to the installation's backup configuration.
    /// OtherRepository differs only in its bucket and belongs to "s3-2".
    /// </summary>
    private static readonly S3BackupRepository Repository = new("https://s3.example.com", "backups", "eu-central-1");
    private static readonly S3BackupRepository OtherRepository = new("https://s3.example.com", "other", "eu-central-1");

    /// <summary>
    /// Every stub is shared with _screen, so a test changes a stub and then runs a command.
    /// </summary>
    private readonly Server _server = new();
    private readonly Dialogs _dialogs = new();
    private readonly Profiles _profiles = new();
    private readonly Installations _installations = new();
    private readonly ModuleSecrets _moduleSecrets = new();
    private readonly InstallationManagementViewModel _screen;

    public InstallationManagementTests()
    {
        // The installation's backup uses Repository with profile id "s3-1", which the
        // StorageProfiles stub resolves to that same repository.
        var installation = new ManagedInstallation(
            "inst-1",
            "server",
            "n8n.example.com",
            "203.0.113.5",
            22,
            "s3-1",
            new InstallationConfiguration(
                InstallationConfiguration.CurrentSchemaVersion,
                "install-1",
                "inst-1",
                new ServerTarget("203.0.113.5", 22, "root", "SHA256:key"),
                new N8nInstallation("example.com", "n8n.example.com", "admin@example.com", "UTC", ["n8n", "postgresql", "caddy"]),
                new BackupConfiguration(true, Repository, "03:00", new BackupRetention(7, 30, 12))),
            DateTimeOffset.UnixEpoch);
        // The Server stub fills every service parameter it implements. The catalog holds the core
        // and optional module definitions, and the final callback does nothing.
        _screen = new InstallationManagementViewModel(
            installation,
            new Localization(),
            _dialogs,
            new Help(),
            _profiles,
            _server,
            _server,
            new ManagedContainerModuleCatalog([
                .. CoreManagedContainerModules.Definitions,
                ValkeyManagedContainerModule.Definition,
                PlaywrightManagedContainerModule.Definition,
                MonitoringManagedContainerModule.Definition,
                QdrantManagedContainerModule.Definition,
                DoclingManagedContainerModule.Definition,
                GotenbergManagedContainerModule.Definition,
            ]),
            _moduleSecrets,
            new StorageProfiles(),
            _installations,
            _server,
            _server,
            _server,
            _server,
            () => { });
    }

    [Fact]
    public async Task StatusIsRecordedAndShownWithTheInstallationsDiagnosticLogOnlyWithTheProfileSecret()
    {
        // TryGetSecret still succeeds but yields an empty secret. The test requires that this
        // sends no diagnostic request and records no status.
        _profiles.Secret = string.Empty;
        await _screen.CheckStatusCommand.Execute().ToTask();
        Assert.Null(_server.Diagnostic);
        Assert.Null(_installations.Status);
        Assert.Equal("ProfileVerifySecretUnavailable", _screen.StatusMessage);

        _profiles.Secret = "ssh-password";
        await _screen.CheckStatusCommand.Execute().ToTask();
        // The connection is built from the installation's host, port and user, together with the
        // profile secret.
        Assert.Equal(new SshConnectionRequest("203.0.113.5", 22, "root", "ssh-password"), _server.Diagnostic!.Connection);
        Assert.StartsWith("diagnose-", _server.Diagnostic.OperationId, StringComparison.Ordinal);
        // One of the stub's two checks is a Warning, so the status is Warning. The dialog stub
        // then asks for the diagnostic log.
        Assert.Equal("InstallationStatusWarning", _dialogs.StatusPrompt!.Status);
        Assert.Equal(("inst-1", ManagedInstallationStatus.Warning), _installations.Status);
        Assert.Equal("check: report", _dialogs.StatusPrompt.Report);
        // The stub echoes the log request's operation id, so "install-1" shows that the log is
        // read with the installation's configuration operation id rather than the "diagnose-" one.
        Assert.Equal("log of install-1", _dialogs.Log);
    }

    [Fact]
    public async Task AppliedCompositionCarriesTheShownModulesTheEnteredSecretsAndTheBackupSecrets()
    {
        await _screen.LoadComponentsCommand.Execute().ToTask();
        // Qdrant is switched on directly in the loaded module row, without a dialog.
        _screen.Modules.Single(module => module.Definition.ModuleId == "qdrant").IsEnabled = true;

        // The secret of a variable that the settings removed is dropped; the entered one is kept.
        _moduleSecrets.Stored["playwright"] = new(new Dictionary<string, string> { ["environment:OLD"] = "old" });
        // The settings result keeps only API_TOKEN, so the stored OLD secret must not be sent.
        _dialogs.ModuleSettings = new ManagedContainerModuleSettingsResult(
            PlaywrightManagedContainerModule.Create(true, [new ManagedContainerEnvironmentVariable("API_TOKEN", null, true)]),
            new ManagedContainerModuleSecrets(new Dictionary<string, string> { ["environment:API_TOKEN"] = "token" }));
        await _screen.EditModuleCommand.Execute(_screen.Modules.Single(module => module.Definition.ModuleId == "playwright")).ToTask();
        // The worker limit of 4 comes from the value 4 in the Server stub's composition state.
        Assert.Equal(4, _dialogs.ModulePrompt!.MaximumValkeyWorkerCount);
        // The prompt's secret loader reaches the Server stub, which returns "secret of " followed
        // by the key.
        Assert.Equal("secret of api-key", await _dialogs.ModulePrompt.LoadSecretAsync!("api-key"));

        await _screen.ApplyComponentsCommand.Execute().ToTask();
        // Exactly one composition must be started. The stub validates the configuration before
        // recording it, so an invalid one throws here.
        InstallationCompositionOperationRequest request = _server.Compositions.Single();
        Assert.True(request.Configuration.Qdrant!.Enabled);
        Assert.Equal("API_TOKEN", request.Configuration.Playwright!.EnvironmentVariables.Single().Name);
        // Only the newly entered key is sent; "environment:OLD" has been dropped.
        Assert.Equal(["environment:API_TOKEN"], request.PlaywrightSecrets!.Values.Keys);
        // The backup secrets come from the storage selection for "s3-1".
        Assert.Equal("repository-password", request.BackupSecrets!.RepositoryPassword);
        Assert.Equal("ManagementApplied", _screen.StatusMessage);
        // On success, the configuration is saved together with the installation's backup profile
        // id.
        Assert.Equal((true, true, "s3-1"), (_installations.SavedConfiguration!.Qdrant!.Enabled, _installations.SavedConfiguration.Playwright!.Enabled, _installations.SavedBackupProfileId));
    }

    [Fact]
    public async Task BackupSettingsApplyTheChosenStorageAndRecordItWithTheInstallation()
    {
        // Profile "s3-2" is chosen with a schedule of two times a day.
        _dialogs.BackupSettings = new BackupModuleSettingsResult("s3-2", "01:00,13:00", new BackupRetention(3, 14, 6));
        await _screen.EditBackupSettingsCommand.Execute().ToTask();

        InstallationCompositionOperationRequest request = _server.Compositions.Single();
        // The stub maps every profile other than "s3-1" to OtherRepository, so the backup
        // configuration must switch to that repository.
        Assert.Equal(new BackupConfiguration(true, OtherRepository, "01:00,13:00", new BackupRetention(3, 14, 6)), request.Configuration.Backup);
        // The repository password also comes from the "s3-2" selection.
        Assert.Equal("other-password", request.BackupSecrets!.RepositoryPassword);
        Assert.Equal("s3-2", _installations.SavedBackupProfileId);
    }

    [Fact]
    public async Task ManualBackupRefusesACommentItCannotCarryAndSendsAValidOneTrimmed()
    {
        // A comment containing a line break is refused before any backup is started.
        _dialogs.ManualBackup = new ManualBackupDialogResult("two\nlines", false);
        await _screen.BackUpCommand.Execute().ToTask();
        Assert.Empty(_server.Backups);
        Assert.Equal("ManagementBackupCommentInvalid", _screen.StatusMessage);

        // The surrounding spaces must be trimmed, and the Qdrant data flag passed through
        // unchanged.
        _dialogs.ManualBackup = new ManualBackupDialogResult("  before the update ", true);
        await _screen.BackUpCommand.Execute().ToTask();
        Assert.Equal(("before the update", true), (_server.Backups.Single().Comment, _server.Backups.Single().IncludeQdrantData));
        Assert.Equal("ManagementBackupDone", _screen.StatusMessage);
    }

    [Fact]
    public async Task ListingBackupsShowsTheSnapshotsAndHandsPromptsToTheCoordinator()
    {
        // The management stub returns action_required, backup_snapshot and operation_succeeded in
        // a single batch.
        await _screen.ListBackupsCommand.Execute().ToTask();

        Assert.Equal(BackupManagementAction.List, _server.Management.Single().Action);
        // The action_required event must be handed to the coordinator, which is the Server stub's
        // HandleAsync.
        Assert.Equal("host-key", _server.HandledActions.Single().Data.GetProperty("actionId").GetString());
        RestoreSnapshotInfo snapshot = _screen.Backups.Single();
        // The snapshot's sizeBytes of 2048 and its tags array ["before"] appear as the size and
        // the tag text.
        Assert.Equal((2048L, "before"), (snapshot.SizeBytes!.Value, snapshot.TagsDisplay));
    }

    [Fact]
    public async Task BackupOperationsAreRefusedWhileTheServerHasNoBackupsSetUp()
    {
        // With BackupEnabled off, the inspected state reports backups disabled. LoadComponents
        // runs first so the view model holds that state.
        _server.BackupEnabled = false;
        _dialogs.ManualBackup = new ManualBackupDialogResult("comment", false);
        await _screen.LoadComponentsCommand.Execute().ToTask();
        await _screen.ListBackupsCommand.Execute().ToTask();
        await _screen.BackUpCommand.Execute().ToTask();

        // Neither the listing nor the manual backup may reach the server.
        Assert.Empty(_server.Management);
        Assert.Empty(_server.Backups);
        Assert.Equal("ManagementBackupsOff", _screen.StatusMessage);
    }

    [Fact]
    public async Task UpdatesGroupComponentsAndSendOnlySelectedUpdatableOnesAfterTypedConfirmation()
    {
        // The stub reports five components, which become three rows in this order: n8n, the
        // monitoring module and caddy.
        await _screen.LoadUpdatesCommand.Execute().ToTask();
        Assert.Equal(["n8n", MonitoringManagedContainerModule.ModuleId, "caddy"], _screen.Updates.Select(row => row.ComponentId));
        // Caddy is UpToDate, so its row cannot be selected.
        Assert.False(_screen.Updates[2].CanSelect);

        // Declining the typed confirmation sends nothing; the monitoring row is left out.
        _screen.Updates[1].IsSelected = false;
        // TypedConfirmation starts false, so this attempt is declined.
        await _screen.ApplyUpdatesCommand.Execute().ToTask();
        Assert.Empty(_server.UpdatesStarted);
        // The text the user must type is the installation's domain.
        Assert.Equal("n8n.example.com", _dialogs.TypedPrompts.Single().ExpectedText);

        _dialogs.TypedConfirmation = true;
        await _screen.ApplyUpdatesCommand.Execute().ToTask();
        // Only n8n is sent: the monitoring row was deselected and caddy is not selectable.
        Assert.Equal(["n8n"], _server.UpdatesStarted.Single().ComponentIds);
        // With one update started and no rollback yet, the stub reports n8n UpToDate, so its row
        // is no longer selectable.
        Assert.False(_screen.Updates[0].CanSelect);

        await _screen.RollBackCommand.Execute().ToTask();
        // The restore point is numbered UpdatesStarted.Count + 1. It read "restore-point-1" before
        // the update, while an inspection after the update would give "restore-point-2", so the
        // rollback uses the point captured before the update.
        Assert.Equal("restore-point-1", _server.RollbackSnapshotId);
        // Once a rollback snapshot is recorded, the stub reports n8n as Available again.
        Assert.True(_screen.Updates[0].CanSelect);
    }

    /// <summary>
    /// Clone detaches the element from its JsonDocument, so the event's data can be read after
    /// parsing is done.
    /// </summary>
    private static InstallationOperationEvent Event(string operationId, long sequence, string type, string data = "{}") =>
        new(operationId, sequence, type, DateTimeOffset.UnixEpoch, JsonDocument.Parse(data).RootElement.Clone());

    /// <summary>
    /// Every update shares the same versions and digests; only the id and the availability vary.
    /// </summary>
    private static ComponentUpdateInfo Update(string id, ComponentUpdateAvailability availability) =>
        new(id, availability, "1", "2", id + ":1", id + ":2", "sha256:a", "sha256:b", string.Empty);

    /// <summary>
    /// Returns each key as its own text, so the tests compare status messages with resource keys.
    /// </summary>
    private sealed class Localization : ILocalizationService
    {
        public CultureInfo CurrentCulture => CultureInfo.InvariantCulture;

        public IReadOnlyList<CultureInfo> SupportedCultures => [CultureInfo.InvariantCulture];

        public event EventHandler? CultureChanged { add { } remove { } }

        public string this[string key] => key;

        /// <summary>
        /// Changing the culture throws, so a test fails if the view model tries to.
        /// </summary>
        public void SetCulture(CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Records the prompts it receives and returns the results the test has set. Plain
    /// confirmations always answer false.
    /// </summary>
    private sealed class Dialogs : IUserDialogService
    {
        public InstanceStatusPrompt? StatusPrompt { get; private set; }

        public string? Log { get; private set; }

        public ManagedContainerModuleSettingsPrompt? ModulePrompt { get; private set; }

        public ManagedContainerModuleSettingsResult? ModuleSettings { get; set; }

        public BackupModuleSettingsResult? BackupSettings { get; set; }

        public ManualBackupDialogResult? ManualBackup { get; set; }

        public bool TypedConfirmation { get; set; }

        public List<TypedConfirmationPrompt> TypedPrompts { get; } = [];

        public Task ShowInformationAsync(string title, string message) => Task.CompletedTask;

        public Task ShowErrorAsync(string title, string message) => Task.CompletedTask;

        public Task<bool> ShowConfirmationAsync(string title, string message) => Task.FromResult(false);

        public Task<InstanceStatusDialogResult> ShowInstanceStatusAsync(InstanceStatusPrompt prompt)
        {
            StatusPrompt = prompt;
            // It always asks for the diagnostic log, so a status check also reads and shows the
            // log.
            return Task.FromResult(InstanceStatusDialogResult.DiagnosticLog);
        }

        public Task ShowDiagnosticLogAsync(string title, string log)
        {
            Log = log;
            return Task.CompletedTask;
        }

        public Task<ManagedContainerModuleSettingsResult?> ShowManagedContainerModuleSettingsAsync(ManagedContainerModuleSettingsPrompt prompt)
        {
            ModulePrompt = prompt;
            // Returns whatever ModuleSettings the test has set, or null when none is set.
            return Task.FromResult(ModuleSettings);
        }

        public Task<BackupModuleSettingsResult?> ShowBackupModuleSettingsAsync(BackupModuleSettingsPrompt prompt) => Task.FromResult(BackupSettings);

        public Task<ManualBackupDialogResult?> ShowManualBackupPromptAsync(BackupCommentPrompt prompt) => Task.FromResult(ManualBackup);

        public Task<bool> ShowTypedConfirmationAsync(TypedConfirmationPrompt prompt)
        {
            TypedPrompts.Add(prompt);
            return Task.FromResult(TypedConfirmation);
        }
    }

    /// <summary>
    /// TryGetSecret always succeeds and returns Secret. Any call that would change a profile
    /// throws.
    /// </summary>
    private sealed class Profiles : IServerProfileService
    {
        public string Secret { get; set; } = "ssh-password";

        public event EventHandler? ProfilesChanged { add { } remove { } }

        public IReadOnlyList<ServerProfileInfo> GetAll() => [new("server", "Server", "203.0.113.5", 22, "root", "ssh-ed25519", "SHA256:key", true)];

        public bool TryGetSecret(string profileId, out string secret)
        {
            secret = Secret;
            return true;
        }

        public void Save(VerifiedServerProfile profile, string secret, bool rememberSecret) => throw new NotSupportedException();

        public void MarkVerified(string profileId) => throw new NotSupportedException();

        public void EnsureCanDelete(string profileId) => throw new NotSupportedException();

        public void Delete(string profileId) => throw new NotSupportedException();
    }

    /// <summary>
    /// Keeps only the last saved configuration, backup profile id and status. GetAll and Remove
    /// throw.
    /// </summary>
    private sealed class Installations : IManagedInstallationService
    {
        public string? SavedBackupProfileId { get; private set; }

        public InstallationConfiguration? SavedConfiguration { get; private set; }

        public (string InstallationId, ManagedInstallationStatus Status)? Status { get; private set; }

        public event EventHandler? InstallationsChanged { add { } remove { } }

        public IReadOnlyList<ManagedInstallation> GetAll() => throw new NotSupportedException();

        public bool SaveSuccessfulInstallation(InstallationConfiguration configuration, string backupProfileId, DateTimeOffset completedAt)
        {
            SavedBackupProfileId = backupProfileId;
            SavedConfiguration = configuration;
            return true;
        }

        public bool SetStatus(string installationId, ManagedInstallationStatus status)
        {
            Status = (installationId, status);
            return true;
        }

        public bool Remove(string installationId) => throw new NotSupportedException();
    }

    private sealed class Help : IContextHelpService
    {
        public Task ShowAsync(string topicId) => throw new NotSupportedException();
    }

    /// <summary>
    /// Secrets are keyed by module id alone; the installation id is ignored.
    /// </summary>
    private sealed class ModuleSecrets : IManagedContainerModuleSecretService
    {
        public Dictionary<string, ManagedContainerModuleSecrets> Stored { get; } = [];

        public void Save(string installationId, string moduleId, ManagedContainerModuleSecrets secrets) => Stored[moduleId] = secrets;

        public bool TryGet(string installationId, string moduleId, out ManagedContainerModuleSecrets secrets) =>
            Stored.TryGetValue(moduleId, out secrets!);

        public void Remove(string installationId, string moduleId) => Stored.Remove(moduleId);
    }

    /// <summary>The installation's own profile "s3-1" and a second one "s3-2" on another bucket.</summary>
    private sealed class StorageProfiles : IBackupStorageProfileRegistry
    {
        /// <summary>
        /// Both profiles use the same endpoint and region but different buckets.
        /// </summary>
        private static readonly S3StorageProfileInfo[] All =
        [
            new("s3-1", "Backups", "https://s3.example.com", "backups", "eu-central-1", "other", true, DateTimeOffset.UnixEpoch),
            new("s3-2", "Other", "https://s3.example.com", "other", "eu-central-1", "other", true, DateTimeOffset.UnixEpoch),
        ];

        public event EventHandler? ProfilesChanged { add { } remove { } }

        public IReadOnlyList<IBackupStorageProfile> GetAll() => All;

        public IBackupStorageProfile? FindById(string profileId) => All.FirstOrDefault(profile => profile.Id == profileId);

        public bool TryCreateSelection(IBackupStorageProfile profile, out BackupStorageSelection selection)
        {
            // Any profile other than "s3-1" maps to OtherRepository with the password
            // "other-password".
            selection = profile.Id == "s3-1"
                ? new BackupStorageSelection(profile, Repository, new BackupSecrets("access", "secret", "repository-password"))
                : new BackupStorageSelection(profile, OtherRepository, new BackupSecrets("access", "secret", "other-password"));
            return true;
        }

        public bool TryResolve(string profileId, BackupRepository repository, out BackupStorageSelection selection) =>
            TryCreateSelection(FindById(profileId)!, out selection) && selection.Repository == repository;

        public IBackupStorageProfile? FindMatching(BackupRepository repository) => throw new NotSupportedException();

        public IReadOnlyList<IBackupStorageProfile> FindAllMatching(BackupRepository repository) => throw new NotSupportedException();

        public bool RepositoryMatches(BackupRepository repository, IBackupStorageProfile profile) => throw new NotSupportedException();
    }

    /// <summary>
    /// Records what each operation was sent. Every operation succeeds at once; the backup listing
    /// first raises a prompt and reports one snapshot.
    /// </summary>
    private sealed class Server :
        IInstallationDiagnosticService,
        IInstallationCompositionOperationService,
        IManualBackupOperationService,
        IBackupManagementOperationService,
        IInstallationUpdateOperationService,
        IOperationUserActionCoordinator
    {
        public InstallationDiagnosticRequest? Diagnostic { get; private set; }

        public List<InstallationCompositionOperationRequest> Compositions { get; } = [];

        public List<ManualBackupOperationRequest> Backups { get; } = [];

        public List<BackupManagementOperationRequest> Management { get; } = [];

        public List<InstallationOperationEvent> HandledActions { get; } = [];

        public List<InstallationUpdateOperationRequest> UpdatesStarted { get; } = [];

        public string? RollbackSnapshotId { get; private set; }

        public bool BackupEnabled { get; set; } = true;

        public Task<InstallationDiagnosticResult> InspectAsync(InstallationDiagnosticRequest request, CancellationToken cancellationToken = default)
        {
            Diagnostic = request;
            // One Success check and one Warning check make up the report "check: report".
            return Task.FromResult(new InstallationDiagnosticResult(
                [new("manifest", InstallationDiagnosticStatus.Success, "ok"), new("containers", InstallationDiagnosticStatus.Warning, "none")],
                "check: report"));
        }

        public Task<string> ReadDiagnosticLogAsync(InstallationDiagnosticRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult("log of " + request.OperationId);

        public Task<InstallationCompositionState> InspectAsync(InstallationCompositionInspectionRequest request, CancellationToken cancellationToken = default)
        {
            InstallationCompositionHealth healthy = InstallationCompositionHealth.Healthy;
            InstallationCompositionHealth disabled = InstallationCompositionHealth.Disabled;
            // BackupEnabled controls the backup flag. The 4 is the worker limit that appears in
            // the module prompt.
            return Task.FromResult(new InstallationCompositionState(
                "inst-1",
                "n8n.example.com",
                ["n8n", "postgresql", "caddy"],
                new BackupConfiguration(BackupEnabled, Repository, "03:00", new BackupRetention(7, 30, 12)),
                healthy,
                ValkeyConfiguration.Disabled,
                disabled,
                4,
                PlaywrightManagedContainerModule.Create(true),
                healthy,
                MonitoringManagedContainerModule.Disabled,
                disabled,
                QdrantManagedContainerModule.Disabled,
                disabled,
                healthy,
                healthy,
                healthy,
                healthy,
                new Dictionary<string, IReadOnlySet<string>>(),
                CaddyConfiguration.Default));
        }

        public Task<string> ReadManagedContainerModuleSecretAsync(InstallationCompositionSecretReadRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult("secret of " + request.SecretKey);

        public Task StartAsync(InstallationCompositionOperationRequest request, CancellationToken cancellationToken = default)
        {
            // The configuration is validated before it is recorded, so an invalid request throws
            // and is never added.
            InstallationCompositionConfigurationJson.Validate(request.Configuration);
            Compositions.Add(request);
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(InstallationCompositionOperationRequest request, long afterSequence, CancellationToken cancellationToken = default) =>
            Succeeded(request.OperationId);

        public Task StartAccessProtectionAsync(InstallationAccessProtectionOperationRequest request, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<IReadOnlyList<InstallationOperationEvent>> ObserveAccessProtectionAsync(InstallationAccessProtectionOperationRequest request, long afterSequence, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<string> ReadDiagnosticLogAsync(InstallationCompositionOperationRequest request, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task StartAsync(ManualBackupOperationRequest request, CancellationToken cancellationToken = default)
        {
            Backups.Add(request);
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(ManualBackupOperationRequest request, long afterSequence, CancellationToken cancellationToken = default) =>
            Succeeded(request.OperationId);

        public Task StartAsync(BackupManagementOperationRequest request, CancellationToken cancellationToken = default)
        {
            Management.Add(request);
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(BackupManagementOperationRequest request, long afterSequence, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<InstallationOperationEvent>>(
            [
                Event(request.OperationId, 1, "action_required", """{"actionId":"host-key","kind":"sftp-host-key"}"""),
                Event(request.OperationId, 2, "backup_snapshot", $$"""{"id":"{{new string('a', 64)}}","time":"2025-01-02T03:00:00Z","hostname":"n8n","sizeBytes":2048,"fileCount":3,"tags":["before"]}"""),
                Event(request.OperationId, 3, "operation_succeeded"),
            ]);

        public Task<InstallationUpdateInspectionResult> InspectAsync(InstallationUpdateOperationRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult(new InstallationUpdateInspectionResult(
                [
                    // n8n is current from its update until the roll back.
                    Update("n8n", UpdatesStarted.Count == 0 || RollbackSnapshotId is not null ? ComponentUpdateAvailability.Available : ComponentUpdateAvailability.UpToDate),
                    Update("n8n-runner", ComponentUpdateAvailability.UpToDate),
                    Update("prometheus", ComponentUpdateAvailability.Available),
                    Update("cadvisor", ComponentUpdateAvailability.UpToDate),
                    Update("caddy", ComponentUpdateAvailability.UpToDate),
                ],
                new InstallationUpdateRestorePoint($"restore-point-{UpdatesStarted.Count + 1}", DateTimeOffset.UnixEpoch)));

        public Task StartAsync(InstallationUpdateOperationRequest request, CancellationToken cancellationToken = default)
        {
            UpdatesStarted.Add(request);
            return Task.CompletedTask;
        }

        public Task StartRollbackAsync(InstallationUpdateOperationRequest request, string snapshotId, CancellationToken cancellationToken = default)
        {
            RollbackSnapshotId = snapshotId;
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(InstallationUpdateOperationRequest request, long afterSequence, CancellationToken cancellationToken = default) =>
            Succeeded(request.OperationId);

        public Task<string> ReadDiagnosticLogAsync(InstallationUpdateOperationRequest request, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task HandleAsync(
            InstallationOperationEvent operationEvent,
            SshConnectionRequest connection,
            SshHostKey acceptedHostKey,
            SftpStorageProfileInfo? storageProfile,
            CancellationToken cancellationToken = default)
        {
            HandledActions.Add(operationEvent);
            return Task.CompletedTask;
        }

        private static Task<IReadOnlyList<InstallationOperationEvent>> Succeeded(string operationId) =>
            Task.FromResult<IReadOnlyList<InstallationOperationEvent>>([Event(operationId, 1, "phase_started", """{"phaseId":"configure_stack"}"""), Event(operationId, 2, "operation_succeeded")]);
    }
}
