/*
 * Collects the inputs of a guided installation (server profile, domain, time zone, optional
 * components and backup storage) and checks them with a ReactiveValidation validator. Text inputs
 * flow through generated reactive properties whose notifications also refresh dependent properties
 * such as CanGoNext. Component checkboxes feed an InstallationDraft, and UpdateResources compares
 * the draft's needs with the server capacity. The validator captures localized messages when it is
 * built, so OnCultureChanged rebuilds it. The constructor sets every field before building the
 * validator and running the first resource pass.
 */
namespace Selrevia.App.ViewModels;

using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq.Expressions;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using ReactiveValidation;
using ReactiveValidation.Extensions;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Installation;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;

/// <summary>
/// ViewModel for the guided Selrevia installation wizard.
/// </summary>
public sealed partial class InstallationWizardViewModel : ReactiveValidatableObject
{
	/// <summary>
	/// Plain strings, so the compiler won't catch a mismatched id.
	/// </summary>
	private static readonly string[] InstallationPhaseIds =
	[
		"prepare_workspace",
		"update_system",
		"access_protection",
		"install_docker",
		"configure_stack",
		"pull_images",
		"start_postgresql",
		"start_application",
		"verify_stack",
		"save_manifest",
		"configure_backup",
		"initial_backup",
	];

	/// <summary>
	/// nameof keeps these entries in step when a backup property is renamed.
	/// </summary>
	private static readonly string[] BackupValidationProperties =
	[
		nameof(SelectedBackupProfile),
		nameof(BackupEndpoint),
		nameof(BackupBucket),
		nameof(BackupRegion),
		nameof(BackupSchedule),
		nameof(BackupDailyRetention),
		nameof(BackupAccessKeyId),
		nameof(BackupSecretAccessKey),
		nameof(BackupRepositoryPassword),
		nameof(BackupSftpPassword),
	];

	/// <summary>
	/// Drives only how the readiness step is shown; IsReadinessRunning is true just for Running.
	/// </summary>
	private enum ReadinessPresentationState
	{
		/// <summary>
		/// Value zero, so an unset field reads as None.
		/// </summary>
		None,
		Running,
		Success,
		Warning,
		Error,
	}

	/// <summary>The schema version InstallationDraft.CreateConfiguration writes; retention is checked against it.</summary>
	private const int ConfigurationSchemaVersion = 14;

	/// <summary>
	/// Services and the close callback are taken once in the constructor and kept for the wizard's
	/// lifetime.
	/// </summary>
	private readonly ILocalizationService _localization;
	private readonly IUserDialogService _dialogService;
	private readonly IServerProfileService _serverProfiles;
	private readonly IServerReadinessService _readinessService;
	private readonly IInstallationOperationCoordinator _coordinator;
	private readonly IInstallationSettingsService _installationSettings;
	private readonly IBackupStorageProfileRegistry _backupProfiles;
	private readonly IOperationUserActionCoordinator _userActions;
	private readonly Action _close;
	/// <summary>
	/// Receives the component choices from UpdateResources; its module values feed the resource
	/// calculation.
	/// </summary>
	private readonly InstallationDraft _draft = new();
	/// <summary>
	/// Backing field of SelectedBackupProfile; _backupSelection holds the profile's saved secrets,
	/// or null when none could be created.
	/// </summary>
	private IBackupStorageProfile? _selectedBackupProfile;
	private BackupStorageSelection? _backupSelection;
	/// <summary>
	/// Left at None until a readiness run sets it.
	/// </summary>
	private ReadinessPresentationState _readinessState;
	/// <summary>
	/// Null until the readiness check measures the server; CapacityText is empty and the resource
	/// assessment gets null meanwhile.
	/// </summary>
	private ServerResourceCapacity? _capacity;
	/// <summary>
	/// Set only by UpdateResources; ResourceFitText builds its localization key from this value's
	/// name.
	/// </summary>
	private ResourceLoadLevel _resourceLevel;

	/// <summary>
	/// The names listed in a Reactive attribute are raised along with the property, so a domain
	/// edit also refreshes CanGoNext and the n8n host name hint.
	/// </summary>
	[Reactive(nameof(CanGoNext), nameof(N8nDomainHint))]
	private string _domain;

