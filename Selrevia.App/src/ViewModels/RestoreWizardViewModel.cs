using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Text.Json;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Help;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.Core.Deployment;
using Selrevia.Core.Recovery;

namespace Selrevia.App.ViewModels;

/// <summary>
/// Restores an installation's backup onto a saved server: backup set and password, target,
/// workflow state, snapshot, dry run or restore with progress, cancel and the restore log.
/// </summary>
public sealed partial class RestoreWizardViewModel : ViewModelBase
{
	private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

	/// <summary>
	/// The phases a restore reports, in order (preparation included); progress is the furthest
	/// completed one, so optional phases the engine skips only make it jump.
	/// </summary>
	private static readonly string[] RestorePhaseIds =
	[
		"check_repository",
		"download_snapshot",
		"verify_backup",
		"restore_postgresql",
		"restore_qdrant",
		"restore_qdrant_configuration",
		"restore_stack",
		"restore_webhooks",
		"start_application",
		"verify_stack",
		"initial_backup",
		"activate_backup_schedule",
	];

	/// <summary>The phases a dry run reports, in order.</summary>
	private static readonly string[] DryRunPhaseIds =
	[
		"check_repository",
		"download_snapshot",
		"verify_backup",
	];

	/// <summary>
	/// The path of a successful restore through the state machine; the wizard has no gate of its
	/// own before production starts, so the engine's phases move the state along it.
	/// </summary>
	private static readonly RestoreOperationState[] CompletionStates =
	[
		RestoreOperationState.Restoring,
		RestoreOperationState.AwaitingProductionActivation,
		RestoreOperationState.Activating,
		RestoreOperationState.Verifying,
		RestoreOperationState.CreatingBackup,
		RestoreOperationState.Succeeded,
	];

	private readonly ILocalizationService _localization;
	private readonly IUserDialogService _dialogService;
	private readonly IContextHelpService _contextHelp;
	private readonly IServerProfileService _serverProfiles;
	private readonly IRestoreInspectionService _inspection;
	private readonly IRestoreOperationService _operations;
	private readonly Action _close;
	private RestoreOperationStateMachine _stateMachine = new();
	private RestoreBackupSetItem? _selectedBackupSet;
	private string _password = string.Empty;
	private string _targetHost = string.Empty;
	private ServerProfileInfo? _targetProfile;
	private string? _targetWarning;
	private RestoreWorkflowStateOption _selectedWorkflowState;
	private RestoreSnapshotInfo? _selectedSnapshot;
	private string _snapshotsStatus = string.Empty;
	private bool _isLoadingSnapshots;
	private CancellationTokenSource? _loadCancellation;
	private RestoreOperationRequest? _operation;
	private RunKind _runKind;
	private RunOutcome? _outcome;
	private string[] _phaseIds = RestorePhaseIds;
	private double _restoreProgressValue;
	private string _restoreStatusMessage = string.Empty;
	private bool _isCancelRequested;
	private bool _isSavingLog;

	/// <summary>Initializes the restore wizard, optionally for the backups of one installation.</summary>
	public RestoreWizardViewModel(
		ILocalizationService localization,
		IUserDialogService dialogService,
		IContextHelpService contextHelp,
		IServerProfileService serverProfiles,
		IManagedInstallationService installations,
		IBackupStorageProfileRegistry storageProfiles,
		IRestoreInspectionService inspection,
		IRestoreOperationService operations,
		Action close,
		ManagedInstallation? installation = null)
	{
		_localization = localization;
		_dialogService = dialogService;
		_contextHelp = contextHelp;
		_serverProfiles = serverProfiles;
		_inspection = inspection;
		_operations = operations;
		_close = close;

		// Only installations whose storage profile still resolves to their repository with stored
		// credentials can be restored; the others are left out of the list.
		foreach (var managed in installations.GetAll())
		{
			if (managed.BackupProfileId is { } profileId
				&& managed.Configuration.Backup?.Repository is { } repository
				&& storageProfiles.TryResolve(profileId, repository, out var selection))
			{
				BackupSets.Add(new RestoreBackupSetItem(managed, selection, $"{managed.Domain} ({selection.Profile.Name})"));
			}
		}

		_selectedBackupSet = BackupSets.FirstOrDefault(set => set.Installation.InstallationId == installation?.InstallationId);
		if (BackupSets.Count == 0)
		{
			_snapshotsStatus = _localization["RestoreNoBackupSets"];
		}

		WorkflowStates =
		[
			new(
				RestoreWorkflowStateMode.DisableAll,
				_localization["RestoreWorkflowStateDisableAll"],
				_localization["RestoreWorkflowStateDisableAllDescription"]),
			new(
				RestoreWorkflowStateMode.Preserve,
				_localization["RestoreWorkflowStatePreserve"],
				_localization["RestoreWorkflowStatePreserveDescription"]),
		];
		// Disabled workflows are the safe default: nothing runs twice while the original still runs.
		_selectedWorkflowState = WorkflowStates[0];
		_localization.CultureChanged += OnCultureChanged;
	}

