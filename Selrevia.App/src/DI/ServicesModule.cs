/*
 * Registers the application's services with Autofac, which builds each implementation by filling
 * its constructor from these registrations. Every registration here is SingleInstance, so one
 * object per container is shared by every consumer. Registered types are built on first
 * resolution; the values given to RegisterInstance are built when Load runs.
 * MainViewModelFactory's constructor parameters are all registered here. Because Autofac resolves
 * lazily, registration order matters only where several types share one interface. A constructor
 * parameter with no matching registration makes resolution throw rather than pass null.
 */
using Autofac;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Installation;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Theme;
using Selrevia.App.Services.Updates;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.App.Services.Support;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;
using Selrevia.Core.Product;

namespace Selrevia.App.DI;

internal sealed class ServicesModule : Module
{
	/// <summary>
	/// Autofac calls this when the module is added to a ContainerBuilder. Apart from the values
	/// handed to RegisterInstance, it only records registrations and constructs nothing.
	/// </summary>
	protected override void Load(ContainerBuilder builder)
	{
		// Shared product identity instance
		builder.RegisterInstance(ProductIdentity.Default)
			   .SingleInstance();

		// The catalog is built once, here: the core definitions are spread in first, followed by
		// six extra modules. A module left out of this list is absent from the catalog that
		// MainViewModelFactory passes on to the shell view model. Each of the six extra modules
		// also has a settings-editor factory registered in this method.
		builder.RegisterInstance(new ManagedContainerModuleCatalog([
				..CoreManagedContainerModules.Definitions,
				ValkeyManagedContainerModule.Definition,
				PlaywrightManagedContainerModule.Definition,
				MonitoringManagedContainerModule.Definition,
				QdrantManagedContainerModule.Definition,
				DoclingManagedContainerModule.Definition,
				GotenbergManagedContainerModule.Definition
			]))
			   .SingleInstance();

		// JSON app settings storage (singleton)
		builder.RegisterType<JsonAppSettingsStore>()
			   .As<IAppSettingsStore>()
			   .SingleInstance();

		// Supported-version installation settings storage
		builder.RegisterType<InstallationSettingsService>()
			   .As<IInstallationSettingsService>()
			   .SingleInstance();

		// Managed installation record
		builder.RegisterType<ManagedInstallationPersistenceService>()
			.As<IManagedInstallationService>()
			.SingleInstance();

		builder.RegisterType<AvailabilityHubStore>()
			.As<IAvailabilityHubStore>()
			.SingleInstance();

		// Encrypted secret store backed by the operating system
		builder.RegisterType<OperatingSystemSecretStore>()
			   .As<ISecretStore>()
			   .SingleInstance();

			builder.RegisterType<BackupSecretService>()
				.As<IBackupSecretService>()
				.SingleInstance();

			builder.RegisterType<ManagedContainerModuleSecretService>()
				.As<IManagedContainerModuleSecretService>()
				.SingleInstance();

			// Six types are registered under IManagedContainerModuleSettingsEditorFactory, here
			// and further down. A constructor asking for an IEnumerable of that interface receives
			// all six in registration order. A request for the single interface gets the last one
			// registered, Gotenberg's.
			builder.RegisterType<PlaywrightModuleSettingsEditorFactory>()
				.As<IManagedContainerModuleSettingsEditorFactory>()
				.SingleInstance();

			builder.RegisterType<ValkeyModuleSettingsEditorFactory>()
				.As<IManagedContainerModuleSettingsEditorFactory>()
				.SingleInstance();

			builder.RegisterType<ManagedContainerModuleSettingsEditorRegistry>()
				.As<IManagedContainerModuleSettingsEditorRegistry>()
				.SingleInstance();

		// JSON-backed file persistence. Secrets are handled separately.
			builder.RegisterType<ServerProfilePersistenceService>()
				.As<IServerProfileService>()
				.SingleInstance();

		builder.RegisterType<S3StorageProfilePersistenceService>()
			.As<IS3StorageProfileService>()
			.SingleInstance();

		builder.RegisterType<SftpStorageProfilePersistenceService>()
			.As<ISftpStorageProfileService>()
				.SingleInstance();

			builder.RegisterType<AvailabilityHubSecretService>()
				.As<IAvailabilityHubSecretService>()
				.SingleInstance();

			// A lambda registration lets the static Create method build the registry instead of a
			// constructor. The lambda runs once, on first resolution, and pulls the S3 and SFTP
			// profile services from the same container. The registry and every other consumer
			// therefore share those two singleton instances. The As call repeats the service type
			// that the generic Register already sets.
			builder.Register<IBackupStorageProfileRegistry>(context => BackupStorageProfileRegistry.Create(
					context.Resolve<IS3StorageProfileService>(),
					context.Resolve<ISftpStorageProfileService>()))
				.As<IBackupStorageProfileRegistry>()
			.SingleInstance();

		builder.RegisterType<BackupProfileConnectionService>().As<IBackupProfileConnectionService>().SingleInstance();

		builder.RegisterType<ProfileArchiveService>()
			.As<IProfileArchiveService>()
			.SingleInstance();

		// SSH connection readiness checks
		builder.RegisterType<SshConnectionCheckService>()
			   .As<ISshConnectionCheckService>()
				.SingleInstance();

			// The transport and the pinned command runner are not parameters of
			// MainViewModelFactory. As lazy singletons, they are built only if some resolved
			// service's constructor requests them.
			builder.RegisterType<SshEngineTransport>()
				.As<IEngineTransport>()
				.SingleInstance();

			builder.RegisterType<SshNetPinnedCommandRunner>()
				.As<IPinnedSshCommandRunner>()
				.SingleInstance();

			builder.RegisterType<ServerReadinessService>()
				.As<IServerReadinessService>()
				.SingleInstance();

		// Managed SSH installation operations
			builder.RegisterType<InstallationOperationService>()
				.As<IInstallationOperationService>()
				.SingleInstance();

		// Managed Availability Hub installation and diagnostics
		builder.RegisterType<AvailabilityHubOperationService>()
			.As<IAvailabilityHubOperationService>()
			.SingleInstance();

		builder.RegisterType<InstallationOperationCoordinator>()
			.As<IInstallationOperationCoordinator>()
			.SingleInstance();

			builder.RegisterType<InstallationUpdateOperationService>()
				.As<IInstallationUpdateOperationService>()
					.SingleInstance();

				builder.RegisterType<InstallationCompositionOperationService>()
					.As<IInstallationCompositionOperationService>()
						.SingleInstance();

				builder.RegisterType<BuiltInSshResourceMetricsProvider>()
					.As<IServerResourceMetricsProvider>()
					.SingleInstance();

			builder.RegisterType<MonitoringModuleSettingsEditorFactory>()
				.As<IManagedContainerModuleSettingsEditorFactory>()
				.SingleInstance();

			builder.RegisterType<QdrantModuleSettingsEditorFactory>()
				.As<IManagedContainerModuleSettingsEditorFactory>()
				.SingleInstance();

			builder.RegisterType<DoclingModuleSettingsEditorFactory>()
				.As<IManagedContainerModuleSettingsEditorFactory>()
				.SingleInstance();

			builder.RegisterType<GotenbergModuleSettingsEditorFactory>()
				.As<IManagedContainerModuleSettingsEditorFactory>()
				.SingleInstance();

			builder.RegisterType<MonitoringMetricsService>()
				.As<IMonitoringMetricsService>()
				.SingleInstance();

			builder.RegisterType<InstallationDiagnosticService>()
				.As<IInstallationDiagnosticService>()
				.SingleInstance();

			builder.RegisterType<InstallationDiscoveryService>()
				.As<IInstallationDiscoveryService>()
				.SingleInstance();

			builder.RegisterType<BackupRepositoryVerificationService>()
				.As<IBackupRepositoryVerificationService>()
				.SingleInstance();

			builder.RegisterType<RestoreInspectionService>()
				.As<IRestoreInspectionService>()
				.SingleInstance();

			builder.RegisterType<RestoreOperationService>()
				.As<IRestoreOperationService>()
				.SingleInstance();

			builder.RegisterType<ManualBackupOperationService>()
				.As<IManualBackupOperationService>()
				.SingleInstance();

			builder.RegisterType<BackupManagementOperationService>()
				.As<IBackupManagementOperationService>()
					.SingleInstance();

			// Locale-aware string lookup shared by every view model
					builder.RegisterType<LocalizationService>()
						   .As<ILocalizationService>()
							   .SingleInstance();

					// Localized confirmation/notification dialog service
					builder.RegisterType<UserDialogService>()
						   .As<IUserDialogService>()
							   .SingleInstance();

						builder.RegisterType<EmbeddedHelpContentService>()
							.As<IHelpContentService>()
							.SingleInstance();

					builder.RegisterType<ContextHelpService>()
						.As<IContextHelpService>()
						.SingleInstance();

					// FromEnvironment runs while Load executes, so the endpoint settings are read
					// once, when the container is built. They are registered under their own type
					// for any constructor that takes them.
					builder.RegisterInstance(SupportEndpointOptions.FromEnvironment())
						.SingleInstance();

					// One registration exposing two interfaces yields a single HttpSupportClient
					// object. Consumers of the feedback service and consumers of the assistant
					// client share it rather than each getting its own.
					builder.RegisterType<HttpSupportClient>()
						.As<IFeedbackSubmissionService>()
						.As<IAssistantClient>()
						.SingleInstance();

					builder.RegisterType<SafeClientContextProvider>()
						.As<ISafeClientContextProvider>()
						.SingleInstance();

					builder.RegisterType<AboutApplicationInfoProvider>()
						.As<IAboutApplicationInfoProvider>()
						.SingleInstance();

					builder.RegisterType<SupportClientIdentity>()
						.As<ISupportClientIdentity>()
						.SingleInstance();

					builder.RegisterType<AvaloniaWebsiteLauncher>()
						.As<IWebsiteLauncher>()
						.SingleInstance();

					builder.RegisterType<AvaloniaExternalUriLauncher>()
						.As<IExternalUriLauncher>()
						.SingleInstance();

					builder.RegisterType<OperationUserActionCoordinator>()
						.As<IOperationUserActionCoordinator>()
						.SingleInstance();

					builder.RegisterType<ThemeService>()
						.As<IThemeService>()
						.SingleInstance();

			// Velopack-backed automatic application updates
			builder.RegisterType<VelopackApplicationUpdateService>()
				.As<IApplicationUpdateService>()
				.SingleInstance();
	}
}
