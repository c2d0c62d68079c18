/*
 * Runs installation, discovery, diagnosis, update, rollback and resume against the shared local
 * SSH server fixture, with the services wired together the way the program wires them. Each test
 * instance gets a fresh settings file in a temporary directory, which Dispose deletes. Program
 * builds the coordinator and the settings and installation services over one JSON store, so
 * assertions can read back what the coordinator persisted. The update test edits the manifest that
 * the install wrote under /opt/selrevia on the local filesystem before inspecting it.
 */
using System.Text.Json.Nodes;
using ktsu.CredentialCache.Storage;
using Selrevia.App.Services.Installation;
using Selrevia.App.Services.Security;
using Selrevia.App.Services.Ssh;
using Selrevia.App.Services.Storage;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Tests;

/// <summary>
/// Installs, discovers, diagnoses, updates and resumes through the local server, with the services
/// joined as the program joins them and the settings in a temporary folder.
/// </summary>
[Collection("/opt/selrevia")]
public sealed class InstallationOperationTests(LocalSshServer server) : IClassFixture<LocalSshServer>, IDisposable
{
	/// <summary>
	/// xUnit creates a new instance for each test, so every test gets its own temporary directory;
	/// settings.json is only a path here until something saves to it.
	/// </summary>
	private readonly string _settingsPath = Path.Combine(Directory.CreateTempSubdirectory("selrevia-tests-").FullName, "settings.json");
	/// <summary>
	/// The coordinator and every service built in a test share this one transport.
	/// </summary>
	private readonly SshEngineTransport _transport = new(new SshNetPinnedCommandRunner());

	/// <summary>
	/// Deletes the whole temporary directory recursively, not just the settings file.
	/// </summary>
	public void Dispose() => Directory.Delete(Path.GetDirectoryName(_settingsPath)!, recursive: true);

	[Fact]
	public async Task InstallRunsItsPhasesAndIsListedDiscoveredAndDiagnosed()
	{
		// The three share one store, so the installation list and settings read back exactly what
		// the coordinator saved.
		var (coordinator, installations, settings) = Program();
		InstallationOperationRequest request = Request();
		List<InstallationOperationEvent> events = [];

		// The handler keeps every event in arrival order, so events[^1] is the last one reported.
		await coordinator.StartAsync(request, null, (item, _) => { events.Add(item); return Task.CompletedTask; });
		// Discovery and diagnosis get fresh ids and run only after the install has finished.
		InstallationDiscoveryResult discovery = await new InstallationDiscoveryService(_transport).DiscoverAsync(NewId(), server.KeyLogin, server.HostKey);
		InstallationDiagnosticResult diagnosis = await new InstallationDiagnosticService(_transport).InspectAsync(
			new InstallationDiagnosticRequest(NewId(), server.KeyLogin, server.HostKey, "n8n.example.test"));

		// Compares the phase ids of phase_completed events in order, so a reordered or missing
		// phase fails the test.
		Assert.Equal(
			["prepare_workspace", "update_system", "access_protection", "install_docker", "configure_stack", "pull_images", "start_postgresql", "start_application", "verify_stack", "save_manifest"],
			events.Where(item => item.Type == "phase_completed").Select(item => item.Data.GetProperty("phaseId").GetString()));
		Assert.Equal((InstallationOperationCoordinationState.Succeeded, "operation_succeeded"), (coordinator.Snapshot.State, events[^1].Type));
		// The recorded installation's id is the configuration's ProfileId, which Request sets to
		// "installation-" plus the operation id.
		Assert.Equal(request.Configuration.ProfileId, Assert.Single(installations.GetAll()).InstallationId);
		Assert.Null(settings.ActiveOperation);
		DiscoveredInstallation found = Assert.Single(discovery.Installations);
		Assert.Equal((request.Configuration.ProfileId, "n8n.example.test", request.OperationId), (found.InstallationId, found.Domain, found.Configuration.OperationId));
		Assert.Equal(InstallationDiagnosticStatus.Success, diagnosis.Checks.Single(check => check.Id == "manifest").Status);
		Assert.Equal(InstallationDiagnosticStatus.Warning, diagnosis.Checks.Single(check => check.Id == "containers").Status);
	}