	private enum RunKind
	{
		None,
		DryRun,
		Restore,
	}

	private enum RunOutcome
	{
		Succeeded,
		Failed,
		Cancelled,
	}

	/// <summary>
	/// Set by the view: asks where to save the restore log (the argument is the suggested file
	/// name) and returns the opened file, or null when the user cancels.
	/// </summary>
	public Func<string, Task<Stream?>>? PickLogFileAsync { get; set; }

	/// <summary>Gets the wizard title.</summary>
	public string Title => _localization["RestoreWizardTitle"];

	/// <summary>Gets the wizard subtitle.</summary>
	public string Subtitle => _localization["RestoreWizardSubtitle"];

	/// <summary>Gets the source section title.</summary>
	public string SourceSectionTitle => _localization["RestoreSourceSectionTitle"];

	/// <summary>Gets the label of the original server.</summary>
	public string SourceServerLabel => _localization["RestoreSourceServerLabel"];

	/// <summary>Gets the server the selected backups were made on.</summary>
	public string SourceServerDisplay =>
		SelectedBackupSet is not { } set
			? "–"
			: _serverProfiles.GetAll().FirstOrDefault(profile => profile.Id == set.Installation.ProfileId) is { } profile
				? $"{profile.Name} ({set.Installation.Endpoint})"
				: set.Installation.Endpoint;

	/// <summary>Gets the label of the backup repository.</summary>
	public string SourceRepositoryLabel => _localization["RestoreSourceRepositoryLabel"];

	/// <summary>Gets the repository of the selected backups.</summary>
	public string SourceRepositoryDisplay => SelectedBackupSet?.Selection.Profile.Repository ?? "–";

	/// <summary>Gets the backup set title.</summary>
	public string BackupSetTitle => _localization["RestoreBackupSetTitle"];

	/// <summary>Gets the backup set description.</summary>
	public string BackupSetDescription => _localization["RestoreBackupSetDescription"];

	/// <summary>Gets the installations whose backups can be restored.</summary>
	public ObservableCollection<RestoreBackupSetItem> BackupSets { get; } = [];

	/// <summary>Gets or sets the backup set; a change discards loaded snapshots and the entered password.</summary>
	public RestoreBackupSetItem? SelectedBackupSet
	{
		get => _selectedBackupSet;
		set
		{
			if (ReferenceEquals(value, _selectedBackupSet))
			{
				return;
			}

			this.RaiseAndSetIfChanged(ref _selectedBackupSet, value);
			_password = string.Empty;
			this.RaisePropertyChanged(nameof(Password));
			ResetSnapshots();
		}
	}

	/// <summary>Gets a value indicating whether the inputs can be changed (nothing is loading or running).</summary>
	public bool CanEditInputs => !_isLoadingSnapshots && !IsRestoreRunning;

	/// <summary>Gets the accessible name of the backup set list.</summary>
	public string BackupSetAutomationName => _localization["RestoreBackupSetAutomationName"];

	/// <summary>Gets the accessible name of the backup set help button.</summary>
	public string BackupSetHelpName => _localization["RestoreBackupSetHelpName"];

	/// <summary>Gets a value indicating whether the storage profile has no repository password, so it must be entered.</summary>
	public bool IsPasswordRequired =>
		SelectedBackupSet is { } set && string.IsNullOrEmpty(set.Selection.Secrets.RepositoryPassword);

	/// <summary>Gets the password label.</summary>
	public string PasswordLabel => _localization["RestorePasswordLabel"];

	/// <summary>Gets the password hint.</summary>
	public string PasswordHint => _localization["RestorePasswordHint"];

	/// <summary>Gets or sets the entered repository password; a change discards loaded snapshots.</summary>
	public string Password
	{
		get => _password;
		set
		{
			if (value == _password)
			{
				return;
			}

			this.RaiseAndSetIfChanged(ref _password, value ?? string.Empty);
			ResetSnapshots();
		}
	}

	/// <summary>Gets the target section title.</summary>
	public string TargetSectionTitle => _localization["RestoreTargetSectionTitle"];

	/// <summary>Gets the target section description.</summary>
	public string TargetSectionDescription => _localization["RestoreTargetSectionDescription"];

	/// <summary>Gets the target host label.</summary>
	public string TargetHostLabel => _localization["RestoreTargetHostLabel"];

	/// <summary>
	/// Gets or sets the target server as "host" or "host:port" of a saved server profile; a
	/// change resolves it again and discards loaded snapshots.
	/// </summary>
	public string TargetHost
	{
		get => _targetHost;
		set
		{
			if (value == _targetHost)
			{
				return;
			}

			this.RaiseAndSetIfChanged(ref _targetHost, value ?? string.Empty);
			ResolveTarget();
			ResetSnapshots();
		}
	}

