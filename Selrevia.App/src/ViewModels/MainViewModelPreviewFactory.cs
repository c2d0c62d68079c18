/*
 * Builds a MainViewModel from whatever services the caller passes, and fills in each omitted
 * service with a default. Most defaults are nested classes that do no real work: lists come back
 * empty, saves report success without keeping anything, SSH, readiness and restore checks fail
 * with a connection error, and support calls throw. A few defaults are library services, such as
 * LocalizationService, EmbeddedHelpContentService, ContextHelpService and JsonAppSettingsStore.
 * The order of steps matters, because some defaults are built from values resolved earlier.
 * Parameters that are never given a default, such as backupSecretService or diagnosticService,
 * reach MainViewModel as null if the caller omits them.
 */
namespace Selrevia.App.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Installation;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.App.Services.Support;
using Selrevia.App.Services.Theme;
using Selrevia.Core.Deployment;
using Selrevia.Core.Product;

/// <summary>
/// Holds only the Create factory and the private implementations it falls back on, so no state is
/// shared between calls.
/// </summary>
internal static class MainViewModelPreviewFactory
{
    /// <summary>
    /// Every parameter is optional and is replaced only when it is null, so a caller can override
    /// just the services a preview needs. Each call builds new default instances and shares nothing
    /// with earlier calls.
    /// </summary>
    public static MainViewModel Create(
        ProductIdentity? identity = null,
        ILocalizationService? localization = null,
        IThemeService? themeService = null,
        IUserDialogService? dialogService = null,
        ISshConnectionCheckService? connectionCheckService = null,
        IServerReadinessService? readinessService = null,
        IInstallationOperationService? installationOperationService = null,
        IServerProfileService? profileService = null,
        IInstallationSettingsService? installationSettings = null,
        IBackupSecretService? backupSecretService = null,
        IS3StorageProfileService? s3ProfileService = null,
        ISftpStorageProfileService? sftpProfileService = null,
        IManagedInstallationService? managedInstallationService = null,
        IRestoreInspectionService? restoreInspectionService = null,
        IRestoreOperationService? restoreOperationService = null,
        IManualBackupOperationService? manualBackupOperationService = null,
        IBackupManagementOperationService? backupManagementOperationService = null,
        IInstallationUpdateOperationService? updateOperationService = null,
        IInstallationDiagnosticService? diagnosticService = null,
        IInstallationDiscoveryService? discoveryService = null,
        IBackupRepositoryVerificationService? backupRepositoryVerificationService = null,
        IInstallationCompositionOperationService? compositionOperationService = null,
        IServerResourceMetricsProvider? resourceMetricsProvider = null,
        IHelpContentService? helpContentService = null,
        IFeedbackSubmissionService? feedbackSubmissionService = null,
        IAssistantClient? assistantClient = null,
        ISafeClientContextProvider? safeClientContextProvider = null,
        ISupportClientIdentity? supportClientIdentity = null,
        IWebsiteLauncher? websiteLauncher = null,
        IAboutApplicationInfoProvider? aboutInfoProvider = null,
        IContextHelpService? contextHelpService = null,
        IManagedContainerModuleSecretService? managedContainerSecrets = null,
        IMonitoringMetricsService? monitoringMetricsService = null,
        IInstallationOperationCoordinator? installationCoordinator = null,
        IAppSettingsStore? appSettings = null,
        ApplicationUpdateViewModel? applicationUpdates = null)
    {
        // From here to the end, each ??= keeps a caller's value and only creates a default when
        // the parameter is null.
        identity ??= ProductIdentity.Default;
        localization ??= new LocalizationService();
        themeService ??= new PreviewThemeService();
        dialogService ??= new PreviewUserDialogService();
        connectionCheckService ??= new PreviewConnectionCheckService();
        readinessService ??= new PreviewServerReadinessService();
        installationOperationService ??= new PreviewInstallationOperationService();
        profileService ??= new PreviewProfileService();
        installationSettings ??= new PreviewInstallationSettingsService();
        s3ProfileService ??= new PreviewS3StorageProfileService();
        sftpProfileService ??= new PreviewSftpStorageProfileService();
        managedInstallationService ??= new PreviewManagedInstallationService();
        restoreInspectionService ??= new PreviewRestoreInspectionService();
        restoreOperationService ??= new PreviewRestoreOperationService();
        // The help content service must be resolved before the context help service is built,
        // because the next line passes it in.
        helpContentService ??= new EmbeddedHelpContentService();
        // This uses the resolved localization and dialog services, so a caller's own dialog
        // service also receives context help prompts.
        contextHelpService ??= new ContextHelpService(
            helpContentService,
            localization,
            dialogService);

        // One client object serves as both the feedback and the assistant service when both are
        // omitted. If the caller supplies only one of them, the other still falls back to this
        // instance.
        var supportClient = new PreviewSupportClient();
        feedbackSubmissionService ??= supportClient;
        assistantClient ??= supportClient;
        safeClientContextProvider ??= new SafeClientContextProvider();
        supportClientIdentity ??= InMemorySupportClientIdentity.Create();
        websiteLauncher ??= new PreviewWebsiteLauncher();
        // This is built after the line above so it receives the resolved context provider, whether
        // the caller passed one or not.
        aboutInfoProvider ??= new AboutApplicationInfoProvider(safeClientContextProvider);
        monitoringMetricsService ??= new PreviewMonitoringMetricsService();

        // The registry is built on every call, even when the caller supplies a coordinator. In
        // that case it goes only to MainViewModel, not into the caller's coordinator.
        var backupStorageProfileRegistry = BackupStorageProfileRegistry.Create(
            s3ProfileService,
            sftpProfileService);

        // A default coordinator receives backupSecretService and managedContainerSecrets exactly
        // as passed, which can be null because neither gets a default above.
        installationCoordinator ??= new InstallationOperationCoordinator(
            installationOperationService,
            installationSettings,
            backupSecretService,
            managedContainerSecrets,
            backupStorageProfileRegistry: backupStorageProfileRegistry,
            managedInstallationService: managedInstallationService);

        // Arguments are positional and must match the MainViewModel constructor order. The
        // security policy service is always null here. The settings store defaults inline instead
        // of through a ??= step.
        return new(
            identity,
            localization,
            themeService,
            dialogService,
            connectionCheckService,
            readinessService,
            installationCoordinator,
            profileService,
            installationSettings,
            backupSecretService,
            s3ProfileService,
            sftpProfileService,
            backupStorageProfileRegistry,
            managedInstallationService,
            restoreInspectionService,
            restoreOperationService,
            manualBackupOperationService,
            backupManagementOperationService,
            updateOperationService,
            diagnosticService,
            discoveryService,
            backupRepositoryVerificationService,
            compositionOperationService,
            resourceMetricsProvider,
            helpContentService,
            feedbackSubmissionService,
            assistantClient,
            safeClientContextProvider,
            supportClientIdentity,
            websiteLauncher,
            aboutInfoProvider,
            contextHelpService,
            managedContainerSecrets,
            monitoringMetricsService,
            securityPolicyService: null,
            appSettings ?? new JsonAppSettingsStore(),
            applicationUpdates: applicationUpdates);
    }

