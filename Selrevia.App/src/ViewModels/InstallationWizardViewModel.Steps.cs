/*
 * Drives the installation wizard from server choice through readiness checks, components and
 * backup settings to the installation run, and resumes or retries an operation left from an
 * earlier run. On the server step, Next builds the SSH connection and host key and starts the
 * readiness checks; later steps only advance. Install copies the wizard's entries into the draft,
 * builds a configuration and request, and hands them to the coordinator; Resume rebuilds a request
 * from a stored configuration. During any run, each coordinator event passes through
 * OnOperationEventAsync, which updates the phase rows and forwards the event for user questions.
 * IsRunning, _isSucceeded and ResumeMessage together decide which buttons are enabled.
 */
namespace Selrevia.App.ViewModels;

using System.Collections.ObjectModel;
using System.Text.Json;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.Core.Deployment;

/// <summary>
/// The wizard's steps, the installation with one row per phase, and the resume or retry of an
/// interrupted or failed installation.
/// </summary>
public sealed partial class InstallationWizardViewModel
{
	/// <summary>
	/// Step indices in wizard order. Next and Back move by one, and IsNextVisible hides Next on the
	/// last step, so the steps must stay consecutive from zero.
	/// </summary>
	private const int ServerStep = 0;
	private const int ReadinessStep = 1;
	private const int ComponentsStep = 2;
	private const int BackupStep = 3;
	private const int InstallStep = 4;

	/// <summary>Row markers in the order of <see cref="InstallationPhaseState"/>.</summary>
	private static readonly string[] PhaseMarkers = ["○", "◐", "✓", "✗", "–"];

	/// <summary>
	/// Set only by Next on the server step. RunReadiness returns early and CanInstall stays false
	/// until both hold values.
	/// </summary>
	private SshConnectionRequest? _connection;
	private SshHostKey? _hostKey;
	/// <summary>
	/// OfferInterruptedOperation sets at most one of these. Resume and ResumeLabel prefer the
	/// interrupted operation.
	/// </summary>
	private ActiveInstallationOperation? _interruptedOperation;
	private RecentInstallationOperation? _failedOperation;
	/// <summary>
	/// The run in progress. These are set before RunOperationAsync starts, because
	/// OnOperationEventAsync reads them for every event.
	/// </summary>
	private InstallationOperationRequest? _operationRequest;
	private string? _operationBackupProfileId;
	/// <summary>
	/// Domain named in the final status message that Finish writes.
	/// </summary>
	private string _operationDomain = string.Empty;
	/// <summary>
	/// A plain field without its own change notification. CanGoBack and CanInstall see its new
	/// value when IsRunning next changes.
	/// </summary>
	private bool _isSucceeded;

	/// <summary>
	/// The listed properties are re-raised whenever the field changes.
	/// </summary>
	[Reactive(nameof(CanGoNext), nameof(CanGoBack), nameof(IsNextVisible), nameof(CanInstall))]
	private int _stepIndex;

	[Reactive(nameof(CanGoBack), nameof(CanInstall), nameof(CanClose), nameof(CanShowLog))]
	private bool _isRunning;

	[Reactive]
	private string _installStatus = string.Empty;

	/// <summary>
	/// While an offer is shown, Back and Install stay disabled, so only Resume or Dismiss can act.
	/// </summary>
	[Reactive(nameof(HasResumeOffer), nameof(CanGoBack), nameof(CanInstall), nameof(CanDismiss))]
	private string? _resumeMessage;

	public string BackLabel => _localization["CommonBack"];

	public string NextLabel => _localization["CommonNext"];

	public string CloseLabel => _localization["CommonClose"];

	public string InstallLabel => _localization["InstallStart"];

	public string CancelInstallationLabel => _localization["InstallCancel"];

	public string ShowLogLabel => _localization["InstallShowLog"];

	public string ResumeLabel => _localization[_interruptedOperation is null ? "InstallRetry" : "InstallResume"];

	public string DismissLabel => _localization["InstallDismiss"];

	/// <summary>Gets one row per installation phase.</summary>
	public ObservableCollection<InstallationPhaseItem> Phases { get; } = [];