	/// <summary>Gets the target host placeholder.</summary>
	public string TargetHostPlaceholder => _localization["RestoreTargetHostPlaceholder"];

	/// <summary>Gets the accessible name of the target help button.</summary>
	public string TargetHostHelpName => _localization["RestoreTargetHostHelpName"];

	/// <summary>Gets a value indicating whether the target host matched a saved server profile.</summary>
	public bool HasResolvedTargetHost => _targetProfile is not null;

	/// <summary>Gets the label of the matched server profile.</summary>
	public string ResolvedTargetHostLabel => _localization["RestoreResolvedTargetHostLabel"];

	/// <summary>Gets the matched server profile.</summary>
	public string ResolvedTargetHost =>
		_targetProfile is { } profile ? $"{profile.Name} ({profile.User}@{profile.Host}:{profile.SshPort})" : string.Empty;

	/// <summary>Gets a value indicating whether the target cannot be used.</summary>
	public bool HasTargetWarning => _targetWarning is not null;

	/// <summary>Gets why the target cannot be used.</summary>
	public string TargetWarning => _targetWarning ?? string.Empty;

	/// <summary>Gets the workflow state label.</summary>
	public string WorkflowStateLabel => _localization["RestoreWorkflowStateLabel"];

	/// <summary>Gets the workflow state choices.</summary>
	public IReadOnlyList<RestoreWorkflowStateOption> WorkflowStates { get; }

	/// <summary>Gets the workflow state choice; it changes through <see cref="SelectWorkflowStateOptionAsync" />.</summary>
	public RestoreWorkflowStateOption SelectedWorkflowState
	{
		get => _selectedWorkflowState;
		private set
		{
			this.RaiseAndSetIfChanged(ref _selectedWorkflowState, value);
			this.RaisePropertyChanged(nameof(WorkflowStateDescription));
			this.RaisePropertyChanged(nameof(HasWorkflowStateDescription));
		}
	}

	/// <summary>Gets the accessible name of the workflow state help button.</summary>
	public string WorkflowStateHelpName => _localization["RestoreWorkflowStateHelpName"];

	/// <summary>Gets a value indicating whether the workflow state choice has a description.</summary>
	public bool HasWorkflowStateDescription => !string.IsNullOrEmpty(WorkflowStateDescription);

	/// <summary>Gets the description of the workflow state choice.</summary>
	public string WorkflowStateDescription => SelectedWorkflowState.Description;

	/// <summary>Gets the snapshot loading title.</summary>
	public string LoadSnapshotsTitle => _localization["RestoreLoadSnapshotsTitle"];

	/// <summary>Gets the snapshot loading description.</summary>
	public string LoadSnapshotsDescription => _localization["RestoreLoadSnapshotsDescription"];

	/// <summary>
	/// Gets a value indicating whether snapshots can be loaded: nothing is busy, a backup set with
	/// a repository password and a usable target are chosen.
	/// </summary>
	public bool CanLoadSnapshots =>
		CanEditInputs
		&& SelectedBackupSet is not null
		&& (!IsPasswordRequired || Password.Length > 0)
		&& _targetProfile is not null
		&& _targetWarning is null;

	/// <summary>Gets a value indicating whether the load button is shown (not while a restore runs).</summary>
	public bool ShowLoadSnapshotsButton => !IsRestoreRunning;

	/// <summary>Gets the load button text.</summary>
	public string LoadSnapshotsButtonText => _localization[HasSnapshots ? "RestoreReloadSnapshots" : "RestoreLoadSnapshots"];

	/// <summary>Gets a value indicating whether a snapshot status is shown.</summary>
	public bool HasSnapshotsStatus => SnapshotsStatus.Length > 0;

	/// <summary>Gets the state of the snapshot list (loading, count or why loading failed).</summary>
	public string SnapshotsStatus
	{
		get => _snapshotsStatus;
		private set
		{
			this.RaiseAndSetIfChanged(ref _snapshotsStatus, value);
			this.RaisePropertyChanged(nameof(HasSnapshotsStatus));
		}
	}

	/// <summary>Gets a value indicating whether snapshots are listed.</summary>
	public bool HasSnapshots => Snapshots.Count > 0;

	/// <summary>Gets a value indicating whether the snapshot catalogue is shown (the view scrolls to it).</summary>
	public bool IsSnapshotCatalogVisible => HasSnapshots;

	/// <summary>Gets the snapshot list title.</summary>
	public string SnapshotListTitle => _localization["RestoreSnapshotListTitle"];

	/// <summary>Gets the snapshot list description.</summary>
	public string SnapshotListDescription => _localization["RestoreSnapshotListDescription"];

