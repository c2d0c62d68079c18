using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.App.Validation;
using Selrevia.App.ViewModels.ManagedContainers;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;
using Selrevia.Core.Updates;

namespace Selrevia.App.ViewModels;

/// <summary>
/// Manages one installation of the list: its status and diagnostic log, its optional modules with
/// their settings, Caddy and access protection, its backups and its component updates. Every
/// operation logs in with the installation's server profile and pinned host key; one runs at a
/// time, and the status line shows its progress and result.
/// </summary>
public sealed partial class InstallationManagementViewModel : ViewModelBase
{
	private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

	/// <summary>The images the monitoring module runs; their updates show as one row.</summary>
	private static readonly string[] MonitoringComponentIds =
		["prometheus", "node-exporter", "cadvisor", "postgres-exporter", "redis-exporter", "monitoring-summary"];

	private readonly ILocalizationService _localization;
	private readonly IUserDialogService _dialogs;
	private readonly IContextHelpService _contextHelp;
	private readonly IServerProfileService _serverProfiles;
	private readonly IInstallationDiagnosticService _diagnostics;
	private readonly IInstallationCompositionOperationService _composition;
	private readonly ManagedContainerModuleCatalog _moduleCatalog;
	private readonly IManagedContainerModuleSecretService _moduleSecrets;
	private readonly IBackupStorageProfileRegistry _storageProfiles;
	private readonly IManagedInstallationService _installations;
	private readonly IManualBackupOperationService _manualBackups;
	private readonly IBackupManagementOperationService _backupManagement;
	private readonly IInstallationUpdateOperationService _updates;
	private readonly IOperationUserActionCoordinator _userActions;
	private readonly Action _close;
	private readonly CancellationTokenSource _closing = new();
	private ManagedInstallation _installation;
	private InstallationCompositionState? _state;
	private InstallationUpdateRestorePoint? _restorePoint;
	private bool _isBusy;
	private string _statusMessage = string.Empty;
	private string _runningKey = string.Empty;

	/// <summary>Initializes the screen for <paramref name="installation"/>; nothing is read from the server yet.</summary>
	public InstallationManagementViewModel(
		ManagedInstallation installation,
		ILocalizationService localization,
		IUserDialogService dialogs,
		IContextHelpService contextHelp,
		IServerProfileService serverProfiles,
		IInstallationDiagnosticService diagnostics,
		IInstallationCompositionOperationService composition,
		ManagedContainerModuleCatalog moduleCatalog,
		IManagedContainerModuleSecretService moduleSecrets,
		IBackupStorageProfileRegistry storageProfiles,
		IManagedInstallationService installations,
		IManualBackupOperationService manualBackups,
		IBackupManagementOperationService backupManagement,
		IInstallationUpdateOperationService updates,
		IOperationUserActionCoordinator userActions,
		Action close)
	{
		_installation = installation;
		_localization = localization;
		_dialogs = dialogs;
		_contextHelp = contextHelp;
		_serverProfiles = serverProfiles;
		_diagnostics = diagnostics;
		_composition = composition;
		_moduleCatalog = moduleCatalog;
		_moduleSecrets = moduleSecrets;
		_storageProfiles = storageProfiles;
		_installations = installations;
		_manualBackups = manualBackups;
		_backupManagement = backupManagement;
		_updates = updates;
		_userActions = userActions;
		_close = close;
		_localization.CultureChanged += OnCultureChanged;
	}

	public string Title => _installation.Domain;

	public string Endpoint => _installation.Endpoint;

	public string CloseLabel => _localization["CommonClose"];

	public string StatusTabLabel => _localization["ManagementStatusTab"];

	public string ComponentsTabLabel => _localization["ManagementComponentsTab"];

	public string BackupsTabLabel => _localization["ManagementBackupsTab"];

	public string UpdatesTabLabel => _localization["ManagementUpdatesTab"];

	public string StatusDescription => _localization["ManagementStatusDescription"];

	public string CheckStatusLabel => _localization["ManagementCheckStatus"];

	public string ComponentsDescription => _localization["ManagementComponentsDescription"];

