/*
 * Tests the installation wizard view model with every dependency replaced by fakes from the nested
 * Fake proxy, which answer only the members named at creation. The first test walks the backup
 * fields through valid and invalid combinations. The second replays a failed recent operation: it
 * captures the event handler that the wizard passes to the fake coordinator and then feeds it
 * events by hand. Invalid reports the properties that have messages in ordinal order, so
 * assertions compare exact sorted lists.
 */
using System.Reflection;
using System.Text.Json;
using ReactiveUI.Primitives;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Installation;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.App.ViewModels;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Tests;

public sealed class InstallationWizardTests
{
    /// <summary>
    /// The only server profile the fake profile service returns; the recent configuration's host
    /// and fingerprint match it.
    /// </summary>
    private static readonly ServerProfileInfo Server = new("server-1", "Server", "203.0.113.5", 22, "root", "ssh-ed25519", "SHA256:server", true);

    [Fact]
    public void BackupFieldsAreValidatedTogetherForTheChosenStorageProfile()
    {
        // The S3 profile's endpoint uses http, which the wizard is expected to refuse.
        var s3 = new S3StorageProfileInfo("s3", "S3", "http://s3.example.com/", "backups", "eu-central-1", "other", true, default);
        var sftp = new SftpStorageProfileInfo("sftp", "NAS", "other", "nas.example.com", 22, "backup", "/backups", "direct", null, null, false, default);
        // DispatchProxy copies changes to args back to out parameters, so args[1] becomes the
        // selection; it returns true only for the S3 profile.
        var registry = Fake.Of<IBackupStorageProfileRegistry>(
            ("GetAll", _ => new IBackupStorageProfile[] { s3, sftp }),
            ("TryCreateSelection", args =>
            {
                // Only the S3 profile has credentials in the store.
                args[1] = new BackupStorageSelection(s3, new S3BackupRepository("http://s3.example.com", "backups", "eu-central-1"), new("key-id", "secret", "repository-password"));
                return Equals(args[0], s3);
            }));
        var wizard = CreateWizard(registry, Fake.Of<IInstallationOperationCoordinator>(), recent: null, Fake.Of<IOperationUserActionCoordinator>());
        // Jumps straight to step index 3; with backup turned off, nothing there blocks Next.
        wizard.StepIndex = 3;
        Assert.True(wizard.CanGoNext);

        wizard.UseBackup = true;
        // Turning backup on with no profile chosen leaves the repository password and the profile
        // invalid.
        Assert.Equal([nameof(wizard.BackupRepositoryPassword), nameof(wizard.SelectedBackupProfile)], Invalid(wizard));
        Assert.False(wizard.CanGoNext);

        // The saved credentials fill the fields; the profile's http endpoint is refused.
        wizard.SelectedBackupProfile = s3;
        Assert.Equal("key-id", wizard.BackupAccessKeyId);
        Assert.Equal([nameof(wizard.BackupEndpoint)], Invalid(wizard));
        wizard.BackupEndpoint = "https://s3.example.com";
        Assert.True(wizard.CanGoNext);

        // No first run gives no schedule; daily copies may not be kept shorter than every copy (7 days).
        wizard.BackupFirstRun = null;
        wizard.BackupDailyRetention = 3;
        // Without a first run there is no schedule; a daily retention of 3 is below the 7-day
        // minimum.
        Assert.Equal([nameof(wizard.BackupDailyRetention), nameof(wizard.BackupSchedule)], Invalid(wizard));
        wizard.BackupFirstRun = new TimeSpan(1, 30, 0);
        wizard.BackupCopiesPerDay = 6;
        wizard.BackupDailyRetention = 30;
        // Six copies a day split 24 hours into 4-hour steps starting at 01:30, ending at 21:30.
        Assert.Equal("01:30,05:30,09:30,13:30,17:30,21:30", wizard.BackupSchedule);
        Assert.True(wizard.CanGoNext);

        // An SFTP profile without saved credentials is refused; the S3 fields no longer count.
        wizard.SelectedBackupProfile = sftp;
        // The SFTP profile's selection fails, so the profile, the repository password and the SFTP
        // password are all invalid.
        Assert.Equal([nameof(wizard.BackupRepositoryPassword), nameof(wizard.BackupSftpPassword), nameof(wizard.SelectedBackupProfile)], Invalid(wizard));
        Assert.False(wizard.CanGoNext);
    }

