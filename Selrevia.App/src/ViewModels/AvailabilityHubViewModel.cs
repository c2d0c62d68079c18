namespace Selrevia.App.ViewModels;

using System.Collections.ObjectModel;
using System.Globalization;

using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.Core.Availability;

using ReactiveUI;
using ReactiveUI.SourceGenerators;

/// <summary>
/// The availability hub screen: sets the hub up on a server profile, keeps its targets (entered
/// addresses and imported installations), checks, pauses and resumes them on the hub and shows the
/// last known state of each. Every change is stored first and then sent to the hub with an Install
/// step, which brings the hub to the stored targets and notification channels and returns the
/// target states; a change that cannot be sent stays stored and goes with the next check.
/// </summary>
public sealed partial class AvailabilityHubViewModel : ViewModelBase
{
	private readonly ILocalizationService _localization;
	private readonly IUserDialogService _dialogService;
	private readonly ISshConnectionCheckService _connectionCheckService;
	private readonly IServerProfileService _profileService;
	private readonly IManagedInstallationService _managedInstallations;
	private readonly IAvailabilityHubStore _hubStore;
	private readonly IAvailabilityHubSecretService _hubSecrets;
	private readonly IAvailabilityHubOperationService _hubOperations;
	private bool _isBusy;
	private bool _isNotificationManagerOpen;
	private string _newTargetAddress = string.Empty;

	/// <summary>
	/// Initializes the screen from the stored hub. The hub is kept through the hub store, so the
	/// application settings store is not needed here.
	/// </summary>
	internal AvailabilityHubViewModel(
		ILocalizationService localization,
		IUserDialogService dialogService,
		ISshConnectionCheckService connectionCheckService,
		IServerProfileService profileService,
		IManagedInstallationService managedInstallations,
		IAvailabilityHubStore hubStore,
		IAvailabilityHubSecretService hubSecrets,
		IAvailabilityHubOperationService hubOperations,
		IAppSettingsStore appSettings,
		IContextHelpService contextHelpService)
	{
		_localization = localization;
		_dialogService = dialogService;
		_connectionCheckService = connectionCheckService;
		_profileService = profileService;
		_managedInstallations = managedInstallations;
		_hubStore = hubStore;
		_hubSecrets = hubSecrets;
		_hubOperations = hubOperations;
		NotificationManager = new AvailabilityNotificationManagerViewModel(
			localization,
			dialogService,
			contextHelpService,
			hubStore,
			hubSecrets,
			SynchronizeStoredHubAsync,
			SendTestNotificationAsync,
			() => IsNotificationManagerOpen = false);
		_hubStore.HubChanged += (_, _) => Refresh();
		_localization.CultureChanged += (_, _) =>
		{
			Refresh();
			this.RaisePropertyChanged(string.Empty);
		};
		Refresh();
	}

	/// <summary>Raised by the close command; the main window returns to the installations list.</summary>
	public event EventHandler? CloseRequested;

	/// <summary>Gets the notification channel manager shown in place of the targets.</summary>
	public AvailabilityNotificationManagerViewModel NotificationManager { get; }

	/// <summary>Gets the target cards, one per stored target state.</summary>
	public ObservableCollection<AvailabilityTargetItemViewModel> Targets { get; } = [];

	/// <summary>Gets the stored hub, or null before the hub is set up.</summary>
	public AvailabilityHub? Hub => _hubStore.Current;

	public bool HasHub => Hub is not null;

	/// <summary>Gets whether the summary and the target cards show.</summary>
	public bool HasTargets => Targets.Count > 0 && !IsNotificationManagerOpen;

	/// <summary>Gets whether the empty-state card shows (set-up, or add and import).</summary>
	public bool IsEmpty => Targets.Count == 0 && !IsNotificationManagerOpen;

	/// <summary>Gets whether an operation on the hub is running.</summary>
	public bool IsBusy
	{
		get => _isBusy;
		private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
	}