	[Fact]
	public async Task CancelledInstallEndsCancelledAndIsNotListed()
	{
		var (coordinator, installations, settings) = Program();
		var running = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		// StateChanged fires on every change; TrySetResult completes the source on the first
		// change that allows cancelling and ignores later ones. RunContinuationsAsynchronously
		// stops the awaiting test code from running inline inside the event.
		coordinator.StateChanged += (_, _) => { if (coordinator.CanCancel) running.TrySetResult(); };

		// Left unawaited so the test can cancel it while it runs.
		Task install = coordinator.StartAsync(Request(), null, (_, _) => Task.CompletedTask);
		await running.Task;
		await coordinator.CancelAsync();
		// Awaiting after cancelling must not throw; the cancellation shows up in the state and the
		// recent operation instead.
		await install;

		Assert.Equal(InstallationOperationCoordinationState.Cancelled, coordinator.Snapshot.State);
		Assert.Equal(InstallationOperationOutcome.Cancelled, settings.RecentOperation!.Outcome);
		Assert.Null(settings.ActiveOperation);
		// A cancelled install leaves no managed installation behind.
		Assert.Empty(installations.GetAll());
	}

	[Fact]
	public async Task UpdateChangesTheRecordedVersionAndRollbackRestoresIt()
	{
		await Program().Coordinator.StartAsync(Request(), null, (_, _) => Task.CompletedTask);
		// As if an older engine had installed n8n 1.0.
		JsonNode manifest = JsonNode.Parse(File.ReadAllText("/opt/selrevia/manifest.json"))!;
		// Single throws unless the manifest holds exactly one n8n component.
		JsonNode n8n = manifest["components"]!.AsArray().Single(component => (string?)component!["componentId"] == "n8n")!;
		(n8n["image"], n8n["version"]) = ("docker.n8n.io/n8nio/n8n:1.0", "1.0");
		File.WriteAllText("/opt/selrevia/manifest.json", manifest.ToJsonString());
		var updates = new InstallationUpdateOperationService(_transport);

		// This inspection happens before the update, so its recovery point is the one the later
		// rollback returns to.
		InstallationUpdateInspectionResult inspection = await updates.InspectAsync(UpdateRequest());
		string updated = await RunAsync(updates, UpdateRequest("n8n"), request => updates.StartAsync(request));
		string afterUpdate = (await updates.InspectAsync(UpdateRequest())).Components.Single(component => component.ComponentId == "n8n").CurrentVersion;
		// Rolls back with no components selected, to the snapshot of the first inspection.
		string rolledBack = await RunAsync(updates, UpdateRequest(), request => updates.StartRollbackAsync(request, inspection.RecoveryPoint.SnapshotId));
		string afterRollback = (await updates.InspectAsync(UpdateRequest())).Components.Single(component => component.ComponentId == "n8n").CurrentVersion;

		// After the downgrade, n8n is the only component that can be selected.
		var selectable = Assert.Single(inspection.Components, component => component.CanSelect);
		Assert.Equal(("n8n", "1.0", "stable"), (selectable.ComponentId, selectable.CurrentVersion, selectable.TargetVersion));
		Assert.Equal(("operation_succeeded", "stable"), (updated, afterUpdate));
		Assert.Equal(("operation_succeeded", "1.0"), (rolledBack, afterRollback));
	}