	/// <summary>Gets whether the current step is complete and valid.</summary>
	public bool CanGoNext => StepIndex switch
	{
		ServerStep => SelectedServerProfile is not null && IsValid(nameof(Domain)),
		ReadinessStep => _readinessState is ReadinessPresentationState.Success or ReadinessPresentationState.Warning,
		ComponentsStep => _resourceLevel != ResourceLoadLevel.Critical,
		BackupStep => IsValid(BackupValidationProperties),
		_ => false,
	};

	public bool IsNextVisible => StepIndex < InstallStep;

	public bool CanGoBack => StepIndex > ServerStep && !IsRunning && !_isSucceeded && ResumeMessage is null;

	public bool CanInstall => StepIndex == InstallStep && _connection is not null && !IsRunning && !_isSucceeded && ResumeMessage is null;

	public bool CanClose => !IsRunning;

	/// <summary>
	/// The log stays available after a run as long as the coordinator keeps a diagnostic request.
	/// </summary>
	public bool CanShowLog => IsRunning || _coordinator.HasDiagnosticRequest;

	public bool HasResumeOffer => ResumeMessage is not null;

	/// <summary>
	/// Only a failed operation can be dismissed. An interrupted one can only be resumed.
	/// </summary>
	public bool CanDismiss => HasResumeOffer && _failedOperation is not null;

	/// <summary>
	/// Applies one operation event to the phase rows and, for a final event, ends the run.
	/// </summary>
	private void Apply(InstallationOperationEvent operationEvent)
	{
		var data = operationEvent.Data;
		// Event data that is not a JSON object yields no phase id. The phase cases then fall
		// through their guards, while the operation_* cases still apply. Unknown event types are
		// ignored.
		var phaseId = data.ValueKind == JsonValueKind.Object ? OperationPhaseStatus.ReadString(data, "phaseId") : null;
		switch (operationEvent.Type)
		{
			case "phase_started" when phaseId is not null:
				// The title of the phase that just started becomes the wizard's status line.
				InstallStatus = SetPhase(phaseId, InstallationPhaseState.Running).Title;
				break;
			case "phase_completed" when phaseId is not null:
				SetPhase(phaseId, InstallationPhaseState.Completed);
				break;
			case "phase_failed" when phaseId is not null:
				SetPhase(phaseId, InstallationPhaseState.Failed);
				break;
			// Progress without a formable pull message matches no case and leaves the row
			// unchanged.
			case "image_progress" when phaseId is not null && OperationPhaseStatus.GetImagePullMessage(_localization, data) is { } message:
				SetPhase(phaseId, InstallationPhaseState.Running, message);
				break;
			case "operation_succeeded":
				Finish(InstallationPhaseState.Completed, "InstallSucceeded");
				break;
			case "operation_failed":
				Finish(InstallationPhaseState.Failed, "InstallFailed");
				break;
			case "operation_cancelled":
				Finish(InstallationPhaseState.Cancelled, "InstallCancelled");
				break;
		}
	}

	[ReactiveCommand]
	private async Task Next()
	{
		// Guards against the command being invoked while the current step is incomplete.
		if (!CanGoNext)
		{
			return;
		}

		// Only the server step needs work before advancing. For example, from step 3 (backup),
		// Next simply moves to step 4 (install).
		if (StepIndex != ServerStep)
		{
			StepIndex++;
			return;
		}

		if (!TryCreateConnection(_serverProfiles, SelectedServerProfile!, out var connection, out var hostKey))
		{
			ServerMessage = _localization["RestoreTargetSecretMissing"];
			return;
		}

		(_connection, _hostKey, ServerMessage) = (connection, hostKey, string.Empty);
		// The step changes before the checks start, so the readiness page is shown while they run.
		StepIndex = ReadinessStep;
		await RunReadiness();
	}

	[ReactiveCommand]
	private void Back()
	{
		if (CanGoBack)
		{
			StepIndex--;
		}
	}