	public bool IsNotificationManagerOpen
	{
		get => _isNotificationManagerOpen;
		private set
		{
			this.RaiseAndSetIfChanged(ref _isNotificationManagerOpen, value);
			this.RaisePropertyChanged(nameof(HasTargets));
			this.RaisePropertyChanged(nameof(IsEmpty));
			this.RaisePropertyChanged(nameof(CanManageNotifications));
		}
	}

	/// <summary>Gets whether the notification channels can be opened: a hub exists and they are not open.</summary>
	public bool CanManageNotifications => HasHub && !IsNotificationManagerOpen;

	/// <summary>Gets or sets the address of the target to add.</summary>
	public string NewTargetAddress
	{
		get => _newTargetAddress;
		set => this.RaiseAndSetIfChanged(ref _newTargetAddress, value);
	}

	public int TotalCount => Targets.Count;

	public int UpCount => Targets.Count(item => item.IsCurrentlyUp);

	public int DownCount => Targets.Count(item => item.IsCurrentlyDown);

	/// <summary>Gets the targets not being checked (paused, or in maintenance on the hub).</summary>
	public int PausedCount => Targets.Count(item => item.IsPaused);

	/// <summary>Gets the targets without a result (pending, or unknown to the hub).</summary>
	public int PendingCount => Targets.Count(item => item.IsPending);

	public string TotalValue => TotalCount.ToString(CultureInfo.CurrentCulture);

	public string UpValue => UpCount.ToString(CultureInfo.CurrentCulture);

	public string DownValue => DownCount.ToString(CultureInfo.CurrentCulture);

	public string PausedValue => PausedCount.ToString(CultureInfo.CurrentCulture);

	public string PendingValue => PendingCount.ToString(CultureInfo.CurrentCulture);

	public string Title => _localization["AvailabilityHubTitle"];

	/// <summary>Gets the page description: where the hub runs and how it is doing, once it is set up.</summary>
	public string Description =>
		Hub is { } hub
			? string.Format(
				CultureInfo.CurrentCulture,
				_localization["AvailabilityHubDescriptionConnected"],
				$"{hub.Host}:{hub.SshPort}",
				hub.KumaVersion,
				_localization["AvailabilityHubStatus" + hub.Status])
			: _localization["AvailabilityHubDescription"];

	public string TotalCaption => _localization["AvailabilityHubTotal"];

	public string UpCaption => _localization["AvailabilityHubUp"];

	public string DownCaption => _localization["AvailabilityHubDown"];

	public string PausedCaption => _localization["AvailabilityHubPaused"];

	public string PendingCaption => _localization["AvailabilityHubPending"];

	public string TargetsTitle => _localization["AvailabilityHubTargetsTitle"];