    [Fact]
    public async Task RetryOfAFailedInstallationShowsThePhasesTheCoordinatorReports()
    {
        var configuration = new InstallationDraft { Host = Server.Host, BaseDomain = "example.com", AcceptedHostFingerprint = "SHA256:server" }
            .CreateConfiguration("install-1", Server.Id);
        var recent = new RecentInstallationOperation(configuration, InstallationOperationOutcome.Failed, 9, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);
        RecentInstallationOperation? prepared = null;
        InstallationOperationRequest? request = null;
        InstallationOperationEventHandler? handler = null;
        // Left incomplete until the test completes it, so the replay keeps the wizard running
        // while events are fed in.
        var replay = new TaskCompletionSource();
        var coordinator = Fake.Of<IInstallationOperationCoordinator>(
            ("PrepareFailedRecentOperation", args => prepared = (RecentInstallationOperation)args[0]!),
            ("ReplayRecentAsync", args =>
            {
                (request, handler) = ((InstallationOperationRequest)args[0]!, (InstallationOperationEventHandler)args[1]!);
                return replay.Task;
            }));
        List<(string Type, string Password)> handed = [];
        var userActions = Fake.Of<IOperationUserActionCoordinator>(("HandleAsync", args =>
        {
            // Records each event passed on to the user together with the password of the login it
            // came with.
            handed.Add((((InstallationOperationEvent)args[0]!).Type, ((SshConnectionRequest)args[1]!).Password));
            return Task.CompletedTask;
        }));
        var wizard = CreateWizard(Fake.Of<IBackupStorageProfileRegistry>(("GetAll", _ => Array.Empty<IBackupStorageProfile>())), coordinator, recent, userActions);
        // A failed recent operation makes the wizard offer a resume and show all 10 phases.
        Assert.True(wizard.HasResumeOffer);
        Assert.Equal(10, wizard.Phases.Count);

        // Converted to a task but not awaited yet, so events can be sent while it runs.
        var run = wizard.ResumeCommand.Execute().ToTask();
        Assert.Same(recent, prepared);
        // The password is "secret" from the fake TryGetSecret; the fingerprint comes from the
        // recent configuration.
        Assert.Equal(("secret", "SHA256:server"), (request!.Connection.Password, request.AcceptedHostKey.Fingerprint));
        // Every sent event uses sequence 0 and a default cancellation token.
        Task Send(string type, string data) =>
            handler!(new InstallationOperationEvent("install-1", 0, type, DateTimeOffset.UnixEpoch, JsonDocument.Parse(data).RootElement), default);
        await Send("phase_started", """{"phaseId":"prepare_workspace"}""");
        await Send("phase_completed", """{"phaseId":"prepare_workspace"}""");
        await Send("phase_started", """{"phaseId":"pull_images"}""");
        await Send("image_progress", """{"phaseId":"pull_images","status":"downloading","componentId":"n8n","completed":1,"total":3}""");
        await Send("action_required", """{"actionId":"sftp-host-key","kind":"sftp_host_key"}""");
        // Index 5 is pull_images; the status is a localization key because the fake localizer
        // returns keys unchanged.
        Assert.Equal("OperationImageDownloading", wizard.Phases[5].Status);
        // A question of the engine goes to the user with the operation's login.
        Assert.Contains(("action_required", "secret"), handed);
        Assert.True(wizard.IsRunning);

        // The running phase fails with the operation; later phases stay pending.
        await Send("operation_failed", """{"code":"pull_failed"}""");
        // Completing the replay lets the resume command finish.
        replay.SetResult();
        await run;
        // update_system never started, so it stays pending even though a later phase ran;
        // start_postgresql stays pending after the failure.
        Assert.Equal(
            [InstallationPhaseState.Completed, InstallationPhaseState.Pending, InstallationPhaseState.Failed, InstallationPhaseState.Pending],
            wizard.Phases.Where(phase => phase.Id is "prepare_workspace" or "update_system" or "pull_images" or "start_postgresql").Select(phase => phase.State));
        Assert.False(wizard.IsRunning);
        Assert.Equal("InstallFailed", wizard.InstallStatus);
    }

    /// <summary>
    /// The localizer returns its key, TryGetSecret always succeeds with "secret", the settings give
    /// a last base domain and the recent operation, and the module catalog is empty.
    /// </summary>
    private static InstallationWizardViewModel CreateWizard(
        IBackupStorageProfileRegistry backupProfiles,
        IInstallationOperationCoordinator coordinator,
        RecentInstallationOperation? recent,
        IOperationUserActionCoordinator userActions) =>
        new(
            Fake.Of<ILocalizationService>(("get_Item", args => args[0])),
            Fake.Of<IUserDialogService>(),
            Fake.Of<IServerProfileService>(
                ("GetAll", _ => new[] { Server }),
                ("TryGetSecret", args =>
                {
                    args[1] = "secret";
                    return true;
                })),
            Fake.Of<IServerReadinessService>(),
            coordinator,
            Fake.Of<IInstallationSettingsService>(("get_LastBaseDomain", _ => "example.com"), ("get_RecentOperation", _ => recent)),
            backupProfiles,
            new ManagedContainerModuleCatalog([]),
            userActions,
            () => { });

    private static string[] Invalid(InstallationWizardViewModel wizard) =>
        [.. wizard.Validator!.PropertyNames.Where(name => wizard.Validator.GetMessages(name).Count > 0).Order(StringComparer.Ordinal)];

    /// <summary>Implements an interface: the named members answer with the given functions, the others with defaults.</summary>
    public class Fake : DispatchProxy
    {
        /// <summary>
        /// Keyed by member name only, so overloads share one answer; property getters appear under
        /// names like get_Item.
        /// </summary>
        private Dictionary<string, Func<object?[], object?>> _members = [];

        public static T Of<T>(params (string Name, Func<object?[], object?> Answer)[] members)
            where T : class
        {
            // Create builds the proxy; the cast through object reaches its private dictionary.
            var fake = Create<T, Fake>();
            ((Fake)(object)fake)._members = members.ToDictionary(member => member.Name, member => member.Answer);
            return fake;
        }

        /// <summary>
        /// A named member runs its function; otherwise a non-void value type gets a default
        /// instance, and void or reference types get null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            _members.TryGetValue(method!.Name, out var answer) ? answer(args ?? [])
            : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType)
            : null;
    }
}
