/*
 * Holds the main window's state: a list of installation cards rebuilt from the
 * managed-installation service, and a CurrentPage slot that the window shows in place of the list
 * while it is non-null. Each screen command builds a fresh page view model and gives it ShowHome
 * as its close callback. ShowHome disposes the page if it is disposable and clears the slot, which
 * brings the list back. The constructor applies the saved culture, hooks the installation, culture
 * and availability hub events, and fills the list before anything binds to it. Settings, about,
 * update and profile archive flows run through the dialog service and mostly leave the current
 * page as it is.
 */
namespace Selrevia.App.ViewModels;

using System.Collections.ObjectModel;
using System.Globalization;

using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Installation;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.App.Services.Support;
using Selrevia.App.Services.Theme;
using Selrevia.App.Services.Updates;
using Selrevia.Core.Containers;
using Selrevia.Core.Product;

using ReactiveUI;
using ReactiveUI.SourceGenerators;

/// <summary>
/// The main window's view model: the managed installations and one command for each screen. A
/// screen opens as the current page and returns to the list when it closes.
/// </summary>
public sealed partial class MainViewModel : ViewModelBase
{
	/// <summary>
	/// These services are never replaced after construction. They are held only so the commands can
	/// pass them into the pages and dialogs they create.
	/// </summary>
	private readonly ILocalizationService _localization;
	private readonly IThemeService _themeService;
	private readonly IUserDialogService _dialogService;
	private readonly ISshConnectionCheckService _connectionCheckService;
	private readonly IServerReadinessService _readinessService;
	private readonly IInstallationOperationCoordinator _installationCoordinator;
	private readonly IServerProfileService _profileService;
	private readonly IInstallationSettingsService _installationSettings;
	private readonly IBackupSecretService _backupSecretService;
	private readonly IS3StorageProfileService _s3ProfileService;
	private readonly ISftpStorageProfileService _sftpProfileService;
	private readonly IBackupStorageProfileRegistry _backupStorageProfiles;
	private readonly IManagedInstallationService _managedInstallations;
	private readonly IRestoreInspectionService _restoreInspectionService;
	private readonly IRestoreOperationService _restoreOperationService;
	private readonly IManualBackupOperationService _manualBackupOperationService;
	private readonly IBackupManagementOperationService _backupManagementOperationService;
	private readonly IInstallationUpdateOperationService _updateOperationService;
	private readonly IInstallationDiagnosticService _diagnosticService;
	private readonly IInstallationDiscoveryService _discoveryService;
	private readonly IBackupRepositoryVerificationService _backupRepositoryVerificationService;
	private readonly IInstallationCompositionOperationService _compositionOperationService;
	private readonly IServerResourceMetricsProvider _resourceMetricsProvider;
	private readonly IHelpContentService _helpContentService;
	private readonly IFeedbackSubmissionService _feedbackSubmissionService;
	private readonly IAssistantClient _assistantClient;
	private readonly ISafeClientContextProvider _safeClientContextProvider;
	private readonly ISupportClientIdentity _supportClientIdentity;
	private readonly IWebsiteLauncher _websiteLauncher;
	private readonly IAboutApplicationInfoProvider _aboutInfoProvider;
	private readonly IContextHelpService _contextHelpService;
	private readonly IManagedContainerModuleSecretService _managedContainerSecrets;
	private readonly IMonitoringMetricsService _monitoringMetricsService;
	private readonly IOperationUserActionCoordinator _operationUserActions;
	private readonly IAppSettingsStore _appSettings;
	private readonly ManagedContainerModuleCatalog _moduleCatalog;
	private readonly IBackupProfileConnectionService _backupProfileConnection;
	/// <summary>
	/// Null means the installations list is showing. It is only written through CurrentPage's
	/// private setter, so the flags that depend on it are always raised.
	/// </summary>
	private object? _currentPage;
	/// <summary>
	/// Kept across list rebuilds by matching the installation id in RefreshInstallations.
	/// </summary>
	private InstallationItemViewModel? _selectedInstallation;