	[Reactive(nameof(CanGoNext))]
	private ServerProfileInfo? _selectedServerProfile;

	[Reactive]
	private TimeZoneOption? _selectedTimeZone;

	[Reactive]
	private string _serverMessage = string.Empty;

	[Reactive]
	private string _readinessMessage = string.Empty;

	/// <summary>
	/// Turning backup on or off changes which backup rules apply and whether the S3 or SFTP fields
	/// show.
	/// </summary>
	[Reactive(nameof(CanGoNext), nameof(IsS3Backup), nameof(IsSftpBackup))]
	private bool _useBackup;

	[Reactive(nameof(CanGoNext))]
	private string _backupEndpoint = string.Empty;

	[Reactive(nameof(CanGoNext))]
	private string _backupBucket = string.Empty;

	[Reactive(nameof(CanGoNext))]
	private string _backupRegion = string.Empty;

	[Reactive(nameof(CanGoNext))]
	private string _backupAccessKeyId = string.Empty;

	[Reactive(nameof(CanGoNext))]
	private string _backupSecretAccessKey = string.Empty;

	[Reactive(nameof(CanGoNext))]
	private string _backupSftpPassword = string.Empty;

	[Reactive(nameof(CanGoNext))]
	private string _backupRepositoryPassword = string.Empty;

	/// <summary>
	/// First run defaults to 03:30; changing it or the copies per day re-announces BackupSchedule.
	/// </summary>
	[Reactive(nameof(CanGoNext), nameof(BackupSchedule))]
	private TimeSpan? _backupFirstRun = new(3, 30, 0);

	[Reactive(nameof(CanGoNext), nameof(BackupSchedule))]
	private int _backupCopiesPerDay = 1;

	/// <summary>
	/// Retention defaults are 7 days for all copies, 30 daily and 12 monthly; a cleared field is
	/// null.
	/// </summary>
	[Reactive(nameof(CanGoNext))]
	private decimal? _backupAllCopiesRetentionDays = 7;

	[Reactive(nameof(CanGoNext))]
	private decimal? _backupDailyRetention = 30;

	[Reactive(nameof(CanGoNext))]
	private decimal? _backupMonthlyRetention = 12;

	/// <summary>
	/// Initializes the wizard. When an installation was interrupted or a recent one failed, the
	/// wizard opens on its progress with the offer to resume or retry it.
	/// </summary>
	/// <param name="close">Returns to the installations list.</param>
	public InstallationWizardViewModel(
		ILocalizationService localization,
		IUserDialogService dialogService,
		IServerProfileService serverProfiles,
		IServerReadinessService readinessService,
		IInstallationOperationCoordinator coordinator,
		IInstallationSettingsService installationSettings,
		IBackupStorageProfileRegistry backupProfiles,
		ManagedContainerModuleCatalog moduleCatalog,
		IOperationUserActionCoordinator userActions,
		Action close)
	{
		_localization = localization;
		_dialogService = dialogService;
		_serverProfiles = serverProfiles;
		_readinessService = readinessService;
		_coordinator = coordinator;
		_installationSettings = installationSettings;
		_backupProfiles = backupProfiles;
		_userActions = userActions;
		_close = close;
		// The domain field starts with the base domain remembered by the installation settings.
		_domain = installationSettings.LastBaseDomain;
		ServerProfiles = serverProfiles.GetAll();
		// Preselects the first saved server profile, or none when the list is empty.
		_selectedServerProfile = ServerProfiles.FirstOrDefault();
		var localZone = TimeZoneCatalog.GetLocalIanaTimeZone();
		// Preselects the catalog entry whose id equals the local IANA zone; stays null when none
		// matches.
		_selectedTimeZone = TimeZones.FirstOrDefault(zone => zone.Id == localZone);
		BackupProfiles = backupProfiles.GetAll();
		// Only modules with the Optional role become choices; without a display name key the
		// module id itself is looked up as the localization key.
		Components = moduleCatalog.Definitions
			.Where(definition => definition.Role == ManagedContainerModuleRole.Optional)
			.Select(definition => new InstallationComponentOption(
				definition.ModuleId,
				localization[definition.DisplayNameKey ?? definition.ModuleId],
				definition.DescriptionKey is null ? string.Empty : localization[definition.DescriptionKey]))
			.ToArray();
		// Every checkbox change reruns UpdateResources, so the draft and the resource texts follow
		// the selection.
		foreach (var component in Components)
		{
			component.PropertyChanged += (_, _) => UpdateResources();
		}

		// The rules read UseBackup, the profile and other state when they run, so the validator is
		// built only after those fields are set.
		Validator = CreateValidator();
		_localization.CultureChanged += OnCultureChanged;
		// The first pass fills RequirementText while _capacity is still null.
		UpdateResources();
		OfferInterruptedOperation();
	}