	/// <summary>Gets the time column header.</summary>
	public string SnapshotTimeHeader => _localization["RestoreSnapshotTimeHeader"];

	/// <summary>Gets the host column header.</summary>
	public string SnapshotHostHeader => _localization["RestoreSnapshotHostHeader"];

	/// <summary>Gets the size column header.</summary>
	public string SnapshotSizeHeader => _localization["RestoreSnapshotSizeHeader"];

	/// <summary>Gets the file count column header.</summary>
	public string SnapshotFilesHeader => _localization["RestoreSnapshotFilesHeader"];

	/// <summary>Gets the id column header.</summary>
	public string SnapshotIdHeader => _localization["RestoreSnapshotIdHeader"];

	/// <summary>Gets the tags column header.</summary>
	public string SnapshotTagsHeader => _localization["RestoreSnapshotTagsHeader"];

	/// <summary>Gets the snapshots of the repository, newest first.</summary>
	public ObservableCollection<RestoreSnapshotInfo> Snapshots { get; } = [];

	/// <summary>Gets or sets the snapshot to restore.</summary>
	public RestoreSnapshotInfo? SelectedSnapshot
	{
		get => _selectedSnapshot;
		set
		{
			if (ReferenceEquals(value, _selectedSnapshot))
			{
				return;
			}

			// Choosing another snapshot goes back to inspecting and selects again, as the state
			// machine allows; outside of choosing (running, finished) the state stays.
			if (_stateMachine.State == RestoreOperationState.SnapshotSelected)
			{
				_stateMachine.MoveTo(RestoreOperationState.InspectingRepository);
			}

			if (value is not null && _stateMachine.State == RestoreOperationState.InspectingRepository)
			{
				_stateMachine.MoveTo(RestoreOperationState.SnapshotSelected);
			}

			this.RaiseAndSetIfChanged(ref _selectedSnapshot, value);
			RaiseStateProperties();
		}
	}

	/// <summary>Gets a value indicating whether a snapshot can be chosen.</summary>
	public bool CanSelectSnapshot =>
		CanEditInputs && _stateMachine.State is RestoreOperationState.InspectingRepository or RestoreOperationState.SnapshotSelected;

	/// <summary>Gets a value indicating whether a snapshot is chosen.</summary>
	public bool HasSelectedSnapshot => SelectedSnapshot is not null;

	/// <summary>Gets the chosen snapshot in one line.</summary>
	public string SelectedSnapshotSummary =>
		SelectedSnapshot is { } snapshot
			? string.Format(
				CultureInfo.CurrentCulture,
				_localization["RestoreSelectedSnapshotSummary"],
				snapshot.ShortId,
				snapshot.TimeDisplay,
				snapshot.Hostname)
			: string.Empty;

	/// <summary>Gets a value indicating whether a dry run or restore has been started.</summary>
	public bool IsRestoreStatusVisible => _operation is not null;

	/// <summary>Gets a value indicating whether the last dry run or restore succeeded.</summary>
	public bool IsRestoreSucceeded => _outcome == RunOutcome.Succeeded;

	/// <summary>Gets a value indicating whether the last dry run or restore failed.</summary>
	public bool IsRestoreFailed => _outcome == RunOutcome.Failed;

	/// <summary>Gets the number of phases of the running kind of operation.</summary>
	public double RestoreProgressMaximum => _phaseIds.Length;

	/// <summary>Gets the number of phases done.</summary>
	public double RestoreProgressValue
	{
		get => _restoreProgressValue;
		private set
		{
			this.RaiseAndSetIfChanged(ref _restoreProgressValue, value);
			this.RaisePropertyChanged(nameof(RestoreProgressText));
		}
	}

	/// <summary>Gets the progress as text.</summary>
	public string RestoreProgressText =>
		string.Format(CultureInfo.CurrentCulture, _localization["RestoreProgressFormat"], RestoreProgressValue, RestoreProgressMaximum);

	/// <summary>Gets a value indicating whether a status message is shown.</summary>
	public bool HasRestoreStatusMessage => RestoreStatusMessage.Length > 0;

	/// <summary>Gets the current phase or the result of the last dry run or restore.</summary>
	public string RestoreStatusMessage
	{
		get => _restoreStatusMessage;
		private set
		{
			this.RaiseAndSetIfChanged(ref _restoreStatusMessage, value);
			this.RaisePropertyChanged(nameof(HasRestoreStatusMessage));
		}
	}

	/// <summary>Gets a value indicating whether a dry run or restore is running.</summary>
	public bool IsRestoreRunning => _runKind != RunKind.None;

	/// <summary>
	/// Gets a value indicating whether the running operation can be cancelled: a dry run always,
	/// a restore until production is being activated.
	/// </summary>
	public bool CanCancelRestore =>
		!_isCancelRequested
		&& (_runKind == RunKind.DryRun || (_runKind == RunKind.Restore && IsRestoreCancellable));

