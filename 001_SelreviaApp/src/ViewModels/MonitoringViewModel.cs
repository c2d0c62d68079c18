using ReactiveUI.Primitives;

using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;

using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;

using ReactiveUI;

using SkiaSharp;

namespace Selrevia.App.ViewModels;

public sealed partial class MonitoringViewModel : ViewModelBase, IDisposable
{
	public string Status
	{
		get => _status;
		private set
		{
			_ = this.RaiseAndSetIfChanged(ref _status, value);
			// HasStatus is derived from Status and has no setter of its own, so it is raised here.
			this.RaisePropertyChanged(nameof(HasStatus));
		}
	}

	public string CpuValue
	{
		get => _cpuValue;
		private set => _ = this.RaiseAndSetIfChanged(ref _cpuValue, value);
	}

	public string MemoryValue
	{
		get => _memoryValue;
		private set => _ = this.RaiseAndSetIfChanged(ref _memoryValue, value);
	}

	public string DiskValue
	{
		get => _diskValue;
		private set => _ = this.RaiseAndSetIfChanged(ref _diskValue, value);
	}

	public string Uptime
	{
		get => _uptime;
		private set
		{
			_ = this.RaiseAndSetIfChanged(ref _uptime, value);
			// UptimeSummary is derived from Uptime, so it is raised here.
			this.RaisePropertyChanged(nameof(UptimeSummary));
		}
	}

	public string CpuStatus
	{
		get => _cpuStatus;
		private set => _ = this.RaiseAndSetIfChanged(ref _cpuStatus, value);
	}

	public string MemoryStatus
	{
		get => _memoryStatus;
		private set => _ = this.RaiseAndSetIfChanged(ref _memoryStatus, value);
	}

	public string DiskStatus
	{
		get => _diskStatus;
		private set => _ = this.RaiseAndSetIfChanged(ref _diskStatus, value);
	}

	public string CpuLimit
	{
		get => _cpuLimit;
		private set => _ = this.RaiseAndSetIfChanged(ref _cpuLimit, value);
	}

	public string MemoryLimit
	{
		get => _memoryLimit;
		private set => _ = this.RaiseAndSetIfChanged(ref _memoryLimit, value);
	}

	public string DiskLimit
	{
		get => _diskLimit;
		private set => _ = this.RaiseAndSetIfChanged(ref _diskLimit, value);
	}

	public string PostgreSqlStatus
	{
		get => _postgreSqlStatus;
		private set => _ = this.RaiseAndSetIfChanged(ref _postgreSqlStatus, value);
	}

	public string PostgreSqlDatabase
	{
		get => _postgreSqlDatabase;
		private set => _ = this.RaiseAndSetIfChanged(ref _postgreSqlDatabase, value);
	}

	public string PostgreSqlConnections
	{
		get => _postgreSqlConnections;
		private set => _ = this.RaiseAndSetIfChanged(ref _postgreSqlConnections, value);
	}

	public string PostgreSqlTransactions
	{
		get => _postgreSqlTransactions;
		private set => _ = this.RaiseAndSetIfChanged(ref _postgreSqlTransactions, value);
	}

	public bool PostgreSqlIsAvailable
	{
		get => _postgreSqlIsAvailable;
		private set => _ = this.RaiseAndSetIfChanged(ref _postgreSqlIsAvailable, value);
	}
	public bool PostgreSqlUnavailable => _postgreSqlUnavailable;

	public bool PostgreSqlHasWarning
	{
		get => _postgreSqlHasWarning;
		private set => SetWarning(ref _postgreSqlHasWarning, value);
	}

	public string ValkeyStatus
	{
		get => _valkeyStatus;
		private set => _ = this.RaiseAndSetIfChanged(ref _valkeyStatus, value);
	}

	public string ValkeyMemory
	{
		get => _valkeyMemory;
		private set => _ = this.RaiseAndSetIfChanged(ref _valkeyMemory, value);
	}

	public string ValkeyConnectedClients
	{
		get => _valkeyConnectedClients;
		private set => _ = this.RaiseAndSetIfChanged(ref _valkeyConnectedClients, value);
	}

	public string ValkeyEvictions
	{
		get => _valkeyEvictions;
		private set => _ = this.RaiseAndSetIfChanged(ref _valkeyEvictions, value);
	}

	public bool ValkeyIsAvailable
	{
		get => _valkeyIsAvailable;
		private set => _ = this.RaiseAndSetIfChanged(ref _valkeyIsAvailable, value);
	}
	public bool ValkeyUnavailable => _valkeyUnavailable;