	/// <summary>
	/// The availability hub and update view models come in ready-made rather than being built here.
	/// So every OpenAvailabilityHub call shows the same hub instance with whatever state it already
	/// holds.
	/// </summary>
	internal MainViewModel(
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
		IManagedInstallationService managedInstallations,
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
		IAppSettingsStore appSettings,
		AvailabilityHubViewModel availabilityHub,
		ApplicationUpdateViewModel applicationUpdates,
		ManagedContainerModuleCatalog moduleCatalog,
		IBackupProfileConnectionService backupProfileConnection)
	{
		Identity = identity;
		_localization = localization;
		_themeService = themeService;
		_dialogService = dialogService;
		_connectionCheckService = connectionCheckService;
		_readinessService = readinessService;
		_installationCoordinator = installationCoordinator;
		_profileService = profileService;
		_installationSettings = installationSettings;
		_backupSecretService = backupSecretService;
		_s3ProfileService = s3ProfileService;
		_sftpProfileService = sftpProfileService;
		_backupStorageProfiles = backupStorageProfiles;
		_managedInstallations = managedInstallations;
		_restoreInspectionService = restoreInspectionService;
		_restoreOperationService = restoreOperationService;
		_manualBackupOperationService = manualBackupOperationService;
		_backupManagementOperationService = backupManagementOperationService;
		_updateOperationService = updateOperationService;
		_diagnosticService = diagnosticService;
		_discoveryService = discoveryService;
		_backupRepositoryVerificationService = backupRepositoryVerificationService;
		_compositionOperationService = compositionOperationService;
		_resourceMetricsProvider = resourceMetricsProvider;
		_helpContentService = helpContentService;
		_feedbackSubmissionService = feedbackSubmissionService;
		_assistantClient = assistantClient;
		_safeClientContextProvider = safeClientContextProvider;
		_supportClientIdentity = supportClientIdentity;
		_websiteLauncher = websiteLauncher;
		_aboutInfoProvider = aboutInfoProvider;
		_contextHelpService = contextHelpService;
		_managedContainerSecrets = managedContainerSecrets;
		_monitoringMetricsService = monitoringMetricsService;
		_operationUserActions = operationUserActions;
		_appSettings = appSettings;
		AvailabilityHub = availabilityHub;
		ApplicationUpdates = applicationUpdates;
		_moduleCatalog = moduleCatalog;
		_backupProfileConnection = backupProfileConnection;
		// The culture is set before the CultureChanged handler is attached, so this first change
		// does not trigger a refresh. The explicit RefreshInstallations call below fills the list
		// instead.
		ApplyCulture(localization, appSettings.Current.Culture);
		AvailabilityHub.CloseRequested += (_, _) => ShowHome();
		// Any change in the stored installations rebuilds every card, including removals made by
		// the Delete command.
		_managedInstallations.InstallationsChanged += (_, _) => RefreshInstallations();
		_localization.CultureChanged += (_, _) =>
		{
			// The cards are rebuilt so their texts are created again in the new culture.
			RefreshInstallations();
			// An empty property name tells bindings that every property changed, so all the
			// localized label getters are read again.
			this.RaisePropertyChanged(string.Empty);
		};
		// The list must be filled before the window binds, or the selection and empty-state flags
		// would start out wrong.
		RefreshInstallations();
	}

	public ProductIdentity Identity { get; }

	public AvailabilityHubViewModel AvailabilityHub { get; }

	public ApplicationUpdateViewModel ApplicationUpdates { get; }

	/// <summary>Gets the window title.</summary>
	public string Title => Identity.Name + " – " + Identity.Tagline;

	/// <summary>
	/// Like the labels below, this looks up the text on each read. It follows a language change
	/// only because the empty-name notification makes bindings read it again.
	/// </summary>
	public string InstallationsTitle => _localization["MainInstallationsTitle"];

	public string EmptyText => _localization["MainInstallationsEmpty"];

	public string RemoveCardActionLabel => _localization["MainRemoveInstallation"];

	/// <summary>
	/// The instance never changes; RefreshInstallations clears and refills it on every change.
	/// </summary>
	public ObservableCollection<InstallationItemViewModel> Installations { get; } = [];

	/// <summary>
	/// Adding to the collection does not raise this by itself; RefreshInstallations raises it after
	/// refilling.
	/// </summary>
	public bool HasInstallations => Installations.Count > 0;

	public bool HasNoInstallations => Installations.Count == 0;