	/// <summary>Gets the cancel restore text.</summary>
	public string CancelRestoreText => _localization["RestoreCancelRestore"];

	/// <summary>Gets a value indicating whether the log of the last started operation can be saved.</summary>
	public bool CanSaveRestoreLog => _operation is not null && !_isSavingLog;

	/// <summary>Gets the save log text.</summary>
	public string SaveRestoreLogText => _localization["RestoreSaveLog"];

	/// <summary>Gets a value indicating whether a dry run can start: a snapshot is chosen and nothing runs.</summary>
	public bool CanDryRun => CanEditInputs && _stateMachine.State == RestoreOperationState.SnapshotSelected;

	/// <summary>Gets the dry run tooltip.</summary>
	public string DryRunToolTip => _localization["RestoreDryRunToolTip"];

	/// <summary>Gets the dry run text.</summary>
	public string DryRunText => _localization["RestoreDryRun"];

	/// <summary>Gets a value indicating whether the restore can start: a snapshot is chosen and nothing runs.</summary>
	public bool CanStartRestore => CanEditInputs && _stateMachine.State == RestoreOperationState.SnapshotSelected;

	/// <summary>Gets the start restore text.</summary>
	public string StartRestoreText => _localization["RestoreStart"];

	/// <summary>Gets a value indicating whether the wizard can be left (not while an operation runs).</summary>
	public bool CanCancel => !IsRestoreRunning;

	/// <summary>Gets the text of the button that leaves the wizard.</summary>
	public string CancelText => _localization[IsRestoreSucceeded && _operation?.DryRun == false ? "CommonClose" : "CommonCancel"];

	private bool IsRestoreCancellable =>
		_stateMachine.State is RestoreOperationState.Restoring
			or RestoreOperationState.AwaitingExternalAction
			or RestoreOperationState.AwaitingProductionActivation;

	/// <summary>
	/// Chooses what happens to the restored workflows. Keeping them active asks for confirmation;
	/// when declined, the unchanged choice is announced again so the list shows it.
	/// </summary>
	public async Task SelectWorkflowStateOptionAsync(RestoreWorkflowStateOption option)
	{
		if (ReferenceEquals(option, SelectedWorkflowState))
		{
			return;
		}

		if (!CanEditInputs
			|| (option.Mode == RestoreWorkflowStateMode.Preserve
				&& !await _dialogService.ShowConfirmationAsync(
					_localization["RestoreWorkflowPreserveConfirmTitle"],
					_localization["RestoreWorkflowPreserveConfirmMessage"])))
		{
			this.RaisePropertyChanged(nameof(SelectedWorkflowState));
			return;
		}

		SelectedWorkflowState = option;
	}

	[ReactiveCommand]
	private Task ShowBackupSetHelp() => _contextHelp.ShowAsync(HelpTopicIds.Restore);

	[ReactiveCommand]
	private Task ShowTargetHostHelp() => _contextHelp.ShowAsync(HelpTopicIds.RestorePlanning);

	[ReactiveCommand]
	private Task ShowWorkflowStateHelp() => _contextHelp.ShowAsync(HelpTopicIds.WorkflowAfterRestore);

	[ReactiveCommand]
	private async Task LoadSnapshots()
	{
		if (!CanLoadSnapshots || SelectedBackupSet is not { } set || _targetProfile is not { } target)
		{
			return;
		}

		ResetSnapshots();
		if (!TryCreateConnection(target, out var connection))
		{
			SnapshotsStatus = _localization["RestoreTargetSecretMissing"];
			return;
		}

		using CancellationTokenSource cancellation = new();
		_loadCancellation = cancellation;
		_isLoadingSnapshots = true;
		SnapshotsStatus = _localization["RestoreLoadingSnapshots"];
		_stateMachine.MoveTo(RestoreOperationState.CheckingTarget);
		RaiseStateProperties();
		try
		{
			// The inspection checks the target and lists the repository in one call.
			var result = await _inspection.InspectAsync(
				new RestoreInspectionRequest(
					connection,
					CreateHostKey(target),
					CreateConfiguration(set, target, snapshotId: null),
					CreateSecrets(set)),
				cancellation.Token);
			_stateMachine.MoveTo(RestoreOperationState.InspectingRepository);
			foreach (var snapshot in result.Snapshots)
			{
				Snapshots.Add(snapshot);
			}

			SnapshotsStatus = result.Snapshots.Count == 0
				? _localization["RestoreNoSnapshots"]
				: string.Format(CultureInfo.CurrentCulture, _localization["RestoreSnapshotsLoaded"], result.Snapshots.Count);
		}
		catch (RestoreInspectionException exception)
		{
			_stateMachine.MoveTo(RestoreOperationState.Failed);
			SnapshotsStatus = _localization["RestoreInspectionFailure" + exception.Failure];
		}
		catch (FormatException)
		{
			_stateMachine.MoveTo(RestoreOperationState.Failed);
			SnapshotsStatus = _localization["RestoreConfigurationInvalid"];
		}
		catch (OperationCanceledException)
		{
			_stateMachine.MoveTo(RestoreOperationState.Cancelled);
			SnapshotsStatus = string.Empty;
		}
		finally
		{
			_loadCancellation = null;
			_isLoadingSnapshots = false;
			RaiseStateProperties();
		}
	}

