using ReactiveUI.Primitives;
using System.Reactive.Threading.Tasks;
using System.Security.Cryptography;
using System.Text.Json;
using Selrevia.Core.Deployment;
using ktsu.CredentialCache;
using Avalonia;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.VisualElements;
using Material.Icons;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using ReactiveUI;
using SkiaSharp;

namespace Selrevia.App.ViewModels;

public sealed partial class MonitoringViewModel : ViewModelBase, IDisposable
{
	/// <summary>
	/// Changing Status also notifies HasStatus, because HasStatus is computed from Status and has
	/// no setter of its own.
	/// </summary>
	public string Status { get => _status; private set { this.RaiseAndSetIfChanged(ref _status, value); this.RaisePropertyChanged(nameof(HasStatus)); } }
	public string CpuValue { get => _cpuValue; private set => this.RaiseAndSetIfChanged(ref _cpuValue, value); }
	public string MemoryValue { get => _memoryValue; private set => this.RaiseAndSetIfChanged(ref _memoryValue, value); }
	public string DiskValue { get => _diskValue; private set => this.RaiseAndSetIfChanged(ref _diskValue, value); }
	/// <summary>
	/// UptimeSummary is computed from Uptime, so it is notified whenever Uptime changes.
	/// </summary>
	public string Uptime { get => _uptime; private set { this.RaiseAndSetIfChanged(ref _uptime, value); this.RaisePropertyChanged(nameof(UptimeSummary)); } }
	public string CpuStatus { get => _cpuStatus; private set => this.RaiseAndSetIfChanged(ref _cpuStatus, value); }
	public string MemoryStatus { get => _memoryStatus; private set => this.RaiseAndSetIfChanged(ref _memoryStatus, value); }
	public string DiskStatus { get => _diskStatus; private set => this.RaiseAndSetIfChanged(ref _diskStatus, value); }
	public string CpuLimit { get => _cpuLimit; private set => this.RaiseAndSetIfChanged(ref _cpuLimit, value); }
	public string MemoryLimit { get => _memoryLimit; private set => this.RaiseAndSetIfChanged(ref _memoryLimit, value); }
	public string DiskLimit { get => _diskLimit; private set => this.RaiseAndSetIfChanged(ref _diskLimit, value); }

	public string PostgreSqlStatus { get => _postgreSqlStatus; private set => this.RaiseAndSetIfChanged(ref _postgreSqlStatus, value); }

	public string PostgreSqlDatabase {
		get => _postgreSqlDatabase;
		private set => this.RaiseAndSetIfChanged(ref _postgreSqlDatabase, value);
	}

	public string PostgreSqlConnections {
		get => _postgreSqlConnections;
		private set => this.RaiseAndSetIfChanged(ref _postgreSqlConnections, value);
	}

	public string PostgreSqlTransactions {
		get => _postgreSqlTransactions;
		private set => this.RaiseAndSetIfChanged(ref _postgreSqlTransactions, value);
	}

	public bool PostgreSqlIsAvailable { get => _postgreSqlIsAvailable; private set => this.RaiseAndSetIfChanged(ref _postgreSqlIsAvailable, value); }
	/// <summary>
	/// The *Unavailable, *MemoryHasWarning and *HadOom getters only read their backing fields and
	/// have no setter. Whatever writes those fields must raise the property change itself, or the
	/// view will not update.
	/// </summary>
	public bool PostgreSqlUnavailable => _postgreSqlUnavailable;
	/// <summary>
	/// Warning flags go through SetWarning instead of RaiseAndSetIfChanged. Every *HasWarning
	/// property follows this pattern.
	/// </summary>
	public bool PostgreSqlHasWarning { get => _postgreSqlHasWarning; private set => SetWarning(ref _postgreSqlHasWarning, value); }
	public string ValkeyStatus { get => _valkeyStatus; private set => this.RaiseAndSetIfChanged(ref _valkeyStatus, value); }
	public string ValkeyMemory {
		get => _valkeyMemory;
		private set => this.RaiseAndSetIfChanged(ref _valkeyMemory, value);
	}

	public string ValkeyConnectedClients {
		get => _valkeyConnectedClients;
		private set => this.RaiseAndSetIfChanged(ref _valkeyConnectedClients, value);
	}