	public string LoadComponentsLabel => _localization["ManagementLoadComponents"];

	public string ModuleEnabledLabel => _localization["ManagementModuleInstalled"];

	public string ModuleSettingsLabel => _localization["ManagementModuleSettings"];

	public string ApplyComponentsLabel => _localization["ManagementApplyComponents"];

	public string CaddySettingsLabel => _localization["CaddySettingsTitle"];

	public string AccessProtectionLabel => _localization["ManagementAccessProtection"];

	public string EnsureAccessProtectionLabel => _localization["ManagementEnsureAccessProtection"];

	public string BackupsDescription => _localization["ManagementBackupsDescription"];

	public string BackUpLabel => _localization["ManagementBackUp"];

	public string ListBackupsLabel => _localization["ManagementListBackups"];

	public string VerifyBackupsLabel => _localization["ManagementVerifyBackups"];

	public string BackupSettingsLabel => _localization["ManagementBackupSettings"];

	public string SnapshotTimeHeader => _localization["RestoreSnapshotTimeHeader"];

	public string SnapshotIdHeader => _localization["RestoreSnapshotIdHeader"];

	public string SnapshotSizeHeader => _localization["RestoreSnapshotSizeHeader"];

	public string SnapshotTagsHeader => _localization["RestoreSnapshotTagsHeader"];

	public string UpdatesDescription => _localization["ManagementUpdatesDescription"];

	public string LoadUpdatesLabel => _localization["ManagementLoadUpdates"];

	public string ApplyUpdatesLabel => _localization["ManagementApplyUpdates"];

	public string RollBackLabel => _localization["ManagementRollBack"];

	public string UpdateComponentHeader => _localization["ManagementUpdateComponentHeader"];

	public string UpdateCurrentHeader => _localization["ManagementUpdateCurrentHeader"];

	public string UpdateTargetHeader => _localization["ManagementUpdateTargetHeader"];

	/// <summary>Gets the optional modules as the next apply sends them.</summary>
	public ObservableCollection<InstallationModuleItemViewModel> Modules { get; } = [];

	/// <summary>Gets the backups the last listing found, newest first.</summary>
	public ObservableCollection<RestoreSnapshotInfo> Backups { get; } = [];

	/// <summary>Gets the component updates of the last inspection, one row per group.</summary>
	public ObservableCollection<ComponentUpdateItemViewModel> Updates { get; } = [];

	/// <summary>Gets whether the composition was read, so modules, Caddy and access protection can be changed.</summary>
	public bool HasComposition => _state is not null;

	public string AccessProtectionStatus => _state is null ? string.Empty : HealthText(_state.AccessProtectionStatus);

	public bool CanApplyUpdates => SelectedUpdateComponentIds().Count > 0;

	/// <summary>Gets whether an inspection left a restore point to roll back to.</summary>
	public bool CanRollBack => _restorePoint is not null;

	public bool IsBusy
	{
		get => _isBusy;
		private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
	}

	public string StatusMessage
	{
		get => _statusMessage;
		private set
		{
			this.RaiseAndSetIfChanged(ref _statusMessage, value);
			this.RaisePropertyChanged(nameof(HasStatusMessage));
		}
	}

	public bool HasStatusMessage => StatusMessage.Length > 0;

	/// <summary>The component ids the selected update rows send: the members of each row that can be updated.</summary>
	private IReadOnlyList<string> SelectedUpdateComponentIds() =>
		[.. Updates.Where(row => row.IsSelected).SelectMany(row => row.SourceUpdates).Where(update => update.CanSelect).Select(update => update.ComponentId)];

	/// <summary>
	/// Groups the inspected components into rows: the task runners with n8n and the monitoring
	/// images with the monitoring module. A group can be selected when one of its members can.
	/// </summary>
	private static IReadOnlyList<ComponentUpdateGroup> GroupUpdates(IEnumerable<ComponentUpdateInfo> components) =>
		[.. components
			.GroupBy(component => component.ComponentId switch
			{
				"n8n-runner" => "n8n",
				_ when MonitoringComponentIds.Contains(component.ComponentId) => MonitoringManagedContainerModule.ModuleId,
				_ => component.ComponentId,
			})
			.Select(group => new ComponentUpdateGroup(
				(group.FirstOrDefault(member => member.CanSelect) ?? group.First()) with { ComponentId = group.Key },
				[.. group]))];

