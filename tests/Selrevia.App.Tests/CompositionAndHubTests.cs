/*
 * Runs monitoring, installation composition and availability hub operations through the SSH
 * transport against the local server fixture, and checks the results against what this machine
 * reports. The monitoring test compares memory and CPU figures with /proc/meminfo and the
 * processor count. The composition test replaces the manifest and modules directory under
 * /opt/selrevia, starts a change and polls its events for up to 60 seconds. The hub test serves a
 * local HTTP listener as a target that answers, next to one that refuses and one that is paused.
 * Being in the /opt/selrevia collection keeps xUnit from running these file changes in parallel
 * with the backup tests.
 */
using System.Net;
using System.Net.Sockets;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.Core.Availability;
using Selrevia.Core.Containers;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Tests;

/// <summary>Monitoring, composition and availability hub operations on the local server.</summary>
[Collection("/opt/selrevia")]
public sealed class CompositionAndHubTests(LocalSshServer server) : IClassFixture<LocalSshServer>
{
	private readonly SshEngineTransport _transport = new(new SshNetPinnedCommandRunner());

	[Fact]
	public async Task MonitoringAndResourceFiguresAreThisMachines()
	{
		// The MemTotal line carries a number of kB followed by the unit. Splitting on spaces with
		// empty entries removed makes field 1 that number. For example, 8000000 kB is expected as
		// 8192000000 bytes here and as 7812 MiB, by integer division, in the capacity below.
		long memoryTotalKib = long.Parse(File.ReadLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
		var monitoring = new MonitoringMetricsService(_transport);

		MonitoringSnapshot snapshot = await monitoring.QueryAsync(new(NewId(), server.KeyLogin, server.HostKey, MonitoringPeriod.Hour));
		ServerResourceMetricsSnapshot resources = await new BuiltInSshResourceMetricsProvider(monitoring)
			.InspectAsync(new(NewId(), server.KeyLogin, server.HostKey, "n8n.example.test"));

		// The monitoring snapshot reports memory in bytes, hence KiB times 1024.
		Assert.Equal(memoryTotalKib * 1024, snapshot.Current.Single(metric => metric.MetricId == "server.memory.total").Value);
		Assert.NotEmpty(snapshot.Series.Single(series => series.MetricId == "server.cpu").Intervals);
		// The disk figures are copied from the result itself, so record equality checks only the
		// CPU count and the memory in MiB.
		Assert.Equal(new ServerResourceCapacity(Environment.ProcessorCount, memoryTotalKib / 1024, resources.Capacity.DiskAvailableMib, resources.Capacity.DiskTotalMib), resources.Capacity);
		// Used disk must be at least 1 MiB and no more than the total.
		Assert.InRange(resources.DiskUsedMib, 1, resources.Capacity.DiskTotalMib);
	}

	[Fact]
	public async Task CompositionChangeAddsGotenbergAndValkeyAndKeepsTheirSecrets()
	{
		// A fresh installation without modules, in the manifest format of the engine's install verb.
		if (Directory.Exists("/opt/selrevia/modules"))
		{
			// Modules from earlier runs are removed, so the change starts from an installation
			// that has none.
			Directory.Delete("/opt/selrevia/modules", recursive: true);
		}

		Directory.CreateDirectory("/opt/selrevia/modules");
		File.WriteAllText("/opt/selrevia/manifest.json", """
			{"schemaVersion":1,"installationId":"test-installation","domain":"n8n.example.test","components":[],"modules":[],
			"backup":{"enabled":false},"configuration":{"installation":{"domain":"n8n.example.test","components":["n8n","postgresql","caddy"]},
			"backup":{"enabled":false,"repository":null,"schedule":"02:00","retention":{"allCopiesForDays":7,"daily":14,"monthly":6}}}}
			""");

		var service = new InstallationCompositionOperationService(_transport);
		InstallationCompositionState before = await service.InspectAsync(new(NewId(), server.KeyLogin, server.HostKey));
		string secret = "token-" + Guid.NewGuid().ToString("N");
		// Every module is copied from the inspected state except Valkey and Gotenberg, which are
		// switched on. The secret is keyed as "environment:API_TOKEN", and the test later reads it
		// back under the playwright module id.
		var request = new InstallationCompositionOperationRequest(
			NewId(),
			server.KeyLogin,
			server.HostKey,
			new InstallationCompositionConfiguration(
				InstallationCompositionConfiguration.CurrentSchemaVersion, before.InstallationId!, before.Backup,
				before.Valkey with { Enabled = true }, before.Playwright, before.Monitoring, before.Qdrant,
				before.CaddyConfiguration, before.Docling, GotenbergManagedContainerModule.Disabled with { Enabled = true }),
			null,
			new ManagedContainerModuleSecrets(new Dictionary<string, string> { ["environment:API_TOKEN"] = secret }));

		await service.StartAsync(request);
		string? outcome = null;
		long cursor = 0;
		// Task.Delay sits in the increment, so the first observation runs at once and each later
		// one 200 ms after the previous pass. The loop ends on an outcome or after 60 seconds.
		for (DateTime deadline = DateTime.UtcNow.AddSeconds(60); outcome is null && DateTime.UtcNow < deadline; await Task.Delay(200))
		{
			foreach (InstallationOperationEvent item in await service.ObserveAsync(request, cursor))
			{
				cursor = item.Sequence;
				// Only succeeded or failed sets the outcome; any other event keeps the earlier
				// value, while the cursor still advances to the last sequence seen.
				outcome = item.Type is "operation_succeeded" or "operation_failed" ? item.Type : outcome;
			}
		}

		InstallationCompositionState after = await service.InspectAsync(new(NewId(), server.KeyLogin, server.HostKey));
		string read = await service.ReadManagedContainerModuleSecretAsync(new(NewId(), server.KeyLogin, server.HostKey, after.InstallationId!, "playwright", "environment:API_TOKEN"));
		// Reading a key that was never stored must fail with InstallationOperationFailure.Launch.
		var missing = await Assert.ThrowsAsync<InstallationOperationException>(() => service.ReadManagedContainerModuleSecretAsync(
			new(NewId(), server.KeyLogin, server.HostKey, after.InstallationId!, "playwright", "environment:MISSING")));

		Assert.Equal("operation_succeeded", outcome);
		Assert.Equal((true, InstallationCompositionHealth.Healthy), (after.Gotenberg.Enabled, after.GotenbergHealth));
		Assert.Equal((true, InstallationCompositionHealth.Healthy), (after.Valkey.Enabled, after.ValkeyStatus));
		Assert.Contains("password", after.AvailableManagedContainerModuleSecretKeys["valkey"]);
		Assert.Equal(secret, read);
		Assert.Equal(InstallationOperationFailure.Launch, missing.Failure);
	}

	[Fact]
	public async Task HubChecksItsTargetsAndKeepsPausedOnes()
	{
		// Port 0 lets the system choose a free port, which is read back from LocalEndpoint for the
		// first target.
		using var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		// For each connection, the background loop reads one chunk of the request and answers 204
		// No Content. It loops forever and is not awaited.
		_ = Task.Run(async () =>
		{
			while (true)
			{
				using TcpClient client = await listener.AcceptTcpClientAsync();
				NetworkStream stream = client.GetStream();
				await stream.ReadAsync(new byte[4096]);
				await stream.WriteAsync("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n"u8.ToArray());
			}
		});
		var service = new AvailabilityHubOperationService(_transport);
		string hubId = "hub-" + Guid.NewGuid().ToString("N");
		// The first target must be Up through the listener, the second Down, and the third Paused
		// because it is named in the paused list passed to ExecuteAsync.
		AvailabilityTarget[] targets =
		[
			new("up-" + Guid.NewGuid().ToString("N"), "Answers", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/"),
			new("down-" + Guid.NewGuid().ToString("N"), "Refuses", "http://127.0.0.1:1/"),
			new("paused-" + Guid.NewGuid().ToString("N"), "Paused", "http://127.0.0.1:9/"),
		];
		var secrets = new AvailabilityHubSecrets("controller-secret", "kuma", "kuma-password");

		AvailabilityHubPreflightResult preflight = await service.PreflightAsync(
			new(server.KeyLogin, server.HostKey, new(AvailabilityHubConfiguration.CurrentSchemaVersion, NewId(), hubId, "controller-1", 1)));
		// The last argument lists the third target's installation id as paused, so that target
		// must never be checked, which the null LastCheckedAt confirms.
		AvailabilityHubOperationResult result = await service.ExecuteAsync(new(
			server.KeyLogin,
			server.HostKey,
			AvailabilityHubConfiguration.Create(NewId(), AvailabilityHubAction.Install, hubId, "controller-1", 1, targets),
			secrets,
			[targets[2].InstallationId]));
		// A test notification to an unknown channel name must fail, surfacing as a transport
		// exception with exit code 1.
		var unknownChannel = await Assert.ThrowsAsync<EngineTransportException>(() => service.ExecuteAsync(new(
			server.KeyLogin,
			server.HostKey,
			AvailabilityHubConfiguration.Create(NewId(), AvailabilityHubAction.TestNotification, hubId, "controller-1", 1, targets, [], "no-channel"),
			secrets)));

		Assert.True(preflight.Ready);
		Assert.Equal((hubId, AvailabilityHubStatus.Operational), (result.HubId, result.Status));
		Assert.Equal(
			[AvailabilityTargetStatus.Up, AvailabilityTargetStatus.Down, AvailabilityTargetStatus.Paused],
			result.Targets.Select(target => target.Status));
		// The answering target must show 100 percent up with no down events; the refusing one must
		// show exactly one down event.
		Assert.Equal((100d, 0), (result.Targets[0].UpPercent, result.Targets[0].DownEventCount));
		Assert.Equal(1, result.Targets[1].DownEventCount);
		Assert.Null(result.Targets[2].LastCheckedAt);
		Assert.Equal(1, unknownChannel.ExitCode);
	}

	private static string NewId() => "test-" + Guid.NewGuid().ToString("N");
}