	public InstallationItemViewModel? SelectedInstallation
	{
		get => _selectedInstallation;
		set
		{
			// Raised even when the value did not change, so the derived flag never falls out of
			// step.
			this.RaiseAndSetIfChanged(ref _selectedInstallation, value);
			this.RaisePropertyChanged(nameof(HasSelectedInstallation));
		}
	}

	/// <summary>
	/// OpenManagement and OpenMonitoring do nothing while this is false.
	/// </summary>
	public bool HasSelectedInstallation => SelectedInstallation is not null;

	/// <summary>Gets whether installations can be removed from the list now: not while a screen is open.</summary>
	public bool CanDeleteInstallation => CurrentPage is null;

	/// <summary>Gets the open screen, or null while the installations list shows.</summary>
	public object? CurrentPage
	{
		get => _currentPage;
		private set
		{
			// The home, delete and profile-manager flags all derive from CurrentPage, so each
			// assignment must raise them too.
			this.RaiseAndSetIfChanged(ref _currentPage, value);
			this.RaisePropertyChanged(nameof(IsHomeVisible));
			this.RaisePropertyChanged(nameof(CanDeleteInstallation));
			this.RaisePropertyChanged(nameof(IsServerProfilesOpen));
		}
	}

	/// <summary>Gets whether the server profile manager is open; the profile archive commands show with it.</summary>
	public bool IsServerProfilesOpen => CurrentPage is ServerProfileManagerViewModel;

	/// <summary>
	/// The same condition as CanDeleteInstallation, exposed under a name the view binds to for
	/// showing the list.
	/// </summary>
	public bool IsHomeVisible => CurrentPage is null;

	/// <summary>Gets the application version shown in reports and the about dialog.</summary>
	public static string ApplicationVersion { get; } =
		typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

	public string ServerProfilesLabel => _localization["MainServerProfiles"];

	public string InstallLabel => _localization["MainInstall"];

	public string ConnectLabel => _localization["MainConnectInstallation"];

	public string ManageLabel => _localization["MainManageInstallation"];

	public string MonitoringLabel => _localization["MainMonitoring"];

	public string RestoreLabel => _localization["MainRestore"];

	public string AvailabilityHubLabel => _localization["MainAvailabilityHub"];

	public string FeedbackLabel => _localization["MainFeedback"];

	public string BackLabel => _localization["MainBackToInstallations"];

	public string SettingsLabel => _localization["MainSettings"];

	public string AboutLabel => _localization["MainAbout"];

	public string ApplicationUpdateLabel => _localization["ApplicationUpdateTitle"];

	public string ExportProfilesLabel => _localization["MainExportProfiles"];

	public string ImportProfilesLabel => _localization["MainImportProfiles"];

	/// <summary>Gets whether closing the main window must be confirmed first.</summary>
	internal bool ConfirmsExit => _appSettings.Current.ConfirmApplicationExit;

	/// <summary>
	/// Applies chosen settings: the theme and culture at once, and all of them saved. Returns false when the
	/// settings could not be saved.
	/// </summary>
	internal static bool ApplySettings(
		ApplicationSettingsPrompt chosen, IThemeService themeService, ILocalizationService localization, IAppSettingsStore appSettings)
	{
		// Theme and culture change before saving. If Update returns false, the new look stays
		// active for this session even though it was not stored.
		themeService.SetTheme(chosen.Theme);
		ApplyCulture(localization, chosen.Culture);
		// The `with` expression copies the settings record and replaces only these five fields, so
		// any other stored setting keeps its value.
		return appSettings.Update(settings => settings with
		{
			Theme = chosen.Theme,
			Culture = chosen.Culture,
			CheckForUpdatesOnStartup = chosen.CheckForUpdatesOnStartup,
			ConfirmApplicationExit = chosen.ConfirmApplicationExit,
			UpdateNotificationMode = chosen.UpdateNotificationMode,
		});
	}

	/// <summary>
	/// Returns the user's answer only; the window's closing logic decides what to do with false.
	/// </summary>
	internal Task<bool> ConfirmExitAsync() =>
		_dialogService.ShowConfirmationAsync(_localization["MainExitTitle"], _localization["MainExitMessage"]);