	public string ValkeyEvictions {
		get => _valkeyEvictions;
		private set => this.RaiseAndSetIfChanged(ref _valkeyEvictions, value);
	}
	public bool ValkeyIsAvailable {
		get => _valkeyIsAvailable;
		private set => this.RaiseAndSetIfChanged(ref _valkeyIsAvailable, value);
	}
	public bool ValkeyUnavailable => _valkeyUnavailable;
	public bool ValkeyHasWarning { get => _valkeyHasWarning; private set => SetWarning(ref _valkeyHasWarning, value); }
	public string PlaywrightStatus {
		get => _playwrightStatus;
		private set => this.RaiseAndSetIfChanged(ref _playwrightStatus, value);
	}

	public string PlaywrightMemory {
		get => _playwrightMemory;
		private set => this.RaiseAndSetIfChanged(ref _playwrightMemory, value);
	}

	public string PlaywrightMemoryLimit {
		get => _playwrightMemoryLimit;
		private set => this.RaiseAndSetIfChanged(ref _playwrightMemoryLimit, value);
	}
	public string PlaywrightOomEvents {
		get => _playwrightOomEvents;
		private set => this.RaiseAndSetIfChanged(ref _playwrightOomEvents, value);
	}
	public bool PlaywrightIsAvailable {
		get => _playwrightIsAvailable;
		private set => this.RaiseAndSetIfChanged(ref _playwrightIsAvailable, value);
	}
	public bool PlaywrightUnavailable => _playwrightUnavailable;
	public bool PlaywrightMemoryHasWarning => _playwrightMemoryHasWarning;
	public bool PlaywrightHadOom => _playwrightHadOom;
	public bool PlaywrightHasWarning { get => _playwrightHasWarning; private set => SetWarning(ref _playwrightHasWarning, value); }
	public string GotenbergStatus {
		get => _gotenbergStatus;
		private set => this.RaiseAndSetIfChanged(ref _gotenbergStatus, value);
	}

	public string GotenbergMemory {
		get => _gotenbergMemory;
		private set => this.RaiseAndSetIfChanged(ref _gotenbergMemory, value);
	}

	public string GotenbergMemoryLimit {
		get => _gotenbergMemoryLimit;
		private set => this.RaiseAndSetIfChanged(ref _gotenbergMemoryLimit, value);
	}

	public string GotenbergOomEvents {
		get => _gotenbergOomEvents;
		private set => this.RaiseAndSetIfChanged(ref _gotenbergOomEvents, value);
	}
	public bool GotenbergIsAvailable { get => _gotenbergIsAvailable; private set => this.RaiseAndSetIfChanged(ref _gotenbergIsAvailable, value); }
	public bool GotenbergUnavailable => _gotenbergUnavailable;
	public bool GotenbergMemoryHasWarning => _gotenbergMemoryHasWarning;
	public bool GotenbergHadOom => _gotenbergHadOom;
	public bool GotenbergHasWarning { get => _gotenbergHasWarning; private set => SetWarning(ref _gotenbergHasWarning, value); }
	public string QdrantVolume {
		get => _qdrantVolume;
		private set => this.RaiseAndSetIfChanged(ref _qdrantVolume, value);
	}

	public string QdrantEstimatedSnapshot {
		get => _qdrantEstimatedSnapshot;
		private set => this.RaiseAndSetIfChanged(ref _qdrantEstimatedSnapshot, value);
	}

	public string QdrantRequiredStorage {
		get => _qdrantRequiredStorage;
		private set => this.RaiseAndSetIfChanged(ref _qdrantRequiredStorage, value);
	}
	public string QdrantStatus {
		get => _qdrantStatus;
		private set => this.RaiseAndSetIfChanged(ref _qdrantStatus, value);
	}

	public string QdrantMemoryValue {
		get => _qdrantMemoryValue;
		private set => this.RaiseAndSetIfChanged(ref _qdrantMemoryValue, value);
	}

	public string QdrantCollections {
		get => _qdrantCollections;
		private set => this.RaiseAndSetIfChanged(ref _qdrantCollections, value);
	}

	public string QdrantVectors {
		get => _qdrantVectors;
		private set => this.RaiseAndSetIfChanged(ref _qdrantVectors, value);
	}

	public string QdrantBackupMode {
		get => _qdrantBackupMode;
		private set => this.RaiseAndSetIfChanged(ref _qdrantBackupMode, value);
	}
	public double QdrantMemoryPercent {
		get => _qdrantMemoryPercent;
		private set => this.RaiseAndSetIfChanged(ref _qdrantMemoryPercent, value);
	}
	public bool QdrantIsAvailable { get => _qdrantIsAvailable; private set => this.RaiseAndSetIfChanged(ref _qdrantIsAvailable, value); }
	public bool QdrantUnavailable => _qdrantUnavailable;
	public bool QdrantMemoryHasWarning => _qdrantMemoryHasWarning;
	public bool QdrantHasWarning { get => _qdrantHasWarning; private set => SetWarning(ref _qdrantHasWarning, value); }
	public string DoclingStatus {
		get => _doclingStatus;
		private set => this.RaiseAndSetIfChanged(ref _doclingStatus, value);
	}