	/// <summary>Gets when the hub last reported the target states.</summary>
	public string TargetsSummary =>
		Hub?.LastSynchronizedAt is { } synchronizedAt
			? string.Format(
				CultureInfo.CurrentCulture,
				_localization["AvailabilityHubLastChecked"],
				synchronizedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture))
			: _localization["AvailabilityHubNotChecked"];

	public string EmptyTitle => _localization[HasHub ? "AvailabilityHubNoTargetsTitle" : "AvailabilityHubNoHubTitle"];

	public string EmptyDescription => _localization[HasHub ? "AvailabilityHubNoTargetsDescription" : "AvailabilityHubNoHubDescription"];

	public string SetUpHubText => _localization["AvailabilityHubSetUp"];

	public string NewTargetAddressPlaceholder => _localization["AvailabilityHubAddressPlaceholder"];

	public string AddTargetText => _localization["AvailabilityHubAddTarget"];

	public string ImportTargetsText => _localization["AvailabilityHubImportTargets"];

	public string CheckAllText => _localization["AvailabilityHubCheckAll"];

	public string PauseAllText => _localization["AvailabilityHubPauseAll"];

	public string ResumeAllText => _localization["AvailabilityHubResumeAll"];

	public string ManageNotificationsText => _localization["AvailabilityHubManageNotifications"];

	public string CloseText => _localization["CommonClose"];

	/// <summary>
	/// Sets the hub up on a server profile the user picks: checks the login against the pinned
	/// host key, runs the preflight, installs the hub and stores it.
	/// </summary>
	[ReactiveCommand]
	internal async Task SetUpHubAsync()
	{
		if (HasHub || IsBusy)
		{
			return;
		}

		string title = _localization["AvailabilityHubSetUpTitle"];
		IReadOnlyList<ServerProfileInfo> profiles = _profileService.GetAll();
		if (profiles.Count == 0)
		{
			await _dialogService.ShowInformationAsync(title, _localization["AvailabilityHubNoProfiles"]);
			return;
		}

		ServerProfileSelectionResult? selection = await _dialogService.ShowServerProfileSelectionAsync(
			new ServerProfileSelectionPrompt(title, _localization["AvailabilityHubSelectProfile"], profiles));
		if (selection is not { Action: ServerProfileSelectionAction.Selected, ProfileId: { } profileId }
			|| profiles.FirstOrDefault(item => item.Id == profileId) is not { } profile)
		{
			return;
		}

		IsBusy = true;
		try
		{
			if (!TryCreateConnection(profile, out SshConnectionRequest connection, out SshHostKey hostKey))
			{
				await _dialogService.ShowErrorAsync(title, _localization["ProfileVerifySecretUnavailable"]);
				return;
			}

			await _connectionCheckService.VerifyAsync(connection, hostKey);

			string hubId = $"hub-{Guid.NewGuid():N}";
			string controllerId = $"controller-{Guid.NewGuid():N}";
			const int controllerGeneration = 1;
			AvailabilityHubPreflightResult preflight = await _hubOperations.PreflightAsync(
				new AvailabilityHubPreflightRequest(
					connection,
					hostKey,
					new AvailabilityHubPreflightConfiguration(
						AvailabilityHubConfiguration.CurrentSchemaVersion,
						NewOperationId(),
						hubId,
						controllerId,
						controllerGeneration)));
			if (!preflight.Ready)
			{
				string checks = string.Join(
					Environment.NewLine,
					preflight.Checks.Select(check => $"• {check.Id}: {check.Status} {check.Detail}".TrimEnd()));
				await _dialogService.ShowErrorAsync(
					title,
					string.Format(CultureInfo.CurrentCulture, _localization["AvailabilityHubPreflightNotReady"], preflight.Disposition, checks));
				return;
			}

			// A server that already holds a hub keeps its identifier, so setting up again takes
			// that hub over instead of installing a second one.
			hubId = preflight.ExistingHubId ?? hubId;
			AvailabilityHubConfiguration configuration = AvailabilityHubConfiguration.Create(
				NewOperationId(),
				AvailabilityHubAction.Install,
				hubId,
				controllerId,
				controllerGeneration,
				[]);
			AvailabilityHubOperationResult result = await _hubOperations.ExecuteAsync(
				new AvailabilityHubOperationRequest(connection, hostKey, configuration, _hubSecrets.GetOrCreate(hubId)));
			var hub = new AvailabilityHub(
				result.HubId,
				profile.Id,
				profile.Host,
				profile.SshPort,
				controllerId,
				result.ControllerGeneration,
				result.KumaVersion,
				DateTimeOffset.Now,
				result.ObservedAt,
				result.Status,
				result.Targets,
				[],
				result.AccessProtectionStatus);
			if (!_hubStore.Save(hub))
			{
				await _dialogService.ShowErrorAsync(title, _localization["AvailabilityHubSaveFailed"]);
			}
		}
		catch (Exception exception) when (DescribeFailure(exception) is { } message)
		{
			await _dialogService.ShowErrorAsync(title, message);
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Adds the entered address as a target. An empty address, one that is not an http(s) address
	/// or one that is already a target is refused with a message.
	/// </summary>
	[ReactiveCommand]
	internal async Task AddTargetAsync()
	{
		if (Hub is not { } hub || IsBusy)
		{
			return;
		}

		string title = _localization["AvailabilityHubAddTargetTitle"];
		string address = NewTargetAddress.Trim();
		if (address.Length == 0)
		{
			await _dialogService.ShowErrorAsync(title, _localization["AvailabilityHubAddressRequired"]);
			return;
		}

		// An address without a scheme is taken as https, the way the imported installations are
		// reached.
		if (!address.Contains("://", StringComparison.Ordinal))
		{
			address = "https://" + address;
		}

		if (!Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)
			|| uri.Scheme is not ("http" or "https")
			|| uri.Host.Length == 0)
		{
			await _dialogService.ShowErrorAsync(title, _localization["AvailabilityHubAddressInvalid"]);
			return;
		}

		string url = uri.ToString().TrimEnd('/');
		if (hub.Targets.Any(target => string.Equals(target.Url, url, StringComparison.OrdinalIgnoreCase)))
		{
			await _dialogService.ShowErrorAsync(title, _localization["AvailabilityHubAddressDuplicate"]);
			return;
		}

		var target = new AvailabilityTargetState($"target-{Guid.NewGuid():N}", uri.Host, url, AvailabilityTargetStatus.Pending);
		if (await StoreAndSynchronizeAsync(hub with { Targets = [.. hub.Targets, target] }, title))
		{
			NewTargetAddress = string.Empty;
		}
	}

	/// <summary>
	/// Adds https://&lt;domain&gt; of every managed installation that is not a target yet; the
	/// target carries the installation's id and domain.
	/// </summary>
	[ReactiveCommand]
	internal async Task ImportTargetsAsync()
	{
		if (Hub is not { } hub || IsBusy)
		{
			return;
		}

		string title = _localization["AvailabilityHubImportTargetsTitle"];
		AvailabilityTargetState[] imported = _managedInstallations.GetAll()
			.Select(installation => new AvailabilityTargetState(
				installation.InstallationId,
				installation.Domain,
				"https://" + installation.Domain,
				AvailabilityTargetStatus.Pending))
			.Where(candidate => !hub.Targets.Any(target =>
				target.TargetId == candidate.TargetId
				|| string.Equals(target.Url, candidate.Url, StringComparison.OrdinalIgnoreCase)))
			.ToArray();
		if (imported.Length == 0)
		{
			await _dialogService.ShowInformationAsync(title, _localization["AvailabilityHubNothingToImport"]);
			return;
		}

		await StoreAndSynchronizeAsync(hub with { Targets = [.. hub.Targets, .. imported] }, title);
	}

	/// <summary>Sends the stored targets and channels to the hub and stores the states it returns.</summary>
	[ReactiveCommand]
	internal async Task CheckAllAsync()
	{
		if (Hub is { } hub && !IsBusy)
		{
			await SynchronizeAsync(hub, _localization["AvailabilityHubCheckAllTitle"]);
		}
	}

	/// <summary>Marks every target paused and sends them to the hub as paused.</summary>
	[ReactiveCommand]
	internal async Task PauseAllAsync()
	{
		if (Hub is { } hub && !IsBusy)
		{
			await StoreAndSynchronizeAsync(
				hub with { Targets = [.. hub.Targets.Select(target => target with { Status = AvailabilityTargetStatus.Paused })] },
				_localization["AvailabilityHubPauseAllTitle"]);
		}
	}

	/// <summary>Marks every paused target pending and sends all targets to the hub to be checked.</summary>
	[ReactiveCommand]
	internal async Task ResumeAllAsync()
	{
		if (Hub is { } hub && !IsBusy)
		{
			await StoreAndSynchronizeAsync(
				hub with
				{
					Targets = [.. hub.Targets.Select(target => target.Status == AvailabilityTargetStatus.Paused
						? target with { Status = AvailabilityTargetStatus.Pending }
						: target)],
				},
				_localization["AvailabilityHubResumeAllTitle"]);
		}
	}

	[ReactiveCommand]
	private void ManageNotifications()
	{
		if (CanManageNotifications)
		{
			NotificationManager.Refresh();
			IsNotificationManagerOpen = true;
		}
	}

	[ReactiveCommand]
	private void Close()
	{
		IsNotificationManagerOpen = false;
		CloseRequested?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Sends the stored hub as it is; the notification manager calls this after a change.</summary>
	private Task<bool> SynchronizeStoredHubAsync() =>
		Hub is { } hub && !IsBusy
			? SynchronizeAsync(hub, _localization["AvailabilityNotificationsTitle"])
			: Task.FromResult(false);

	/// <summary>Sends a test message through one channel; the notification manager calls this.</summary>
	private async Task<bool> SendTestNotificationAsync(string channelId)
	{
		if (Hub is not { } hub || IsBusy)
		{
			return false;
		}

		string title = _localization["AvailabilityNotificationTestTitle"];
		if (!await SynchronizeAsync(hub, title, AvailabilityHubAction.TestNotification, channelId))
		{
			return false;
		}

		await _dialogService.ShowInformationAsync(title, _localization["AvailabilityNotificationTestSent"]);
		return true;
	}

	/// <summary>Stores the changed hub first, so the change survives a failed send, then sends it.</summary>
	private async Task<bool> StoreAndSynchronizeAsync(AvailabilityHub hub, string title)
	{
		if (!_hubStore.Save(hub))
		{
			await _dialogService.ShowErrorAsync(title, _localization["AvailabilityHubSaveFailed"]);
			return false;
		}

		await SynchronizeAsync(hub, title);
		return true;
	}

	/// <summary>
	/// Runs one step on the hub with the hub's targets and channels; targets stored as Paused are
	/// named in PausedTargetIds. The returned states, version and status are stored.
	/// </summary>
	private async Task<bool> SynchronizeAsync(
		AvailabilityHub hub,
		string title,
		AvailabilityHubAction action = AvailabilityHubAction.Install,
		string? testNotificationId = null)
	{
		IsBusy = true;
		try
		{
			if (_profileService.GetAll().FirstOrDefault(item => item.Id == hub.ProfileId) is not { } profile)
			{
				await _dialogService.ShowErrorAsync(title, _localization["AvailabilityHubProfileMissing"]);
				return false;
			}

			if (!TryCreateConnection(profile, out SshConnectionRequest connection, out SshHostKey hostKey))
			{
				await _dialogService.ShowErrorAsync(title, _localization["ProfileVerifySecretUnavailable"]);
				return false;
			}

			IReadOnlyList<AvailabilityNotificationChannel> notifications = hub.Notifications ?? [];
			AvailabilityHubConfiguration configuration = AvailabilityHubConfiguration.Create(
				NewOperationId(),
				action,
				hub.HubId,
				hub.ControllerId,
				hub.ControllerGeneration,
				hub.Targets.Select(target => new AvailabilityTarget(target.TargetId, target.Name, target.Url)),
				notifications,
				testNotificationId);
			string[] pausedTargetIds = [.. hub.Targets
				.Where(target => target.Status == AvailabilityTargetStatus.Paused)
				.Select(target => target.TargetId)];
			AvailabilityHubOperationResult result = await _hubOperations.ExecuteAsync(
				new AvailabilityHubOperationRequest(
					connection,
					hostKey,
					configuration,
					_hubSecrets.GetOrCreate(hub.HubId),
					pausedTargetIds));

			// The hub may have been changed while the step ran (it is stored before sending), so
			// the result is applied to the stored hub's current channels.
			AvailabilityHub current = _hubStore.Current ?? hub;
			if (!_hubStore.Save(current with
			{
				ControllerGeneration = result.ControllerGeneration,
				KumaVersion = result.KumaVersion,
				LastSynchronizedAt = result.ObservedAt,
				Status = result.Status,
				AccessProtectionStatus = result.AccessProtectionStatus,
				Targets = result.Targets,
			}))
			{
				await _dialogService.ShowErrorAsync(title, _localization["AvailabilityHubSaveFailed"]);
				return false;
			}

			return true;
		}
		catch (Exception exception) when (DescribeFailure(exception) is { } message)
		{
			await _dialogService.ShowErrorAsync(title, message);
			return false;
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Builds the login of a server profile with its pinned host key; false when the profile has
	/// no saved secret.
	/// </summary>
	private bool TryCreateConnection(ServerProfileInfo profile, out SshConnectionRequest connection, out SshHostKey hostKey)
	{
		hostKey = new SshHostKey(profile.HostKeyAlgorithm, profile.AcceptedHostFingerprint);
		if (!profile.HasSavedSecret || !_profileService.TryGetSecret(profile.Id, out string secret) || string.IsNullOrEmpty(secret))
		{
			connection = null!;
			return false;
		}

		connection = new SshConnectionRequest(profile.Host, profile.SshPort, profile.User, secret);
		return true;
	}

	/// <summary>The message for a failure of a hub operation, or null for an unexpected exception.</summary>
	private string? DescribeFailure(Exception exception) => exception switch
	{
		SshConnectionCheckException { Failure: SshConnectionFailure.Authentication } => _localization["ProfileVerifyAuthenticationFailed"],
		SshConnectionCheckException { Failure: SshConnectionFailure.HostKeyChanged } => _localization["ProfileVerifyHostKeyChanged"],
		SshConnectionCheckException => _localization["ProfileVerifyConnectionFailed"],
		EngineTransportException { Failure: EngineTransportFailure.Authentication } => _localization["ProfileVerifyAuthenticationFailed"],
		EngineTransportException { Failure: EngineTransportFailure.HostKeyChanged } => _localization["ProfileVerifyHostKeyChanged"],
		EngineTransportException { Failure: EngineTransportFailure.Connection or EngineTransportFailure.Timeout } => _localization["ProfileVerifyConnectionFailed"],
		EngineTransportException => _localization["AvailabilityHubOperationFailed"],
		// An answer from the hub that does not follow the protocol.
		InvalidOperationException or System.Text.Json.JsonException => _localization["AvailabilityHubOperationFailed"],
		SecretStoreException => _localization["AvailabilityHubSecretsUnavailable"],
		_ => null,
	};

	private static string NewOperationId() => $"availability-{Guid.NewGuid():N}";

	private void Refresh()
	{
		Targets.Clear();
		foreach (AvailabilityTargetState state in Hub?.Targets ?? [])
		{
			Targets.Add(new AvailabilityTargetItemViewModel(state, _localization));
		}

		NotificationManager.Refresh();
		this.RaisePropertyChanged(nameof(Hub));
		this.RaisePropertyChanged(nameof(HasHub));
		this.RaisePropertyChanged(nameof(HasTargets));
		this.RaisePropertyChanged(nameof(IsEmpty));
		this.RaisePropertyChanged(nameof(CanManageNotifications));
		this.RaisePropertyChanged(nameof(Description));
		this.RaisePropertyChanged(nameof(TargetsSummary));
		this.RaisePropertyChanged(nameof(EmptyTitle));
		this.RaisePropertyChanged(nameof(EmptyDescription));
		this.RaisePropertyChanged(nameof(TotalValue));
		this.RaisePropertyChanged(nameof(UpValue));
		this.RaisePropertyChanged(nameof(DownValue));
		this.RaisePropertyChanged(nameof(PausedValue));
		this.RaisePropertyChanged(nameof(PendingValue));
	}
}