	/// <summary>Runs the engine's readiness checks on the chosen server for the entered domain.</summary>
	[ReactiveCommand]
	private async Task RunReadiness()
	{
		// Also keeps a second run from starting while one is in progress.
		if (_connection is null || _hostKey is null || IsReadinessRunning)
		{
			return;
		}

		ReadinessChecks.Clear();
		_capacity = null;
		SetReadiness(ReadinessPresentationState.Running, _localization["InstallReadinessRunning"]);
		try
		{
			var result = await _readinessService.RunAsync(new ServerReadinessRequest(
				$"preflight-{Guid.NewGuid():N}",
				_connection,
				_hostKey,
				InstallationDraft.BuildN8nDomain(Domain),
				SelectedServerProfile!.Host));
			foreach (var check in result.Checks)
			{
				// When the lookup returns the key itself, the row falls back to the raw check id.
				// For example, check "disk" looks up "ReadinessCheck_disk" and shows "disk" if
				// that key comes back unchanged.
				var nameKey = "ReadinessCheck_" + check.Id;
				ReadinessChecks.Add(new ReadinessCheckItem(
					check.Status switch { PreflightCheckStatus.Success => "✓", PreflightCheckStatus.Warning => "!", _ => "✗" },
					_localization[nameKey] is var name && name != nameKey ? name : check.Id,
					_localization["ReadinessStatus" + check.Status],
					check.Detail));
			}

			_capacity = result.Capacity;
			// Errors outrank warnings. One warning and no errors gives Warning, which CanGoNext
			// still accepts.
			var state = result.HasErrors
				? ReadinessPresentationState.Error
				: result.Checks.Any(check => check.Status == PreflightCheckStatus.Warning)
					? ReadinessPresentationState.Warning
					: ReadinessPresentationState.Success;
			SetReadiness(state, _localization["InstallReadiness" + state]);
		}
		catch (ServerReadinessException exception)
		{
			// _capacity stays null after a failed run, because it was cleared before the checks.
			SetReadiness(ReadinessPresentationState.Error, Format("InstallReadinessFailed", exception.Failure));
		}

		// Runs after both success and failure, so the capacity text and resource level reflect the
		// latest result.
		this.RaisePropertyChanged(nameof(CapacityText));
		UpdateResources();
	}

	/// <summary>
	/// Starts the installation through the coordinator, which keeps the backup secrets for a retry
	/// and adds the installation to the list on success.
	/// </summary>
	[ReactiveCommand]
	private async Task Install()
	{
		if (!CanInstall || SelectedServerProfile is not { } profile)
		{
			return;
		}

		_draft.Host = profile.Host;
		_draft.SshPort = profile.SshPort;
		_draft.AcceptedHostFingerprint = profile.AcceptedHostFingerprint;
		_draft.BaseDomain = Domain;
		// Falls back to "UTC" when no time zone is selected.
		_draft.Timezone = SelectedTimeZone?.Id ?? "UTC";
		_draft.UseBackup = UseBackup;
		if (UseBackup)
		{
			var retention = BackupRetention;
			_draft.BackupEndpoint = BackupEndpoint;
			_draft.BackupBucket = BackupBucket;
			_draft.BackupRegion = BackupRegion;
			// Only SFTP backups carry a repository.
			_draft.BackupRepository = IsSftpBackup ? _backupSelection?.Repository : null;
			_draft.BackupSchedule = BackupSchedule;
			_draft.BackupAllCopiesRetentionDays = retention.AllCopiesForDays;
			_draft.BackupDailyRetention = retention.Daily;
			_draft.BackupMonthlyRetention = retention.Monthly;
		}

		// Each install gets a fresh operation id.
		var configuration = _draft.CreateConfiguration($"install-{Guid.NewGuid():N}", profile.Id);
		// The repository password goes with either backup kind. Access keys are sent only for S3
		// and the SFTP password only for SFTP.
		var secrets = UseBackup
			? new BackupSecrets(
				IsS3Backup ? BackupAccessKeyId : null,
				IsS3Backup ? BackupSecretAccessKey : null,
				BackupRepositoryPassword,
				IsSftpBackup ? BackupSftpPassword : null)
			: null;
		_installationSettings.SaveLastBaseDomain(Domain);
		_operationDomain = configuration.Installation.Domain;
		// Pending rows must exist before the run, so that each event replaces a row in place.
		ResetPhases(UseBackup);
		var request = new InstallationOperationRequest(_connection!, _hostKey!, configuration, secrets);
		(_operationRequest, _operationBackupProfileId) = (request, UseBackup ? SelectedBackupProfile?.Id : null);
		await RunOperationAsync(() => _coordinator.StartAsync(request, _operationBackupProfileId, OnOperationEventAsync));
	}

