/*
 * Tests the monitoring view model and the metrics service without any server. Apply receives two
 * snapshots, and the tests check chart series, per-metric status and overall health text. These
 * show up as raw keys because KeyLocalization echoes them. The service tests plug in a Transport
 * whose delegate answers each engine request directly. That lets them capture the command text and
 * return either a JSON event line or a transport exception. The last test drives ActivateAsync
 * through fake profile and connection-check services.
 */
using System.Globalization;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.App.ViewModels;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Tests;

public sealed class MonitoringTests
{
    /// <summary>
    /// A fixed instant makes interval bounds and measuredAt values deterministic.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void ApplyDrawsTheShownSeriesOfTheServer()
    {
        using var model = CreateViewModel();

        // The two metrics become two chart series, named by their localization keys in input
        // order.
        model.Apply(Snapshot(Series("server.cpu", 20), Series("server.memory", 40)), Snapshot());

        Assert.True(model.ChartHasData);
        Assert.Equal(["MonitoringCpu", "MonitoringMemory"], model.ChartSeries.Select(item => item.Name));
        // Each series has one interval, which shows as a point.
        Assert.All(model.ChartSeries, item => Assert.True(((LineSeries<DateTimePoint>)item).GeometrySize > 0));
        Assert.Equal("MonitoringOverallHealthy", model.OverallTitle);
    }

    [Fact]
    public void AnEmptySnapshotGivesTheEmptyState()
    {
        using var model = CreateViewModel();

        // With no series and no current values, the CPU tile shows a dash and the overall title
        // switches to the no-data key.
        model.Apply(Snapshot(), Snapshot());

        Assert.False(model.ChartHasData);
        Assert.True(model.ChartHasNoData);
        Assert.Empty(model.ChartSeries);
        Assert.Equal("—", model.CpuValue);
        Assert.Equal("MonitoringNoDataTitle", model.OverallTitle);
    }

    [Fact]
    public void ACriticalCpuWarnsAndRecommendsMoreCpus()
    {
        using var model = CreateViewModel();
        // This is 95 % CPU on 2 CPUs, with 4096 MiB of memory (4096 × 1024 × 1024 bytes) and 40960
        // MiB of disk.
        var current = new MonitoringCurrentMetric[]
        {
            new("server.cpu", MonitoringMetricUnit.Percent, 95),
            new("server.cpu.count", MonitoringMetricUnit.Count, 2),
            new("server.memory.total", MonitoringMetricUnit.Bytes, 4096d * 1024 * 1024),
            new("server.disk.total", MonitoringMetricUnit.Bytes, 40960d * 1024 * 1024),
        };
        // There are no series, and the same snapshot is passed as both arguments.
        var snapshot = new MonitoringSnapshot(Now, MonitoringPeriod.Hour, 60, current, []);

        // The test expects this CPU level to count as critical and to produce the recommendation
        // for more CPUs.
        model.Apply(snapshot, snapshot);

        Assert.True(model.CpuHasWarning);
        Assert.Equal("MonitoringLevelCritical", model.CpuStatus);
        Assert.Equal("MonitoringOverallWarning", model.OverallTitle);
        Assert.Equal("MonitoringRecommendCpu", model.OverallDescription);
    }

    [Fact]
    public async Task QueryReadsTheSnapshotEvent()
    {
        // A week snapshot with 3600-second intervals, one current CPU value and one network series
        // whose single interval peaks at 300.
        const string data = """
            {"measuredAt":"2026-01-01T12:00:00Z","period":"week","intervalSeconds":3600,
             "current":[{"metricId":"server.cpu","unit":"percent","value":12.5}],
             "series":[{"metricId":"server.network","unit":"bytesPerSecond","threshold":null,
               "intervals":[{"startedAt":"2026-01-01T11:00:00Z","endedAt":"2026-01-01T12:00:00Z",
                 "average":100,"maximum":300,"observedSeconds":3600,"thresholdExceededSeconds":null}]}]}
            """;
        string? command = null;
        var service = new MonitoringMetricsService(new Transport(request =>
        {
            command = request.CommandText;
            // The delegate records the command and wraps the data in a one-line engine event for
            // operation op-1.
            return EventLine("op-1", data);
        }));

        var snapshot = await service.QueryAsync(Request("op-1", MonitoringPeriod.Week));

        // The operation id and period are passed as single-quoted arguments of monitoring-query.
        Assert.Contains("monitoring-query --operation-id 'op-1' --period 'week'", command);
        Assert.Equal(MonitoringPeriod.Week, snapshot.Period);
        Assert.Equal(new MonitoringCurrentMetric("server.cpu", MonitoringMetricUnit.Percent, 12.5), Assert.Single(snapshot.Current));
        var series = Assert.Single(snapshot.Series);
        Assert.Equal(MonitoringMetricUnit.BytesPerSecond, series.Unit);
        Assert.Equal(300, Assert.Single(series.Intervals).Maximum);
    }