	/// <summary>Gets the screen title.</summary>
	public string Title => _localization["InstallWizardTitle"];

	/// <summary>Gets the screen description.</summary>
	public string Subtitle => _localization["InstallWizardSubtitle"];

	public string ServerStepTitle => _localization["InstallStepServer"];

	public string ReadinessStepTitle => _localization["InstallStepReadiness"];

	public string ComponentsStepTitle => _localization["InstallStepComponents"];

	public string BackupStepTitle => _localization["InstallStepBackup"];

	public string InstallStepTitle => _localization["InstallStepInstall"];

	public string ServerLabel => _localization["InstallServerLabel"];

	public string DomainLabel => _localization["InstallTestDomainLabel"];

	public string TimeZoneLabel => _localization["InstallTimezoneLabel"];

	public string NoServerProfilesText => _localization["InstallNoServerProfiles"];

	public string CheckAgainLabel => _localization["InstallReadinessCheckAgain"];

	public string UseBackupLabel => _localization["InstallUseBackup"];

	public string BackupProfileLabel => _localization["InstallBackupProfileLabel"];

	public string NoBackupProfilesText => _localization["InstallNoBackupProfiles"];

	public string EndpointLabel => _localization["InstallBackupEndpoint"];

	public string BucketLabel => _localization["InstallBackupBucket"];

	public string RegionLabel => _localization["S3ProfileRegionLabel"];

	public string AccessKeyIdLabel => _localization["S3ProfileAccessKeyIdLabel"];

	public string SecretAccessKeyLabel => _localization["S3ProfileSecretAccessKeyLabel"];

	public string SftpPasswordLabel => _localization["SftpProfilePasswordLabel"];

	public string RepositoryPasswordLabel => _localization["StorageProfileRepositoryPasswordLabel"];

	public string FirstRunLabel => _localization["InstallBackupFirstRunLabel"];

	public string CopiesPerDayLabel => _localization["InstallBackupCopiesPerDayLabel"];

	public string AllCopiesRetentionLabel => _localization["InstallBackupAllCopiesLabel"];

	public string DailyRetentionLabel => _localization["InstallBackupDailyLabel"];

	public string MonthlyRetentionLabel => _localization["InstallBackupMonthlyLabel"];

	/// <summary>Gets the saved server profiles; n8n is installed on one of them.</summary>
	public IReadOnlyList<ServerProfileInfo> ServerProfiles { get; }

	/// <summary>
	/// True when no server profile is saved, so the step can show its hint instead of a list.
	/// </summary>
	public bool HasNoServerProfiles => ServerProfiles.Count == 0;

	/// <summary>Gets the IANA time zones with their current offsets.</summary>
	public IReadOnlyList<TimeZoneOption> TimeZones { get; } = TimeZoneCatalog.GetIanaTimeZoneOptions();

	/// <summary>Gets the host name n8n will answer at, derived from the entered domain.</summary>
	public string N8nDomainHint => InstallationValidation.IsValidDomain(Domain)
		? string.Format(CultureInfo.CurrentCulture, _localization["InstallDomainHint"], InstallationDraft.BuildN8nDomain(Domain))
		: string.Empty;

	/// <summary>Gets the readiness checks of the last run.</summary>
	public ObservableCollection<ReadinessCheckItem> ReadinessChecks { get; } = [];

	/// <summary>
	/// Bound to the readiness step's running indicator.
	/// </summary>
	public bool IsReadinessRunning => _readinessState == ReadinessPresentationState.Running;