	/// <summary>
	/// The composition the server reported, with the modules as shown and the given backup and
	/// Caddy settings.
	/// </summary>
	private InstallationCompositionConfiguration BuildComposition(BackupConfiguration backup, CaddyConfiguration caddy)
	{
		ManagedContainerModuleConfiguration Module(string moduleId) =>
			Modules.First(module => module.Definition.ModuleId == moduleId).Configuration;
		return new InstallationCompositionConfiguration(
			InstallationCompositionConfiguration.CurrentSchemaVersion,
			_state?.InstallationId ?? _installation.InstallationId,
			backup,
			ValkeyManagedContainerModule.FromManagedConfiguration(Module(ValkeyManagedContainerModule.ModuleId)),
			Module(PlaywrightManagedContainerModule.ModuleId),
			Module(MonitoringManagedContainerModule.ModuleId),
			Module(QdrantManagedContainerModule.ModuleId),
			caddy,
			Module(DoclingManagedContainerModule.ModuleId),
			Module(GotenbergManagedContainerModule.ModuleId));
	}

	[ReactiveCommand]
	private void Close()
	{
		_closing.Cancel();
		_localization.CultureChanged -= OnCultureChanged;
		_close();
	}

	/// <summary>
	/// Inspects the installation, records the status found with it for the installations list and
	/// shows the status dialog, and from there the diagnostic log.
	/// </summary>
	[ReactiveCommand]
	private Task CheckStatus() => RunAsync("ManagementStatusChecking", async login =>
	{
		var request = new InstallationDiagnosticRequest(NewOperationId("diagnose"), login.Connection, login.HostKey, _installation.Domain);
		InstallationDiagnosticResult result = await _diagnostics.InspectAsync(request, _closing.Token);
		ManagedInstallationStatus found = result.Status switch
		{
			InstallationDiagnosticStatus.Success => ManagedInstallationStatus.Operational,
			InstallationDiagnosticStatus.Warning => ManagedInstallationStatus.Warning,
			_ => ManagedInstallationStatus.Unavailable,
		};
		_installations.SetStatus(_installation.InstallationId, found);
		string status = _localization["InstallationStatus" + found];
		string logTitle = _localization["ManagementDiagnosticLog"];
		if (await _dialogs.ShowInstanceStatusAsync(new InstanceStatusPrompt(Title, status, result.Report, logTitle, CloseLabel, true))
			== InstanceStatusDialogResult.DiagnosticLog)
		{
			// The log is that of the operation that set the installation up; with it come the
			// container logs of the stack it deployed.
			await _dialogs.ShowDiagnosticLogAsync(
				logTitle,
				await _diagnostics.ReadDiagnosticLogAsync(request with { OperationId = _installation.Configuration.OperationId }, _closing.Token));
		}

		return status;
	});

	[ReactiveCommand]
	private Task LoadComponents() => RunAsync("ManagementComponentsLoading", async login =>
	{
		await ReadCompositionAsync(login);
		return _localization["ManagementComponentsLoaded"];
	});

	/// <summary>Sends the modules as shown, with the backup and Caddy settings the server has.</summary>
	[ReactiveCommand]
	private Task ApplyComponents() =>
		_state is { } state ? ApplyCompositionAsync(state.Backup, state.CaddyConfiguration) : Task.CompletedTask;

