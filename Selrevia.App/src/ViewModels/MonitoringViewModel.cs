using ReactiveUI.Primitives;

using System.Globalization;
using System.Runtime.CompilerServices;

using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;

using Material.Icons;

using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.Core.Deployment;

using ReactiveUI;

using SkiaSharp;

namespace Selrevia.App.ViewModels;

/// <summary>
/// The monitoring screen of one installation: current figures per installed component, a chart of
/// the chosen period, warnings and the weekly sizing recommendation. The metric ids and the snapshot
/// format are described in MonitoringMetricsService.cs.
/// </summary>
public sealed partial class MonitoringViewModel : ViewModelBase, IDisposable
{
	/// <summary>
	/// Placeholder text for any figure, status or limit that has no reading; Show, LoadLevelText,
	/// ComponentStatus and OfTotal all fall back to it.
	/// </summary>
	private const string NoValue = "—";

	/// <summary>
	/// A value at or above this share of its threshold or limit counts as a warning when the
	/// engine sends no threshold of its own.
	/// </summary>
	private const double WarningPercent = 80;

	/// <summary>
	/// 1 048 576 bytes. It converts configured MiB limits to bytes for NearLimit and FormatValue,
	/// and the reported byte totals to MiB for the analyzer; for example 2048 MiB becomes 2 147 483
	/// 648 bytes.
	/// </summary>
	private const double BytesPerMebibyte = 1024d * 1024d;

	/// <summary>
	/// Metric ids matched by exact string against MetricId in the snapshot's Current list and
	/// Series list. Some ids, such as the CPU count, the totals and the uptime, feed only the
	/// figures and the analyzer and have no chart series definition.
	/// </summary>
	private const string CpuMetric = "server.cpu";
	private const string CpuCountMetric = "server.cpu.count";
	private const string MemoryMetric = "server.memory";
	private const string MemoryTotalMetric = "server.memory.total";
	private const string DiskMetric = "server.disk";
	private const string DiskTotalMetric = "server.disk.total";
	private const string NetworkMetric = "server.network";
	private const string UptimeMetric = "server.uptime";
	private const string ActiveExecutionsMetric = "n8n.executions.active";
	private const string WaitingExecutionsMetric = "n8n.executions.waiting";
	private const string ExecutionErrorsMetric = "n8n.executions.errors";
	private const string ExecutionDurationP95Metric = "n8n.executions.duration.p95";
	private const string PostgreSqlDatabaseMetric = "postgresql.database.size";
	private const string PostgreSqlConnectionsMetric = "postgresql.connections";
	private const string PostgreSqlTransactionsMetric = "postgresql.transactions";
	private const string ValkeyMemoryMetric = "valkey.memory";
	private const string ValkeyClientsMetric = "valkey.clients";
	private const string ValkeyOperationsMetric = "valkey.operations";
	private const string ValkeyNetworkMetric = "valkey.network";
	private const string ValkeyEvictionsMetric = "valkey.evictions";
	private const string PlaywrightMemoryMetric = "playwright.memory";
	private const string PlaywrightOomMetric = "playwright.oom";
	private const string GotenbergMemoryMetric = "gotenberg.memory";
	private const string GotenbergOomMetric = "gotenberg.oom";
	private const string QdrantMemoryMetric = "qdrant.memory";
	private const string QdrantRequestsMetric = "qdrant.requests";
	private const string QdrantRequestErrorsMetric = "qdrant.requests.errors";
	private const string QdrantCollectionsMetric = "qdrant.collections";
	private const string QdrantVectorsMetric = "qdrant.vectors";
	private const string QdrantVolumeMetric = "qdrant.volume";
	private const string QdrantSnapshotMetric = "qdrant.snapshot.estimated";
	private const string DoclingCpuMetric = "docling.cpu";
	private const string DoclingMemoryMetric = "docling.memory";
	private const string DoclingRequestsMetric = "docling.requests";
	private const string DoclingRequestErrorsMetric = "docling.requests.errors";
	private const string DoclingRequestDurationP95Metric = "docling.requests.duration.p95";
	private const string DoclingOomMetric = "docling.oom";

	/// <summary>
	/// The chart series of every scope, in legend order, with the toggle that shows each.
	/// </summary>
	private static readonly MonitoringSeriesDefinition[] SeriesDefinitions =
	[
		new(MonitoringScope.Server, CpuMetric, "MonitoringCpu", nameof(ShowCpu), model => model._showCpu),
		new(MonitoringScope.Server, MemoryMetric, "MonitoringMemory", nameof(ShowMemory), model => model._showMemory),
		new(MonitoringScope.Server, DiskMetric, "MonitoringDisk", nameof(ShowDisk), model => model._showDisk),
		new(MonitoringScope.Server, NetworkMetric, "MonitoringNetwork", nameof(ShowNetwork), model => model._showNetwork),
		new(MonitoringScope.N8n, ActiveExecutionsMetric, "MonitoringActiveExecutions", nameof(ShowActiveExecutions), model => model._showActiveExecutions),
		new(MonitoringScope.N8n, WaitingExecutionsMetric, "MonitoringWaitingExecutions", nameof(ShowWaitingExecutions), model => model._showWaitingExecutions),
		new(MonitoringScope.N8n, ExecutionErrorsMetric, "MonitoringExecutionErrors", nameof(ShowExecutionErrors), model => model._showExecutionErrors),
		new(MonitoringScope.N8n, ExecutionDurationP95Metric, "MonitoringExecutionDurationP95", nameof(ShowExecutionDurationP95), model => model._showExecutionDurationP95),
		new(MonitoringScope.PostgreSql, PostgreSqlDatabaseMetric, "MonitoringDatabaseSize", nameof(ShowPostgreSqlDatabase), model => model._showPostgreSqlDatabase),
		new(MonitoringScope.PostgreSql, PostgreSqlConnectionsMetric, "MonitoringConnections", nameof(ShowPostgreSqlConnections), model => model._showPostgreSqlConnections),
		new(MonitoringScope.PostgreSql, PostgreSqlTransactionsMetric, "MonitoringTransactions", nameof(ShowPostgreSqlTransactions), model => model._showPostgreSqlTransactions),
		new(MonitoringScope.Valkey, ValkeyMemoryMetric, "MonitoringMemory", nameof(ShowValkeyMemory), model => model._showValkeyMemory),
		new(MonitoringScope.Valkey, ValkeyOperationsMetric, "MonitoringOperations", nameof(ShowValkeyOperations), model => model._showValkeyOperations),
		new(MonitoringScope.Valkey, ValkeyNetworkMetric, "MonitoringNetwork", nameof(ShowValkeyNetwork), model => model._showValkeyNetwork),
		new(MonitoringScope.Valkey, ValkeyEvictionsMetric, "MonitoringEvictions", nameof(ShowValkeyEvictions), model => model._showValkeyEvictions),
		new(MonitoringScope.Playwright, PlaywrightMemoryMetric, "MonitoringMemory", nameof(ShowPlaywrightMemory), model => model._showPlaywrightMemory),
		new(MonitoringScope.Playwright, PlaywrightOomMetric, "MonitoringOomEvents", nameof(ShowPlaywrightOomEvents), model => model._showPlaywrightOomEvents),
		new(MonitoringScope.Gotenberg, GotenbergMemoryMetric, "MonitoringMemory", nameof(ShowGotenbergMemory), model => model._showGotenbergMemory),
		new(MonitoringScope.Gotenberg, GotenbergOomMetric, "MonitoringOomEvents", nameof(ShowGotenbergOomEvents), model => model._showGotenbergOomEvents),
		new(MonitoringScope.Qdrant, QdrantMemoryMetric, "MonitoringMemory", nameof(ShowQdrantMemory), model => model._showQdrantMemory),
		new(MonitoringScope.Qdrant, QdrantRequestsMetric, "MonitoringRequests", nameof(ShowQdrantRequests), model => model._showQdrantRequests),
		new(MonitoringScope.Qdrant, QdrantRequestErrorsMetric, "MonitoringRequestErrors", nameof(ShowQdrantRequestErrors), model => model._showQdrantRequestErrors),
		new(MonitoringScope.Docling, DoclingCpuMetric, "MonitoringCpu", nameof(ShowDoclingCpu), model => model._showDoclingCpu),
		new(MonitoringScope.Docling, DoclingMemoryMetric, "MonitoringMemory", nameof(ShowDoclingMemory), model => model._showDoclingMemory),
		new(MonitoringScope.Docling, DoclingRequestsMetric, "MonitoringRequests", nameof(ShowDoclingRequests), model => model._showDoclingRequests),
		new(MonitoringScope.Docling, DoclingRequestErrorsMetric, "MonitoringRequestErrors", nameof(ShowDoclingRequestErrors), model => model._showDoclingRequestErrors),
		new(MonitoringScope.Docling, DoclingRequestDurationP95Metric, "MonitoringRequestDurationP95", nameof(ShowDoclingRequestDurationP95), model => model._showDoclingRequestDurationP95),
		new(MonitoringScope.Docling, DoclingOomMetric, "MonitoringOomEvents", nameof(ShowDoclingOomEvents), model => model._showDoclingOomEvents),
	];

	/// <summary>What the figures show before the first answer: no value anywhere.</summary>
	private static readonly MonitoringSnapshot NoMeasurements = new(DateTimeOffset.MinValue, MonitoringPeriod.Hour, 0, [], []);