	[ReactiveCommand]
	private Task DryRun() => CanDryRun ? RunAsync(dryRun: true) : Task.CompletedTask;

	[ReactiveCommand]
	private Task StartRestore() => CanStartRestore ? RunAsync(dryRun: false) : Task.CompletedTask;

	[ReactiveCommand]
	private async Task CancelRestore()
	{
		if (!CanCancelRestore || _operation is not { } request)
		{
			return;
		}

		_isCancelRequested = true;
		RaiseStateProperties();
		try
		{
			// Set before the call: the run may end first, and its final message must stay.
			RestoreStatusMessage = _localization["RestoreCancelling"];
			// The run keeps observing until the engine reports the cancellation.
			await _operations.CancelAsync(request);
		}
		catch (InstallationOperationException)
		{
			_isCancelRequested = false;
			RestoreStatusMessage = _localization["RestoreCancelFailed"];
			RaiseStateProperties();
		}
	}

	[ReactiveCommand]
	private async Task SaveRestoreLog()
	{
		if (!CanSaveRestoreLog || _operation is not { } request || PickLogFileAsync is not { } pickFile)
		{
			return;
		}

		_isSavingLog = true;
		RaiseStateProperties();
		try
		{
			var log = await _operations.ReadDiagnosticLogAsync(request);
			await using var stream = await pickFile($"{request.OperationId}.log");
			if (stream is not null)
			{
				await using StreamWriter writer = new(stream, new UTF8Encoding(false));
				await writer.WriteAsync(log);
			}
		}
		catch (Exception exception)
			when (exception is InstallationOperationException or IOException or UnauthorizedAccessException)
		{
			await _dialogService.ShowErrorAsync(_localization["RestoreLogSaveFailedTitle"], _localization["RestoreLogSaveFailed"]);
		}
		finally
		{
			_isSavingLog = false;
			RaiseStateProperties();
		}
	}

	[ReactiveCommand]
	private void Cancel()
	{
		if (!CanCancel)
		{
			return;
		}

		_loadCancellation?.Cancel();
		_localization.CultureChanged -= OnCultureChanged;
		_close();
	}

	/// <summary>
	/// Prepares the repository, starts the operation and follows its events until it succeeds,
	/// fails or is cancelled. A dry run leaves the state machine where it is (a snapshot stays
	/// selected); a restore moves it from Ready to a final state.
	/// </summary>
	private async Task RunAsync(bool dryRun)
	{
		if (SelectedBackupSet is not { } set || _targetProfile is not { } target || SelectedSnapshot is not { } snapshot)
		{
			return;
		}

		if (!TryCreateConnection(target, out var connection))
		{
			RestoreStatusMessage = _localization["RestoreTargetSecretMissing"];
			return;
		}

		RestoreOperationRequest request;
		try
		{
			request = new RestoreOperationRequest(
				connection,
				CreateHostKey(target),
				CreateConfiguration(set, target, snapshot.Id),
				CreateSecrets(set),
				dryRun);
		}
		catch (FormatException)
		{
			RestoreStatusMessage = _localization["RestoreConfigurationInvalid"];
			return;
		}

		_operation = request;
		_runKind = dryRun ? RunKind.DryRun : RunKind.Restore;
		_outcome = null;
		_isCancelRequested = false;
		_phaseIds = dryRun ? DryRunPhaseIds : RestorePhaseIds;
		RestoreProgressValue = 0;
		RestoreStatusMessage = _localization[dryRun ? "RestoreDryRunStarting" : "RestoreStarting"];
		if (!dryRun)
		{
			_stateMachine.MoveTo(RestoreOperationState.Ready);
			_stateMachine.MoveTo(RestoreOperationState.Restoring);
		}

		RaiseStateProperties();
		RunOutcome? outcome = null;
		string? failureKey = null;
		var started = false;
		try
		{
			// PrepareRepositoryAsync returns once the repository is ready on the target; its
			// phases share the operation's event stream, which is read from the start below.
			await _operations.PrepareRepositoryAsync(request);
			if (_isCancelRequested)
			{
				// A cancel between the two units found none running; the restore must not start.
				throw new InstallationOperationException(InstallationOperationFailure.Cancellation);
			}

			await _operations.StartAsync(request);
			started = true;
			long cursor = 0;
			while (outcome is null)
			{
				foreach (var operationEvent in await _operations.ObserveAsync(request, cursor))
				{
					cursor = Math.Max(cursor, operationEvent.Sequence);
					outcome = Apply(operationEvent, dryRun);
					if (outcome is not null)
					{
						break;
					}
				}

				if (outcome is null)
				{
					await Task.Delay(PollInterval);
				}
			}
		}
		catch (InstallationOperationException exception)
		{
			outcome = exception.Failure == InstallationOperationFailure.Cancellation ? RunOutcome.Cancelled : RunOutcome.Failed;
			failureKey = outcome == RunOutcome.Cancelled ? null : exception.Failure == InstallationOperationFailure.HostKeyChanged
				? "RestoreHostKeyChanged"
				: started ? "RestoreObservationFailed" : "RestoreStartFailed";
		}

		if (!dryRun)
		{
			EndRestoreState(outcome.Value);
		}

		if (outcome == RunOutcome.Succeeded)
		{
			RestoreProgressValue = RestoreProgressMaximum;
		}

		RestoreStatusMessage = _localization[failureKey ?? (outcome, dryRun) switch
		{
			(RunOutcome.Succeeded, true) => "RestoreDryRunSucceeded",
			(RunOutcome.Succeeded, false) => "RestoreSucceeded",
			(RunOutcome.Cancelled, true) => "RestoreDryRunCancelled",
			(RunOutcome.Cancelled, false) => "RestoreCancelled",
			(_, true) => "RestoreDryRunFailed",
			_ => "RestoreFailed",
		}];
		_outcome = outcome;
		_runKind = RunKind.None;
		_isCancelRequested = false;
		RaiseStateProperties();
	}

