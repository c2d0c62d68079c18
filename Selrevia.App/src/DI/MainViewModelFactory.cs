using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Installation;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.App.Services.Support;
using Selrevia.App.Services.Theme;
using Selrevia.App.Services.Updates;
using Selrevia.App.ViewModels;
using Selrevia.Core.Product;

namespace Selrevia.App.DI;

/// <summary>
/// Resolves the shell view model from trusted services without exposing the service locator to the rest of the app.
/// </summary>
internal sealed class MainViewModelFactory
{
	/// <summary>
	/// Every dependency is held here only to be handed to the shell view model in Create, so the
	/// set of properties must match its constructor parameters one for one.
	/// </summary>
	private ProductIdentity Identity { get; }
	private ILocalizationService Localization { get; }
	private IThemeService ThemeService { get; }
	private IUserDialogService DialogService { get; }
	private ISshConnectionCheckService ConnectionCheckService { get; }
	private IServerReadinessService ReadinessService { get; }
	private IInstallationOperationCoordinator InstallationCoordinator { get; }
	private IServerProfileService ProfileService { get; }
	private IInstallationSettingsService InstallationSettings { get; }
	private IBackupSecretService BackupSecretService { get; }
	private IS3StorageProfileService S3ProfileService { get; }
	private ISftpStorageProfileService SftpProfileService { get; }
	private IBackupStorageProfileRegistry BackupStorageProfiles { get; }
	private IManagedInstallationService ManagedInstallationService { get; }
	private IRestoreInspectionService RestoreInspectionService { get; }
	private IRestoreOperationService RestoreOperationService { get; }
	private IManualBackupOperationService ManualBackupOperationService { get; }
	private IBackupManagementOperationService BackupManagementOperationService { get; }
	private IInstallationUpdateOperationService UpdateOperationService { get; }
	private IInstallationDiagnosticService DiagnosticService { get; }
	private IInstallationDiscoveryService DiscoveryService { get; }
	private IBackupRepositoryVerificationService BackupRepositoryVerificationService { get; }
	private IInstallationCompositionOperationService CompositionOperationService { get; }
	private IServerResourceMetricsProvider ResourceMetricsProvider { get; }
	private IHelpContentService HelpContentService { get; }
	private IFeedbackSubmissionService FeedbackSubmissionService { get; }
	/// <summary>
	/// The feedback service and the assistant client are registered as the same support client
	/// singleton, so these two references point to one object.
	/// </summary>
	private IAssistantClient AssistantClient { get; }
	private ISafeClientContextProvider SafeClientContextProvider { get; }
	private ISupportClientIdentity SupportClientIdentity { get; }
	private IWebsiteLauncher WebsiteLauncher { get; }
	private IAboutApplicationInfoProvider AboutInfoProvider { get; }
	private IContextHelpService ContextHelpService { get; }
	private IManagedContainerModuleSecretService ManagedContainerSecrets { get; }
	private IMonitoringMetricsService MonitoringMetricsService { get; }
	private IOperationUserActionCoordinator OperationUserActions { get; }
	/// <summary>
	/// The Availability Hub store, secrets and operations are never passed to MainViewModel
	/// directly; Create uses them only to build the AvailabilityHubViewModel.
	/// </summary>
	private IAvailabilityHubStore AvailabilityHubStore { get; }
	private IAvailabilityHubSecretService AvailabilityHubSecrets { get; }
	private IAvailabilityHubOperationService AvailabilityHubOperations { get; }
	/// <summary>
	/// App settings go to both the shell view model and the Availability Hub view model, so both
	/// read and write the one singleton store.
	/// </summary>
	private IAppSettingsStore AppSettings { get; }
	/// <summary>
	/// The update service reaches the shell only through the ApplicationUpdateViewModel that Create
	/// builds.
	/// </summary>
	private IApplicationUpdateService ApplicationUpdateService { get; }