	/// <summary>
	/// Checks once for an application update when the settings ask for it, and tells about a found one as the
	/// settings say: with the update dialog, or only with the main window's indicator.
	/// </summary>
	internal async Task CheckForUpdatesAtStartAsync()
	{
		// Read once, so both conditions below use the same snapshot.
		AppSettings settings = _appSettings.Current;
		// Short-circuits: CheckAsync runs only when startup checks are enabled and updates are
		// supported. The dialog opens only when the check reports an update and the mode is
		// Dialog.
		if (settings.CheckForUpdatesOnStartup && ApplicationUpdates.IsSupported && await ApplicationUpdates.CheckAsync()
			&& settings.UpdateNotificationMode == ApplicationUpdateNotificationMode.Dialog)
		{
			await _dialogService.ShowApplicationUpdateAsync(ApplicationUpdates);
		}
	}

	/// <summary>Closes the open screen and shows the installations list again.</summary>
	internal void ShowHome()
	{
		(CurrentPage as IDisposable)?.Dispose();
		// The page is disposed before the reference is dropped. A page that calls its close
		// callback ends up here.
		CurrentPage = null;
	}

	/// <summary>
	/// The source generator turns each attributed method into a command property, here BackCommand,
	/// that the view binds to.
	/// </summary>
	[ReactiveCommand]
	private void Back() => ShowHome();

	/// <summary>
	/// A new manager is built on every open, so reopening it starts from fresh state rather than
	/// the last visit.
	/// </summary>
	[ReactiveCommand]
	private void OpenServerProfiles() => CurrentPage = new ServerProfileManagerViewModel(
		_localization, _dialogService, _connectionCheckService, _profileService, ShowHome,
		_s3ProfileService, _contextHelpService, _sftpProfileService);

	/// <summary>
	/// The wizard receives the shared module catalog and user-action coordinator, and ShowHome to
	/// return to the list when it finishes.
	/// </summary>
	[ReactiveCommand]
	private void OpenInstallationWizard() => CurrentPage = new InstallationWizardViewModel(
		_localization, _dialogService, _profileService, _readinessService, _installationCoordinator,
		_installationSettings, _backupStorageProfiles, _moduleCatalog, _operationUserActions, ShowHome);

	/// <summary>
	/// Gets the managed-installation service, so a connected installation appears in the list
	/// through InstallationsChanged.
	/// </summary>
	[ReactiveCommand]
	private void OpenConnectInstallation() => CurrentPage = new ConnectInstallationViewModel(
		_localization, _dialogService, _profileService, _discoveryService, _managedInstallations,
		_backupProfileConnection, ShowHome);

	[ReactiveCommand]
	private void OpenManagement()
	{
		// Without a selected card nothing opens and the list stays visible.
		if (SelectedInstallation is { } item)
		{
			CurrentPage = new InstallationManagementViewModel(
				item.Installation, _localization, _dialogService, _contextHelpService, _profileService, _diagnosticService,
				_compositionOperationService, _moduleCatalog, _managedContainerSecrets, _backupStorageProfiles,
				_managedInstallations, _manualBackupOperationService, _backupManagementOperationService,
				_updateOperationService, _operationUserActions, ShowHome);
		}
	}

	[ReactiveCommand]
	private async Task OpenMonitoring()
	{
		if (SelectedInstallation is { } item)
		{
			// The monitoring page is created before an installation is known and is given one
			// afterwards through ActivateAsync.
			MonitoringViewModel monitoring = new(_localization, _profileService, _connectionCheckService, _monitoringMetricsService, ShowHome);
			// The page is shown before activation finishes, so the screen appears while its first
			// data is still loading.
			CurrentPage = monitoring;
			await monitoring.ActivateAsync(item.Installation);
		}
	}

	/// <summary>
	/// Unlike management and monitoring, restore opens with no selection too, passing null as the
	/// installation.
	/// </summary>
	[ReactiveCommand]
	private void OpenRestore() => CurrentPage = new RestoreWizardViewModel(
		_localization, _dialogService, _contextHelpService, _profileService, _managedInstallations,
		_backupStorageProfiles, _restoreInspectionService, _restoreOperationService, ShowHome,
		SelectedInstallation?.Installation);