	/// <summary>
	/// Shows a phase event as status and progress and returns the outcome of a final event, or
	/// null while the operation goes on.
	/// </summary>
	private RunOutcome? Apply(InstallationOperationEvent operationEvent, bool dryRun)
	{
		switch (operationEvent.Type)
		{
			case "operation_succeeded":
				return RunOutcome.Succeeded;
			case "operation_failed":
				return RunOutcome.Failed;
			case "operation_cancelled":
				return RunOutcome.Cancelled;
			case "phase_started" or "phase_completed" when ReadPhaseId(operationEvent.Data) is { } phaseId:
				RestoreStatusMessage = OperationPhaseStatus.GetMessage(_localization, phaseId, "RestoreStatusRunning");
				if (operationEvent.Type == "phase_completed")
				{
					RestoreProgressValue = Math.Max(RestoreProgressValue, Array.IndexOf(_phaseIds, phaseId) + 1);
				}
				else if (!dryRun)
				{
					AdvanceRestoreState(phaseId);
				}

				return null;
			default:
				if (OperationPhaseStatus.GetImagePullMessage(_localization, operationEvent.Data) is { } message)
				{
					RestoreStatusMessage = message;
				}

				return null;
		}
	}

	/// <summary>
	/// The engine starts production, verifies and backs up on its own; these phases move the
	/// state machine along, which ends the time a restore can be cancelled.
	/// </summary>
	private void AdvanceRestoreState(string phaseId)
	{
		RestoreOperationState? next = phaseId switch
		{
			"start_application" => RestoreOperationState.Activating,
			"verify_stack" => RestoreOperationState.Verifying,
			"initial_backup" => RestoreOperationState.CreatingBackup,
			_ => null,
		};
		if (next is { } state)
		{
			AdvanceTo(state);
		}

		RaiseStateProperties();
	}

	/// <summary>Moves forward along <see cref="CompletionStates" />; a state already passed is left alone.</summary>
	private void AdvanceTo(RestoreOperationState target)
	{
		var current = Array.IndexOf(CompletionStates, _stateMachine.State);
		var goal = Array.IndexOf(CompletionStates, target);
		for (var index = current + 1; current >= 0 && index <= goal; index++)
		{
			_stateMachine.MoveTo(CompletionStates[index]);
		}
	}

	/// <summary>A cancellation reported after activation began counts as a failure, as the state machine has it.</summary>
	private void EndRestoreState(RunOutcome outcome)
	{
		if (outcome == RunOutcome.Succeeded)
		{
			AdvanceTo(RestoreOperationState.Succeeded);
			return;
		}

		_stateMachine.MoveTo(outcome == RunOutcome.Cancelled && IsRestoreCancellable
			? RestoreOperationState.Cancelled
			: RestoreOperationState.Failed);
	}

	private static string? ReadPhaseId(JsonElement data) =>
		data.ValueKind == JsonValueKind.Object
		&& data.TryGetProperty("phaseId", out var phaseId)
		&& phaseId.ValueKind == JsonValueKind.String
			? phaseId.GetString()
			: null;