	/// <summary>Resumes the interrupted operation from its first event, or replays the failed one.</summary>
	[ReactiveCommand]
	private async Task Resume()
	{
		// The configuration stored with the operation is used, not the wizard's current entries.
		var configuration = _interruptedOperation?.Configuration ?? _failedOperation?.Configuration;
		if (configuration is null || IsRunning)
		{
			return;
		}

		// The connection is rebuilt from the current server profile that matches the stored
		// profile id.
		var profile = _serverProfiles.GetAll().FirstOrDefault(item => item.Id == configuration.ProfileId);
		if (profile is null || !TryCreateConnection(_serverProfiles, profile, out var connection, out var hostKey))
		{
			// Tells a missing profile apart from a profile whose secret cannot be read.
			InstallStatus = _localization[profile is null ? "RestoreTargetProfileNotFound" : "RestoreTargetSecretMissing"];
			return;
		}

		// The coordinator reads the backup secrets it kept for the operation; a resume only observes.
		var request = new InstallationOperationRequest(connection, hostKey, configuration);
		(_operationRequest, _operationBackupProfileId) = (request, _interruptedOperation?.BackupProfileId ?? _failedOperation?.BackupProfileId);
		_operationDomain = configuration.Installation.Domain;
		ResumeMessage = null;
		ResetPhases(configuration.Backup?.Enabled == true);
		// An interrupted operation is replayed from its first event and then followed. A failed
		// one is replayed from the recent record.
		if (_interruptedOperation is { } active)
		{
			await RunOperationAsync(() =>
			{
				_coordinator.PrepareActiveOperation(active, replayFromBeginning: true);
				return _coordinator.ResumeAsync(active, request, active.BackupProfileId, OnOperationEventAsync);
			});
		}
		else
		{
			var failed = _failedOperation!;
			await RunOperationAsync(() =>
			{
				_coordinator.PrepareFailedRecentOperation(failed);
				return _coordinator.ReplayRecentAsync(request, OnOperationEventAsync);
			});
		}
	}

	/// <summary>Gives up the retry of a failed installation and starts the wizard from its first step.</summary>
	[ReactiveCommand]
	private void Dismiss()
	{
		if (!CanDismiss)
		{
			return;
		}

		// Records the dismissal, so that OfferInterruptedOperation skips this operation from now
		// on.
		_coordinator.DismissRecentRetry(_failedOperation!.OperationId);
		_failedOperation = null;
		ResumeMessage = null;
		Phases.Clear();
		StepIndex = ServerStep;
	}

	[ReactiveCommand]
	private async Task CancelInstallation()
	{
		// Does nothing when there is no run or the coordinator refuses to cancel.
		if (!IsRunning || !_coordinator.CanCancel)
		{
			return;
		}

		InstallStatus = _localization["RestoreCancelling"];
		try
		{
			await _coordinator.CancelAsync();
		}
		catch (InstallationOperationException)
		{
			// A failed cancel only changes the status text. IsRunning stays true until a final
			// event arrives.
			InstallStatus = _localization["InstallCancelFailed"];
		}
	}

	[ReactiveCommand]
	private async Task ShowLog()
	{
		string log;
		try
		{
			log = await _coordinator.ReadDiagnosticLogAsync();
		}
		catch (InstallationOperationException)
		{
			await _dialogService.ShowErrorAsync(_localization["InstallLogTitle"], _localization["InstallLogFailed"]);
			return;
		}

		await _dialogService.ShowDiagnosticLogAsync(_localization["InstallLogTitle"], log);
	}

	[ReactiveCommand]
	private void Close()
	{
		if (CanClose)
		{
			// Unsubscribes before closing so the culture event no longer refers to this view
			// model.
			_localization.CultureChanged -= OnCultureChanged;
			_close();
		}
	}