	/// <summary>
	/// Opens the module's settings; the result replaces the module's configuration for the next
	/// apply, and secrets it entered are kept in the secret store.
	/// </summary>
	[ReactiveCommand]
	private async Task EditModule(InstallationModuleItemViewModel module)
	{
		if (_state is not { } state || IsBusy)
		{
			return;
		}

		string installationId = _installation.InstallationId;
		string moduleId = module.Definition.ModuleId;
		ManagedContainerModuleSecrets? stored = _moduleSecrets.TryGet(installationId, moduleId, out ManagedContainerModuleSecrets secrets) ? secrets : null;
		ManagedContainerModuleSettingsResult? result = await _dialogs.ShowManagedContainerModuleSettingsAsync(new ManagedContainerModuleSettingsPrompt(
			module.Definition,
			module.Configuration,
			stored,
			state.ValkeyMaximumWorkerCount,
			_contextHelp.ShowAsync,
			AvailableSecretKeys: state.AvailableManagedContainerModuleSecretKeys.GetValueOrDefault(moduleId),
			LoadSecretAsync: key => ReadModuleSecretAsync(moduleId, key),
			AllowRuntimeControl: module.Configuration.Enabled));
		if (result is null)
		{
			return;
		}

		module.Configuration = result.Configuration;
		if (result.Secrets is { } entered)
		{
			// Secrets of variables that are no longer secret (or gone) are dropped.
			HashSet<string> keys = [.. result.Configuration.EnvironmentVariables.Where(variable => variable.IsSecret)
				.Select(variable => ManagedContainerModuleSecrets.EnvironmentVariableKey(variable.Name))];
			Dictionary<string, string> values = (stored?.Values ?? new Dictionary<string, string>())
				.Concat(entered.Values)
				.Where(pair => keys.Contains(pair.Key))
				.GroupBy(pair => pair.Key)
				.ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.Ordinal);
			try
			{
				_moduleSecrets.Save(installationId, moduleId, new ManagedContainerModuleSecrets(values));
			}
			catch (SecretStoreException)
			{
				StatusMessage = _localization["StorageProfileSecretStoreFailed"];
			}
		}
	}

	[ReactiveCommand]
	private async Task EditCaddy()
	{
		if (_state is { } state && !IsBusy
			&& await _dialogs.ShowCaddySettingsAsync(new CaddySettingsPrompt(state.CaddyConfiguration, _installation.Configuration.Installation.BaseDomain)) is { } result)
		{
			await ApplyCompositionAsync(state.Backup, result.Caddy);
		}
	}

	[ReactiveCommand]
	private Task EnsureAccessProtection() => RunAsync("ManagementApplying", async login =>
	{
		var request = new InstallationAccessProtectionOperationRequest(NewOperationId("access-protection"), login.Connection, login.HostKey);
		await _composition.StartAccessProtectionAsync(request, _closing.Token);
		string outcome = await ObserveAsync(login, after => _composition.ObserveAccessProtectionAsync(request, after, _closing.Token));
		await ReadCompositionAsync(login);
		return Outcome(outcome, _localization["ManagementApplied"]);
	});

	/// <summary>Asks for a comment and makes a backup; a comment the backup cannot carry is refused.</summary>
	[ReactiveCommand]
	private async Task BackUp()
	{
		if (IsBusy
			|| RefuseWithoutBackups()
			|| await _dialogs.ShowManualBackupPromptAsync(new BackupCommentPrompt(
				BackUpLabel,
				_localization["ManagementBackupMessage"],
				(_state?.Qdrant ?? _installation.Configuration.Qdrant)?.Enabled == true,
				_localization["ManagementBackupIncludeQdrant"])) is not { } answer)
		{
			return;
		}

		if (!BackupCommentValidation.IsValid(answer.Comment))
		{
			StatusMessage = _localization["ManagementBackupCommentInvalid"];
			return;
		}

		await RunAsync("ManagementBackupRunning", async login =>
		{
			var request = new ManualBackupOperationRequest(
				NewOperationId("backup"),
				login.Connection,
				login.HostKey,
				BackupCommentValidation.Normalize(answer.Comment),
				answer.IncludeQdrantData);
			await _manualBackups.StartAsync(request, _closing.Token);
			return Outcome(await ObserveAsync(login, after => _manualBackups.ObserveAsync(request, after, _closing.Token)), _localization["ManagementBackupDone"]);
		});
	}

	[ReactiveCommand]
	private Task ListBackups() => ManageBackupsAsync(BackupManagementAction.List, "ManagementBackupsLoading", "ManagementBackupsListed");

	[ReactiveCommand]
	private Task VerifyBackups() => ManageBackupsAsync(BackupManagementAction.Verify, "ManagementBackupsVerifying", "ManagementBackupsVerified");

	/// <summary>
	/// Edits storage profile, schedule and retention and applies them as the installation's
	/// backup; a new storage profile is recorded with the installation once the server took it.
	/// </summary>
	[ReactiveCommand]
	private async Task EditBackupSettings()
	{
		if (_state is null)
		{
			await LoadComponents();
		}

		if (_state is not { } state || IsBusy)
		{
			return;
		}

		BackupModuleSettingsResult? result = await _dialogs.ShowBackupModuleSettingsAsync(new BackupModuleSettingsPrompt(
			_storageProfiles.GetAll(),
			_installation.BackupProfileId ?? string.Empty,
			_installation.Configuration.Installation.Timezone,
			state.Backup.Schedule ?? string.Empty,
			// The inspection always reads a retention.
			state.Backup.Retention!));
		if (result is null)
		{
			return;
		}

		if (_storageProfiles.FindById(result.ProfileId) is not { } profile
			|| !_storageProfiles.TryCreateSelection(profile, out BackupStorageSelection selection))
		{
			StatusMessage = _localization["StorageProfileCredentialsUnavailable"];
			return;
		}

		await ApplyCompositionAsync(new BackupConfiguration(true, selection.Repository, result.Schedule, result.Retention), state.CaddyConfiguration, selection);
	}

	[ReactiveCommand]
	private Task LoadUpdates() => RunAsync("ManagementUpdatesLoading", login => ReadUpdatesAsync(login, keepRestorePoint: false));

	/// <summary>
	/// Reads the available updates into the list and returns the count text. Each check keeps a
	/// restore point; after an update or a roll back the point of the last "Check for updates"
	/// stays, so that a roll back returns to the state before the update.
	/// </summary>
	private async Task<string> ReadUpdatesAsync(Login login, bool keepRestorePoint)
	{
		InstallationUpdateInspectionResult result = await _updates.InspectAsync(UpdateRequest("update-inspect", login, []), _closing.Token);
		_restorePoint = keepRestorePoint ? _restorePoint : result.RecoveryPoint;
		Updates.Clear();
		foreach (ComponentUpdateGroup group in GroupUpdates(result.Components))
		{
			string name = ComponentName(group.Summary.ComponentId);
			string details = string.Join(Environment.NewLine, group.Members.Select(member =>
				$"{member.ComponentId}: {member.CurrentImage} → {member.TargetImage} ({member.Detail})"));
			Updates.Add(new ComponentUpdateItemViewModel(
				group.Summary,
				group.Members,
				name,
				_localization["ManagementUpdate" + group.Summary.Availability],
				_localization["ManagementUpdateDetails"],
				() => _dialogs.ShowInformationAsync(name, details),
				() => this.RaisePropertyChanged(nameof(CanApplyUpdates))));
		}

		this.RaisePropertyChanged(nameof(CanApplyUpdates));
		this.RaisePropertyChanged(nameof(CanRollBack));
		return string.Format(CultureInfo.CurrentCulture, _localization["ManagementUpdatesFound"], Updates.Count(row => row.CanSelect));
	}

	/// <summary>Updates the components of the selected rows after a typed confirmation.</summary>
	[ReactiveCommand]
	private async Task ApplyUpdates()
	{
		IReadOnlyList<string> componentIds = SelectedUpdateComponentIds();
		if (componentIds.Count == 0 || IsBusy || !await ConfirmTypedAsync("ManagementUpdateConfirmTitle", "ManagementUpdateConfirmMessage"))
		{
			return;
		}

		await RunAsync("ManagementUpdating", async login =>
		{
			InstallationUpdateOperationRequest request = UpdateRequest("update", login, componentIds);
			await _updates.StartAsync(request, _closing.Token);
			return await FinishUpdateAsync(login, request, "ManagementUpdated");
		});
	}

	/// <summary>Returns the installation to the restore point of the last inspection after a typed confirmation.</summary>
	[ReactiveCommand]
	private async Task RollBack()
	{
		if (_restorePoint is not { } point || IsBusy || !await ConfirmTypedAsync("ManagementRollbackConfirmTitle", "ManagementRollbackConfirmMessage", point.CreatedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)))
		{
			return;
		}

		await RunAsync("ManagementRollingBack", async login =>
		{
			InstallationUpdateOperationRequest request = UpdateRequest("update-rollback", login, []);
			await _updates.StartRollbackAsync(request, point.SnapshotId, _closing.Token);
			return await FinishUpdateAsync(login, request, "ManagementRolledBack");
		});
	}

	/// <summary>Follows an update or a roll back to its end; after a successful one the updates are read again.</summary>
	private async Task<string> FinishUpdateAsync(Login login, InstallationUpdateOperationRequest request, string doneKey)
	{
		string outcome = await ObserveAsync(login, after => _updates.ObserveAsync(request, after, _closing.Token));
		if (outcome == "operation_succeeded")
		{
			await ReadUpdatesAsync(login, keepRestorePoint: true);
		}

		return Outcome(outcome, _localization[doneKey]);
	}

	/// <summary>Says so instead of starting a backup operation when the installation has no backups set up.</summary>
	private bool RefuseWithoutBackups()
	{
		if ((_state?.Backup ?? _installation.Configuration.Backup)?.Enabled == true)
		{
			return false;
		}

		StatusMessage = _localization["ManagementBackupsOff"];
		return true;
	}

	/// <summary>
	/// Lists or verifies the backups in the installation's repository: listing fills
	/// <see cref="Backups"/> from backup_snapshot events, verifying counts backup_verified events.
	/// </summary>
	private Task ManageBackupsAsync(BackupManagementAction action, string runningKey, string doneKey) => RefuseWithoutBackups() ? Task.CompletedTask : RunAsync(runningKey, async login =>
	{
		var request = new BackupManagementOperationRequest(NewOperationId("backup-" + action.ToString().ToLowerInvariant()), login.Connection, login.HostKey, action, []);
		if (action == BackupManagementAction.List)
		{
			Backups.Clear();
		}

		int verified = 0;
		await _backupManagement.StartAsync(request, _closing.Token);
		string outcome = await ObserveAsync(login, after => _backupManagement.ObserveAsync(request, after, _closing.Token), item =>
		{
			if (item.Type == "backup_snapshot")
			{
				Backups.Add(item.Data.Deserialize<RestoreSnapshotInfo>(JsonSerializerOptions.Web)!);
			}

			verified += item.Type == "backup_verified" ? 1 : 0;
		});
		return Outcome(outcome, string.Format(CultureInfo.CurrentCulture, _localization[doneKey], action == BackupManagementAction.List ? Backups.Count : verified));
	});

	/// <summary>
	/// Applies a composition and reads the new state. The backup secrets come from the new storage
	/// profile, else from the installation's one while backup is on; stored Playwright secrets go
	/// along.
	/// </summary>
	private Task ApplyCompositionAsync(BackupConfiguration backup, CaddyConfiguration caddy, BackupStorageSelection? storage = null) =>
		RunAsync("ManagementApplying", async login =>
		{
			BackupSecrets? backupSecrets = storage?.Secrets
				?? (backup is { Enabled: true, Repository: { } repository }
					&& _installation.BackupProfileId is { } profileId
					&& _storageProfiles.TryResolve(profileId, repository, out BackupStorageSelection selection)
						? selection.Secrets
						: null);
			InstallationCompositionConfiguration composition = BuildComposition(backup, caddy);
			var request = new InstallationCompositionOperationRequest(
				NewOperationId("composition"),
				login.Connection,
				login.HostKey,
				composition,
				backupSecrets,
				_moduleSecrets.TryGet(_installation.InstallationId, PlaywrightManagedContainerModule.ModuleId, out ManagedContainerModuleSecrets playwright) ? playwright : null);
			await _composition.StartAsync(request, _closing.Token);
			string outcome = await ObserveAsync(login, after => _composition.ObserveAsync(request, after, _closing.Token));
			if (outcome == "operation_succeeded")
			{
				ManagedInstallation changed = _installation with
				{
					BackupProfileId = storage?.Profile.Id ?? _installation.BackupProfileId,
					Configuration = _installation.Configuration with
					{
						Backup = backup,
						Valkey = composition.Valkey,
						Playwright = composition.Playwright,
						Monitoring = composition.Monitoring,
						Qdrant = composition.Qdrant,
						Caddy = caddy,
						Docling = composition.Docling,
						Gotenberg = composition.Gotenberg,
					},
				};
				if (!_installations.SaveSuccessfulInstallation(changed.Configuration, changed.BackupProfileId ?? string.Empty, changed.CompletedAt))
				{
					return _localization["MainRemoveInstallationFailed"];
				}

				_installation = changed;
			}

			await ReadCompositionAsync(login);
			return Outcome(outcome, _localization["ManagementApplied"]);
		});

	/// <summary>Reads the composition and shows its modules, each with its definition from the catalog.</summary>
	private async Task ReadCompositionAsync(Login login)
	{
		InstallationCompositionState state = await _composition.InspectAsync(
			new InstallationCompositionInspectionRequest(NewOperationId("composition-inspect"), login.Connection, login.HostKey),
			_closing.Token);
		(ManagedContainerModuleConfiguration Configuration, InstallationCompositionHealth Health)[] modules =
		[
			(ValkeyManagedContainerModule.ToManagedConfiguration(state.Valkey), state.ValkeyStatus),
			(state.Playwright, state.PlaywrightStatus),
			(state.Monitoring, state.MonitoringStatus),
			(state.Qdrant, state.QdrantStatus),
			(state.Docling, state.DoclingHealth),
			(state.Gotenberg, state.GotenbergHealth),
		];
		_state = state;
		Modules.Clear();
		foreach ((ManagedContainerModuleConfiguration configuration, InstallationCompositionHealth health) in modules)
		{
			Modules.Add(new InstallationModuleItemViewModel(
				_moduleCatalog.GetRequired(configuration.ModuleId),
				configuration,
				HealthText(health),
				_localization));
		}

		this.RaisePropertyChanged(nameof(HasComposition));
		this.RaisePropertyChanged(nameof(AccessProtectionStatus));
	}

	private async Task<string?> ReadModuleSecretAsync(string moduleId, string key) =>
		TryCreateLogin(out Login? login)
			? await _composition.ReadManagedContainerModuleSecretAsync(
				new InstallationCompositionSecretReadRequest(NewOperationId("secret-read"), login.Connection, login.HostKey, _installation.InstallationId, moduleId, key),
				_closing.Token)
			: null;

	/// <summary>
	/// Runs one step with the installation's login while nothing else runs; the status line shows
	/// the running text, then the step's result or why it failed.
	/// </summary>
	private async Task RunAsync(string runningKey, Func<Login, Task<string>> step)
	{
		if (IsBusy)
		{
			return;
		}

		if (!TryCreateLogin(out Login? login))
		{
			StatusMessage = _localization[_serverProfiles.GetAll().Any(profile => profile.Id == _installation.ProfileId)
				? "ProfileVerifySecretUnavailable"
				: "ManagementProfileMissing"];
			return;
		}

		IsBusy = true;
		_runningKey = runningKey;
		StatusMessage = _localization[runningKey];
		try
		{
			StatusMessage = await step(login);
		}
		catch (OperationCanceledException) when (_closing.IsCancellationRequested)
		{
		}
		catch (InstallationOperationException exception)
		{
			StatusMessage = _localization[exception.Failure switch
			{
				InstallationOperationFailure.HostKeyChanged => "ProfileVerifyHostKeyChanged",
				InstallationOperationFailure.Connection => "ProfileVerifyConnectionFailed",
				_ => "ManagementOperationFailed",
			}];
		}
		catch (Exception exception) when (exception is FormatException or InvalidOperationException or ArgumentException or JsonException)
		{
			// Settings that Core or the service refuse to send.
			StatusMessage = _localization["ManagementConfigurationInvalid"];
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Follows an operation until it ends and returns the last event's type; prompts it raises are
	/// answered on the way, and its phases show in the status line.
	/// </summary>
	private async Task<string> ObserveAsync(
		Login login,
		Func<long, Task<IReadOnlyList<InstallationOperationEvent>>> observe,
		Action<InstallationOperationEvent>? onEvent = null)
	{
		SftpStorageProfileInfo? storageProfile = _installation.BackupProfileId is { } profileId
			? _storageProfiles.FindById(profileId) as SftpStorageProfileInfo
			: null;
		long cursor = 0;
		while (true)
		{
			foreach (InstallationOperationEvent item in await observe(cursor))
			{
				cursor = Math.Max(cursor, item.Sequence);
				if (item.Type is "operation_succeeded" or "operation_failed" or "operation_cancelled")
				{
					return item.Type;
				}

				if (item.Type == "action_required")
				{
					await _userActions.HandleAsync(item, login.Connection, login.HostKey, storageProfile, _closing.Token);
				}
				else if (item.Type == "phase_started"
					&& item.Data.ValueKind == JsonValueKind.Object
					&& item.Data.TryGetProperty("phaseId", out JsonElement phase)
					&& phase.GetString() is { } phaseId)
				{
					StatusMessage = OperationPhaseStatus.GetMessage(_localization, phaseId, _runningKey);
				}
				else if (OperationPhaseStatus.GetImagePullMessage(_localization, item.Data) is { } message)
				{
					StatusMessage = message;
				}

				onEvent?.Invoke(item);
			}

			await Task.Delay(PollInterval, _closing.Token);
		}
	}

	private string Outcome(string lastEventType, string successText) => lastEventType switch
	{
		"operation_succeeded" => successText,
		"operation_cancelled" => _localization["ManagementOperationCancelled"],
		_ => _localization["ManagementOperationFailed"],
	};

	private async Task<bool> ConfirmTypedAsync(string titleKey, string messageKey, string? detail = null) =>
		await _dialogs.ShowTypedConfirmationAsync(new TypedConfirmationPrompt(
			_localization[titleKey],
			string.Format(CultureInfo.CurrentCulture, _localization[messageKey], _installation.Domain, detail),
			_installation.Domain,
			_localization["CommonConfirm"],
			_localization["CommonCancel"]));

	private InstallationUpdateOperationRequest UpdateRequest(string kind, Login login, IReadOnlyList<string> componentIds) =>
		new(NewOperationId(kind), login.Connection, login.HostKey, componentIds);

	private string HealthText(InstallationCompositionHealth health) => _localization["ManagementHealth" + health];

	private string ComponentName(string componentId) => componentId switch
	{
		"n8n" => _localization["InstallComponentN8nTitle"],
		"postgresql" => _localization["InstallComponentPostgreSqlTitle"],
		"caddy" => _localization["InstallComponentCaddyTitle"],
		_ when _moduleCatalog.TryGet(componentId, out ManagedContainerModuleDefinition definition) && definition.DisplayNameKey is { } key => _localization[key],
		_ => componentId,
	};

	/// <summary>The login of the installation's server profile with its pinned host key; false without a saved secret.</summary>
	private bool TryCreateLogin([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Login? login)
	{
		login = _serverProfiles.GetAll().FirstOrDefault(item => item.Id == _installation.ProfileId) is { } profile
			&& _serverProfiles.TryGetSecret(profile.Id, out string secret)
			&& !string.IsNullOrEmpty(secret)
				? new Login(
					new SshConnectionRequest(profile.Host, profile.SshPort, profile.User, secret, KeyPath: null),
					new SshHostKey(profile.HostKeyAlgorithm, profile.AcceptedHostFingerprint))
				: null;
		return login is not null;
	}

	private static string NewOperationId(string kind) => $"{kind}-{Guid.NewGuid():N}";

	private void OnCultureChanged(object? sender, EventArgs e) => this.RaisePropertyChanged(string.Empty);

	private sealed record Login(SshConnectionRequest Connection, SshHostKey HostKey);
}