	/// <summary>
	/// Shows the shared hub; its CloseRequested event, hooked in the constructor, brings the list
	/// back.
	/// </summary>
	[ReactiveCommand]
	private void OpenAvailabilityHub() => CurrentPage = AvailabilityHub;

	/// <summary>
	/// The feedback page gets no close callback, so leaving it goes through the Back command.
	/// </summary>
	[ReactiveCommand]
	private void OpenFeedback() => CurrentPage = new FeedbackViewModel(
		_localization, _feedbackSubmissionService, _safeClientContextProvider, _supportClientIdentity, ApplicationVersion);

	[ReactiveCommand]
	private async Task OpenSettings()
	{
		// The prompt is prefilled with the live theme from the theme service and the other values
		// from the saved settings.
		AppSettings current = _appSettings.Current;
		ApplicationSettingsPrompt? chosen = await _dialogService.ShowApplicationSettingsAsync(new ApplicationSettingsPrompt(
			_themeService.CurrentTheme, current.Culture, current.CheckForUpdatesOnStartup, current.ConfirmApplicationExit, current.UpdateNotificationMode));
		// A null result means the dialog was cancelled, and nothing is applied.
		if (chosen is not null && !ApplySettings(chosen, _themeService, _localization, _appSettings))
		{
			// Shown only when saving failed; the theme and culture were already applied by then.
			await _dialogService.ShowErrorAsync(SettingsLabel, _localization["MainSettingsSaveFailed"]);
		}
	}

	[ReactiveCommand]
	private Task OpenApplicationUpdate() => _dialogService.ShowApplicationUpdateAsync(ApplicationUpdates);

	[ReactiveCommand]
	private async Task OpenAbout()
	{
		// The version passed in is the assembly's three-part version string.
		AboutApplicationInfo info = _aboutInfoProvider.Get(ApplicationVersion);
		AboutInformationItem[] items =
		[
			new(_localization["AboutVersion"], info.Version),
			new(_localization["AboutOperatingSystem"], info.Client.OperatingSystem),
			new(_localization["AboutArchitecture"], info.Client.Architecture),
			new(_localization["AboutCulture"], info.Client.Culture),
			new(_localization["AboutRuntime"], info.Runtime),
		];
		// The same formatted version text fills two of the prompt's fields.
		string version = string.Format(CultureInfo.CurrentCulture, _localization["AboutVersionText"], info.Version);
		// The copy text joins one "Label: Value" line per item, for example "Version: 2.4.1"
		// followed by the operating system line.
		AboutDialogResult result = await _dialogService.ShowAboutAsync(new AboutDialogPrompt(
			AboutLabel, info.ProductName, info.Tagline, version, version, _localization["AboutDescription"],
			_websiteLauncher.IsConfigured, _localization["AboutWebsite"], _localization["AboutHelpCenter"], FeedbackLabel,
			_localization["AboutSystemInformation"], items,
			string.Join(Environment.NewLine, items.Select(item => item.Label + ": " + item.Value)),
			_localization["AboutCopy"], _localization["AboutCopied"], _localization["AboutLegalTitle"],
			_localization["AboutLegalInformation"], _localization["CommonClose"]));
		// Only a website, help center or feedback result leads to further action; any other result
		// ends the command.
		switch (result)
		{
			// The `when` clause awaits OpenAsync, so the site is opened as part of matching. The
			// error shows only when opening reports false.
			case AboutDialogResult.Website when !await _websiteLauncher.OpenAsync():
				await _dialogService.ShowErrorAsync(_localization["AboutWebsite"], _localization["AboutWebsiteFailed"]);
				break;
			case AboutDialogResult.HelpCenter:
				await _contextHelpService.ShowAsync(HelpTopicIds.GettingStarted);
				break;
			case AboutDialogResult.Feedback:
				// Called directly as a method, so the feedback page replaces whatever page is
				// current.
				OpenFeedback();
				break;
		}
	}

	[ReactiveCommand]
	private async Task ExportProfiles()
	{
		// A null result means the export was cancelled, and no message is shown.
		if (await _dialogService.ShowProfileArchiveExportAsync() is { } result)
		{
			await ShowArchiveSuccessAsync("ProfileArchiveExported", result.FilePath, result.ServerProfiles, result.S3Profiles, result.SftpProfiles);
		}
	}