	/// <summary>Gets the measured capacity of the server, empty before the readiness check.</summary>
	public string CapacityText => _capacity is { } capacity
		? Format("InstallServerCapacity", capacity.LogicalCpu, capacity.MemoryTotalMib / 1024d, capacity.DiskAvailableMib / 1024d)
		: string.Empty;

	/// <summary>Gets the optional components from the module catalog.</summary>
	public IReadOnlyList<InstallationComponentOption> Components { get; }

	/// <summary>Gets the minimum and recommended resources of the selected components.</summary>
	public string RequirementText { get; private set; } = string.Empty;

	/// <summary>Gets how the server's capacity compares with the selected components.</summary>
	public string ResourceFitText => _localization["InstallResource" + _resourceLevel];

	/// <summary>
	/// Critical and Warning come from the Insufficient and Minimum fits in UpdateResources.
	/// </summary>
	public bool IsResourceCritical => _resourceLevel == ResourceLoadLevel.Critical;

	public bool IsResourceWarning => _resourceLevel == ResourceLoadLevel.Warning;

	/// <summary>Gets the saved backup storage profiles.</summary>
	public IReadOnlyList<IBackupStorageProfile> BackupProfiles { get; }

	public bool HasNoBackupProfiles => BackupProfiles.Count == 0;

	/// <summary>
	/// Gets or sets the storage profile the backups go to. Choosing one fills the S3 location from
	/// the profile and the credentials that are saved for it.
	/// </summary>
	public IBackupStorageProfile? SelectedBackupProfile
	{
		get => _selectedBackupProfile;
		set
		{
			// A profile whose selection cannot be created leaves _backupSelection null, and the
			// credential fields below are then cleared.
			_backupSelection = value is not null && _backupProfiles.TryCreateSelection(value, out var selection) ? selection : null;
			// Only S3 profiles carry endpoint, bucket and region; for any other profile these
			// fields are emptied.
			var s3 = value as S3StorageProfileInfo;
			var secrets = _backupSelection?.Secrets;
			// Whitespace and trailing slashes are trimmed off the endpoint, so a value ending in
			// "//" loses both slashes.
			BackupEndpoint = s3?.Endpoint.Trim().TrimEnd('/') ?? string.Empty;
			BackupBucket = s3?.Bucket ?? string.Empty;
			BackupRegion = s3?.Region ?? string.Empty;
			BackupAccessKeyId = secrets?.AccessKeyId ?? string.Empty;
			BackupSecretAccessKey = secrets?.SecretAccessKey ?? string.Empty;
			BackupSftpPassword = secrets?.SftpPassword ?? string.Empty;
			BackupRepositoryPassword = secrets?.RepositoryPassword ?? string.Empty;
			// The fields above are filled first, so listeners of this notification already see the
			// new profile's values.
			this.RaiseAndSetIfChanged(ref _selectedBackupProfile, value);
			// These depend on the profile but are not raised by its setter on their own, so they
			// are announced here.
			this.RaisePropertyChanged(nameof(IsS3Backup));
			this.RaisePropertyChanged(nameof(IsSftpBackup));
			this.RaisePropertyChanged(nameof(CanGoNext));
		}
	}

	/// <summary>
	/// Both backup kinds read false while UseBackup is off, which also switches off their field
	/// rules.
	/// </summary>
	public bool IsS3Backup => UseBackup && SelectedBackupProfile is S3StorageProfileInfo;

	public bool IsSftpBackup => UseBackup && SelectedBackupProfile is SftpStorageProfileInfo;

	/// <summary>
	/// Copy counts come from the schedule policy, the same one BackupSchedule checks against.
	/// </summary>
	public IReadOnlyList<int> CopiesPerDayOptions => BackupSchedulePolicy.SupportedCopiesPerDay;

	/// <summary>Gets the backup start times spread over the day from the first run.</summary>
	public string BackupSchedule => BackupFirstRun is { } firstRun && BackupSchedulePolicy.IsSupportedFrequency(BackupCopiesPerDay)
		? BackupSchedulePolicy.Create(firstRun, BackupCopiesPerDay)
		: string.Empty;