	public bool ValkeyHasWarning
	{
		get => _valkeyHasWarning;
		private set => SetWarning(ref _valkeyHasWarning, value);
	}

	public string PlaywrightStatus
	{
		get => _playwrightStatus;
		private set => _ = this.RaiseAndSetIfChanged(ref _playwrightStatus, value);
	}

	public string PlaywrightMemory
	{
		get => _playwrightMemory;
		private set => _ = this.RaiseAndSetIfChanged(ref _playwrightMemory, value);
	}

	public string PlaywrightMemoryLimit
	{
		get => _playwrightMemoryLimit;
		private set => _ = this.RaiseAndSetIfChanged(ref _playwrightMemoryLimit, value);
	}

	public string PlaywrightOomEvents
	{
		get => _playwrightOomEvents;
		private set => _ = this.RaiseAndSetIfChanged(ref _playwrightOomEvents, value);
	}

	public bool PlaywrightIsAvailable
	{
		get => _playwrightIsAvailable;
		private set => _ = this.RaiseAndSetIfChanged(ref _playwrightIsAvailable, value);
	}
	public bool PlaywrightUnavailable => _playwrightUnavailable;
	public bool PlaywrightMemoryHasWarning => _playwrightMemoryHasWarning;
	public bool PlaywrightHadOom => _playwrightHadOom;

	public bool PlaywrightHasWarning
	{
		get => _playwrightHasWarning;
		private set => SetWarning(ref _playwrightHasWarning, value);
	}

	public string GotenbergStatus
	{
		get => _gotenbergStatus;
		private set => _ = this.RaiseAndSetIfChanged(ref _gotenbergStatus, value);
	}

	public string GotenbergMemory
	{
		get => _gotenbergMemory;
		private set => _ = this.RaiseAndSetIfChanged(ref _gotenbergMemory, value);
	}

	public string GotenbergMemoryLimit
	{
		get => _gotenbergMemoryLimit;
		private set => _ = this.RaiseAndSetIfChanged(ref _gotenbergMemoryLimit, value);
	}

	public string GotenbergOomEvents
	{
		get => _gotenbergOomEvents;
		private set => _ = this.RaiseAndSetIfChanged(ref _gotenbergOomEvents, value);
	}

	public bool GotenbergIsAvailable
	{
		get => _gotenbergIsAvailable;
		private set => _ = this.RaiseAndSetIfChanged(ref _gotenbergIsAvailable, value);
	}
	public bool GotenbergUnavailable => _gotenbergUnavailable;
	public bool GotenbergMemoryHasWarning => _gotenbergMemoryHasWarning;
	public bool GotenbergHadOom => _gotenbergHadOom;

	public bool GotenbergHasWarning
	{
		get => _gotenbergHasWarning;
		private set => SetWarning(ref _gotenbergHasWarning, value);
	}

	public string QdrantVolume
	{
		get => _qdrantVolume;
		private set => _ = this.RaiseAndSetIfChanged(ref _qdrantVolume, value);
	}

	public string QdrantEstimatedSnapshot
	{
		get => _qdrantEstimatedSnapshot;
		private set => _ = this.RaiseAndSetIfChanged(ref _qdrantEstimatedSnapshot, value);
	}

	public string QdrantRequiredStorage
	{
		get => _qdrantRequiredStorage;
		private set => _ = this.RaiseAndSetIfChanged(ref _qdrantRequiredStorage, value);
	}

	public string QdrantStatus
	{
		get => _qdrantStatus;
		private set => _ = this.RaiseAndSetIfChanged(ref _qdrantStatus, value);
	}

	public string QdrantMemoryValue
	{
		get => _qdrantMemoryValue;
		private set => _ = this.RaiseAndSetIfChanged(ref _qdrantMemoryValue, value);
	}

	public string QdrantCollections
	{
		get => _qdrantCollections;
		private set => _ = this.RaiseAndSetIfChanged(ref _qdrantCollections, value);
	}

	public string QdrantVectors
	{
		get => _qdrantVectors;
		private set => _ = this.RaiseAndSetIfChanged(ref _qdrantVectors, value);
	}

	public string QdrantBackupMode
	{
		get => _qdrantBackupMode;
		private set => _ = this.RaiseAndSetIfChanged(ref _qdrantBackupMode, value);
	}

	public double QdrantMemoryPercent
	{
		get => _qdrantMemoryPercent;
		private set => _ = this.RaiseAndSetIfChanged(ref _qdrantMemoryPercent, value);
	}