	/// <summary>
	/// Offers an operation that was still running when the application ended, or else the recent
	/// failed one that was not dismissed.
	/// </summary>
	private void OfferInterruptedOperation()
	{
		// A persisted active operation takes precedence over a recent failed one.
		if (_coordinator.HasPersistedOperation)
		{
			_interruptedOperation = _coordinator.PersistedActiveOperation;
		}
		else if (_installationSettings.RecentOperation is { Outcome: InstallationOperationOutcome.Failed } recent
			&& !_installationSettings.IsRecentOperationRetryDismissed(recent.OperationId))
		{
			_failedOperation = recent;
		}

		var configuration = _interruptedOperation?.Configuration ?? _failedOperation?.Configuration;
		if (configuration is not null)
		{
			// Jumps straight to the install step, with rows matching the stored backup choice.
			ResetPhases(configuration.Backup?.Enabled == true);
			StepIndex = InstallStep;
			ResumeMessage = Format(_interruptedOperation is null ? "InstallRetryMessage" : "InstallResumeMessage", configuration.Installation.Domain);
		}
	}

	/// <summary>
	/// The coordinator awaits without leaving the caller's context, so events arrive on the UI
	/// thread that started the operation. A question of the engine (an SFTP server's host key)
	/// goes to the user.
	/// </summary>
	private Task OnOperationEventAsync(InstallationOperationEvent operationEvent, CancellationToken cancellationToken)
	{
		// Rows are updated before any user question, so the screen shows the phase being asked
		// about.
		Apply(operationEvent);
		return _userActions.HandleAsync(
			operationEvent,
			_operationRequest!.Connection,
			_operationRequest.AcceptedHostKey,
			_operationBackupProfileId is { } id ? _backupProfiles.FindById(id) as SftpStorageProfileInfo : null,
			cancellationToken);
	}

	private async Task RunOperationAsync(Func<Task> operation)
	{
		// Clears a previous success so that Back and Install reflect the new run.
		_isSucceeded = false;
		IsRunning = true;
		InstallStatus = _localization["InstallStarting"];
		try
		{
			await operation();
		}
		catch (Exception exception)
		{
			// The coordinator has recorded the failure (a launch failure becomes a retryable recent
			// operation); what remains is to say so instead of ending the command with it.
			IsRunning = false;
			// Known failures show their localized reason. Any other exception shows its message.
			InstallStatus = Format("InstallStartFailed", exception is InstallationOperationException { Failure: var failure }
				? _localization["InstallationOperationFailure" + failure]
				: exception.Message);
		}
	}

	private void Finish(InstallationPhaseState state, string messageKey)
	{
		// The snapshot is needed because SetPhase replaces items in Phases while the loop runs. On
		// operation_failed, a still-running phase is marked Failed.
		foreach (var phase in Phases.Where(phase => phase.State == InstallationPhaseState.Running).ToArray())
		{
			SetPhase(phase.Id, state);
		}

		// _isSucceeded is set before IsRunning, so the notification from IsRunning already sees
		// the new value.
		_isSucceeded = state == InstallationPhaseState.Completed;
		IsRunning = false;
		InstallStatus = Format(messageKey, _operationDomain);
	}

	private void ResetPhases(bool backupEnabled)
	{
		Phases.Clear();
		// Without backup, the configure_backup and initial_backup phases get no rows.
		foreach (var phaseId in InstallationPhaseIds.Where(id => backupEnabled || id is not ("configure_backup" or "initial_backup")))
		{
			SetPhase(phaseId, InstallationPhaseState.Pending);
		}
	}

	/// <summary>Replaces the phase's row, or adds one for a phase the list does not name.</summary>
	private InstallationPhaseItem SetPhase(string phaseId, InstallationPhaseState state, string? status = null)
	{
		// The marker is indexed by the enum value, so PhaseMarkers must follow the order of
		// InstallationPhaseState.
		var item = new InstallationPhaseItem(
			phaseId,
			PhaseMarkers[(int)state],
			OperationPhaseStatus.GetMessage(_localization, phaseId, "InstallStatusRunning"),
			status ?? _localization["InstallPhase" + state],
			state);
		// Replacing at the found index keeps the row in its position.
		var index = Phases.Select(phase => phase.Id).ToList().IndexOf(phaseId);
		if (index < 0)
		{
			Phases.Add(item);
		}
		else
		{
			Phases[index] = item;
		}

		return item;
	}

	private void SetReadiness(ReadinessPresentationState state, string message)
	{
		// CanGoNext has to be raised here because the readiness state is a plain field.
		_readinessState = state;
		ReadinessMessage = message;
		this.RaisePropertyChanged(nameof(IsReadinessRunning));
		this.RaisePropertyChanged(nameof(CanGoNext));
	}
}
