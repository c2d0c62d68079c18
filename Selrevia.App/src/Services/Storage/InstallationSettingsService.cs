namespace Selrevia.App.Services.Storage;

/// <summary>
/// Keeps the installation wizard's last base domain and the active and recent installation
/// operation in the application settings. Each Save method returns false when the settings cannot
/// be written.
/// </summary>
internal sealed class InstallationSettingsService(IAppSettingsStore settingsStore) : IInstallationSettingsService
{
	private readonly IAppSettingsStore _settingsStore = settingsStore;

	/// <inheritdoc />
	public string LastBaseDomain => _settingsStore.Current.LastBaseDomain;

	/// <inheritdoc />
	public ActiveInstallationOperation? ActiveOperation => _settingsStore.Current.ActiveOperation;

	/// <inheritdoc />
	public RecentInstallationOperation? RecentOperation => _settingsStore.Current.RecentOperation;

	/// <inheritdoc />
	public bool SaveLastBaseDomain(string baseDomain)
	{
		ArgumentNullException.ThrowIfNull(baseDomain);
		return _settingsStore.Update(settings => settings with { LastBaseDomain = baseDomain.Trim() });
	}

	/// <inheritdoc />
	public bool SaveActiveOperation(ActiveInstallationOperation operation)
	{
		ArgumentNullException.ThrowIfNull(operation);
		return _settingsStore.Update(settings => settings with { ActiveOperation = operation });
	}

	/// <summary>
	/// Moves the resume cursor of the active operation forward (never back). False when
	/// <paramref name="operationId"/> is not the active operation or the settings cannot be written.
	/// </summary>
	public Task<bool> SaveActiveOperationSequenceAsync(string operationId, long sequence) =>
		Task.Run(() =>
		{
			var saved = false;
			var written = _settingsStore.Update(settings =>
			{
				if (settings.ActiveOperation is not { } active || active.Configuration.OperationId != operationId)
				{
					return settings;
				}

				saved = true;
				return settings with
				{
					ActiveOperation = active with { LastSequence = Math.Max(active.LastSequence, sequence) },
				};
			});
			return written && saved;
		});

	/// <summary>
	/// Forgets the active operation when it is <paramref name="operationId"/>; another active
	/// operation is kept. False only when the settings cannot be written.
	/// </summary>
	public bool ClearActiveOperation(string operationId)
	{
		if (_settingsStore.Current.ActiveOperation?.Configuration.OperationId != operationId)
		{
			return true;
		}

		return _settingsStore.Update(settings =>
			settings.ActiveOperation?.Configuration.OperationId == operationId
				? settings with { ActiveOperation = null }
				: settings);
	}

	/// <inheritdoc />
	public bool SaveRecentOperation(RecentInstallationOperation operation)
	{
		ArgumentNullException.ThrowIfNull(operation);
		return _settingsStore.Update(settings => settings with { RecentOperation = operation });
	}

	/// <inheritdoc />
	public bool IsRecentOperationRetryDismissed(string operationId) =>
		_settingsStore.Current.DismissedRetryOperationIds.Contains(operationId, StringComparer.Ordinal);

	/// <inheritdoc />
	public bool DismissRecentOperationRetry(string operationId)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(operationId);
		if (IsRecentOperationRetryDismissed(operationId))
		{
			return true;
		}

		return _settingsStore.Update(settings => settings with
		{
			DismissedRetryOperationIds = [.. settings.DismissedRetryOperationIds, operationId],
		});
	}
}