	public bool QdrantIsAvailable
	{
		get => _qdrantIsAvailable;
		private set => _ = this.RaiseAndSetIfChanged(ref _qdrantIsAvailable, value);
	}
	public bool QdrantUnavailable => _qdrantUnavailable;
	public bool QdrantMemoryHasWarning => _qdrantMemoryHasWarning;

	public bool QdrantHasWarning
	{
		get => _qdrantHasWarning;
		private set => SetWarning(ref _qdrantHasWarning, value);
	}

	public string DoclingStatus
	{
		get => _doclingStatus;
		private set => _ = this.RaiseAndSetIfChanged(ref _doclingStatus, value);
	}

	public string DoclingCpu
	{
		get => _doclingCpu;
		private set => _ = this.RaiseAndSetIfChanged(ref _doclingCpu, value);
	}

	public string DoclingMemory
	{
		get => _doclingMemory;
		private set => _ = this.RaiseAndSetIfChanged(ref _doclingMemory, value);
	}

	public string DoclingRequests
	{
		get => _doclingRequests;
		private set => _ = this.RaiseAndSetIfChanged(ref _doclingRequests, value);
	}

	public bool DoclingIsAvailable
	{
		get => _doclingIsAvailable;
		private set => _ = this.RaiseAndSetIfChanged(ref _doclingIsAvailable, value);
	}
	public bool DoclingUnavailable => _doclingUnavailable;
	public bool DoclingCpuHasWarning => _doclingCpuHasWarning;
	public bool DoclingMemoryHasWarning => _doclingMemoryHasWarning;
	public bool DoclingHadRequestErrors => _doclingHadRequestErrors;
	public bool DoclingHadOom => _doclingHadOom;

	public bool DoclingHasWarning
	{
		get => _doclingHasWarning;
		private set => SetWarning(ref _doclingHasWarning, value);
	}

	public string OverallTitle
	{
		get => _overallTitle;
		private set => _ = this.RaiseAndSetIfChanged(ref _overallTitle, value);
	}

	public string OverallDescription
	{
		get => _overallDescription;
		private set => _ = this.RaiseAndSetIfChanged(ref _overallDescription, value);
	}

	public IReadOnlyList<MonitoringInstalledComponent> InstalledComponents
	{
		get => _installedComponents;
		private set => _ = this.RaiseAndSetIfChanged(ref _installedComponents, value);
	}

	public string ChartTitle
	{
		get => _chartTitle;
		private set => _ = this.RaiseAndSetIfChanged(ref _chartTitle, value);
	}

	public string ChartSummary
	{
		get => _chartSummary;
		private set => _ = this.RaiseAndSetIfChanged(ref _chartSummary, value);
	}

	public double CpuPercent
	{
		get => _cpuPercent;
		private set => _ = this.RaiseAndSetIfChanged(ref _cpuPercent, value);
	}

	public double MemoryPercent
	{
		get => _memoryPercent;
		private set => _ = this.RaiseAndSetIfChanged(ref _memoryPercent, value);
	}

	public double DiskPercent
	{
		get => _diskPercent;
		private set => _ = this.RaiseAndSetIfChanged(ref _diskPercent, value);
	}

	public bool CpuHasWarning
	{
		get => _cpuHasWarning;
		private set => SetWarning(ref _cpuHasWarning, value);
	}

	public bool MemoryHasWarning
	{
		get => _memoryHasWarning;
		private set => SetWarning(ref _memoryHasWarning, value);
	}

	public bool DiskHasWarning
	{
		get => _diskHasWarning;
		private set => SetWarning(ref _diskHasWarning, value);
	}

	public IReadOnlyList<ISeries> ChartSeries
	{
		get => _chartSeries;
		private set => _ = this.RaiseAndSetIfChanged(ref _chartSeries, value);
	}

	public IReadOnlyList<Axis> ChartXAxes
	{
		get => _chartXAxes;
		private set => _ = this.RaiseAndSetIfChanged(ref _chartXAxes, value);
	}

	public IReadOnlyList<Axis> ChartYAxes
	{
		get => _chartYAxes;
		private set => _ = this.RaiseAndSetIfChanged(ref _chartYAxes, value);
	}

	public bool ChartHasData
	{
		get => _chartHasData;
		private set
		{
			_ = this.RaiseAndSetIfChanged(ref _chartHasData, value);
			// ChartHasNoData is computed from ChartHasData, so it is raised here.
			this.RaisePropertyChanged(nameof(ChartHasNoData));
		}
	}

	/// <summary>
	/// The empty-chart message stays hidden while a refresh is running.
	/// </summary>
	public bool ChartHasNoData => !ChartHasData && !IsBusy;