    [Fact]
    public async Task QueryFailuresBecomeInstallationOperationExceptions()
    {
        // The first service raises a host key transport failure. The second answers an hour
        // request with a day snapshot, which the test expects to be reported as a protocol
        // failure.
        var refused = new MonitoringMetricsService(new Transport(_ => throw new EngineTransportException(EngineTransportFailure.HostKeyChanged)));
        var otherPeriod = new MonitoringMetricsService(new Transport(_ => EventLine(
            "op-1",
            """{"measuredAt":"2026-01-01T12:00:00Z","period":"day","intervalSeconds":900,"current":[],"series":[]}""")));

        var hostKey = await Assert.ThrowsAsync<InstallationOperationException>(() => refused.QueryAsync(Request("op-1", MonitoringPeriod.Hour)));
        var protocol = await Assert.ThrowsAsync<InstallationOperationException>(() => otherPeriod.QueryAsync(Request("op-1", MonitoringPeriod.Hour)));

        Assert.Equal(InstallationOperationFailure.HostKeyChanged, hostKey.Failure);
        Assert.Equal(InstallationOperationFailure.Protocol, protocol.Failure);
    }

    [Fact]
    public async Task AChangedHostKeyStopsTheRefreshWithThePinningMessage()
    {
        var queried = false;
        // The profile pins SHA256:pinned, while the connection check below reports SHA256:changed.
        var profile = new ServerProfileInfo("server", "Server", "127.0.0.1", 22, "root", "ssh-ed25519", "SHA256:pinned", true);
        using var model = new MonitoringViewModel(
            new KeyLocalization(),
            InstallationWizardTests.Fake.Of<IServerProfileService>(("GetAll", _ => new[] { profile }), ("TryGetSecret", args =>
            {
                args[1] = "secret";
                return true;
            })),
            InstallationWizardTests.Fake.Of<ISshConnectionCheckService>(("GetHostKeyAsync", _ => Task.FromResult(new SshHostKey("ssh-ed25519", "SHA256:changed")))),
            new MonitoringMetricsService(new Transport(_ =>
            {
                queried = true;
                // The result itself does not matter; the flag shows whether a query was attempted.
                return new EngineTransportResult(1, string.Empty, string.Empty);
            })),
            () => { });

        await model.ActivateAsync(new ManagedInstallation(
            "inst-1",
            "server",
            "n8n.example.com",
            "127.0.0.1",
            22,
            null,
            new InstallationConfiguration(
                InstallationConfiguration.CurrentSchemaVersion,
                "install-1",
                "inst-1",
                new ServerTarget("127.0.0.1", 22, "root", "SHA256:pinned"),
                new N8nInstallation("example.com", "n8n.example.com", null, "UTC", ["n8n", "postgresql", "caddy"]),
                new BackupConfiguration(false, null, "03:30", new BackupRetention(7, 30, 12))),
            DateTimeOffset.UnixEpoch));

        // The mismatch leaves the profile verification message as status, and the transport is
        // never reached.
        Assert.Equal("ProfileVerifyHostKeyChanged", model.Status);
        Assert.False(queried);
    }

    /// <summary>
    /// The services are passed as null; models built here are used only through Apply.
    /// </summary>
    private static MonitoringViewModel CreateViewModel() => new(new KeyLocalization(), null!, null!, null!, () => { });

    /// <summary>
    /// The current value of each metric is the average of its last interval. For example,
    /// Series("server.cpu", 20) yields a current CPU of 20.
    /// </summary>
    private static MonitoringSnapshot Snapshot(params MonitoringMetricSeries[] series) =>
        new(Now, MonitoringPeriod.Hour, 60, series.Select(item => new MonitoringCurrentMetric(item.MetricId, item.Unit, item.Intervals[^1].Average)).ToArray(), series);

    /// <summary>
    /// A single 60-second interval ending at Now with average and maximum both equal to value,
    /// threshold 80, 60 observed seconds and 0 seconds over the threshold.
    /// </summary>
    private static MonitoringMetricSeries Series(string metricId, double value) =>
        new(metricId, MonitoringMetricUnit.Percent, 80, [new(Now.AddMinutes(-1), Now, value, value, 60, 0)]);

    private static MonitoringMetricsRequest Request(string operationId, MonitoringPeriod period) =>
        new(operationId, new SshConnectionRequest("127.0.0.1", 22, "root", "secret"), new SshHostKey("ssh-ed25519", "SHA256:key"), period);

    /// <summary>
    /// Builds one newline-terminated event line with exit code 0, sequence 1 and type
    /// monitoring_snapshot. Line endings are stripped so the multi-line data embeds as a single
    /// JSON line; in the $$ raw string, {{...}} interpolates and single braces stay literal.
    /// </summary>
    private static EngineTransportResult EventLine(string operationId, string data) => new(
        0,
        $$"""{"protocolVersion":1,"operationId":"{{operationId}}","sequence":1,"type":"monitoring_snapshot","occurredAt":"2026-01-01T12:00:00Z","data":{{data.ReplaceLineEndings(string.Empty)}}}""" + "\n",
        string.Empty);

    /// <summary>
    /// Returns the delegate's answer as an already completed task and ignores the cancellation
    /// token.
    /// </summary>
    private sealed class Transport(Func<EngineTransportRequest, EngineTransportResult> answer) : IEngineTransport
    {
        public Task<EngineTransportResult> ExecuteAsync(EngineTransportRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult(answer(request));
    }

    /// <summary>
    /// Same key-echoing localization as in the other test classes.
    /// </summary>
    private sealed class KeyLocalization : ILocalizationService
    {
        public CultureInfo CurrentCulture => CultureInfo.InvariantCulture;

        public IReadOnlyList<CultureInfo> SupportedCultures => [CultureInfo.InvariantCulture];

        public event EventHandler? CultureChanged
        {
            add { }
            remove { }
        }

        public string this[string key] => key;

        public void SetCulture(CultureInfo culture)
        {
        }
    }
}