	[Fact]
	public async Task RestartedCoordinatorResumesThePersistedOperationFromItsCursor()
	{
		InstallationOperationRequest request = Request();
		var before = new InstallationSettingsService(new JsonAppSettingsStore(_settingsPath));
		// Persists an active operation whose cursor is 2, as if the app had stopped after seeing
		// event 2.
		before.SaveActiveOperation(new ActiveInstallationOperation(request.Configuration, 2, DateTimeOffset.UtcNow));
		// Runs the whole operation directly on the server, outside any coordinator, so the events
		// exist for the resume to replay.
		await new InstallationOperationService(_transport).StartAsync(request);
		// The new coordinator reads the same settings file and finds the operation saved above.
		var (coordinator, installations, _) = Program();
		List<long> sequences = [];

		await coordinator.ResumeAsync(coordinator.PersistedActiveOperation!, request, null, (item, _) => { sequences.Add(item.Sequence); return Task.CompletedTask; });

		// The first replayed event is 3, right after cursor 2; events 1 and 2 are skipped.
		Assert.Equal(3, sequences[0]);
		Assert.Equal(InstallationOperationCoordinationState.Succeeded, coordinator.Snapshot.State);
		Assert.False(coordinator.HasPersistedOperation);
		Assert.Single(installations.GetAll());
	}

	private (InstallationOperationCoordinator Coordinator, ManagedInstallationPersistenceService Installations, InstallationSettingsService Settings) Program()
	{
		var store = new JsonAppSettingsStore(_settingsPath);
		// Secrets go to an in-memory credential store, not the operating system's.
		var secrets = new OperatingSystemSecretStore(new InMemoryCredentialStore());
		var settings = new InstallationSettingsService(store);
		var installations = new ManagedInstallationPersistenceService(store);
		var coordinator = new InstallationOperationCoordinator(
			new InstallationOperationService(_transport),
			settings,
			new BackupSecretService(secrets),
			new ManagedContainerModuleSecretService(secrets),
			BackupStorageProfileRegistry.Create(new S3StorageProfilePersistenceService(store, secrets), new SftpStorageProfilePersistenceService(store, secrets)),
			installations);
		return (coordinator, installations, settings);
	}

	private InstallationOperationRequest Request()
	{
		// Host and port come from the server fixture's values.
		var draft = new InstallationDraft
		{
			Host = server["SELREVIA_SSH_HOST"],
			SshPort = int.Parse(server["SELREVIA_SSH_PORT"]),
			BaseDomain = "example.test",
			AcceptedHostFingerprint = server.HostKey.Fingerprint,
		};
		string operationId = NewId();
		// For an id "test-abc", the configuration gets operation id "test-abc" and profile id
		// "installation-test-abc".
		return new InstallationOperationRequest(server.KeyLogin, server.HostKey, draft.CreateConfiguration(operationId, "installation-" + operationId));
	}

	/// <summary>
	/// With no component ids, the request selects nothing; the same builder serves both inspection
	/// and rollback.
	/// </summary>
	private InstallationUpdateOperationRequest UpdateRequest(params string[] componentIds) =>
		new(NewId(), server.KeyLogin, server.HostKey, componentIds);

	/// <summary>Starts an update operation and returns the type of its last event.</summary>
	private static async Task<string> RunAsync(
		InstallationUpdateOperationService updates,
		InstallationUpdateOperationRequest request,
		Func<InstallationUpdateOperationRequest, Task> start)
	{
		await start(request);
		// Polls with no limit and waits 200 ms between polls; after moves to the last sequence
		// seen, so each poll asks only for newer events.
		for (long after = 0; ; await Task.Delay(200))
		{
			foreach (InstallationOperationEvent item in await updates.ObserveAsync(request, after))
			{
				after = item.Sequence;
				// Only these two types end the loop; every other event type is skipped.
				if (item.Type is "operation_succeeded" or "operation_failed")
				{
					return item.Type;
				}
			}
		}
	}

	/// <summary>
	/// The "N" format gives 32 hex digits with no hyphens.
	/// </summary>
	private static string NewId() => $"test-{Guid.NewGuid():N}";
}