	[ReactiveCommand]
	private async Task ImportProfiles()
	{
		if (await _dialogService.ShowProfileArchiveImportAsync() is { } result)
		{
			(CurrentPage as ServerProfileManagerViewModel)?.RefreshAfterArchiveImport();
			// The open profile manager is refreshed first, so the status line set below lands on
			// the updated list. The extra line reports the new, updated and skipped counts.
			await ShowArchiveSuccessAsync(
				"ProfileArchiveImported", result.FilePath, result.ServerProfiles, result.S3Profiles, result.SftpProfiles,
				string.Format(CultureInfo.CurrentCulture, _localization["ProfileArchiveImportedChanges"], result.NewProfiles, result.UpdatedProfiles, result.SkippedProfiles));
		}
	}

	/// <summary>Reports a finished export or import in the server profile manager and in the success dialog.</summary>
	private Task ShowArchiveSuccessAsync(string key, string? filePath, int servers, int s3, int sftp, params string[] more)
	{
		// The key picks both texts, for example "ProfileArchiveExported" uses
		// "ProfileArchiveExportedMessage" and "ProfileArchiveExportedTitle". The message gets the
		// total count: 3 servers, 1 S3 and 0 SFTP give 4.
		string message = string.Format(CultureInfo.CurrentCulture, _localization[key + "Message"], servers + s3 + sftp);
		(CurrentPage as ServerProfileManagerViewModel)?.SetArchiveStatus(message);
		// The detail lines start with the per-kind counts, followed by any extra lines; export
		// passes none. A missing file path becomes an empty string.
		return _dialogService.ShowProfileArchiveSuccessAsync(new ProfileArchiveSuccessPrompt(
			_localization[key + "Title"],
			message,
			filePath ?? string.Empty,
			[
				string.Format(CultureInfo.CurrentCulture, _localization["ProfileArchiveCounts"], servers, s3, sftp),
				.. more,
			],
			_localization["ProfileArchiveFileLabel"],
			_localization["ProfileArchiveCopyPath"],
			_localization["ProfileArchiveOpenFolder"],
			_localization["CommonClose"]));
	}

	/// <summary>Uses the saved culture, or the system's when none is saved.</summary>
	private static void ApplyCulture(ILocalizationService localization, string culture) =>
		localization.SetCulture(culture.Length == 0 ? CultureInfo.CurrentUICulture : CultureInfo.GetCultureInfo(culture));

	/// <summary>Removes an installation from the list after the user confirms; the server is not touched.</summary>
	[ReactiveCommand]
	private async Task Delete(InstallationItemViewModel item)
	{
		// Cancelling the confirmation leaves the list untouched.
		if (!await _dialogService.ShowConfirmationAsync(
			_localization["MainRemoveInstallationTitle"],
			string.Format(CultureInfo.CurrentCulture, _localization["MainRemoveInstallationMessage"], item.DisplayName)))
		{
			return;
		}

		// On success the card disappears through the InstallationsChanged handler, not here; only
		// a failed removal is reported.
		if (!_managedInstallations.Remove(item.Installation.InstallationId))
		{
			await _dialogService.ShowErrorAsync(_localization["MainRemoveInstallationTitle"], _localization["MainRemoveInstallationFailed"]);
		}
	}

	private void RefreshInstallations()
	{
		// The id is read before the list is cleared, because the selected item is replaced by a
		// new instance below.
		string? selectedId = SelectedInstallation?.Installation.InstallationId;
		Installations.Clear();
		foreach (ManagedInstallation installation in _managedInstallations.GetAll())
		{
			Installations.Add(new InstallationItemViewModel(installation, _localization));
		}

		// Keeps the same installation selected by id, otherwise falls back to the first card. With
		// an empty list both lookups give null, so nothing is selected.
		SelectedInstallation = Installations.FirstOrDefault(item => item.Installation.InstallationId == selectedId)
			?? Installations.FirstOrDefault();
		// The collection changes above do not notify these derived flags, so they are raised here
		// by hand.
		this.RaisePropertyChanged(nameof(HasInstallations));
		this.RaisePropertyChanged(nameof(HasNoInstallations));
	}
}