	public string DoclingCpu {
		get => _doclingCpu;
		private set => this.RaiseAndSetIfChanged(ref _doclingCpu, value);
	}

	public string DoclingMemory {
		get => _doclingMemory;
		private set => this.RaiseAndSetIfChanged(ref _doclingMemory, value);
	}

	public string DoclingRequests {
		get => _doclingRequests;
		private set => this.RaiseAndSetIfChanged(ref _doclingRequests, value);
	}
	public bool DoclingIsAvailable {
		get => _doclingIsAvailable;
		private set => this.RaiseAndSetIfChanged(ref _doclingIsAvailable, value);
	}
	public bool DoclingUnavailable => _doclingUnavailable;
	public bool DoclingCpuHasWarning => _doclingCpuHasWarning;
	public bool DoclingMemoryHasWarning => _doclingMemoryHasWarning;
	public bool DoclingHadRequestErrors => _doclingHadRequestErrors;
	public bool DoclingHadOom => _doclingHadOom;
	public bool DoclingHasWarning { get => _doclingHasWarning; private set => SetWarning(ref _doclingHasWarning, value); }
	public string OverallTitle { get => _overallTitle; private set => this.RaiseAndSetIfChanged(ref _overallTitle, value); }
	public string OverallDescription {
		get => _overallDescription;
		private set => this.RaiseAndSetIfChanged(ref _overallDescription, value);
	}
	public IReadOnlyList<MonitoringInstalledComponent> InstalledComponents {
		get => _installedComponents;
		private set => this.RaiseAndSetIfChanged(ref _installedComponents, value);
	}

	public string ChartTitle { get => _chartTitle; private set => this.RaiseAndSetIfChanged(ref _chartTitle, value); }
	public string ChartSummary { get => _chartSummary; private set => this.RaiseAndSetIfChanged(ref _chartSummary, value); }
	public double CpuPercent { get => _cpuPercent; private set => this.RaiseAndSetIfChanged(ref _cpuPercent, value); }
	public double MemoryPercent { get => _memoryPercent; private set => this.RaiseAndSetIfChanged(ref _memoryPercent, value); }
	public double DiskPercent { get => _diskPercent; private set => this.RaiseAndSetIfChanged(ref _diskPercent, value); }
	public bool CpuHasWarning { get => _cpuHasWarning; private set => SetWarning(ref _cpuHasWarning, value); }
	public bool MemoryHasWarning { get => _memoryHasWarning; private set => SetWarning(ref _memoryHasWarning, value); }
	public bool DiskHasWarning { get => _diskHasWarning; private set => SetWarning(ref _diskHasWarning, value); }
	public IReadOnlyList<ISeries> ChartSeries { get => _chartSeries; private set => this.RaiseAndSetIfChanged(ref _chartSeries, value); }
	public IReadOnlyList<Axis> ChartXAxes { get => _chartXAxes; private set => this.RaiseAndSetIfChanged(ref _chartXAxes, value); }
	public IReadOnlyList<Axis> ChartYAxes { get => _chartYAxes; private set => this.RaiseAndSetIfChanged(ref _chartYAxes, value); }

	public bool ChartHasData {
		get => _chartHasData;
		private set {
			// ChartHasNoData depends on ChartHasData and IsBusy, so it has to be notified here as
			// well.
			this.RaiseAndSetIfChanged(ref _chartHasData, value);
			this.RaisePropertyChanged(nameof(ChartHasNoData));
		}
	}