	/// <summary>
	/// Supplies every label and format string by key; its CultureChanged event is subscribed in the
	/// constructor and removed in Dispose.
	/// </summary>
	private readonly ILocalizationService _localization;
	/// <summary>
	/// Looked up on each refresh for the profile whose Id matches the installation's ProfileId, and
	/// for its stored secret.
	/// </summary>
	private readonly IServerProfileService _profiles;
	/// <summary>
	/// Used only to read the server's current host key, which is compared with the accepted one
	/// before any metrics query.
	/// </summary>
	private readonly ISshConnectionCheckService _connectionCheck;
	/// <summary>
	/// Runs both the period query and the weekly recommendation query; each call gets a fresh
	/// request id.
	/// </summary>
	private readonly IMonitoringMetricsService _metrics;
	/// <summary>
	/// Callback that leaves the screen; Close cancels the current activation before invoking it.
	/// </summary>
	private readonly Action _close;
	/// <summary>
	/// Never disposed: it uses no wait handle, and a refresh still running after Dispose releases it.
	/// </summary>
	private readonly SemaphoreSlim _refreshLock = new(1, 1);
	/// <summary>
	/// Normal gap between polls once the last refresh succeeded, or once the failure counter has
	/// reached its cap of 7.
	/// </summary>
	private readonly TimeSpan _refreshInterval = TimeSpan.FromSeconds(30);
	/// <summary>
	/// Shorter gap used while the failure counter is between 1 and 6, so a short outage is retried
	/// quickly before falling back to the normal interval.
	/// </summary>
	private readonly TimeSpan _refreshRetryInterval = TimeSpan.FromSeconds(5);
	/// <summary>
	/// Maximum age of the cached weekly snapshot before a poll queries a new one; a manual refresh
	/// ignores it.
	/// </summary>
	private readonly TimeSpan _recommendationRefreshInterval = TimeSpan.FromHours(1);
	/// <summary>
	/// One source per activation. Its token ends the poll loop and is passed to the SSH and metrics
	/// calls; ActivateAsync and Dispose cancel and dispose it, Close only cancels it.
	/// </summary>
	private CancellationTokenSource? _activation;
	/// <summary>
	/// The installation being shown; null until the first ActivateAsync, and RefreshAsync does
	/// nothing while it is null.
	/// </summary>
	private ManagedInstallation? _installation;
	/// <summary>
	/// The option from Periods whose value the next query uses; set on the field in the constructor
	/// so that construction does not start a refresh.
	/// </summary>
	private MonitoringPeriodOption? _selectedPeriod;
	/// <summary>
	/// Last snapshot given to Apply; null before the first answer and right after an activation.
	/// BuildChart, UpdateOverall and OnCultureChanged read it, so scope or toggle changes redraw
	/// without a new query.
	/// </summary>
	private MonitoringSnapshot? _snapshot;
	/// <summary>
	/// Weekly snapshot behind the recommendation, either queried separately or taken from a main
	/// query whose period was already Week.
	/// </summary>
	private MonitoringSnapshot? _recommendationSnapshot;
	/// <summary>
	/// UTC time at which the weekly snapshot was stored; GetRecommendationSnapshotAsync compares
	/// its age with the one-hour interval.
	/// </summary>
	private DateTimeOffset? _recommendationSnapshotCachedAt;
	/// <summary>
	/// Result of the analyzer for the last applied snapshot; null when that snapshot had no
	/// measurements or the server size was unknown, which UpdateOverall reports as insufficient
	/// history.
	/// </summary>
	private ServerResourceHistoryAnalysis? _historyAnalysis;
	/// <summary>
	/// Number of refreshes that failed in a row, kept between 0 and 7; a success resets it and
	/// PollAsync picks the retry interval from it.
	/// </summary>
	private int _consecutiveRefreshFailures;
	/// <summary>
	/// Scope whose series the chart draws; Server is also the value every activation resets to.
	/// </summary>
	private MonitoringScope _scope = MonitoringScope.Server;
	private MonitoringChartMode _chartMode = MonitoringChartMode.Graph;
	private bool _isBusy;
	private string _status = string.Empty;
	private string _cpuValue = NoValue;
	private string _memoryValue = NoValue;
	private string _diskValue = NoValue;
	private string _uptime = string.Empty;
	private string _cpuStatus = NoValue;
	private string _memoryStatus = NoValue;
	private string _diskStatus = NoValue;
	private string _cpuLimit = NoValue;
	private string _memoryLimit = NoValue;
	private string _diskLimit = NoValue;
	private double _cpuPercent;
	private double _memoryPercent;
	private double _diskPercent;
	/// <summary>
	/// Warning flags are set through SetWarning, so each change also recomputes the overall
	/// verdict.
	/// </summary>
	private bool _cpuHasWarning;
	private bool _memoryHasWarning;
	private bool _diskHasWarning;
	private string _postgreSqlStatus = NoValue;
	private string _postgreSqlDatabase = NoValue;
	private string _postgreSqlConnections = NoValue;
	private string _postgreSqlTransactions = NoValue;
	/// <summary>
	/// IsAvailable is true when at least one of the component's current readings arrived;
	/// Unavailable is true only when the snapshot has measurements but none for this component.
	/// </summary>
	private bool _postgreSqlIsAvailable;
	private bool _postgreSqlUnavailable;
	private bool _postgreSqlHasWarning;
	private string _valkeyStatus = NoValue;
	private string _valkeyMemory = NoValue;
	private string _valkeyConnectedClients = NoValue;
	private string _valkeyEvictions = NoValue;
	private bool _valkeyIsAvailable;
	private bool _valkeyUnavailable;
	private bool _valkeyHasWarning;
	private string _playwrightStatus = NoValue;
	private string _playwrightMemory = NoValue;
	private string _playwrightMemoryLimit = NoValue;
	private string _playwrightOomEvents = NoValue;
	private bool _playwrightIsAvailable;
	private bool _playwrightUnavailable;
	/// <summary>
	/// Sub-flags shown next to individual figures; they have read-only properties and are raised by
	/// name in the Apply methods, while the combined HasWarning flag below feeds the verdict.
	/// </summary>
	private bool _playwrightMemoryHasWarning;
	private bool _playwrightHadOom;
	private bool _playwrightHasWarning;
	private string _gotenbergStatus = NoValue;
	private string _gotenbergMemory = NoValue;
	private string _gotenbergMemoryLimit = NoValue;
	private string _gotenbergOomEvents = NoValue;
	private bool _gotenbergIsAvailable;
	private bool _gotenbergUnavailable;
	private bool _gotenbergMemoryHasWarning;
	private bool _gotenbergHadOom;
	private bool _gotenbergHasWarning;
	private string _qdrantVolume = NoValue;
	private string _qdrantEstimatedSnapshot = NoValue;
	private string _qdrantRequiredStorage = NoValue;
	private string _qdrantStatus = NoValue;
	private string _qdrantMemoryValue = NoValue;
	private string _qdrantCollections = NoValue;
	private string _qdrantVectors = NoValue;
	private string _qdrantBackupMode = NoValue;
	private double _qdrantMemoryPercent;
	private bool _qdrantIsAvailable;
	private bool _qdrantUnavailable;
	private bool _qdrantMemoryHasWarning;
	private bool _qdrantHasWarning;
	private string _doclingStatus = NoValue;
	private string _doclingCpu = NoValue;
	private string _doclingMemory = NoValue;
	private string _doclingRequests = NoValue;
	private bool _doclingIsAvailable;
	private bool _doclingUnavailable;
	private bool _doclingCpuHasWarning;
	private bool _doclingMemoryHasWarning;
	private bool _doclingHadRequestErrors;
	private bool _doclingHadOom;
	private bool _doclingHasWarning;
	private string _overallTitle = string.Empty;
	private string _overallDescription = string.Empty;
	/// <summary>
	/// Names and icons of the installation's components, rebuilt on each activation from its
	/// configuration.
	/// </summary>
	private IReadOnlyList<MonitoringInstalledComponent> _installedComponents = [];
	private string _chartTitle = string.Empty;
	private string _chartSummary = string.Empty;
	/// <summary>
	/// Series, axes and flags handed to the chart control; BuildChart replaces all of them together
	/// on each rebuild.
	/// </summary>
	private IReadOnlyList<ISeries> _chartSeries = [];
	private IReadOnlyList<Axis> _chartXAxes = [];
	private IReadOnlyList<Axis> _chartYAxes = [];
	private bool _chartHasData;
	/// <summary>
	/// Default series selection per scope; ActivateAsync writes the same defaults back for each
	/// installation, so any change here must be made in both places.
	/// </summary>
	private bool _showCpu = true;
	private bool _showMemory = true;
	private bool _showDisk;
	private bool _showNetwork;
	private bool _showActiveExecutions = true;
	private bool _showWaitingExecutions = true;
	private bool _showExecutionErrors;
	private bool _showExecutionDurationP95;
	private bool _showPostgreSqlDatabase = true;
	private bool _showPostgreSqlConnections;
	private bool _showPostgreSqlTransactions = true;
	private bool _showValkeyMemory = true;
	private bool _showValkeyOperations = true;
	private bool _showValkeyNetwork;
	private bool _showValkeyEvictions;
	private bool _showPlaywrightMemory = true;
	private bool _showPlaywrightOomEvents = true;
	private bool _showGotenbergMemory = true;
	private bool _showGotenbergOomEvents = true;
	private bool _showQdrantMemory = true;
	private bool _showQdrantRequests = true;
	private bool _showQdrantRequestErrors;
	private bool _showDoclingCpu = true;
	private bool _showDoclingMemory = true;
	private bool _showDoclingRequests;
	private bool _showDoclingRequestErrors;
	private bool _showDoclingRequestDurationP95;
	private bool _showDoclingOomEvents;

	/// <summary>
	/// Creates the screen; ActivateAsync then shows one installation. close returns to the list.
	/// </summary>
	public MonitoringViewModel(
		ILocalizationService localization,
		IServerProfileService profiles,
		ISshConnectionCheckService connectionCheck,
		IMonitoringMetricsService metrics,
		Action close)
	{
		// Every dependency is stored before SetEmptyState runs, because the empty state already
		// formats labels through the localization service.
		_localization = localization;
		_profiles = profiles;
		_connectionCheck = connectionCheck;
		_metrics = metrics;
		_close = close;
		// One option per MonitoringPeriod value in declaration order, each labelled through the
		// key built by PeriodKey; OnCultureChanged relabels these same instances.
		Periods = Enum.GetValues<MonitoringPeriod>()
			.Select(period => new MonitoringPeriodOption(period, localization[PeriodKey(period)]))
			.ToArray();
		// The first period becomes the default; writing the field directly rather than
		// SelectedPeriod avoids a refresh while no installation is set.
		_selectedPeriod = Periods[0];
		// Close cancels the activation before calling the close callback, so the poll loop stops
		// when the screen is left.
		CloseCommand = ReactiveCommand.Create(Close);
		// A refresh the user asks for also renews the weekly snapshot behind the recommendation.
		RefreshCommand = ReactiveCommand.CreateFromTask(() => RefreshAsync(forceRecommendationRefresh: true));
		// Both commands take the enum member name as a string parameter; a name that does not
		// parse or equals the current value is ignored.
		SetChartModeCommand = ReactiveCommand.Create<string>(SetChartMode);
		SetScopeCommand = ReactiveCommand.Create<string>(SetScope);
		// Unsubscribed in Dispose; without that the localization service would keep this instance
		// alive.
		_localization.CultureChanged += OnCultureChanged;
		// Gives every figure its placeholder and the verdict its no-data texts before any
		// installation is activated.
		SetEmptyState();
	}