	public ReactiveCommand<RxVoid, RxVoid> CloseCommand { get; }
	public ReactiveCommand<RxVoid, RxVoid> RefreshCommand { get; }
	public ReactiveCommand<string, RxVoid> SetChartModeCommand { get; }

	public async Task ActivateAsync(ManagedInstallation installation)
	{
		// Cancelling the previous token ends the earlier poll loop, so two loops never drive one
		// view model. Each activation gets a fresh token.
		_activation?.Cancel();
		_activation?.Dispose();
		_activation = new CancellationTokenSource();
		_installation = installation;
		// These visibility flags depend on the installation just assigned, so they are raised by
		// hand.
		this.RaisePropertyChanged(nameof(IsValkeyVisible));
		this.RaisePropertyChanged(nameof(IsPlaywrightVisible));
		this.RaisePropertyChanged(nameof(IsGotenbergVisible));
		this.RaisePropertyChanged(nameof(IsQdrantVisible));
		this.RaisePropertyChanged(nameof(IsDoclingVisible));
		// Cached data from the previous installation is cleared. This stops a weekly snapshot or
		// history from another server from being reused, and restarts backoff from zero.
		_snapshot = null;
		_recommendationSnapshot = null;
		_recommendationSnapshotCachedAt = null;
		_historyAnalysis = null;
		_consecutiveRefreshFailures = 0;
		// Every activation starts from the same default series selection, whatever was chosen for
		// the previous installation.
		_showCpu = true;
		_showMemory = true;
		_showDisk = false;
		_showNetwork = false;
		_showActiveExecutions = true;
		_showWaitingExecutions = true;
		_showExecutionErrors = false;
		_showExecutionDurationP95 = false;
		_showPostgreSqlDatabase = true;
		_showPostgreSqlConnections = false;
		_showPostgreSqlTransactions = true;
		_showValkeyMemory = true;
		_showValkeyOperations = true;
		_showValkeyNetwork = false;
		_showValkeyEvictions = false;
		_showPlaywrightMemory = true;
		_showPlaywrightOomEvents = true;
		_showGotenbergMemory = true;
		_showGotenbergOomEvents = true;
		_showQdrantMemory = true;
		_showQdrantRequests = true;
		_showQdrantRequestErrors = false;
		_showDoclingCpu = true;
		_showDoclingMemory = true;
		_showDoclingRequests = false;
		_showDoclingRequestErrors = false;
		_showDoclingRequestDurationP95 = false;
		_showDoclingOomEvents = false;
		// Scope and chart mode are reset before the components and empty state are set.
		_scope = MonitoringScope.Server;
		RaiseScopeChanged();
		RaiseSeriesSelectionChanged();
		_chartMode = MonitoringChartMode.Graph;
		RaiseChartModeChanged();
		InstalledComponents = CreateInstalledComponents(installation);
		SetEmptyState();
		Status = string.Empty;
		this.RaisePropertyChanged(nameof(InstanceName));
		this.RaisePropertyChanged(nameof(ServerEndpoint));
		// The first refresh is awaited before polling starts. The loop delays before each refresh,
		// so activation does not trigger two back-to-back queries.
		await RefreshAsync();
		// The poll loop is not awaited. It ends through the activation token and swallows its own
		// cancellation.
		_ = PollAsync(_activation.Token);
	}

	private void Close()
	{
		// The poll loop is cancelled before the close callback runs, so no refresh starts against
		// a closed view.
		_activation?.Cancel();
		_close();
	}