	/// <summary>
	/// Each load, dry run and restore is its own operation. Workflows stay active only together
	/// with updated external connections, as the configuration requires; the domain is kept.
	/// </summary>
	private RestoreConfiguration CreateConfiguration(RestoreBackupSetItem set, ServerProfileInfo target, string? snapshotId)
	{
		var mode = SelectedWorkflowState.Mode;
		RestoreConfiguration configuration = new(
			RestoreConfiguration.CurrentSchemaVersion,
			$"restore-{Guid.NewGuid():N}",
			set.Installation.InstallationId,
			set.Selection.Profile.Id,
			target.Id,
			new ServerTarget(target.Host, target.SshPort, target.User, target.AcceptedHostFingerprint),
			set.Selection.Repository,
			set.Installation.Configuration.Installation.BaseDomain,
			RestoreDomainMode.Keep,
			null,
			mode,
			mode != RestoreWorkflowStateMode.DisableAll,
			snapshotId);
		RestoreConfigurationJson.Validate(configuration);
		return configuration;
	}

	private BackupSecrets CreateSecrets(RestoreBackupSetItem set) =>
		IsPasswordRequired ? set.Selection.Secrets with { RepositoryPassword = Password } : set.Selection.Secrets;

	private static SshHostKey CreateHostKey(ServerProfileInfo target) =>
		new(target.HostKeyAlgorithm, target.AcceptedHostFingerprint);

	private bool TryCreateConnection(ServerProfileInfo target, out SshConnectionRequest connection)
	{
		if (_serverProfiles.TryGetSecret(target.Id, out var secret) && !string.IsNullOrEmpty(secret))
		{
			connection = new SshConnectionRequest(target.Host, target.SshPort, target.User, secret, KeyPath: null);
			return true;
		}

		connection = null!;
		return false;
	}

	/// <summary>
	/// Finds the saved profile for "host:port" or, without a port, the first one with the host;
	/// a restore logs in as root with the saved secret.
	/// </summary>
	private void ResolveTarget()
	{
		var host = TargetHost.Trim();
		_targetProfile = null;
		_targetWarning = null;
		if (host.Length > 0)
		{
			var profiles = _serverProfiles.GetAll();
			_targetProfile = profiles.FirstOrDefault(profile =>
					string.Equals($"{profile.Host}:{profile.SshPort}", host, StringComparison.OrdinalIgnoreCase))
				?? profiles.FirstOrDefault(profile => string.Equals(profile.Host, host, StringComparison.OrdinalIgnoreCase));
			_targetWarning = _targetProfile switch
			{
				null => _localization["RestoreTargetProfileNotFound"],
				{ User: not "root" } profile => string.Format(
					CultureInfo.CurrentCulture,
					_localization["RestoreTargetUserNotRoot"],
					profile.User),
				{ HasSavedSecret: false } => _localization["RestoreTargetSecretMissing"],
				_ => null,
			};
		}
	}

	/// <summary>Discards the snapshot list and starts a new state machine, after an input changed or before loading.</summary>
	private void ResetSnapshots()
	{
		_selectedSnapshot = null;
		this.RaisePropertyChanged(nameof(SelectedSnapshot));
		Snapshots.Clear();
		_stateMachine = new RestoreOperationStateMachine();
		if (BackupSets.Count > 0)
		{
			SnapshotsStatus = string.Empty;
		}

		RaiseStateProperties();
	}

	private void RaiseStateProperties()
	{
		foreach (var name in new[]
		{
			nameof(SourceServerDisplay),
			nameof(SourceRepositoryDisplay),
			nameof(CanEditInputs),
			nameof(IsPasswordRequired),
			nameof(HasResolvedTargetHost),
			nameof(ResolvedTargetHost),
			nameof(HasTargetWarning),
			nameof(TargetWarning),
			nameof(CanLoadSnapshots),
			nameof(ShowLoadSnapshotsButton),
			nameof(LoadSnapshotsButtonText),
			nameof(HasSnapshots),
			nameof(IsSnapshotCatalogVisible),
			nameof(CanSelectSnapshot),
			nameof(HasSelectedSnapshot),
			nameof(SelectedSnapshotSummary),
			nameof(IsRestoreStatusVisible),
			nameof(IsRestoreSucceeded),
			nameof(IsRestoreFailed),
			nameof(RestoreProgressMaximum),
			nameof(RestoreProgressText),
			nameof(IsRestoreRunning),
			nameof(CanCancelRestore),
			nameof(CanSaveRestoreLog),
			nameof(CanDryRun),
			nameof(CanStartRestore),
			nameof(CanCancel),
			nameof(CancelText),
		})
		{
			this.RaisePropertyChanged(name);
		}
	}

	private void OnCultureChanged(object? sender, EventArgs e) => this.RaisePropertyChanged(string.Empty);
}