    /// <summary>
    /// Returns a snapshot stamped with the current UTC time and the requested period, with no
    /// current metrics and no series. The monitoring page therefore gets a valid but empty result
    /// for any request.
    /// </summary>
    private sealed class PreviewMonitoringMetricsService : IMonitoringMetricsService
    {
        public Task<MonitoringSnapshot> QueryAsync(
            MonitoringMetricsRequest request,
            CancellationToken cancellationToken = default) =>
            Task.FromResult(new MonitoringSnapshot(
                DateTimeOffset.UtcNow,
                request.Period,
                60,
                Array.Empty<MonitoringCurrentMetric>(),
                Array.Empty<MonitoringMetricSeries>()));
    }

    /// <summary>
    /// Keeps the theme only in this object, and it starts at default(AppTheme) until SetTheme is
    /// called.
    /// </summary>
    private sealed class PreviewThemeService : IThemeService
    {
        public event EventHandler? ThemeChanged;

        public AppTheme CurrentTheme { get; private set; }

        public void SetTheme(AppTheme theme)
        {
            // Setting the theme that is already current returns early. This keeps ThemeChanged
            // from firing when nothing changed, for example when the view sets its initial value
            // again.
            if (CurrentTheme == theme)
            {
                return;
            }

            CurrentTheme = theme;
            // The handler is read once through ?. so that having no subscribers is not an error.
            ThemeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Information and error calls complete at once without showing anything.
    /// </summary>
    private sealed class PreviewUserDialogService : IUserDialogService
    {
        public Task ShowInformationAsync(string title, string message) => Task.CompletedTask;

        public Task ShowErrorAsync(string title, string message) => Task.CompletedTask;

        /// <summary>
        /// Confirmations always answer yes, so flows that ask before acting go on as if the user
        /// agreed.
        /// </summary>
        public Task<bool> ShowConfirmationAsync(string title, string message) => Task.FromResult(true);

        /// <summary>
        /// Host fingerprint prompts always answer no, so any flow that depends on accepting a new
        /// host key stops at that point.
        /// </summary>
        public Task<bool> ShowHostFingerprintConfirmationAsync(HostFingerprintPrompt prompt) =>
            Task.FromResult(false);
    }

    /// <summary>
    /// Both methods return a faulted task instead of throwing. The SshConnectionCheckException with
    /// the Connection failure appears when the caller awaits, which follows the same path as a real
    /// unreachable host.
    /// </summary>
    private sealed class PreviewConnectionCheckService : ISshConnectionCheckService
    {
        public Task<SshHostKey> GetHostKeyAsync(
            SshConnectionRequest request,
            CancellationToken cancellationToken = default) =>
            Task.FromException<SshHostKey>(
                new SshConnectionCheckException(SshConnectionFailure.Connection));

        public Task VerifyAsync(
            SshConnectionRequest request,
            SshHostKey acceptedHostKey,
            CancellationToken cancellationToken = default) =>
            Task.FromException(
                new SshConnectionCheckException(SshConnectionFailure.Connection));
    }

    /// <summary>
    /// The profile list is always empty, and every write is ignored.
    /// </summary>
    private sealed class PreviewProfileService : IServerProfileService
    {
        /// <summary>
        /// Never throws, so delete checks always pass.
        /// </summary>
        public void EnsureCanDelete(string profileId) { }

        /// <summary>
        /// The add and remove accessors throw handlers away, so ProfilesChanged can never be
        /// raised, and unsubscribing is harmless.
        /// </summary>
        public event EventHandler? ProfilesChanged
        {
            add { }
            remove { }
        }

        public IReadOnlyList<ServerProfileInfo> GetAll() =>
            Array.Empty<ServerProfileInfo>();

        /// <summary>
        /// Reports that no secret is stored, so a caller must ask the user for one.
        /// </summary>
        public bool TryGetSecret(string profileId, out string? secret)
        {
            secret = null;
            return false;
        }

        /// <summary>
        /// Save returns without storing, so a later GetAll still returns an empty list.
        /// </summary>
        public void Save(VerifiedServerProfile profile, string secret, bool rememberSecret) { }

        public void MarkVerified(string profileId) { }

        public void Delete(string profileId) { }
    }

    /// <summary>
    /// Reports no last domain and no active or recent operation. Every save, clear and dismiss
    /// returns true without storing anything, so reads after a save still return the empty values.
    /// </summary>
    private sealed class PreviewInstallationSettingsService : IInstallationSettingsService
    {
        public string LastBaseDomain => string.Empty;

        public ActiveInstallationOperation? ActiveOperation => null;

        public RecentInstallationOperation? RecentOperation => null;

        public bool SaveLastBaseDomain(string baseDomain) => true;

        public bool SaveActiveOperation(ActiveInstallationOperation operation) => true;

        /// <summary>
        /// Sequence saves report success for any operation id and sequence.
        /// </summary>
        public Task<bool> SaveActiveOperationSequenceAsync(string operationId, long sequence) =>
            Task.FromResult(true);

        public bool ClearActiveOperation(string operationId) => true;

        public bool SaveRecentOperation(RecentInstallationOperation operation) => true;

        /// <summary>
        /// No retry is ever treated as dismissed, even right after DismissRecentOperationRetry
        /// returns true.
        /// </summary>
        public bool IsRecentOperationRetryDismissed(string operationId) => false;

        public bool DismissRecentOperationRetry(string operationId) => true;
    }

    /// <summary>
    /// There are never any managed installations, InstallationsChanged handlers are thrown away,
    /// and saving a finished installation reports success without adding it to GetAll.
    /// </summary>
    private sealed class PreviewManagedInstallationService : IManagedInstallationService
    {
        public event EventHandler? InstallationsChanged
        {
            add { }
            remove { }
        }

        public IReadOnlyList<ManagedInstallation> GetAll() =>
            Array.Empty<ManagedInstallation>();

        public bool SaveSuccessfulInstallation(
            InstallationConfiguration configuration,
            string backupProfileId,
            DateTimeOffset completedAt) => true;
    }

    /// <summary>
    /// Keeps no S3 profiles. Credential lookups fail, writes are ignored, and change handlers are
    /// thrown away.
    /// </summary>
    private sealed class PreviewS3StorageProfileService : IS3StorageProfileService
    {
        public void EnsureCanDelete(string profileId) { }

        public event EventHandler? ProfilesChanged
        {
            add { }
            remove { }
        }

        public IReadOnlyList<S3StorageProfileInfo> GetAll() =>
            Array.Empty<S3StorageProfileInfo>();

        /// <summary>
        /// A false return with null credentials means callers see every profile id as unknown.
        /// </summary>
        public bool TryGetCredentials(string profileId, out S3StorageCredentials? credentials)
        {
            credentials = null;
            return false;
        }

        public void Save(S3StorageProfileInput profile, S3StorageCredentials credentials) { }

        public void Delete(string profileId) { }
    }

    /// <summary>
    /// Keeps no SFTP profiles and mirrors the S3 service. Credential lookups fail and writes are
    /// ignored.
    /// </summary>
    private sealed class PreviewSftpStorageProfileService : ISftpStorageProfileService
    {
        public void EnsureCanDelete(string profileId) { }

        public event EventHandler? ProfilesChanged
        {
            add { }
            remove { }
        }

        public IReadOnlyList<SftpStorageProfileInfo> GetAll() =>
            Array.Empty<SftpStorageProfileInfo>();

        public bool TryGetCredentials(string profileId, out SftpStorageCredentials? credentials)
        {
            credentials = null;
            return false;
        }

        public void Save(SftpStorageProfileInput profile, SftpStorageCredentials credentials) { }

        /// <summary>
        /// Accepted host keys are not stored, so the same fingerprint would be offered again.
        /// </summary>
        public void AcceptHostKey(string profileId, string algorithm, string fingerprint) { }

        public void Delete(string profileId) { }
    }

    /// <summary>
    /// Every inspection fails through a faulted task with the Connection failure, so restore flows
    /// stop before any result is shown.
    /// </summary>
    private sealed class PreviewRestoreInspectionService : IRestoreInspectionService
    {
        public Task<RestoreInspectionResult> InspectAsync(
            RestoreInspectionRequest request,
            CancellationToken cancellationToken = default) =>
            Task.FromException<RestoreInspectionResult>(
                new RestoreInspectionException(RestoreInspectionFailure.Connection));
    }

    /// <summary>
    /// Every step completes at once with no effect. The diagnostic log is empty, and observing
    /// never yields events.
    /// </summary>
    private sealed class PreviewRestoreOperationService : IRestoreOperationService
    {
        public Task PrepareRepositoryAsync(
            RestoreOperationRequest request,
            CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task StartAsync(
            RestoreOperationRequest request,
            CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task CancelAsync(
            RestoreOperationRequest request,
            CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task<string> ReadDiagnosticLogAsync(
            RestoreOperationRequest request,
            CancellationToken cancellationToken = default) => Task.FromResult(string.Empty);

        /// <summary>
        /// The result is empty whatever afterSequence is, so a polling caller never sees its
        /// sequence move forward.
        /// </summary>
        public Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(
            RestoreOperationRequest request,
            long afterSequence,
            CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<InstallationOperationEvent>>(Array.Empty<InstallationOperationEvent>());
    }

    /// <summary>
    /// Every readiness run fails with the Connection failure, in the same way as the SSH check
    /// above.
    /// </summary>
    private sealed class PreviewServerReadinessService : IServerReadinessService
    {
        public Task<ServerReadinessResult> RunAsync(
            ServerReadinessRequest request,
            CancellationToken cancellationToken = default) =>
            Task.FromException<ServerReadinessResult>(
                new ServerReadinessException(ServerReadinessFailure.Connection));
    }

    /// <summary>
    /// Starting and cancelling succeed without doing anything, so an operation can look started but
    /// never report progress.
    /// </summary>
    private sealed class PreviewInstallationOperationService : IInstallationOperationService
    {
        public Task StartAsync(
            InstallationOperationRequest request,
            CancellationToken cancellationToken = default) =>
            Task.CompletedTask;

        public Task CancelAsync(
            InstallationOperationRequest request,
            CancellationToken cancellationToken = default) =>
            Task.CompletedTask;

        public Task<string> ReadDiagnosticLogAsync(
            InstallationOperationRequest request,
            CancellationToken cancellationToken = default) =>
            Task.FromResult(string.Empty);

        /// <summary>
        /// The result is always empty for any request and afterSequence, and nothing ever marks the
        /// operation as finished.
        /// </summary>
        public Task<IReadOnlyList<InstallationOperationEvent>> ObserveAsync(
            InstallationOperationRequest request,
            long afterSequence,
            CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<InstallationOperationEvent>>(Array.Empty<InstallationOperationEvent>());
    }

    /// <summary>
    /// IsConfigured is false, so callers can hide support features. Any call made anyway returns a
    /// faulted task carrying a SupportServiceException.
    /// </summary>
    private sealed class PreviewSupportClient : IFeedbackSubmissionService, IAssistantClient
    {
        public bool IsConfigured => false;

        public Task<FeedbackReceipt> SubmitAsync(
            FeedbackSubmission submission,
            CancellationToken cancellationToken = default) =>
            Task.FromException<FeedbackReceipt>(
                new SupportServiceException("The preview feedback service is not configured."));

        public Task<AssistantAnswer> AskAsync(
            AssistantQuestion question,
            CancellationToken cancellationToken = default) =>
            Task.FromException<AssistantAnswer>(
                new SupportServiceException("The preview assistant service is not configured."));
    }

    /// <summary>
    /// Reports that it is not configured, and OpenAsync always returns false without opening
    /// anything.
    /// </summary>
    private sealed class PreviewWebsiteLauncher : IWebsiteLauncher
    {
        public bool IsConfigured => false;

        public Task<bool> OpenAsync() => Task.FromResult(false);
    }
}