	private async Task PollAsync(CancellationToken cancellationToken)
	{
		try
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				// Failures 1 to 6 retry at the shorter interval. A count of 0 or 7 uses the normal
				// interval. The count stops at 7, so after six fast retries the loop falls back to
				// the normal pace until a refresh succeeds.
				TimeSpan delay = _consecutiveRefreshFailures > 0 && _consecutiveRefreshFailures <= 6
					? _refreshRetryInterval
					: _refreshInterval;
				await Task.Delay(delay, cancellationToken);
				await RefreshAsync();
			}
		}
		catch (OperationCanceledException)
		{
		}
	}

	private async Task RefreshAsync(bool forceRecommendationRefresh = false)
	{
		// WaitAsync(0) does not block. If a poll and a manual refresh overlap, the later call
		// returns at once and is dropped, not queued. Nothing is fetched while no installation or
		// period is selected.
		if (_installation is null || _selectedPeriod is null || !await _refreshLock.WaitAsync(0))
		{
			return;
		}

		try
		{
			IsBusy = true;
			Status = _localization["MonitoringLoading"];
			// Refreshes started without an activation run with no cancellation.
			CancellationToken cancellationToken = _activation?.Token ?? CancellationToken.None;
			// A missing profile or an empty stored password surfaces as InvalidOperationException.
			// It is then counted as an ordinary load failure.
			ServerProfileInfo profile = _profiles.GetAll().FirstOrDefault(item => item.Id == _installation.ProfileId)
				?? throw new InvalidOperationException();
			if (!_profiles.TryGetSecret(profile.Id, out string? password) || string.IsNullOrEmpty(password))
			{
				throw new InvalidOperationException();
			}

			SshConnectionRequest connection = new(
				profile.Host,
				profile.SshPort,
				profile.User,
				password,
				KeyPath: null);
			SshHostKey hostKey = await _connectionCheck.GetHostKeyAsync(connection, cancellationToken);
			// Metrics are queried only when the presented key matches both the algorithm and the
			// fingerprint stored in the profile. A mismatch is reported as HostKeyChanged and
			// counts as a refresh failure.
			if (hostKey.Algorithm != profile.HostKeyAlgorithm
				|| hostKey.Fingerprint != profile.AcceptedHostFingerprint)
			{
				throw new SshConnectionCheckException(SshConnectionFailure.HostKeyChanged, null);
			}

			MonitoringSnapshot snapshot = await _metrics.QueryAsync(
				new MonitoringMetricsRequest(
					$"monitoring-{Guid.NewGuid():N}",
					connection,
					hostKey,
					_selectedPeriod.Value),
				cancellationToken);
			// When the chosen period is already Week, the displayed snapshot doubles as the
			// recommendation snapshot and refreshes the cache, so only one query is made. Other
			// periods use the cached weekly snapshot or fetch a new one.
			MonitoringSnapshot recommendationSnapshot = snapshot.Period == MonitoringPeriod.Week
				? CacheRecommendationSnapshot(snapshot)
				: await GetRecommendationSnapshotAsync(connection, hostKey, forceRecommendationRefresh, cancellationToken);
			Apply(snapshot, recommendationSnapshot);
			_consecutiveRefreshFailures = 0;
			// The status shows the measurement time, not the time the query finished. It is in
			// local short-time format for the current culture.
			Status = string.Format(
				System.Globalization.CultureInfo.CurrentCulture,
				_localization["MonitoringUpdated"],
				snapshot.MeasuredAt.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture));
		}
		catch (Exception exception)
			when (exception is InstallationOperationException
				or SshConnectionCheckException
				or InvalidOperationException)
		{
			// The cap of 7 keeps the counter from growing without bound. It also lands the count
			// just outside the 1 to 6 retry range used by PollAsync.
			_consecutiveRefreshFailures = Math.Min(_consecutiveRefreshFailures + 1, 7);
			Status = _localization["MonitoringLoadFailed"];
		}
		catch (OperationCanceledException)
		{
		}
		finally
		{
			// This always runs, including on cancellation or on an exception not listed above. The
			// busy flag is cleared and the lock is released, so later refreshes are not blocked
			// for good.
			IsBusy = false;
			_ = _refreshLock.Release();
		}
	}

	/// <summary>
	/// This returns a week-long snapshot for sizing recommendations and queries the server only
	/// when the cache is missing, stale or bypassed.
	/// </summary>
	private async Task<MonitoringSnapshot> GetRecommendationSnapshotAsync(
		SshConnectionRequest connection,
		SshHostKey hostKey,
		bool forceRefresh,
		CancellationToken cancellationToken)
	{
		// The cached weekly snapshot is reused until _recommendationRefreshInterval has passed
		// since it was stored, unless forceRefresh is set. Both timestamps are UTC.
		if (!forceRefresh
			&& _recommendationSnapshot is not null
			&& _recommendationSnapshotCachedAt is { } cachedAt
			&& DateTimeOffset.UtcNow - cachedAt < _recommendationRefreshInterval)
		{
			return _recommendationSnapshot;
		}

		MonitoringSnapshot snapshot = await _metrics.QueryAsync(
			new MonitoringMetricsRequest(
				$"monitoring-recommendation-{Guid.NewGuid():N}",
				connection,
				hostKey,
				MonitoringPeriod.Week),
			cancellationToken);
		return CacheRecommendationSnapshot(snapshot);
	}

	/// <summary>
	/// The snapshot is stored with the time of caching, not its measurement time. That gives the
	/// cache its full interval from when it was stored.
	/// </summary>
	private MonitoringSnapshot CacheRecommendationSnapshot(MonitoringSnapshot snapshot)
	{
		_recommendationSnapshot = snapshot;
		_recommendationSnapshotCachedAt = DateTimeOffset.UtcNow;
		return snapshot;
	}
}