	/// <summary>
	/// Initializes a new instance of the <see cref="MainViewModelFactory"/> class with its injected dependencies.
	/// </summary>
	/// <param name="identity">The product identity descriptor.</param>
	/// <param name="localization">The localization service.</param>
	/// <param name="themeService">The theme service.</param>
	/// <param name="dialogService">The user dialog service.</param>
	/// <param name="connectionCheckService">The SSH connection check service.</param>
	/// <param name="readinessService">The server readiness service.</param>
	/// <param name="installationCoordinator">The installation operation coordinator.</param>
	/// <param name="profileService">The server profile service.</param>
	/// <param name="installationSettings">The installation settings service.</param>
	/// <param name="backupSecretService">The backup secret service.</param>
	/// <param name="s3ProfileService">The S3 storage profile service.</param>
	/// <param name="sftpProfileService">The SFTP storage profile service.</param>
	/// <param name="backupStorageProfiles">The backup storage profile registry.</param>
	/// <param name="managedInstallationService">The managed installation service.</param>
	/// <param name="restoreInspectionService">The restore inspection service.</param>
	/// <param name="restoreOperationService">The restore operation service.</param>
	/// <param name="manualBackupOperationService">The manual backup operation service.</param>
	/// <param name="backupManagementOperationService">The backup management operation service.</param>
	/// <param name="updateOperationService">The installation update operation service.</param>
	/// <param name="diagnosticService">The diagnostic service.</param>
	/// <param name="discoveryService">The installation discovery service.</param>
	/// <param name="backupRepositoryVerificationService">The backup verification service.</param>
	/// <param name="compositionOperationService">The container composition operation service.</param>
	/// <param name="resourceMetricsProvider">The resource metrics provider.</param>
	/// <param name="helpContentService">The localized help content service.</param>
	/// <param name="feedbackSubmissionService">The anonymous feedback submission service.</param>
	/// <param name="assistantClient">The managed assistant-response client.</param>
	/// <param name="safeClientContextProvider">The sanitized support context provider.</param>
	/// <param name="supportClientIdentity">The support client identity.</param>
	/// <param name="websiteLauncher">The website launcher.</param>
	/// <param name="aboutInfoProvider">The about-dialog info provider.</param>
	/// <param name="contextHelpService">The context-help service.</param>
	/// <param name="managedContainerSecrets">Managed module secrets.</param>
	/// <param name="monitoringMetricsService">Live monitoring metrics.</param>
	/// <param name="operationUserActions">Operation warning coordinator.</param>
	/// <param name="availabilityHubStore">The public Availability Hub settings store.</param>
	/// <param name="availabilityHubSecrets">The protected Availability Hub secret store.</param>
	/// <param name="availabilityHubOperations">The Availability Hub operation service.</param>
	/// <param name="appSettings">The application settings store.</param>
	/// <param name="applicationUpdateService">The application update service.</param>
	public MainViewModelFactory(
		ProductIdentity identity,
		ILocalizationService localization,
		IThemeService themeService,
		IUserDialogService dialogService,
		ISshConnectionCheckService connectionCheckService,
		IServerReadinessService readinessService,
		IInstallationOperationCoordinator installationCoordinator,
		IServerProfileService profileService,
		IInstallationSettingsService installationSettings,
		IBackupSecretService backupSecretService,
		IS3StorageProfileService s3ProfileService,
		ISftpStorageProfileService sftpProfileService,
		IBackupStorageProfileRegistry backupStorageProfiles,
		IManagedInstallationService managedInstallationService,
		IRestoreInspectionService restoreInspectionService,
		IRestoreOperationService restoreOperationService,
		IManualBackupOperationService manualBackupOperationService,
		IBackupManagementOperationService backupManagementOperationService,
		IInstallationUpdateOperationService updateOperationService,
		IInstallationDiagnosticService diagnosticService,
		IInstallationDiscoveryService discoveryService,
		IBackupRepositoryVerificationService backupRepositoryVerificationService,
		IInstallationCompositionOperationService compositionOperationService,
		IServerResourceMetricsProvider resourceMetricsProvider,
		IHelpContentService helpContentService,
		IFeedbackSubmissionService feedbackSubmissionService,
		IAssistantClient assistantClient,
		ISafeClientContextProvider safeClientContextProvider,
		ISupportClientIdentity supportClientIdentity,
		IWebsiteLauncher websiteLauncher,
		IAboutApplicationInfoProvider aboutInfoProvider,
		IContextHelpService contextHelpService,
		IManagedContainerModuleSecretService managedContainerSecrets,
		IMonitoringMetricsService monitoringMetricsService,
		IOperationUserActionCoordinator operationUserActions,
		IAvailabilityHubStore availabilityHubStore,
		IAvailabilityHubSecretService availabilityHubSecrets,
		IAvailabilityHubOperationService availabilityHubOperations,
		IAppSettingsStore appSettings,
		IApplicationUpdateService applicationUpdateService,
		Selrevia.Core.Containers.ManagedContainerModuleCatalog moduleCatalog,
		IBackupProfileConnectionService backupProfileConnection)
	{
		// Assignments only; no argument is checked for null here, so a missing service shows up as
		// a failure inside the view models that use it.
		Identity = identity;
		Localization = localization;
		ThemeService = themeService;
		DialogService = dialogService;
		ConnectionCheckService = connectionCheckService;
		ReadinessService = readinessService;
		InstallationCoordinator = installationCoordinator;
		ProfileService = profileService;
		InstallationSettings = installationSettings;
		BackupSecretService = backupSecretService;
		S3ProfileService = s3ProfileService;
		SftpProfileService = sftpProfileService;
		BackupStorageProfiles = backupStorageProfiles;
		ManagedInstallationService = managedInstallationService;
		RestoreInspectionService = restoreInspectionService;
		RestoreOperationService = restoreOperationService;
		ManualBackupOperationService = manualBackupOperationService;
		BackupManagementOperationService = backupManagementOperationService;
		UpdateOperationService = updateOperationService;
		DiagnosticService = diagnosticService;
		DiscoveryService = discoveryService;
		BackupRepositoryVerificationService = backupRepositoryVerificationService;
		CompositionOperationService = compositionOperationService;
		ResourceMetricsProvider = resourceMetricsProvider;
		HelpContentService = helpContentService;
		FeedbackSubmissionService = feedbackSubmissionService;
		AssistantClient = assistantClient;
		SafeClientContextProvider = safeClientContextProvider;
		SupportClientIdentity = supportClientIdentity;
		WebsiteLauncher = websiteLauncher;
		AboutInfoProvider = aboutInfoProvider;
		ContextHelpService = contextHelpService;
		ManagedContainerSecrets = managedContainerSecrets;
		MonitoringMetricsService = monitoringMetricsService;
		OperationUserActions = operationUserActions;
		AvailabilityHubStore = availabilityHubStore;
		AvailabilityHubSecrets = availabilityHubSecrets;
		AvailabilityHubOperations = availabilityHubOperations;
		AppSettings = appSettings;
		// Autofac chooses this constructor and resolves every parameter from ServicesModule;
		// adding a parameter means registering its service there first or resolution fails when
		// the window is first requested.
		ApplicationUpdateService = applicationUpdateService;
		ModuleCatalog = moduleCatalog;
		BackupProfileConnection = backupProfileConnection;
	}