	/// <summary>
	/// The "no data" placeholder is hidden while a refresh is busy, so an empty chart during
	/// loading does not show it.
	/// </summary>
	public bool ChartHasNoData => !ChartHasData && !IsBusy;
	public ReactiveCommand<RxVoid, RxVoid> CloseCommand { get; }
	public ReactiveCommand<RxVoid, RxVoid> RefreshCommand { get; }
	public ReactiveCommand<string, RxVoid> SetChartModeCommand { get; }
	public async Task ActivateAsync(ManagedInstallation installation)
	{
		// Cancel and dispose the previous activation's token source before replacing it. Otherwise
		// the poll loop for the earlier installation keeps running next to the new one, and both
		// write into the same properties.
		_activation?.Cancel();
		_activation?.Dispose();
		_activation = new CancellationTokenSource();
		_installation = installation;
		// Service visibility depends on which installation is active, so it is notified as soon as
		// _installation changes.
		this.RaisePropertyChanged(nameof(IsValkeyVisible));
		this.RaisePropertyChanged(nameof(IsPlaywrightVisible));
		this.RaisePropertyChanged(nameof(IsGotenbergVisible));
		this.RaisePropertyChanged(nameof(IsQdrantVisible));
		this.RaisePropertyChanged(nameof(IsDoclingVisible));
		// Clear every cached snapshot and the history analysis so no numbers from the previous
		// installation appear or feed recommendations. The recommendation cache is cleared
		// together with its timestamp, so the next request always queries again.
		_snapshot = null;
		_recommendationSnapshot = null;
		_recommendationSnapshotCachedAt = null;
		_historyAnalysis = null;
		// Reset the failure streak so the new installation starts on the normal poll interval and
		// does not inherit the previous host's retry state.
		_consecutiveRefreshFailures = 0;
		// Every chart series toggle goes back to its default on each activation. Choices made for
		// one installation are not carried over to the next.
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
		_scope = MonitoringScope.Server;
		// Notify the view after resetting scope and series selection. The fields are set directly,
		// bypassing the property setters, so the bindings would otherwise show stale values.
		RaiseScopeChanged();
		RaiseSeriesSelectionChanged();
		_chartMode = MonitoringChartMode.Graph;
		RaiseChartModeChanged();
		InstalledComponents = CreateInstalledComponents(installation);
		SetEmptyState();
		Status = string.Empty;
		this.RaisePropertyChanged(nameof(InstanceName));
		this.RaisePropertyChanged(nameof(ServerEndpoint));
		// The first refresh is awaited, so the screen has data (or an error status) before the
		// caller continues. Polling then starts fire-and-forget and stops only when _activation is
		// cancelled.
		await RefreshAsync();
		_ = PollAsync(_activation.Token);
	}

	private void Close()
	{
		// Stop polling before handing control back through _close, so no refresh for this
		// installation starts after the screen is closed.
		_activation?.Cancel();
		_close();
	}

	private async Task PollAsync(CancellationToken cancellationToken)
	{
		try
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				// Back off to the shorter retry interval only for failure streaks of 1 to 6. A
				// streak of 0, or of 7 and more, uses the normal interval, so a host that stays
				// down is not polled at the fast rate forever.
				var interval = _consecutiveRefreshFailures > 0 && _consecutiveRefreshFailures <= 6
					? _refreshRetryInterval
					: _refreshInterval;
				// The delay comes before the refresh because ActivateAsync already ran one refresh
				// before starting this loop. Cancelling the token ends the wait early with
				// OperationCanceledException, which ends the loop.
				await Task.Delay(interval, cancellationToken);
				// RefreshAsync is not given the token. A refresh already in progress runs to
				// completion after cancellation, and the loop then stops when it checks the token
				// again.
				await RefreshAsync();
			}
		}
		catch (OperationCanceledException)
		{
		}
	}

	private async Task<MonitoringSnapshot> GetRecommendationSnapshotAsync(
		SshConnectionRequest connection,
		SshHostKey hostKey,
		bool forceRefresh,
		CancellationToken cancellationToken)
	{
		// Reuse the weekly snapshot only when all of these hold: no forced refresh, a snapshot
		// exists, it has a cache time, and it is younger than _recommendationRefreshInterval. Any
		// missing piece forces a new query.
		if (!forceRefresh &&
			_recommendationSnapshot is not null &&
			_recommendationSnapshotCachedAt is { } cachedAt &&
			DateTimeOffset.UtcNow - cachedAt < _recommendationRefreshInterval)
		{
			return _recommendationSnapshot;
		}

		var snapshot = await _metrics.QueryAsync(
			new MonitoringMetricsRequest(
				$"monitoring-recommendation-{Guid.NewGuid():N}",
				connection,
				hostKey,
				MonitoringPeriod.Week),
			cancellationToken);
		return CacheRecommendationSnapshot(snapshot);
	}

	/// <summary>
	/// The timestamp is taken when the result arrives, not when the query started. A slow query
	/// therefore still gets the full cache lifetime.
	/// </summary>
	private MonitoringSnapshot CacheRecommendationSnapshot(MonitoringSnapshot snapshot)
	{
		_recommendationSnapshot = snapshot;
		_recommendationSnapshotCachedAt = DateTimeOffset.UtcNow;
		return snapshot;
	}
}