	/// <summary>
	/// Loading, updated time or error message; HasStatus is raised with it because it is derived
	/// from this text.
	/// </summary>
	public string Status
	{
		get => _status;
		private set
		{
			_ = this.RaiseAndSetIfChanged(ref _status, value);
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

	/// <summary>
	/// UptimeSummary is built from this value, so it is raised on every set; an empty uptime gives
	/// an empty summary.
	/// </summary>
	public string Uptime
	{
		get => _uptime;
		private set
		{
			_ = this.RaiseAndSetIfChanged(ref _uptime, value);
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
	/// <summary>
	/// Read-only to bindings; ApplyPostgreSql writes the backing field and raises this name itself.
	/// </summary>
	public bool PostgreSqlUnavailable => _postgreSqlUnavailable;

	/// <summary>
	/// Goes through SetWarning, so the overall title above the chart follows any change of this
	/// flag.
	/// </summary>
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
	/// <summary>
	/// These flags back individual warning marks in the view; the combined PlaywrightHasWarning
	/// below is the one that counts for the overall verdict.
	/// </summary>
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

	/// <summary>
	/// Used memory as a percent of the configured memory limit, or 0 when either is unknown;
	/// computed in ApplyQdrant.
	/// </summary>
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
	/// <summary>
	/// Memory near the limit is the only source of QdrantHasWarning, so the two always carry the
	/// same value after ApplyQdrant.
	/// </summary>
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
	/// <summary>
	/// Docling has four separate warning sources; DoclingHasWarning is true when any of them is.
	/// </summary>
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

	/// <summary>
	/// Always starts with the two components every installation has, followed by the enabled
	/// optional ones.
	/// </summary>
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

	/// <summary>
	/// Numeric percent for gauge-style bindings; 0 when no reading arrived, while CpuValue then
	/// shows the placeholder.
	/// </summary>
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

	/// <summary>
	/// ChartHasNoData depends on this value, so it is raised along with it.
	/// </summary>
	public bool ChartHasData
	{
		get => _chartHasData;
		private set
		{
			_ = this.RaiseAndSetIfChanged(ref _chartHasData, value);
			this.RaisePropertyChanged(nameof(ChartHasNoData));
		}
	}

	/// <summary>
	/// True only while no refresh runs, so the no-data message does not flash during loading before
	/// the first series arrive.
	/// </summary>
	public bool ChartHasNoData => !ChartHasData && !IsBusy;

	/// <summary>
	/// Wired in the constructor: close, a manual refresh that also renews the weekly snapshot, and
	/// the chart mode switch.
	/// </summary>
	public ReactiveCommand<RxVoid, RxVoid> CloseCommand { get; }
	public ReactiveCommand<RxVoid, RxVoid> RefreshCommand { get; }
	public ReactiveCommand<string, RxVoid> SetChartModeCommand { get; }

	/// <summary>Selects the component or host the chart shows (a MonitoringScope name).</summary>
	public ReactiveCommand<string, RxVoid> SetScopeCommand { get; }

	/// <summary>Gets a value indicating whether a refresh is running.</summary>
	public bool IsBusy
	{
		get => _isBusy;
		private set
		{
			_ = this.RaiseAndSetIfChanged(ref _isBusy, value);
			// ChartHasNoData is computed from IsBusy, so it is raised here.
			this.RaisePropertyChanged(nameof(ChartHasNoData));
		}
	}

	/// <summary>Gets a value indicating whether there is a status line to show.</summary>
	public bool HasStatus => !string.IsNullOrEmpty(Status);

	/// <summary>Gets the uptime as a sentence, or nothing while the uptime is unknown.</summary>
	public string UptimeSummary => string.IsNullOrEmpty(Uptime)
		? string.Empty
		: string.Format(CultureInfo.CurrentCulture, _localization["MonitoringUptimeSummary"], Uptime);

	/// <summary>Gets the domain of the shown installation.</summary>
	public string InstanceName => _installation?.Domain ?? string.Empty;

	/// <summary>Gets the server of the shown installation as host:port.</summary>
	public string ServerEndpoint => _installation?.Endpoint ?? string.Empty;

	/// <summary>Gets a value indicating whether the installation has Valkey.</summary>
	public bool IsValkeyVisible => _installation?.Configuration.Valkey?.Enabled == true;

	/// <summary>Gets a value indicating whether the installation has Playwright.</summary>
	public bool IsPlaywrightVisible => _installation?.Configuration.Playwright?.Enabled == true;

	/// <summary>Gets a value indicating whether the installation has Gotenberg.</summary>
	public bool IsGotenbergVisible => _installation?.Configuration.Gotenberg?.Enabled == true;

	/// <summary>Gets a value indicating whether the installation has Qdrant.</summary>
	public bool IsQdrantVisible => _installation?.Configuration.Qdrant?.Enabled == true;

	/// <summary>Gets a value indicating whether the installation has Docling.</summary>
	public bool IsDoclingVisible => _installation?.Configuration.Docling?.Enabled == true;

	/// <summary>Gets the periods the chart can show.</summary>
	public IReadOnlyList<MonitoringPeriodOption> Periods { get; }

	/// <summary>Gets or sets the period; choosing another one queries the server again.</summary>
	public MonitoringPeriodOption? SelectedPeriod
	{
		// The setter compares by reference because the view picks one of the instances held in
		// Periods.
		get => _selectedPeriod;
		set
		{
			// Reselecting the same option must not start another query.
			if (ReferenceEquals(_selectedPeriod, value))
			{
				return;
			}

			_ = this.RaiseAndSetIfChanged(ref _selectedPeriod, value);
			// Like any refresh, this one is dropped while another is running; the next poll then
			// fetches the new period.
			_ = RefreshAsync();
		}
	}

	/// <summary>
	/// Exactly one of these is true at a time; RaiseScopeChanged raises all eight together whenever
	/// _scope changes.
	/// </summary>
	public bool IsServerScope => _scope == MonitoringScope.Server;
	public bool IsN8nScope => _scope == MonitoringScope.N8n;
	public bool IsPostgreSqlScope => _scope == MonitoringScope.PostgreSql;
	public bool IsValkeyScope => _scope == MonitoringScope.Valkey;
	public bool IsPlaywrightScope => _scope == MonitoringScope.Playwright;
	public bool IsGotenbergScope => _scope == MonitoringScope.Gotenberg;
	public bool IsQdrantScope => _scope == MonitoringScope.Qdrant;
	public bool IsDoclingScope => _scope == MonitoringScope.Docling;
	/// <summary>
	/// RaiseChartModeChanged raises both mode flags after _chartMode changes.
	/// </summary>
	public bool IsGraphMode => _chartMode == MonitoringChartMode.Graph;
	public bool IsHistogramMode => _chartMode == MonitoringChartMode.Histogram;

	/// <summary>
	/// The Show* toggles pick the series of their scope's chart; each change redraws the chart
	/// from the last snapshot without a new query.
	/// </summary>
	public bool ShowCpu { get => _showCpu; set => SetShown(ref _showCpu, value); }
	/// <summary>
	/// The setter name reaches SetShown through CallerMemberName and matches the PropertyName
	/// stored in SeriesDefinitions by nameof.
	/// </summary>
	public bool ShowMemory { get => _showMemory; set => SetShown(ref _showMemory, value); }
	public bool ShowDisk { get => _showDisk; set => SetShown(ref _showDisk, value); }
	public bool ShowNetwork { get => _showNetwork; set => SetShown(ref _showNetwork, value); }
	public bool ShowActiveExecutions { get => _showActiveExecutions; set => SetShown(ref _showActiveExecutions, value); }
	public bool ShowWaitingExecutions { get => _showWaitingExecutions; set => SetShown(ref _showWaitingExecutions, value); }
	public bool ShowExecutionErrors { get => _showExecutionErrors; set => SetShown(ref _showExecutionErrors, value); }
	public bool ShowExecutionDurationP95 { get => _showExecutionDurationP95; set => SetShown(ref _showExecutionDurationP95, value); }
	public bool ShowPostgreSqlDatabase { get => _showPostgreSqlDatabase; set => SetShown(ref _showPostgreSqlDatabase, value); }
	public bool ShowPostgreSqlConnections { get => _showPostgreSqlConnections; set => SetShown(ref _showPostgreSqlConnections, value); }
	public bool ShowPostgreSqlTransactions { get => _showPostgreSqlTransactions; set => SetShown(ref _showPostgreSqlTransactions, value); }
	public bool ShowValkeyMemory { get => _showValkeyMemory; set => SetShown(ref _showValkeyMemory, value); }
	public bool ShowValkeyOperations { get => _showValkeyOperations; set => SetShown(ref _showValkeyOperations, value); }
	public bool ShowValkeyNetwork { get => _showValkeyNetwork; set => SetShown(ref _showValkeyNetwork, value); }
	public bool ShowValkeyEvictions { get => _showValkeyEvictions; set => SetShown(ref _showValkeyEvictions, value); }
	public bool ShowPlaywrightMemory { get => _showPlaywrightMemory; set => SetShown(ref _showPlaywrightMemory, value); }
	public bool ShowPlaywrightOomEvents { get => _showPlaywrightOomEvents; set => SetShown(ref _showPlaywrightOomEvents, value); }
	public bool ShowGotenbergMemory { get => _showGotenbergMemory; set => SetShown(ref _showGotenbergMemory, value); }
	public bool ShowGotenbergOomEvents { get => _showGotenbergOomEvents; set => SetShown(ref _showGotenbergOomEvents, value); }
	public bool ShowQdrantMemory { get => _showQdrantMemory; set => SetShown(ref _showQdrantMemory, value); }
	public bool ShowQdrantRequests { get => _showQdrantRequests; set => SetShown(ref _showQdrantRequests, value); }
	public bool ShowQdrantRequestErrors { get => _showQdrantRequestErrors; set => SetShown(ref _showQdrantRequestErrors, value); }
	public bool ShowDoclingCpu { get => _showDoclingCpu; set => SetShown(ref _showDoclingCpu, value); }
	public bool ShowDoclingMemory { get => _showDoclingMemory; set => SetShown(ref _showDoclingMemory, value); }
	public bool ShowDoclingRequests { get => _showDoclingRequests; set => SetShown(ref _showDoclingRequests, value); }
	public bool ShowDoclingRequestErrors { get => _showDoclingRequestErrors; set => SetShown(ref _showDoclingRequestErrors, value); }
	public bool ShowDoclingRequestDurationP95 { get => _showDoclingRequestDurationP95; set => SetShown(ref _showDoclingRequestDurationP95, value); }
	public bool ShowDoclingOomEvents { get => _showDoclingOomEvents; set => SetShown(ref _showDoclingOomEvents, value); }

	/// <summary>Labels of the screen; a culture change raises them all.</summary>
	public string Title => _localization["MonitoringTitle"];
	public string RefreshLabel => _localization["MonitoringRefresh"];
	public string CloseLabel => _localization["CommonClose"];
	public string PeriodLabel => _localization["MonitoringPeriod"];
	public string GraphLabel => _localization["MonitoringChartGraph"];
	public string HistogramLabel => _localization["MonitoringChartHistogram"];
	public string ChartNoDataLabel => _localization["MonitoringChartNoData"];
	public string ServerLabel => _localization["MonitoringScopeServer"];
	public string CpuLabel => _localization["MonitoringCpu"];
	public string MemoryLabel => _localization["MonitoringMemory"];
	public string DiskLabel => _localization["MonitoringDisk"];
	public string NetworkLabel => _localization["MonitoringNetwork"];
	public string ActiveExecutionsLabel => _localization["MonitoringActiveExecutions"];
	public string WaitingExecutionsLabel => _localization["MonitoringWaitingExecutions"];
	public string ExecutionErrorsLabel => _localization["MonitoringExecutionErrors"];
	public string ExecutionDurationP95Label => _localization["MonitoringExecutionDurationP95"];
	public string DatabaseSizeLabel => _localization["MonitoringDatabaseSize"];
	public string ConnectionsLabel => _localization["MonitoringConnections"];
	public string TransactionsLabel => _localization["MonitoringTransactions"];
	public string ConnectedClientsLabel => _localization["MonitoringConnectedClients"];
	public string OperationsLabel => _localization["MonitoringOperations"];
	public string EvictionsLabel => _localization["MonitoringEvictions"];
	public string MemoryLimitLabel => _localization["MonitoringMemoryLimit"];
	public string OomEventsLabel => _localization["MonitoringOomEvents"];
	public string RequestsLabel => _localization["MonitoringRequests"];
	public string RequestErrorsLabel => _localization["MonitoringRequestErrors"];
	public string RequestDurationP95Label => _localization["MonitoringRequestDurationP95"];
	public string CollectionsLabel => _localization["MonitoringQdrantCollections"];
	public string VectorsLabel => _localization["MonitoringQdrantVectors"];
	public string VolumeLabel => _localization["MonitoringQdrantVolume"];
	public string EstimatedSnapshotLabel => _localization["MonitoringQdrantEstimatedSnapshot"];
	public string RequiredStorageLabel => _localization["MonitoringQdrantRequiredStorage"];
	public string BackupModeLabel => _localization["MonitoringQdrantBackupMode"];

	/// <summary>
	/// Switches the screen to another installation: cancels the previous activation, resets every
	/// piece of per-installation state, shows placeholders, awaits one refresh and then starts
	/// polling.
	/// </summary>
	public async Task ActivateAsync(ManagedInstallation installation)
	{
		// Cancelling first ends the previous poll loop and any query still running under the old
		// token before the source is disposed.
		_activation?.Cancel();
		_activation?.Dispose();
		_activation = new CancellationTokenSource();
		_installation = installation;
		// The visibility flags are computed from _installation, so they are raised right after it
		// changes.
		this.RaisePropertyChanged(nameof(IsValkeyVisible));
		this.RaisePropertyChanged(nameof(IsPlaywrightVisible));
		this.RaisePropertyChanged(nameof(IsGotenbergVisible));
		this.RaisePropertyChanged(nameof(IsQdrantVisible));
		this.RaisePropertyChanged(nameof(IsDoclingVisible));
		// Dropping the old snapshots keeps the new installation from showing or caching any figure
		// of the previous one.
		_snapshot = null;
		_recommendationSnapshot = null;
		_recommendationSnapshotCachedAt = null;
		_historyAnalysis = null;
		_consecutiveRefreshFailures = 0;
		// The backing fields are written directly so that no chart is rebuilt for each toggle;
		// RaiseSeriesSelectionChanged then raises every toggle property once.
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
		RaiseScopeChanged();
		RaiseSeriesSelectionChanged();
		// Graph is the starting mode for each activation, as it is for a new instance.
		_chartMode = MonitoringChartMode.Graph;
		RaiseChartModeChanged();
		// Built before SetEmptyState so the component list is already right while the placeholders
		// show.
		InstalledComponents = CreateInstalledComponents(installation);
		// _snapshot is null at this point, so the chart is emptied and the verdict shows its
		// no-data texts.
		SetEmptyState();
		// Clears an error or updated message left from the previous installation.
		Status = string.Empty;
		this.RaisePropertyChanged(nameof(InstanceName));
		this.RaisePropertyChanged(nameof(ServerEndpoint));
		// The first refresh is awaited before polling starts, so the screen has data (or an error
		// status) before the caller continues. It waits for a refresh still running for the previous
		// installation. The loop delays before each refresh, so activation does not trigger two
		// back-to-back queries.
		CancellationToken activationToken = _activation.Token;
		// The token was read before this await because a later ActivateAsync can replace
		// _activation while this refresh runs; the poll started below then still belongs to this
		// activation and stops when it is cancelled.
		await RefreshAsync(waitForRunningRefresh: true);
		// The poll loop is not awaited. It ends through this activation's token, which a later
		// activation cancels, and swallows its own cancellation.
		_ = PollAsync(activationToken);
	}

	/// <summary>
	/// Cancels without disposing the source; Dispose or the next activation disposes it.
	/// </summary>
	private void Close()
	{
		_activation?.Cancel();
		_close();
	}

	/// <summary>
	/// Runs until the activation token is cancelled; each pass waits first and refreshes second, so
	/// a failed or dropped refresh simply waits for the next pass.
	/// </summary>
	private async Task PollAsync(CancellationToken cancellationToken)
	{
		try
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				// Worked values: counter 0 gives 30 s; counters 1 to 6 give 5 s; the counter stops
				// at 7 in RefreshAsync, which gives 30 s again, so after six fast retries a
				// persistent failure is retried at the normal pace.
				TimeSpan delay = _consecutiveRefreshFailures > 0 && _consecutiveRefreshFailures <= 6
					? _refreshRetryInterval
					: _refreshInterval;
				// Cancelling the token ends the wait early with OperationCanceledException, which
				// ends the loop.
				await Task.Delay(delay, cancellationToken);
				// Polls never force the weekly snapshot, so it is renewed at most once an hour by
				// them.
				await RefreshAsync();
			}
		}
		catch (OperationCanceledException)
		{
		}
	}

	/// <summary>
	/// Performs one full query: looks up the profile and its secret, verifies the host key, fetches
	/// the period snapshot and the weekly snapshot, applies both and sets the status line. The
	/// three expected failure types become a status message and a higher failure count; other
	/// exceptions leave the method, while the finally block still clears IsBusy and releases the
	/// lock.
	/// </summary>
	private async Task RefreshAsync(bool forceRecommendationRefresh = false, bool waitForRunningRefresh = false)
	{
		// WaitAsync(0) does not block. If a poll and a manual refresh overlap, the later call
		// returns at once and is dropped, not queued; an activation's refresh waits instead. Nothing
		// is fetched while no installation or period is selected.
		if (_installation is null || _selectedPeriod is null || !await _refreshLock.WaitAsync(waitForRunningRefresh ? Timeout.Infinite : 0))
		{
			return;
		}

		try
		{
			// Set inside the try so that the finally block clears it on every outcome, including
			// cancellation.
			IsBusy = true;
			Status = _localization["MonitoringLoading"];
			// The token of the current activation, so activating another installation or closing
			// the screen cancels the SSH and metrics calls; without an activation the query cannot
			// be cancelled.
			CancellationToken cancellationToken = _activation?.Token ?? CancellationToken.None;
			// A profile deleted since the installation was recorded ends the refresh with the
			// generic load-failed status.
			ServerProfileInfo profile = _profiles.GetAll().FirstOrDefault(item => item.Id == _installation.ProfileId)
				?? throw new InvalidOperationException();
			// A missing or empty stored password is treated the same way, since only password
			// authentication is set up below.
			if (!_profiles.TryGetSecret(profile.Id, out string? password) || string.IsNullOrEmpty(password))
			{
				throw new InvalidOperationException();
			}

			// Only the stored password authenticates; KeyPath stays null.
			SshConnectionRequest connection = new(
				profile.Host,
				profile.SshPort,
				profile.User,
				password,
				KeyPath: null);
			// The key is read separately so it can be checked before any metrics command runs on
			// the server.
			SshHostKey hostKey = await _connectionCheck.GetHostKeyAsync(connection, cancellationToken);
			// Both the algorithm and the fingerprint must equal the ones accepted on the profile;
			// any difference stops the refresh with the host-key-changed message instead of the
			// generic one.
			if (hostKey.Algorithm != profile.HostKeyAlgorithm
				|| hostKey.Fingerprint != profile.AcceptedHostFingerprint)
			{
				throw new SshConnectionCheckException(SshConnectionFailure.HostKeyChanged, null);
			}

			// Each query gets a new id, the prefix followed by a GUID in N format (32 hex digits
			// without hyphens), and carries the verified host key.
			MonitoringSnapshot snapshot = await _metrics.QueryAsync(
				new MonitoringMetricsRequest(
					$"monitoring-{Guid.NewGuid():N}",
					connection,
					hostKey,
					_selectedPeriod.Value),
				cancellationToken);
			// When the chosen period is already Week, the same snapshot serves the recommendation
			// and is cached, saving a second query.
			MonitoringSnapshot recommendationSnapshot = snapshot.Period == MonitoringPeriod.Week
				? CacheRecommendationSnapshot(snapshot)
				: await GetRecommendationSnapshotAsync(connection, hostKey, forceRecommendationRefresh, cancellationToken);
			// Apply runs only after both snapshots have arrived, so a failure in either query
			// leaves the previous figures on screen.
			Apply(snapshot, recommendationSnapshot);
			_consecutiveRefreshFailures = 0;
			// The time shown is the measurement time of the snapshot in local time and the short
			// time pattern of the current culture.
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
			// Capped at 7 so the counter cannot grow without limit; PollAsync reads 7 as back to
			// the normal interval.
			_consecutiveRefreshFailures = Math.Min(_consecutiveRefreshFailures + 1, 7);
			// A changed host key has its own message, checked by pattern on the failure kind;
			// every other handled failure shows the generic load-failed text.
			Status = _localization[exception is SshConnectionCheckException { Failure: SshConnectionFailure.HostKeyChanged }
				? "ProfileVerifyHostKeyChanged"
				: "MonitoringLoadFailed"];
		}
		catch (OperationCanceledException)
		{
		}
		finally
		{
			// The lock is released on every path, including cancellation, so the next poll or
			// manual refresh can run.
			IsBusy = false;
			_ = _refreshLock.Release();
		}
	}

	/// <summary>
	/// Returns the cached weekly snapshot while it is younger than one hour and no refresh is
	/// forced; otherwise queries a Week snapshot over the same verified connection and caches it.
	/// </summary>
	private async Task<MonitoringSnapshot> GetRecommendationSnapshotAsync(
		SshConnectionRequest connection,
		SshHostKey hostKey,
		bool forceRefresh,
		CancellationToken cancellationToken)
	{
		// Example: a snapshot cached 40 minutes ago is reused by a poll; at exactly one hour the
		// age is no longer below the interval, so a new one is fetched.
		if (!forceRefresh
			&& _recommendationSnapshot is not null
			&& _recommendationSnapshotCachedAt is { } cachedAt
			&& DateTimeOffset.UtcNow - cachedAt < _recommendationRefreshInterval)
		{
			return _recommendationSnapshot;
		}

		// The recommendation id prefix differs from the period query's prefix, and the id is again
		// unique per call.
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
	/// Stores the snapshot with the current UTC time and hands it back, so both callers can use it
	/// inline.
	/// </summary>
	private MonitoringSnapshot CacheRecommendationSnapshot(MonitoringSnapshot snapshot)
	{
		_recommendationSnapshot = snapshot;
		_recommendationSnapshotCachedAt = DateTimeOffset.UtcNow;
		return snapshot;
	}

	/// <summary>Stops polling and lets go of the localization service.</summary>
	public void Dispose()
	{
		// Removing the handler first prevents a culture change from reapplying figures on a
		// disposed screen.
		_localization.CultureChanged -= OnCultureChanged;
		// Cancellation ends the poll loop and any running query; the source is then disposed and
		// cleared so a later Close does nothing with it.
		_activation?.Cancel();
		_activation?.Dispose();
		_activation = null;
	}

	/// <summary>
	/// Shows a snapshot: the figures of every installed component, the chart of the chosen scope
	/// and the recommendation from the weekly snapshot. A snapshot without any metric gives the
	/// empty state.
	/// </summary>
	internal void Apply(MonitoringSnapshot snapshot, MonitoringSnapshot recommendationSnapshot)
	{
		// _snapshot and _historyAnalysis are set before ApplyFigures because every warning setter
		// calls UpdateOverall, which reads both of them.
		_snapshot = snapshot;
		// A snapshot with no current values and no series yields no analysis, which UpdateOverall
		// does not reach anyway since it shows the no-data texts.
		_historyAnalysis = HasMeasurements(snapshot) ? Analyze(recommendationSnapshot, snapshot) : null;
		ApplyFigures(snapshot);
		// The chart is rebuilt from the stored _snapshot rather than the argument, which is why
		// the assignment above comes first.
		BuildChart();
		// Called last so the verdict reflects all flags at once, even though each SetWarning
		// already updated it on the way.
		UpdateOverall();
	}

	private void OnCultureChanged(object? sender, EventArgs e)
	{
		// The options are relabelled in place, so the selection keeps the same instance and
		// SelectedPeriod does not start a refresh.
		foreach (MonitoringPeriodOption option in Periods)
		{
			option.UpdateLabel(_localization[PeriodKey(option.Value)]);
		}

		// An empty property name tells bindings that every property changed; the formatted
		// figures, the chart names and the recommendation are then built again in the new culture.
		this.RaisePropertyChanged(string.Empty);
		if (_snapshot is null)
		{
			SetEmptyState();
		}
		else
		{
			// Without a cached weekly snapshot the current one doubles as the history for the
			// analyzer.
			Apply(_snapshot, _recommendationSnapshot ?? _snapshot);
		}
	}

	/// <summary>
	/// Accepts a MonitoringScope member name from the view; an unknown name or the current scope
	/// changes nothing, and only the chart is rebuilt, with no new query.
	/// </summary>
	private void SetScope(string scope)
	{
		if (!Enum.TryParse(scope, out MonitoringScope parsed) || parsed == _scope)
		{
			return;
		}

		_scope = parsed;
		RaiseScopeChanged();
		BuildChart();
	}

	/// <summary>
	/// Same pattern as SetScope for Graph and Histogram; the new mode decides between line and
	/// column series when the chart is rebuilt.
	/// </summary>
	private void SetChartMode(string mode)
	{
		if (!Enum.TryParse(mode, out MonitoringChartMode parsed) || parsed == _chartMode)
		{
			return;
		}

		_chartMode = parsed;
		RaiseChartModeChanged();
		BuildChart();
	}

	/// <summary>
	/// Backs every Show toggle: ignores an unchanged value, otherwise raises the toggle's own name
	/// and redraws the chart from the stored snapshot.
	/// </summary>
	private void SetShown(ref bool field, bool value, [CallerMemberName] string? propertyName = null)
	{
		if (field == value)
		{
			return;
		}

		_ = this.RaiseAndSetIfChanged(ref field, value, propertyName);
		BuildChart();
	}

	private void RaiseScopeChanged()
	{
		this.RaisePropertyChanged(nameof(IsServerScope));
		this.RaisePropertyChanged(nameof(IsN8nScope));
		this.RaisePropertyChanged(nameof(IsPostgreSqlScope));
		this.RaisePropertyChanged(nameof(IsValkeyScope));
		this.RaisePropertyChanged(nameof(IsPlaywrightScope));
		this.RaisePropertyChanged(nameof(IsGotenbergScope));
		this.RaisePropertyChanged(nameof(IsQdrantScope));
		this.RaisePropertyChanged(nameof(IsDoclingScope));
	}

	/// <summary>
	/// Raises the name of each toggle listed in SeriesDefinitions; a toggle missing from that array
	/// would not be refreshed after ActivateAsync resets it.
	/// </summary>
	private void RaiseSeriesSelectionChanged()
	{
		foreach (MonitoringSeriesDefinition definition in SeriesDefinitions)
		{
			this.RaisePropertyChanged(definition.PropertyName);
		}
	}

	private void RaiseChartModeChanged()
	{
		this.RaisePropertyChanged(nameof(IsGraphMode));
		this.RaisePropertyChanged(nameof(IsHistogramMode));
	}

	/// <summary>
	/// Sets a warning flag and brings the overall verdict up to date with it.
	/// </summary>
	private void SetWarning(ref bool field, bool value, [CallerMemberName] string? propertyName = null)
	{
		// UpdateOverall runs even when the value did not change, so the verdict is recomputed on
		// every warning assignment in the Apply methods.
		_ = this.RaiseAndSetIfChanged(ref field, value, propertyName);
		UpdateOverall();
	}

	/// <summary>
	/// Lists the components for the header: the two that every installation has, then each optional
	/// one whose configuration is present and enabled, in a fixed order. For example, with only
	/// Valkey and Qdrant enabled the list has four entries.
	/// </summary>
	private static IReadOnlyList<MonitoringInstalledComponent> CreateInstalledComponents(ManagedInstallation installation)
	{
		InstallationConfiguration configuration = installation.Configuration;
		List<MonitoringInstalledComponent> components =
		[
			new("n8n", MaterialIconKind.Workflow),
			new("PostgreSQL", MaterialIconKind.Database),
		];
		if (configuration.Valkey?.Enabled == true)
		{
			components.Add(new("Valkey", MaterialIconKind.Memory));
		}

		if (configuration.Playwright?.Enabled == true)
		{
			components.Add(new("Playwright", MaterialIconKind.Web));
		}

		if (configuration.Gotenberg?.Enabled == true)
		{
			components.Add(new("Gotenberg", MaterialIconKind.FilePdfBox));
		}

		if (configuration.Qdrant?.Enabled == true)
		{
			components.Add(new("Qdrant", MaterialIconKind.VectorPolyline));
		}

		if (configuration.Docling?.Enabled == true)
		{
			components.Add(new("Docling", MaterialIconKind.FileDocumentOutline));
		}

		return components;
	}

	/// <summary>
	/// No figures, no chart, no recommendation: the state before the first answer.
	/// </summary>
	private void SetEmptyState()
	{
		// NoMeasurements has empty Current and Series lists, so every figure gets the placeholder
		// and every warning flag is false.
		ApplyFigures(NoMeasurements);
		BuildChart();
		UpdateOverall();
	}

	/// <summary>
	/// Fills the server figures and each component's figures from the same snapshot; the order
	/// matters only in that each part sets its own flags independently.
	/// </summary>
	private void ApplyFigures(MonitoringSnapshot snapshot)
	{
		ApplyServer(snapshot);
		ApplyPostgreSql(snapshot);
		ApplyValkey(snapshot);
		ApplyPlaywright(snapshot);
		ApplyGotenberg(snapshot);
		ApplyQdrant(snapshot);
		ApplyDocling(snapshot);
	}

	/// <summary>
	/// Reads the current CPU, memory and disk percentages, grades each against its threshold and
	/// fills the values, limits, status texts, warning flags and uptime.
	/// </summary>
	private void ApplyServer(MonitoringSnapshot snapshot)
	{
		double? cpu = CurrentValue(snapshot, CpuMetric);
		double? memory = CurrentValue(snapshot, MemoryMetric);
		double? disk = CurrentValue(snapshot, DiskMetric);
		// The threshold is the one the engine sent with the series, or WarningPercent (80) when
		// there is none.
		ResourceLoadLevel cpuLevel = LoadLevel(cpu, ThresholdOf(snapshot, CpuMetric));
		ResourceLoadLevel memoryLevel = LoadLevel(memory, ThresholdOf(snapshot, MemoryMetric));
		ResourceLoadLevel diskLevel = LoadLevel(disk, ThresholdOf(snapshot, DiskMetric));
		CpuValue = Show(MonitoringMetricUnit.Percent, cpu);
		MemoryValue = Show(MonitoringMetricUnit.Percent, memory);
		DiskValue = Show(MonitoringMetricUnit.Percent, disk);
		CpuPercent = cpu ?? 0;
		MemoryPercent = memory ?? 0;
		DiskPercent = disk ?? 0;
		// A missing reading gives the Unavailable level, which LoadLevelText maps to the
		// placeholder.
		CpuStatus = LoadLevelText(cpuLevel);
		MemoryStatus = LoadLevelText(memoryLevel);
		DiskStatus = LoadLevelText(diskLevel);
		// The comparison uses enum order, so any level ordered at or after Warning sets the flag.
		// Example: 85 % with the default threshold of 80 gives Warning, unless 85 reaches the
		// analyzer's critical mark.
		CpuHasWarning = cpuLevel >= ResourceLoadLevel.Warning;
		MemoryHasWarning = memoryLevel >= ResourceLoadLevel.Warning;
		DiskHasWarning = diskLevel >= ResourceLoadLevel.Warning;
		// The CPU count, when reported, is formatted through a localized pattern; otherwise the
		// limit shows the placeholder.
		CpuLimit = CurrentValue(snapshot, CpuCountMetric) is { } count
			? string.Format(CultureInfo.CurrentCulture, _localization["MonitoringCpuCount"], count)
			: NoValue;
		MemoryLimit = OfTotal(CurrentValue(snapshot, MemoryTotalMetric));
		DiskLimit = OfTotal(CurrentValue(snapshot, DiskTotalMetric));
		// Example: 93 784 seconds is 1 day, 2 hours, 3 minutes and 4 seconds and is shown as 1 d 2
		// h.
		Uptime = CurrentValue(snapshot, UptimeMetric) is { } uptime ? FormatDuration(uptime) : string.Empty;
	}

	/// <summary>
	/// PostgreSQL is always part of an installation, so unlike the optional components its
	/// availability is not gated by a visibility flag.
	/// </summary>
	private void ApplyPostgreSql(MonitoringSnapshot snapshot)
	{
		double? database = CurrentValue(snapshot, PostgreSqlDatabaseMetric);
		double? connections = CurrentValue(snapshot, PostgreSqlConnectionsMetric);
		double? transactions = CurrentValue(snapshot, PostgreSqlTransactionsMetric);
		// Any one of the three current readings makes the component count as available.
		bool available = database is not null || connections is not null || transactions is not null;
		PostgreSqlDatabase = Show(MonitoringMetricUnit.Bytes, database);
		PostgreSqlConnections = Show(MonitoringMetricUnit.Count, connections);
		PostgreSqlTransactions = Show(MonitoringMetricUnit.CountPerSecond, transactions);
		PostgreSqlIsAvailable = available;
		// Unavailable only after a snapshot with measurements lacks all three readings; before the
		// first answer the component is neither available nor unavailable.
		_ = this.RaiseAndSetIfChanged(ref _postgreSqlUnavailable, HasMeasurements(snapshot) && !available, nameof(PostgreSqlUnavailable));
		// Only the connection count is checked, and only against a threshold sent by the engine;
		// there is no default threshold here.
		PostgreSqlHasWarning = available && ExceedsThreshold(snapshot, PostgreSqlConnectionsMetric);
		// Uses the property just set, so the status text and the warning flag agree.
		PostgreSqlStatus = ComponentStatus(snapshot, available, PostgreSqlHasWarning);
	}

	/// <summary>
	/// All availability and warning values are false when the installation has no enabled Valkey,
	/// so an uninstalled component cannot raise the overall warning.
	/// </summary>
	private void ApplyValkey(MonitoringSnapshot snapshot)
	{
		double? memory = CurrentValue(snapshot, ValkeyMemoryMetric);
		double? clients = CurrentValue(snapshot, ValkeyClientsMetric);
		double? evictions = CurrentValue(snapshot, ValkeyEvictionsMetric);
		bool available = IsValkeyVisible && (memory is not null || clients is not null || evictions is not null);
		ValkeyMemory = Show(MonitoringMetricUnit.Bytes, memory);
		ValkeyConnectedClients = Show(MonitoringMetricUnit.Count, clients);
		ValkeyEvictions = Show(MonitoringMetricUnit.CountPerSecond, evictions);
		ValkeyIsAvailable = available;
		_ = this.RaiseAndSetIfChanged(ref _valkeyUnavailable, IsValkeyVisible && HasMeasurements(snapshot) && !available, nameof(ValkeyUnavailable));
		// Evicted keys mean Valkey ran out of memory for the queue.
		ValkeyHasWarning = available
			&& (HadAny(snapshot, ValkeyEvictionsMetric) || ExceedsThreshold(snapshot, ValkeyMemoryMetric));
		ValkeyStatus = ComponentStatus(snapshot, available, ValkeyHasWarning);
	}

	/// <summary>
	/// The memory limit comes from the installation's configuration, not from the metrics; the
	/// null-forgiving operators are backed by IsPlaywrightVisible, which is only true when the
	/// configuration exists and is enabled.
	/// </summary>
	private void ApplyPlaywright(MonitoringSnapshot snapshot)
	{
		double? memory = CurrentValue(snapshot, PlaywrightMemoryMetric);
		double? oom = CurrentValue(snapshot, PlaywrightOomMetric);
		bool available = IsPlaywrightVisible && (memory is not null || oom is not null);
		double limit = IsPlaywrightVisible ? _installation!.Configuration.Playwright!.Resources.MemoryMib * BytesPerMebibyte : 0;
		PlaywrightMemory = Show(MonitoringMetricUnit.Bytes, memory);
		// A limit of 0, either not visible or not configured, shows the placeholder instead of 0
		// B.
		PlaywrightMemoryLimit = limit > 0 ? FormatValue(MonitoringMetricUnit.Bytes, limit) : NoValue;
		PlaywrightOomEvents = Show(MonitoringMetricUnit.Count, oom);
		PlaywrightIsAvailable = available;
		_ = this.RaiseAndSetIfChanged(ref _playwrightUnavailable, IsPlaywrightVisible && HasMeasurements(snapshot) && !available, nameof(PlaywrightUnavailable));
		// Example: a 2048 MiB limit is 2 GiB, so a current use of 1.6 GiB or more reaches the 80 %
		// mark.
		_ = this.RaiseAndSetIfChanged(ref _playwrightMemoryHasWarning, available && NearLimit(memory, limit), nameof(PlaywrightMemoryHasWarning));
		_ = this.RaiseAndSetIfChanged(ref _playwrightHadOom, available && HadAny(snapshot, PlaywrightOomMetric), nameof(PlaywrightHadOom));
		// Combined from the two backing fields just written, so the overall verdict sees both
		// conditions.
		PlaywrightHasWarning = _playwrightMemoryHasWarning || _playwrightHadOom;
		PlaywrightStatus = ComponentStatus(snapshot, available, PlaywrightHasWarning);
	}

	/// <summary>
	/// Same rules as ApplyPlaywright, reading the Gotenberg configuration and metrics.
	/// </summary>
	private void ApplyGotenberg(MonitoringSnapshot snapshot)
	{
		double? memory = CurrentValue(snapshot, GotenbergMemoryMetric);
		double? oom = CurrentValue(snapshot, GotenbergOomMetric);
		bool available = IsGotenbergVisible && (memory is not null || oom is not null);
		double limit = IsGotenbergVisible ? _installation!.Configuration.Gotenberg!.Resources.MemoryMib * BytesPerMebibyte : 0;
		GotenbergMemory = Show(MonitoringMetricUnit.Bytes, memory);
		GotenbergMemoryLimit = limit > 0 ? FormatValue(MonitoringMetricUnit.Bytes, limit) : NoValue;
		GotenbergOomEvents = Show(MonitoringMetricUnit.Count, oom);
		GotenbergIsAvailable = available;
		_ = this.RaiseAndSetIfChanged(ref _gotenbergUnavailable, IsGotenbergVisible && HasMeasurements(snapshot) && !available, nameof(GotenbergUnavailable));
		_ = this.RaiseAndSetIfChanged(ref _gotenbergMemoryHasWarning, available && NearLimit(memory, limit), nameof(GotenbergMemoryHasWarning));
		_ = this.RaiseAndSetIfChanged(ref _gotenbergHadOom, available && HadAny(snapshot, GotenbergOomMetric), nameof(GotenbergHadOom));
		GotenbergHasWarning = _gotenbergMemoryHasWarning || _gotenbergHadOom;
		GotenbergStatus = ComponentStatus(snapshot, available, GotenbergHasWarning);
	}

	/// <summary>
	/// Besides the memory figures, computes the backup mode text and the storage a backup needs,
	/// both from the configured backup-mode setting.
	/// </summary>
	private void ApplyQdrant(MonitoringSnapshot snapshot)
	{
		double? memory = CurrentValue(snapshot, QdrantMemoryMetric);
		double? collections = CurrentValue(snapshot, QdrantCollectionsMetric);
		double? vectors = CurrentValue(snapshot, QdrantVectorsMetric);
		double? volume = CurrentValue(snapshot, QdrantVolumeMetric);
		double? estimatedSnapshot = CurrentValue(snapshot, QdrantSnapshotMetric);
		// The estimated snapshot size alone does not make Qdrant count as available.
		bool available = IsQdrantVisible && (memory is not null || collections is not null || vectors is not null || volume is not null);
		Core.Containers.ManagedContainerModuleConfiguration? configuration = IsQdrantVisible ? _installation!.Configuration.Qdrant : null;
		double limit = configuration is null ? 0 : configuration.Resources.MemoryMib * BytesPerMebibyte;
		// Takes the first setting with the backup-mode key; with no configuration or no such
		// setting the comparison is false and the mode counts as configuration only.
		bool includesData = configuration?.Settings
			.FirstOrDefault(item => item.Key == QdrantManagedContainerModule.BackupModeSettingKey)?.Value
			== QdrantManagedContainerModule.BackupModeConfigurationAndData;
		QdrantMemoryValue = Show(MonitoringMetricUnit.Bytes, memory);
		// Example: 1.5 GiB used of a 4096 MiB limit gives 37.5.
		QdrantMemoryPercent = limit > 0 && memory is { } used ? used / limit * 100 : 0;
		QdrantCollections = Show(MonitoringMetricUnit.Count, collections);
		QdrantVectors = Show(MonitoringMetricUnit.Count, vectors);
		QdrantVolume = Show(MonitoringMetricUnit.Bytes, volume);
		QdrantEstimatedSnapshot = Show(MonitoringMetricUnit.Bytes, estimatedSnapshot);
		// A backup with data writes a snapshot next to the data, so the disk has to hold both.
		QdrantRequiredStorage = volume is { } size
			? FormatValue(MonitoringMetricUnit.Bytes, size + (includesData ? estimatedSnapshot ?? 0 : 0))
			: NoValue;
		// Shown whenever Qdrant is configured, even before any metrics arrive.
		QdrantBackupMode = configuration is null
			? NoValue
			: _localization[includesData ? "MonitoringQdrantBackupWithData" : "MonitoringQdrantBackupConfigurationOnly"];
		QdrantIsAvailable = available;
		_ = this.RaiseAndSetIfChanged(ref _qdrantUnavailable, IsQdrantVisible && HasMeasurements(snapshot) && !available, nameof(QdrantUnavailable));
		_ = this.RaiseAndSetIfChanged(ref _qdrantMemoryHasWarning, available && NearLimit(memory, limit), nameof(QdrantMemoryHasWarning));
		QdrantHasWarning = _qdrantMemoryHasWarning;
		QdrantStatus = ComponentStatus(snapshot, available, QdrantHasWarning);
	}

	/// <summary>
	/// Docling has four warning sources: CPU at its threshold, memory near the configured limit,
	/// any request error and any event counted by the docling.oom metric.
	/// </summary>
	private void ApplyDocling(MonitoringSnapshot snapshot)
	{
		double? cpu = CurrentValue(snapshot, DoclingCpuMetric);
		double? memory = CurrentValue(snapshot, DoclingMemoryMetric);
		double? requests = CurrentValue(snapshot, DoclingRequestsMetric);
		double? oom = CurrentValue(snapshot, DoclingOomMetric);
		bool available = IsDoclingVisible && (cpu is not null || memory is not null || requests is not null || oom is not null);
		double limit = IsDoclingVisible ? _installation!.Configuration.Docling!.Resources.MemoryMib * BytesPerMebibyte : 0;
		DoclingCpu = Show(MonitoringMetricUnit.Percent, cpu);
		DoclingMemory = Show(MonitoringMetricUnit.Bytes, memory);
		DoclingRequests = Show(MonitoringMetricUnit.CountPerSecond, requests);
		DoclingIsAvailable = available;
		_ = this.RaiseAndSetIfChanged(ref _doclingUnavailable, IsDoclingVisible && HasMeasurements(snapshot) && !available, nameof(DoclingUnavailable));
		// A missing CPU reading makes the lifted comparison false; unlike ExceedsThreshold, the
		// threshold falls back to WarningPercent here.
		_ = this.RaiseAndSetIfChanged(ref _doclingCpuHasWarning, available && cpu >= ThresholdOf(snapshot, DoclingCpuMetric), nameof(DoclingCpuHasWarning));
		_ = this.RaiseAndSetIfChanged(ref _doclingMemoryHasWarning, available && NearLimit(memory, limit), nameof(DoclingMemoryHasWarning));
		// Request errors and their P95 duration have no figure of their own; errors only raise
		// this flag and appear in the chart when toggled on.
		_ = this.RaiseAndSetIfChanged(ref _doclingHadRequestErrors, available && HadAny(snapshot, DoclingRequestErrorsMetric), nameof(DoclingHadRequestErrors));
		_ = this.RaiseAndSetIfChanged(ref _doclingHadOom, available && HadAny(snapshot, DoclingOomMetric), nameof(DoclingHadOom));
		DoclingHasWarning = _doclingCpuHasWarning || _doclingMemoryHasWarning || _doclingHadRequestErrors || _doclingHadOom;
		DoclingStatus = ComponentStatus(snapshot, available, DoclingHasWarning);
	}

	/// <summary>
	/// Feeds the weekly history to the core analyzer. Without the server's size (CPU count, memory
	/// and disk totals) there is nothing to recommend against, so the result is then null.
	/// </summary>
	private ServerResourceHistoryAnalysis? Analyze(MonitoringSnapshot week, MonitoringSnapshot latest)
	{
		// The latest snapshot is preferred for the server size, and the weekly one fills in when
		// the latest lacks a value.
		double? cpuCount = CurrentValue(latest, CpuCountMetric) ?? CurrentValue(week, CpuCountMetric);
		double? memoryTotal = CurrentValue(latest, MemoryTotalMetric) ?? CurrentValue(week, MemoryTotalMetric);
		double? diskTotal = CurrentValue(latest, DiskTotalMetric) ?? CurrentValue(week, DiskTotalMetric);
		// The is not patterns also reject null. A CPU count below 1 or a memory or disk total
		// below one MiB ends the analysis with null, which later shows as insufficient history.
		if (cpuCount is not >= 1 || memoryTotal is not >= BytesPerMebibyte || diskTotal is not >= BytesPerMebibyte)
		{
			return null;
		}

		// Without Valkey n8n runs no queue workers, so there is no worker capacity to judge.
		ValkeyConfiguration? valkey = _installation?.Configuration.Valkey;
		// Example: 2 workers with a concurrency of 10 each give a capacity of 20.
		int workerCapacity = valkey is { Enabled: true } ? valkey.WorkerCount * valkey.WorkerConcurrency : 0;
		// 0 tells the analyzer there is no browser limit, and then no browser history is passed
		// either.
		long playwrightLimitMib = IsPlaywrightVisible ? _installation!.Configuration.Playwright!.Resources.MemoryMib : 0;
		// The byte totals become whole MiB by truncation; for example 8 589 934 592 bytes of
		// memory become 8192 MiB. The CPU count is truncated to an int.
		return ServerResourceHistoryAnalyzer.Analyze(new ServerResourceHistoryInput(
			(int)cpuCount.Value,
			(long)(memoryTotal.Value / BytesPerMebibyte),
			(long)(diskTotal.Value / BytesPerMebibyte),
			History(week, latest, CpuMetric, WarningPercent),
			History(week, latest, MemoryMetric, WarningPercent),
			History(week, latest, DiskMetric, WarningPercent),
			History(week, latest, ActiveExecutionsMetric, 0),
			History(week, latest, WaitingExecutionsMetric, 0),
			workerCapacity,
			playwrightLimitMib,
			// The analyzer reads browser memory as a share of its limit.
			playwrightLimitMib > 0
				? History(week, latest, PlaywrightMemoryMetric, ServerResourceHistoryAnalyzer.PlaywrightMemoryTargetPercent, 100 / (playwrightLimitMib * BytesPerMebibyte))
				: null,
			playwrightLimitMib > 0 ? History(week, latest, PlaywrightOomMetric, 0) : null));
	}

	/// <summary>
	/// Builds one analyzer series: the current value from the latest snapshot, then the week, then
	/// 0; the threshold from the week's series or the default; and the week's intervals, all
	/// multiplied by scale. Example with the browser scale for a 1024 MiB limit: 512 MiB of use
	/// becomes 50.
	/// </summary>
	private static ResourceHistorySeries History(
		MonitoringSnapshot week,
		MonitoringSnapshot latest,
		string metricId,
		double defaultThreshold,
		double scale = 1)
	{
		// Only the weekly snapshot provides the intervals and the threshold, so a period query
		// contributes no more than the current value.
		MonitoringMetricSeries? series = FindSeries(week, metricId);
		return new ResourceHistorySeries(
			(CurrentValue(latest, metricId) ?? CurrentValue(week, metricId) ?? 0) * scale,
			series?.Threshold * scale ?? defaultThreshold,
			series?.Intervals
				.Select(item => new ResourceHistoryInterval(
					item.Average * scale,
					item.Maximum * scale,
					item.ObservedSeconds,
					item.ThresholdExceededSeconds))
				.ToArray()
				?? []);
	}

	/// <summary>
	/// Draws the shown series of the current scope from the last snapshot: one value axis per unit,
	/// interval averages as a line (graph) or as bars (histogram).
	/// </summary>
	private void BuildChart()
	{
		// The title follows the scope even when there is nothing to draw.
		ChartTitle = ScopeTitle(_scope);
		MonitoringSnapshot? snapshot = _snapshot;
		List<ISeries> series = [];
		List<MonitoringMetricUnit> units = [];
		List<Axis> valueAxes = [];
		// Before the first answer, and right after an activation, the chart gets no series at all.
		if (snapshot is not null)
		{
			// Definitions are visited in array order, which fixes the legend order and which unit
			// takes the first axis.
			foreach (MonitoringSeriesDefinition definition in SeriesDefinitions)
			{
				if (definition.Scope != _scope || !definition.IsShown(this))
				{
					continue;
				}

				MonitoringMetricSeries? metric = FindSeries(snapshot, definition.MetricId);
				// A metric that is missing or has no intervals is left out without an axis, so an
				// empty series never adds a scale of its own.
				if (metric is null || metric.Intervals.Count == 0)
				{
					continue;
				}

				// One axis per distinct unit in first-seen order. Example: two percent series and
				// one series in another unit give two axes, index 0 for percent and index 1 for
				// the other unit.
				int axis = units.IndexOf(metric.Unit);
				if (axis < 0)
				{
					axis = units.Count;
					units.Add(metric.Unit);
					valueAxes.Add(CreateValueAxis(metric.Unit, axis));
				}

				series.Add(CreateSeries(_localization[definition.LabelKey], metric, axis));
			}
		}

		// LiveCharts needs at least one axis in each direction, even for an empty chart.
		ChartXAxes = [snapshot is null || series.Count == 0 ? new Axis() : CreateTimeAxis(snapshot)];
		// An empty list would leave LiveCharts without a Y axis, so a plain axis is used when no
		// series was drawn.
		ChartYAxes = valueAxes.Count == 0 ? [new Axis()] : valueAxes;
		ChartSeries = series;
		// Also raises ChartHasNoData through the property setter.
		ChartHasData = series.Count > 0;
		// Example: a snapshot with 300-second intervals gives the period label and 5 min in the
		// summary pattern.
		ChartSummary = snapshot is null || series.Count == 0
			? string.Empty
			: string.Format(
				CultureInfo.CurrentCulture,
				_localization["MonitoringChartSummary"],
				_localization[PeriodKey(snapshot.Period)],
				FormatDuration(snapshot.IntervalSeconds));
	}

	/// <summary>
	/// Each point sits at its interval's start in local time with the interval average as value;
	/// the maximum is not drawn.
	/// </summary>
	private ISeries CreateSeries(string name, MonitoringMetricSeries metric, int axis)
	{
		DateTimePoint[] points = metric.Intervals
			.Select(item => new DateTimePoint(item.StartedAt.LocalDateTime, item.Average))
			.ToArray();
		// Copied to a local so the tooltip formatters capture the unit and not the whole metric.
		MonitoringMetricUnit unit = metric.Unit;
		return _chartMode == MonitoringChartMode.Histogram
			? new ColumnSeries<DateTimePoint>(points)
			{
				Name = name,
				ScalesYAt = axis,
				YToolTipLabelFormatter = point => FormatValue(unit, point.Coordinate.PrimaryValue),
			}
			: new LineSeries<DateTimePoint>(points)
			{
				Name = name,
				ScalesYAt = axis,
				Fill = null,
				// A line needs two points; a lone one shows as a dot.
				GeometrySize = points.Length == 1 ? 8 : 0,
				LineSmoothness = 0,
				YToolTipLabelFormatter = point => FormatValue(unit, point.Coordinate.PrimaryValue),
			};
	}

	/// <summary>
	/// Short time labels for Hour and Day, short date plus time for Week, short date for any other
	/// period, all in the current culture.
	/// </summary>
	private static Axis CreateTimeAxis(MonitoringSnapshot snapshot)
	{
		string format = snapshot.Period switch
		{
			MonitoringPeriod.Hour or MonitoringPeriod.Day => "t",
			MonitoringPeriod.Week => "g",
			_ => "d",
		};
		// The axis unit is one interval; Math.Max keeps it at least one second when the snapshot
		// reports 0.
		return new DateTimeAxis(
			TimeSpan.FromSeconds(Math.Max(1, snapshot.IntervalSeconds)),
			date => date.ToString(format, CultureInfo.CurrentCulture));
	}

	/// <summary>
	/// Every value axis starts at 0; percent axes stop at 100 and the others scale to the data. The
	/// first axis sits at the start side, every further one at the end side.
	/// </summary>
	private static Axis CreateValueAxis(MonitoringMetricUnit unit, int index) => new()
	{
		Labeler = value => FormatValue(unit, value),
		MinLimit = 0,
		MaxLimit = unit == MonitoringMetricUnit.Percent ? 100 : null,
		Position = index == 0 ? AxisPosition.Start : AxisPosition.End,
	};

	/// <summary>
	/// The verdict above the chart: whether anything needs attention, and what the weekly history
	/// recommends.
	/// </summary>
	private void UpdateOverall()
	{
		// Covers both the state before any answer and a snapshot that came back with no metric at
		// all.
		if (_snapshot is null || !HasMeasurements(_snapshot))
		{
			OverallTitle = _localization["MonitoringNoDataTitle"];
			OverallDescription = _localization["MonitoringNoDataDescription"];
			return;
		}

		// Any one of the nine combined warnings, server or component, switches the title to the
		// warning text.
		bool hasWarning = CpuHasWarning || MemoryHasWarning || DiskHasWarning || PostgreSqlHasWarning
			|| ValkeyHasWarning || PlaywrightHasWarning || GotenbergHasWarning || QdrantHasWarning || DoclingHasWarning;
		OverallTitle = _localization[hasWarning ? "MonitoringOverallWarning" : "MonitoringOverallHealthy"];
		OverallDescription = DescribeRecommendation(_historyAnalysis);
	}

	/// <summary>
	/// Builds one localized line per recommendation the analyzer returned, joined by line breaks;
	/// with none it reports either no recommendation or insufficient history.
	/// </summary>
	private string DescribeRecommendation(ServerResourceHistoryAnalysis? analysis)
	{
		if (analysis is null)
		{
			return _localization["MonitoringHistoryInsufficient"];
		}

		List<string> lines = [];
		if (analysis.RecommendedLogicalCpu is { } cpu)
		{
			lines.Add(Format("MonitoringRecommendCpu", cpu));
		}

		if (analysis.RecommendedMemoryTotalMib is { } memory)
		{
			lines.Add(Format("MonitoringRecommendMemory", FormatMebibytes(memory)));
		}

		if (analysis.RecommendedDiskTotalMib is { } disk)
		{
			// The disk line carries both the recommended total and the amount to add, with 0 when
			// no delta was given.
			lines.Add(Format("MonitoringRecommendDisk", FormatMebibytes(disk), FormatMebibytes(analysis.RecommendedDiskDeltaMib ?? 0)));
		}

		if (analysis.RecommendedWorkerConcurrency is { } workers)
		{
			lines.Add(Format("MonitoringRecommendWorkerConcurrency", workers));
		}

		if (analysis.RecommendedPlaywrightMemoryLimitMib is { } limit)
		{
			lines.Add(Format("MonitoringRecommendPlaywrightMemory", FormatMebibytes(limit)));
		}

		// This line is a flag and has no number to format.
		if (analysis.RecommendPlaywrightMemoryLimitReduction)
		{
			lines.Add(_localization["MonitoringRecommendPlaywrightLoad"]);
		}

		if (lines.Count > 0)
		{
			return string.Join(Environment.NewLine, lines);
		}

		// Current readings of 90 % and more give a recommendation at once; anything else needs a
		// week of history.
		return _localization[analysis.SufficientHistoryExists ? "MonitoringRecommendationNone" : "MonitoringHistoryInsufficient"];
	}

	/// <summary>
	/// Looks up the pattern for the key and fills it in the current culture.
	/// </summary>
	private string Format(string key, params object[] arguments) =>
		string.Format(CultureInfo.CurrentCulture, _localization[key], arguments);

	/// <summary>
	/// Server has a localized title, n8n and PostgreSQL fixed spellings, and every other scope its
	/// enum name, for example Qdrant.
	/// </summary>
	private string ScopeTitle(MonitoringScope scope) => scope switch
	{
		MonitoringScope.Server => _localization["MonitoringScopeServer"],
		MonitoringScope.N8n => "n8n",
		MonitoringScope.PostgreSql => "PostgreSQL",
		_ => scope.ToString(),
	};

	/// <summary>
	/// Example: MonitoringPeriod.Week gives the key MonitoringPeriodWeek; adding a period therefore
	/// needs a matching localization key.
	/// </summary>
	private static string PeriodKey(MonitoringPeriod period) => "MonitoringPeriod" + period;

	/// <summary>
	/// Only the three graded levels have a text; Unavailable and any other level show the
	/// placeholder.
	/// </summary>
	private string LoadLevelText(ResourceLoadLevel level) => level switch
	{
		ResourceLoadLevel.Normal => _localization["MonitoringLevelNormal"],
		ResourceLoadLevel.Warning => _localization["MonitoringLevelWarning"],
		ResourceLoadLevel.Critical => _localization["MonitoringLevelCritical"],
		_ => NoValue,
	};

	/// <summary>
	/// Before any answer a component shows no status; afterwards one without metrics is reported
	/// as such.
	/// </summary>
	private string ComponentStatus(MonitoringSnapshot snapshot, bool available, bool hasWarning)
	{
		// The empty state returns the placeholder, so the status appears only once a real answer
		// has arrived.
		if (!HasMeasurements(snapshot))
		{
			return NoValue;
		}

		return _localization[!available
			? "MonitoringComponentUnavailable"
			: hasWarning ? "MonitoringComponentWarning" : "MonitoringComponentHealthy"];
	}

	/// <summary>
	/// Formats a reported total as bytes inside the localized of-total pattern, or the placeholder
	/// without a reading.
	/// </summary>
	private string OfTotal(double? total) => total is { } value
		? string.Format(CultureInfo.CurrentCulture, _localization["MonitoringOfTotal"], FormatValue(MonitoringMetricUnit.Bytes, value))
		: NoValue;

	/// <summary>
	/// From the core analyzer's critical mark a value is critical; from its threshold it is high.
	/// </summary>
	private static ResourceLoadLevel LoadLevel(double? value, double threshold) => value switch
	{
		null => ResourceLoadLevel.Unavailable,
		>= ServerResourceHistoryAnalyzer.CriticalCurrentPercent => ResourceLoadLevel.Critical,
		_ when value >= threshold => ResourceLoadLevel.Warning,
		_ => ResourceLoadLevel.Normal,
	};

	/// <summary>
	/// True when the snapshot has at least one current value or one series; NoMeasurements and an
	/// empty answer both give false.
	/// </summary>
	private static bool HasMeasurements(MonitoringSnapshot snapshot) => snapshot.Current.Count > 0 || snapshot.Series.Count > 0;

	/// <summary>
	/// With duplicate entries for a metric id, the last one wins; no entry gives null, which the
	/// callers treat as no reading.
	/// </summary>
	private static double? CurrentValue(MonitoringSnapshot snapshot, string metricId) =>
		snapshot.Current.LastOrDefault(item => item.MetricId == metricId)?.Value;

	/// <summary>
	/// Same last-wins rule for series as for current values.
	/// </summary>
	private static MonitoringMetricSeries? FindSeries(MonitoringSnapshot snapshot, string metricId) =>
		snapshot.Series.LastOrDefault(item => item.MetricId == metricId);

	/// <summary>
	/// Falls back to WarningPercent, 80, when the metric has no series or the series has no
	/// threshold.
	/// </summary>
	private static double ThresholdOf(MonitoringSnapshot snapshot, string metricId) =>
		FindSeries(snapshot, metricId)?.Threshold ?? WarningPercent;

	/// <summary>Only a threshold the engine sends counts here.</summary>
	private static bool ExceedsThreshold(MonitoringSnapshot snapshot, string metricId) =>
		FindSeries(snapshot, metricId)?.Threshold is { } threshold && CurrentValue(snapshot, metricId) >= threshold;

	/// <summary>A count or rate above zero now or in any interval of the period.</summary>
	private static bool HadAny(MonitoringSnapshot snapshot, string metricId) =>
		CurrentValue(snapshot, metricId) > 0
		|| FindSeries(snapshot, metricId)?.Intervals.Any(item => item.Maximum > 0) == true;

	/// <summary>
	/// A limit of 0 means no configured limit and never warns; a null use also gives false.
	/// Example: a 1024 MiB limit warns from 819.2 MiB.
	/// </summary>
	private static bool NearLimit(double? used, double limit) => limit > 0 && used >= limit * WarningPercent / 100;

	/// <summary>
	/// Turns a missing value into the placeholder and formats any present one by its unit.
	/// </summary>
	private static string Show(MonitoringMetricUnit unit, double? value) => value is { } number ? FormatValue(unit, number) : NoValue;

	/// <summary>
	/// Examples in an English culture: 85.24 percent gives 85.2 %, 1536 bytes give 1.5 KiB, 2.5 per
	/// second gives 2.5/s, and a plain count of 12345 gives 12,345.
	/// </summary>
	private static string FormatValue(MonitoringMetricUnit unit, double value) => unit switch
	{
		MonitoringMetricUnit.Percent => value.ToString("0.#", CultureInfo.CurrentCulture) + " %",
		MonitoringMetricUnit.Bytes => FormatBytes(value),
		MonitoringMetricUnit.BytesPerSecond => FormatBytes(value) + "/s",
		MonitoringMetricUnit.CountPerSecond => value.ToString("0.##", CultureInfo.CurrentCulture) + "/s",
		MonitoringMetricUnit.Seconds => value.ToString("0.##", CultureInfo.CurrentCulture) + " s",
		_ => value.ToString("#,0.##", CultureInfo.CurrentCulture),
	};

	/// <summary>
	/// Divides by 1024 until the value is below 1024 or the largest unit is reached, so 2048 TiB
	/// stays 2048 TiB; negative values are scaled by their magnitude.
	/// </summary>
	private static string FormatBytes(double value)
	{
		string[] units = ["B", "KiB", "MiB", "GiB", "TiB"];
		int unit = 0;
		while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
		{
			value /= 1024;
			unit++;
		}

		return value.ToString("0.#", CultureInfo.CurrentCulture) + " " + units[unit];
	}

	/// <summary>
	/// Converts MiB from the analyzer to bytes first, so 8192 MiB prints as 8 GiB.
	/// </summary>
	private static string FormatMebibytes(long mebibytes) => FormatBytes(mebibytes * BytesPerMebibyte);

	/// <summary>Days and hours, hours and minutes, minutes, or seconds, whichever is largest.</summary>
	private static string FormatDuration(double seconds)
	{
		// Negative input is clamped to 0 and shows as 0 s.
		TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, seconds));
		CultureInfo culture = CultureInfo.CurrentCulture;
		// Only the two largest parts are kept: 3700 seconds give 1 h 1 min, 90 seconds give 1 min,
		// and 45 seconds give 45 s.
		return span.TotalDays >= 1 ? string.Format(culture, "{0} d {1} h", (int)span.TotalDays, span.Hours)
			: span.TotalHours >= 1 ? string.Format(culture, "{0} h {1} min", span.Hours, span.Minutes)
			: span.TotalMinutes >= 1 ? string.Format(culture, "{0} min", span.Minutes)
			: string.Format(culture, "{0} s", span.Seconds);
	}

	/// <summary>One chart series: its scope, metric, legend text and the toggle that shows it.</summary>
	private sealed record MonitoringSeriesDefinition(
		MonitoringScope Scope,
		string MetricId,
		string LabelKey,
		string PropertyName,
		Func<MonitoringViewModel, bool> IsShown);
}