	private Selrevia.Core.Containers.ManagedContainerModuleCatalog ModuleCatalog { get; }

	private IBackupProfileConnectionService BackupProfileConnection { get; }

	/// <summary>Creates the shell view model.</summary>
	public MainViewModel Create() => new(
		Identity,
		Localization,
		ThemeService,
		DialogService,
		ConnectionCheckService,
		ReadinessService,
		InstallationCoordinator,
		ProfileService,
		InstallationSettings,
		BackupSecretService,
		S3ProfileService,
		SftpProfileService,
		BackupStorageProfiles,
		ManagedInstallationService,
		RestoreInspectionService,
		RestoreOperationService,
		ManualBackupOperationService,
		BackupManagementOperationService,
		UpdateOperationService,
		DiagnosticService,
		DiscoveryService,
		BackupRepositoryVerificationService,
		CompositionOperationService,
		ResourceMetricsProvider,
		HelpContentService,
		FeedbackSubmissionService,
		AssistantClient,
		SafeClientContextProvider,
		SupportClientIdentity,
		WebsiteLauncher,
		AboutInfoProvider,
		ContextHelpService,
		ManagedContainerSecrets,
		MonitoringMetricsService,
			OperationUserActions,
			AppSettings,
			new AvailabilityHubViewModel(
				Localization,
				DialogService,
				ConnectionCheckService,
				ProfileService,
				ManagedInstallationService,
				AvailabilityHubStore,
				AvailabilityHubSecrets,
				AvailabilityHubOperations,
				AppSettings,
				ContextHelpService),
			new ApplicationUpdateViewModel(Localization, ApplicationUpdateService),
			ModuleCatalog,
			BackupProfileConnection);
}
