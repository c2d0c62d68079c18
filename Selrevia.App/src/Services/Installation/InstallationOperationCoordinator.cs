/*
 * Coordinates one installation operation at a time through a state machine guarded by a lock. The
 * Prepare methods record an operation to resume or replay, and StartAsync, ResumeAsync and
 * ReplayRecentAsync take over the operation in Begin and then run RunAsync. A launch saves the
 * secrets and the active record before starting the operation remotely. ObserveAsync then polls
 * once a second from the last sequence and saves each event's sequence before passing the event to
 * the handler. A final event calls Finish, which records the recent operation, clears the active
 * one and decides which secrets to remove. Change applies each update under the lock and raises
 * StateChanged after releasing it.
 */
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;
using State = Selrevia.Core.Deployment.InstallationOperationCoordinationState;

namespace Selrevia.App.Services.Installation;

/// <summary>
/// Runs one installation operation at a time: launches, resumes or replays it, polls its events
/// into the owning workflow's handler and keeps the resume cursor in the settings. While the
/// operation runs, its backup secrets are kept under the operation id and its module secrets under
/// the installation id. An ended operation becomes the recent operation, a successful one a managed
/// installation. When observing stops before the end, the operation stays persisted as active, so
/// it can be resumed.
/// </summary>
public sealed class InstallationOperationCoordinator(
	IInstallationOperationService installationOperationService,
	IInstallationSettingsService installationSettings,
	IBackupSecretService? backupSecretService,
	IManagedContainerModuleSecretService? managedContainerSecrets,
	IBackupStorageProfileRegistry backupStorageProfileRegistry,
	IManagedInstallationService managedInstallationService) : IInstallationOperationCoordinator
{
	/// <summary>Failed polls in a row after which observing stops.</summary>
	private const int MaximumFailedPolls = 10;
	/// <summary>
	/// This is the wait between polls that return events, and also the wait before retrying after a
	/// failed poll.
	/// </summary>
	private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
	/// <summary>
	/// Every transition goes through Change or runs inside lock (_gate), and Snapshot reads the
	/// machine's State too.
	/// </summary>
	private readonly InstallationOperationCoordinationStateMachine _machine = new();
	/// <summary>
	/// Guards the machine and the fields below it together, so a Snapshot never mixes the values of
	/// two operations.
	/// </summary>
	private readonly Lock _gate = new();
	/// <summary>
	/// The operation being run. It is set in Begin and stays null while the coordinator is idle or
	/// only prepared.
	/// </summary>
	private InstallationOperationRequest? _request;
	private string? _backupProfileId;
	private DateTimeOffset _startedAt;
	/// <summary>
	/// The cursor: the sequence of the last event handled, which is where the next poll starts. A
	/// new launch sets it to 0.
	/// </summary>
	private long _lastSequence;
	private InstallationOperationOutcome? _outcome;
	private string? _failure;
	/// <summary>
	/// The Prepare methods call Clear before setting one of these two, so at most one is set.
	/// </summary>
	private ActiveInstallationOperation? _preparedActive;
	private RecentInstallationOperation? _preparedRetry;
	/// <summary>
	/// Saved by CancelAsync. It is used to go back when the cancel request fails, or when success
	/// arrives while Cancelling.
	/// </summary>
	private State _stateBeforeCancel;

	/// <inheritdoc />
	public event EventHandler? StateChanged;

	/// <inheritdoc />
	public InstallationOperationCoordinatorSnapshot Snapshot
	{
		get
		{
			lock (_gate)
			{
				// The id is taken from the running request first, then from the prepared active
				// operation, then from the prepared retry.
				string? operationId = _request?.OperationId ?? _preparedActive?.Configuration.OperationId ?? _preparedRetry?.OperationId;
				return new(operationId, _machine.State, _lastSequence, _outcome, _failure);
			}
		}
	}

	/// <inheritdoc />
	public ActiveInstallationOperation? PersistedActiveOperation => installationSettings.ActiveOperation;

	/// <inheritdoc />
	public bool HasPersistedOperation => installationSettings.ActiveOperation is not null;

	/// <inheritdoc />
	public bool CanCancel => _machine.State is State.Running or State.Reconnecting;

	/// <inheritdoc />
	public bool HasPreparedRetry => _preparedRetry is not null;

	/// <inheritdoc />
	public bool HasDiagnosticRequest => _request is not null;

	/// <summary>Raises StateChanged, so the workflow that now shows the operation reads its state.</summary>
	public void Activate() => StateChanged?.Invoke(this, EventArgs.Empty);

	/// <inheritdoc />
	public void PrepareActiveOperation(ActiveInstallationOperation operation, bool replayFromBeginning)
	{
		ArgumentNullException.ThrowIfNull(operation);
		Change(() =>
		{
			// PrepareResume runs before Clear, so if the machine throws here, the current data is
			// still intact.
			_machine.PrepareResume();
			Clear();
			// A replay from the beginning observes a copy with LastSequence 0. An operation last
			// seen at sequence 42 is then read again from cursor 0, not 42.
			_preparedActive = replayFromBeginning ? operation with { LastSequence = 0 } : operation;
			_lastSequence = _preparedActive.LastSequence;
		});
	}

	/// <inheritdoc />
	public void PrepareFailedRecentOperation(RecentInstallationOperation operation)
	{
		ArgumentNullException.ThrowIfNull(operation);
		// Two cases are rejected: an outcome other than Failed, and a retry the user already
		// dismissed.
		if (operation.Outcome != InstallationOperationOutcome.Failed || installationSettings.IsRecentOperationRetryDismissed(operation.OperationId))
		{
			throw new InvalidOperationException("Only a failed operation whose retry was not dismissed can be replayed.");
		}

		Change(() =>
		{
			_machine.PrepareResume();
			Clear();
			_preparedRetry = operation;
			_lastSequence = operation.LastSequence;
		});
	}

	/// <inheritdoc />
	public void ClearInvalidActiveOperation(string operationId)
	{
		// Only a prepared active operation with this id is dropped. The persisted settings are not
		// touched.
		if (_preparedActive?.Configuration.OperationId == operationId)
		{
			ResetPrepared();
		}
	}

	/// <summary>Dismisses the retry and forgets the secrets the failed operation kept.</summary>
	public void DismissRecentRetry(string operationId)
	{
		installationSettings.DismissRecentOperationRetry(operationId);
		// Secrets are removed only when the saved recent operation is this one. Module secrets are
		// included, because no installation was left.
		if (installationSettings.RecentOperation is { } recent && recent.OperationId == operationId)
		{
			RemoveSecrets(recent.Configuration, includingModules: true);
		}

		if (_preparedRetry?.OperationId == operationId)
		{
			ResetPrepared();
		}
	}

	/// <summary>Returns to Idle and forgets the last operation, unless one is running.</summary>
	public void ResetTransientState() => Change(() =>
	{
		// While the operation is being started, running, reconnecting or cancelling, nothing is
		// reset or cleared.
		if (_machine.State is State.Starting or State.Running or State.Reconnecting or State.Cancelling)
		{
			return;
		}

		// From Idle, only the fields are cleared; any other state is reset first.
		if (_machine.State != State.Idle)
		{
			_machine.Reset();
		}

		Clear();
	});

	/// <inheritdoc />
	public Task StartAsync(InstallationOperationRequest request, string? backupProfileId, InstallationOperationEventHandler eventHandler)
	{
		ArgumentNullException.ThrowIfNull(request);
		// A new launch starts at cursor 0 with the current time; WithKeptSecrets fills in the
		// secrets the request lacks.
		Begin(WithKeptSecrets(request, backupProfileId), backupProfileId, DateTimeOffset.UtcNow, 0);
		// No token is passed, so observing stops only at a final event or on an exception.
		return RunAsync(launch: true, eventHandler, CancellationToken.None);
	}

	/// <summary>Observes the persisted operation from its cursor (from 0 when prepared for a replay from the beginning).</summary>
	public Task ResumeAsync(ActiveInstallationOperation operation, InstallationOperationRequest request, string? backupProfileId, InstallationOperationEventHandler eventHandler)
	{
		ArgumentNullException.ThrowIfNull(operation);
		if (operation.Configuration.OperationId != request.OperationId)
		{
			throw new ArgumentException("The request belongs to another operation.", nameof(request));
		}

		// A prepared active operation with the same id gives the cursor, which is 0 when prepared
		// for a replay. Otherwise the persisted cursor is used.
		long cursor = _preparedActive is { } prepared && prepared.Configuration.OperationId == request.OperationId ? prepared.LastSequence : operation.LastSequence;
		// A backup profile id from the caller takes precedence over the persisted one. launch is
		// false, so nothing is saved and nothing is started again.
		Begin(request, backupProfileId ?? operation.BackupProfileId, operation.StartedAt, cursor);
		return RunAsync(launch: false, eventHandler, CancellationToken.None);
	}

	/// <summary>Launches the prepared failed operation again under its id and observes the events after its last one.</summary>
	public Task ReplayRecentAsync(InstallationOperationRequest request, InstallationOperationEventHandler eventHandler, CancellationToken cancellationToken = default)
	{
		// ReplayRecentAsync works only after PrepareFailedRecentOperation was called with the same
		// id.
		RecentInstallationOperation recent = _preparedRetry is { } prepared && prepared.OperationId == request.OperationId
			? prepared
			: throw new InvalidOperationException("No failed operation with this id is prepared for a replay.");
		// The original start time is kept, and observing starts after the failed operation's last
		// event, so events already handled are skipped.
		Begin(WithKeptSecrets(request, recent.BackupProfileId), recent.BackupProfileId, recent.StartedAt, recent.LastSequence);
		return RunAsync(launch: true, eventHandler, cancellationToken);
	}

	/// <inheritdoc />
	public async Task CancelAsync(CancellationToken cancellationToken = default)
	{
		InstallationOperationRequest request;
		lock (_gate)
		{
			// The check, the saved state and the switch to Cancelling happen together under the
			// lock.
			request = CanCancel && _request is not null ? _request : throw new InvalidOperationException("No running operation can be cancelled.");
			_stateBeforeCancel = _machine.State;
			_machine.BeginCancellation();
		}

		// Raised outside the lock so handlers can read Snapshot at once.
		StateChanged?.Invoke(this, EventArgs.Empty);
		try
		{
			await installationOperationService.CancelAsync(request, cancellationToken);
		}
		catch
		{
			// The earlier state is restored only while the machine is still Cancelling; a final
			// event may already have moved it on through Finish.
			Change(() =>
			{
				if (_machine.State == State.Cancelling)
				{
					_machine.RestoreAfterCancellationFailure(_stateBeforeCancel);
				}
			});
			throw;
		}
	}

	/// <inheritdoc />
	public Task<string> ReadDiagnosticLogAsync(CancellationToken cancellationToken = default) =>
		_request is { } request
			? installationOperationService.ReadDiagnosticLogAsync(request, cancellationToken)
			: throw new InvalidOperationException("No operation has a diagnostic log.");

	/// <summary>Moves to Starting (refused while another operation runs) and takes the operation over.</summary>
	private void Begin(InstallationOperationRequest request, string? backupProfileId, DateTimeOffset startedAt, long cursor) => Change(() =>
	{
		// Only Succeeded and Cancelled are reset here; every other state goes to BeginStart
		// unchanged.
		if (_machine.State is State.Succeeded or State.Cancelled)
		{
			_machine.Reset();
		}

		_machine.BeginStart();
		// Clear runs after BeginStart, so the prepared data is dropped only once the start has
		// been accepted, and then the new values are set.
		Clear();
		_request = request;
		_backupProfileId = backupProfileId;
		_startedAt = startedAt;
		_lastSequence = cursor;
	});

	private async Task RunAsync(bool launch, InstallationOperationEventHandler eventHandler, CancellationToken cancellationToken)
	{
		// Begin has just set this, inside the same call chain.
		InstallationOperationRequest request = _request!;
		if (launch)
		{
			try
			{
				// The secrets and the active record are saved before the remote start; if saving
				// fails, the start is never attempted.
				KeepSecrets(request);
				if (!installationSettings.SaveActiveOperation(new ActiveInstallationOperation(request.Configuration, _lastSequence, _startedAt, _backupProfileId)))
				{
					throw new IOException("The active operation cannot be saved.");
				}

				await installationOperationService.StartAsync(request, cancellationToken);
			}
			catch (Exception exception)
			{
				// Any failure before or during the start ends the operation as Failed. Finish
				// records it and keeps the secrets for a replay, and the exception is then
				// rethrown.
				Finish(InstallationOperationOutcome.Failed, FailureOf(exception));
				throw;
			}
		}

		// A resume comes straight here, because its operation is already running remotely.
		Change(_machine.MarkRunning);
		try
		{
			await ObserveAsync(request, eventHandler, cancellationToken);
		}
		catch (Exception exception)
		{
			// Observing stopped without a final event. No Finish runs, so the active record stays
			// persisted and can be resumed. The machine becomes Failed only from a live state, and
			// the failure text is always recorded.
			Change(() =>
			{
				if (_machine.State is State.Running or State.Reconnecting or State.Cancelling)
				{
					_machine.MarkFailed();
				}

				_failure = FailureOf(exception);
			});
			throw;
		}
	}

	private async Task ObserveAsync(InstallationOperationRequest request, InstallationOperationEventHandler eventHandler, CancellationToken cancellationToken)
	{
		// The counter goes back to 0 on every successful poll, so the limit counts only failures
		// in a row.
		int failedPolls = 0;
		while (true)
		{
			IReadOnlyList<InstallationOperationEvent> events;
			try
			{
				// Each poll asks only for the events after _lastSequence.
				events = await installationOperationService.ObserveAsync(request, _lastSequence, cancellationToken);
				failedPolls = 0;
			}
			catch (InstallationOperationException exception) when (exception.Failure is InstallationOperationFailure.Connection or InstallationOperationFailure.Observation
				&& ++failedPolls < MaximumFailedPolls)
			{
				// Only Connection and Observation failures are retried; on such a failure the
				// filter adds one to the counter. Failures 1 to 9 in a row are retried, and the
				// 10th escapes to RunAsync, as does any other exception.
				Change(() =>
				{
					// Only Running moves to Reconnecting; a Cancelling state stays as it is.
					if (_machine.State == State.Running)
					{
						_machine.MarkReconnecting();
					}
				});
				// The delay observes the token; a cancelled token makes it throw, which ends
				// observing through RunAsync.
				await Task.Delay(PollInterval, cancellationToken);
				continue;
			}

			// A successful poll brings Reconnecting back to Running.
			if (_machine.State == State.Reconnecting)
			{
				Change(_machine.MarkRunning);
			}

			foreach (InstallationOperationEvent item in events)
			{
				lock (_gate)
				{
					// The cursor moves forward event by event, so Snapshot shows progress within a
					// batch.
					_lastSequence = item.Sequence;
				}

				// The sequence is saved before the handler runs, so a resume after a handler
				// failure starts after this event.
				await installationSettings.SaveActiveOperationSequenceAsync(request.OperationId, item.Sequence);
				await eventHandler(item, cancellationToken);
				// These three event types end the operation; all other events are only passed to
				// the handler.
				InstallationOperationOutcome? outcome = item.Type switch
				{
					"operation_succeeded" => InstallationOperationOutcome.Succeeded,
					"operation_failed" => InstallationOperationOutcome.Failed,
					"operation_cancelled" => InstallationOperationOutcome.Cancelled,
					_ => null,
				};
				if (outcome is { } ended)
				{
					// A failure code is read from the "code" property only for a failed event
					// whose data is an object; otherwise the failure is null.
					Finish(ended, ended == InstallationOperationOutcome.Failed && item.Data.ValueKind == System.Text.Json.JsonValueKind.Object
						&& item.Data.TryGetProperty("code", out var code) ? code.GetString() : null);
					// Events after the final one in the same batch are not handled.
					return;
				}
			}

			// The method waits one interval after each batch, even a non-empty one.
			await Task.Delay(PollInterval, cancellationToken);
		}
	}

	/// <summary>Records the end: recent operation, no active one, a managed installation on success.</summary>
	private void Finish(InstallationOperationOutcome outcome, string? failure)
	{
		InstallationOperationRequest request = _request!;
		DateTimeOffset finishedAt = DateTimeOffset.UtcNow;
		lock (_gate)
		{
			// If success arrives while a cancel request is pending, the earlier state is restored
			// first, so MarkSucceeded starts from a live state.
			if (outcome == InstallationOperationOutcome.Succeeded && _machine.State == State.Cancelling)
			{
				_machine.RestoreAfterCancellationFailure(_stateBeforeCancel);
			}

			// Any outcome other than Succeeded or Failed marks the machine as Cancelled.
			Action mark = outcome switch
			{
				InstallationOperationOutcome.Succeeded => _machine.MarkSucceeded,
				InstallationOperationOutcome.Failed => _machine.MarkFailed,
				_ => _machine.MarkCancelled,
			};
			mark();
			_outcome = outcome;
			_failure = failure;
		}

		// Persisting runs after the lock is released. The recent operation is saved before the
		// active one is cleared.
		installationSettings.SaveRecentOperation(new RecentInstallationOperation(request.Configuration, outcome, _lastSequence, _startedAt, finishedAt, _backupProfileId, failure));
		installationSettings.ClearActiveOperation(request.OperationId);
		if (outcome == InstallationOperationOutcome.Succeeded)
		{
			// The managed installation gets an empty string when the operation had no backup
			// profile.
			managedInstallationService.SaveSuccessfulInstallation(request.Configuration, _backupProfileId ?? string.Empty, finishedAt);
		}

		// A failed operation keeps its secrets for a replay; a cancelled one leaves no installation.
		if (outcome != InstallationOperationOutcome.Failed)
		{
			// On success only the backup secrets are removed, and the module secrets stay under
			// the profile id. On cancel both are removed.
			RemoveSecrets(request.Configuration, includingModules: outcome == InstallationOperationOutcome.Cancelled);
		}

		// Raised directly, not through Change, because the persisting above ran outside the lock.
		StateChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Fills missing secrets from the kept ones, the backup ones else from the backup storage profile.</summary>
	private InstallationOperationRequest WithKeptSecrets(InstallationOperationRequest request, string? backupProfileId)
	{
		InstallationConfiguration configuration = request.Configuration;
		BackupSecrets? backup = request.BackupSecrets;
		// Backup secrets are looked up only when the request has none and the configuration has
		// backups enabled with a repository.
		if (backup is null && configuration.Backup is { Enabled: true, Repository: { } repository })
		{
			// Secrets kept under the operation id take precedence, as after a failed launch;
			// otherwise they are resolved from the backup storage profile.
			if (backupSecretService is not null && backupSecretService.TryGet(configuration.OperationId, out BackupSecrets kept))
			{
				backup = kept;
			}
			else if (backupProfileId is not null && backupStorageProfileRegistry.TryResolve(backupProfileId, repository, out BackupStorageSelection selection))
			{
				backup = selection.Secrets;
			}
		}

		// The request's module secrets are copied and take precedence; only enabled modules
		// missing from them are filled from the store.
		Dictionary<string, ManagedContainerModuleSecrets> modules = new(request.ModuleSecrets ?? new Dictionary<string, ManagedContainerModuleSecrets>());
		foreach (string moduleId in ModuleIds(configuration).Where(moduleId => !modules.ContainsKey(moduleId)))
		{
			if (managedContainerSecrets is not null && managedContainerSecrets.TryGet(configuration.ProfileId, moduleId, out ManagedContainerModuleSecrets secrets))
			{
				modules[moduleId] = secrets;
			}
		}

		// The request itself is left unchanged. An empty module set becomes null, not an empty
		// dictionary.
		return request with { BackupSecrets = backup, ModuleSecrets = modules.Count > 0 ? modules : null };
	}

	/// <summary>
	/// Called only on a launch, just before the active record is saved.
	/// </summary>
	private void KeepSecrets(InstallationOperationRequest request)
	{
		if (request.BackupSecrets is { } backup)
		{
			backupSecretService?.Save(request.OperationId, backup);
		}

		foreach ((string moduleId, ManagedContainerModuleSecrets secrets) in request.ModuleSecrets ?? new Dictionary<string, ManagedContainerModuleSecrets>())
		{
			// Module secrets are saved under the profile id, so all operations of that profile
			// share them.
			managedContainerSecrets?.Save(request.Configuration.ProfileId, moduleId, secrets);
		}
	}

	private void RemoveSecrets(InstallationConfiguration configuration, bool includingModules)
	{
		// The backup secrets kept under the operation id are removed every time; module secrets
		// are removed only when asked.
		backupSecretService?.Remove(configuration.OperationId);
		foreach (string moduleId in includingModules ? ModuleIds(configuration) : [])
		{
			managedContainerSecrets?.Remove(configuration.ProfileId, moduleId);
		}
	}

	/// <summary>The enabled optional modules of the installation.</summary>
	private static IEnumerable<string> ModuleIds(InstallationConfiguration configuration) =>
		new[] { configuration.Playwright, configuration.Monitoring, configuration.Qdrant, configuration.Docling, configuration.Gotenberg }
			.Where(module => module is { Enabled: true })
			.Select(module => module!.ModuleId)
			.Concat(configuration.Valkey is { Enabled: true } ? [ValkeyManagedContainerModule.ModuleId] : []);

	/// <summary>
	/// For an InstallationOperationException this is the failure's enum name; for anything else it
	/// is the type name, such as "IOException" from the save check above.
	/// </summary>
	private static string FailureOf(Exception exception) =>
		(exception as InstallationOperationException)?.Failure.ToString() ?? exception.GetType().Name;

	private void ResetPrepared() => Change(() =>
	{
		// Only a prepared, not yet begun operation is dropped; a running one is left alone.
		if (_machine.State == State.ResumePending)
		{
			_machine.Reset();
			Clear();
		}
	});

	/// <summary>
	/// The machine and _startedAt are not touched here; Begin always sets _startedAt before it is
	/// read.
	/// </summary>
	private void Clear()
	{
		_request = null;
		_backupProfileId = null;
		_lastSequence = 0;
		_outcome = null;
		_failure = null;
		_preparedActive = null;
		_preparedRetry = null;
	}

	/// <summary>Applies a state change under the lock, then raises StateChanged.</summary>
	private void Change(Action change)
	{
		// The change runs under the lock, and StateChanged is raised after it is released, so
		// handlers run without the lock held.
		lock (_gate)
		{
			change();
		}

		StateChanged?.Invoke(this, EventArgs.Empty);
	}
}