	/// <summary>
	/// A cleared field becomes -1 and a fractional value is cut toward zero, so 7.9 days becomes 7;
	/// the retention policy decides whether these values pass.
	/// </summary>
	private BackupRetention BackupRetention => new(
		(int)(BackupAllCopiesRetentionDays ?? -1),
		(int)(BackupDailyRetention ?? -1),
		(int)(BackupMonthlyRetention ?? -1));

	/// <summary>
	/// Messages are read from the current language here and kept in the rules, which is why a
	/// language change rebuilds the validator.
	/// </summary>
	private IObjectValidator CreateValidator()
	{
		var builder = new ValidationBuilder<InstallationWizardViewModel>();
		var required = _localization["InstallFieldRequired"];
		// The second check passes on a blank domain, so an empty field shows only the required
		// message and not also the invalid one.
		builder.RuleFor(viewModel => viewModel.Domain)
			.Must(domain => !string.IsNullOrWhiteSpace(domain))
			.WithMessage(_localization["InstallDomainRequired"])
			.Must(domain => string.IsNullOrWhiteSpace(domain) || InstallationValidation.IsValidDomain(domain))
			.WithMessage(_localization["InstallDomainInvalid"]);
		// An SFTP profile whose saved credentials could not be turned into a selection is rejected
		// even though one is chosen.
		builder.RuleFor(viewModel => viewModel.SelectedBackupProfile)
			.Must(profile => !UseBackup || profile is not null)
			.WithMessage(_localization["InstallBackupProfileRequired"])
			.Must(profile => !IsSftpBackup || _backupSelection is not null)
			.WithMessage(_localization["StorageProfileCredentialsUnavailable"]);
		// The endpoint must be an absolute URI with the https scheme; an http address or a bare
		// host name fails.
		builder.RuleFor(viewModel => viewModel.BackupEndpoint)
			.Must(endpoint => !IsS3Backup || Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
			.WithMessage(_localization["InstallBackupEndpointInvalid"]);
		builder.RuleFor(viewModel => viewModel.BackupSchedule)
			.Must(schedule => !UseBackup || BackupSchedulePolicy.IsValid(schedule, BackupCopiesPerDay))
			.WithMessage(_localization["InstallBackupScheduleInvalid"]);
		// The rule sits on the daily field but checks all three retention values against
		// ConfigurationSchemaVersion, so any retention error shows there.
		builder.RuleFor(viewModel => viewModel.BackupDailyRetention)
			.Must(_ => !UseBackup || BackupRetentionPolicy.IsValid(BackupRetention, ConfigurationSchemaVersion))
			.WithMessage(_localization["InstallBackupRetentionInvalid"]);
		// The applies callback runs at each validation, so one rule follows later changes of
		// UseBackup and the profile kind.
		void Required(Expression<Func<InstallationWizardViewModel, string>> field, Func<bool> applies) =>
			builder.RuleFor(field).Must(value => !applies() || !string.IsNullOrWhiteSpace(value)).WithMessage(required);
		Required(viewModel => viewModel.BackupBucket, () => IsS3Backup);
		Required(viewModel => viewModel.BackupRegion, () => IsS3Backup);
		Required(viewModel => viewModel.BackupAccessKeyId, () => IsS3Backup);
		Required(viewModel => viewModel.BackupSecretAccessKey, () => IsS3Backup);
		Required(viewModel => viewModel.BackupSftpPassword, () => IsSftpBackup);
		// The repository password is required for any backup kind, S3 or SFTP.
		Required(viewModel => viewModel.BackupRepositoryPassword, () => UseBackup);
		return builder.Build(this);
	}

	/// <summary>True when none of the properties has an error message.</summary>
	private bool IsValid(params string[] properties) =>
		Validator is not { } validator
		|| properties.All(property => validator.GetMessages(property).All(message => message.Type != ValidationMessageType.Error));

	/// <summary>
	/// Applies the chosen components to the draft and compares what they need with the capacity
	/// the readiness check measured.
	/// </summary>
	private void UpdateResources()
	{
		// A module counts as chosen only when a component with its id exists and is ticked.
		bool Selected(string moduleId) => Components.Any(component => component.ModuleId == moduleId && component.IsSelected);
		_draft.UseValkey = Selected(ValkeyManagedContainerModule.ModuleId);
		// Each module is rebuilt from its Create factory with the chosen flag, so its enabled
		// state and resources come from that factory.
		_draft.Playwright = PlaywrightManagedContainerModule.Create(Selected(PlaywrightManagedContainerModule.ModuleId));
		_draft.Monitoring = MonitoringManagedContainerModule.Create(Selected(MonitoringManagedContainerModule.ModuleId));
		_draft.Qdrant = QdrantManagedContainerModule.Create(Selected(QdrantManagedContainerModule.ModuleId));
		_draft.Docling = DoclingManagedContainerModule.Create(Selected(DoclingManagedContainerModule.ModuleId));
		_draft.Gotenberg = GotenbergManagedContainerModule.Create(Selected(GotenbergManagedContainerModule.ModuleId));
		// The draft's flags, worker count and per-module memory are passed in, so the requirements
		// match what the draft would install.
		var requirements = ServerResourceCalculator.Calculate(
			_draft.UseValkey,
			_draft.ValkeyWorkerCount,
			_draft.Playwright.Enabled,
			_draft.Monitoring.Enabled,
			_draft.Playwright.Resources.MemoryMib,
			_draft.Qdrant.Enabled,
			_draft.Qdrant.Resources.MemoryMib,
			_draft.Docling.Enabled,
			_draft.Docling.Resources.MemoryMib,
			_draft.Gotenberg.Enabled,
			_draft.Gotenberg.Resources.MemoryMib);
		// MiB values are divided by 1024 for the GiB text, so 2048 MiB shows as 2.
		RequirementText = Format(
			"InstallResourceRequirement",
			requirements.Minimum.LogicalCpu,
			requirements.Minimum.MemoryMib / 1024d,
			requirements.Minimum.DiskAvailableMib / 1024d,
			requirements.Recommended.LogicalCpu,
			requirements.Recommended.MemoryMib / 1024d,
			requirements.Recommended.DiskAvailableMib / 1024d);
		// Any fit value not listed maps to Unavailable.
		_resourceLevel = ServerResourceCalculator.Assess(_capacity, requirements) switch
		{
			ServerResourceFit.Recommended => ResourceLoadLevel.Normal,
			ServerResourceFit.Minimum => ResourceLoadLevel.Warning,
			ServerResourceFit.Insufficient => ResourceLoadLevel.Critical,
			_ => ResourceLoadLevel.Unavailable,
		};
		// RequirementText has a plain private setter and the others are computed, so each is
		// announced by hand.
		this.RaisePropertyChanged(nameof(RequirementText));
		this.RaisePropertyChanged(nameof(ResourceFitText));
		this.RaisePropertyChanged(nameof(IsResourceCritical));
		this.RaisePropertyChanged(nameof(IsResourceWarning));
		this.RaisePropertyChanged(nameof(CanGoNext));
	}

	/// <summary>
	/// Formats with the thread's current culture and the localized pattern for key.
	/// </summary>
	private string Format(string key, params object[] values) =>
		string.Format(CultureInfo.CurrentCulture, _localization[key], values);

	private void OnCultureChanged(object? sender, EventArgs e)
	{
		// A fresh validator carries messages in the new language.
		Validator = CreateValidator();
		// An empty property name tells bindings that every property may have changed, so all
		// labels are read again.
		this.RaisePropertyChanged(string.Empty);
	}

	/// <summary>Builds the login and the pinned host key of a saved server profile; false without a saved secret.</summary>
	internal static bool TryCreateConnection(
		IServerProfileService profiles,
		ServerProfileInfo profile,
		out SshConnectionRequest connection,
		out SshHostKey hostKey)
	{
		// The host key comes from the profile's accepted fingerprint and is set whether or not a
		// secret exists.
		hostKey = new SshHostKey(profile.HostKeyAlgorithm, profile.AcceptedHostFingerprint);
		// An empty stored secret is treated like a missing one, so no connection is built.
		connection = profiles.TryGetSecret(profile.Id, out var secret) && !string.IsNullOrEmpty(secret)
			? new SshConnectionRequest(profile.Host, profile.SshPort, profile.User, secret)
			: null!;
		// The result is false exactly when no connection was built.
		return connection is not null;
	}
}
