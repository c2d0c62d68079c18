/*
 * Exercises restore inspection, restore and repository verification against the local SSH server.
 * The BackedUpStack fixture writes a minimal installation under /opt/selrevia and takes one manual
 * backup of it into an SFTP repository on the same server. The restore test moves /opt/selrevia
 * aside so the target is empty, then runs an inspection, a dry run and a real restore, and moves
 * the installation back in its finally block. Every operation is started and then polled through
 * UntilEndAsync until a final event arrives. Dispose removes the marker file and the repository
 * directory.
 */
using System.Text.Json;
using Selrevia.App.Services.Ssh;
using Selrevia.Core.Deployment;
using Selrevia.Core.Recovery;

namespace Selrevia.App.Tests;

/// <summary>
/// Backups and restores of the stack in /opt/selrevia through the local server, into an SFTP
/// repository on that server. Tests that change /opt/selrevia share this collection.
/// </summary>
[Collection("/opt/selrevia")]
public sealed class BackupRestoreTests(BackupRestoreTests.BackedUpStack stack) : IClassFixture<BackupRestoreTests.BackedUpStack>
{
	/// <summary>
	/// One transport is shared by every test and by the fixture's backup.
	/// </summary>
	private static readonly SshEngineTransport Transport = new(new SshNetPinnedCommandRunner());

	[Fact]
	public async Task ARestoreIsRefusedOverAnInstallationAndBringsTheBackupOntoAServerWithoutOne()
	{
		var inspection = new RestoreInspectionService(Transport);
		// This inspection runs while /opt/selrevia still exists, so it must fail as
		// TargetNotClean. The assertions are collected at the end, after the installation has been
		// moved.
		var notClean = await Assert.ThrowsAsync<RestoreInspectionException>(() => inspection.InspectAsync(Request(stack.Secrets)));
		// A fresh suffix keeps the moved directory from colliding with one left behind by an
		// earlier run.
		string moved = $"/opt/selrevia-moved-{Guid.NewGuid():N}";
		Directory.Move("/opt/selrevia", moved);
		try
		{
			// The target is empty by now, so a wrong repository password must fail at the
			// Repository check and not at the target check.
			var wrongPassword = await Assert.ThrowsAsync<RestoreInspectionException>(
				() => inspection.InspectAsync(Request(stack.Secrets with { RepositoryPassword = "Wrong-Password-1" })));
			RestoreInspectionResult snapshots = await inspection.InspectAsync(Request(stack.Secrets));
			var dryRun = await RestoreAsync(dryRun: true);
			// This is read before the real restore, which does create the directory, so it shows
			// only what the dry run wrote.
			bool writtenByDryRun = Directory.Exists("/opt/selrevia");
			var restore = await RestoreAsync(dryRun: false);

			Assert.Equal((RestoreInspectionFailure.TargetNotClean, RestoreInspectionFailure.Repository), (notClean.Failure, wrongPassword.Failure));
			Assert.Equal(["before the change"], snapshots.Snapshots.Single(snapshot => snapshot.Id == stack.SnapshotId).Tags);
			Assert.False(writtenByDryRun);
			// The dry run reports its plan in a restore_plan event, and that event's changedFiles
			// array must name the marker file.
			Assert.Contains(BackedUpStack.Marker, dryRun.Single(item => item.Type == "restore_plan").Data.GetProperty("changedFiles").EnumerateArray().Select(file => file.GetString()));
			// The restored marker must hold "original", the text the fixture wrote before taking
			// the backup.
			Assert.Equal(("operation_succeeded", "original"), (restore[^1].Type, File.ReadAllText(BackedUpStack.Marker)));
		}
		finally
		{
			// The restore may or may not have created /opt/selrevia. It is removed so that
			// Directory.Move, which fails when the target exists, can put the original back.
			if (Directory.Exists("/opt/selrevia"))
			{
				Directory.Delete("/opt/selrevia", recursive: true);
			}

			Directory.Move(moved, "/opt/selrevia");
		}

		// Inspection passes a null snapshot id to list every snapshot, while RestoreAsync passes
		// the fixture's SnapshotId.
		RestoreInspectionRequest Request(BackupSecrets secrets) => new(stack.Server.PasswordLogin, stack.Server.HostKey, stack.Configuration(null), secrets);
	}

	[Fact]
	public async Task VerificationOpensTheRepositoryAndRefusesAWrongPasswordOrAMissingRepository()
	{
		var verification = new BackupRepositoryVerificationService(Transport);
		BackupSecrets wrongPassword = stack.Secrets with { RepositoryPassword = "Wrong-Password-1" };

		// The test passes if the valid credentials verify without throwing.
		await verification.VerifyAsync(Request(stack.Repository, stack.Secrets));
		var wrong = await Assert.ThrowsAsync<BackupRepositoryVerificationException>(() => verification.VerifyAsync(Request(stack.Repository, wrongPassword)));
		// Appending "-missing" names a directory that was never created. It is refused with the
		// same Repository failure as the wrong password.
		var missing = await Assert.ThrowsAsync<BackupRepositoryVerificationException>(
			() => verification.VerifyAsync(Request(stack.Repository with { Path = stack.Repository.Path + "-missing" }, stack.Secrets)));

		Assert.Equal(BackupRepositoryVerificationFailure.Repository, wrong.Failure);
		Assert.Equal(BackupRepositoryVerificationFailure.Repository, missing.Failure);

		// Each request gets its own operation id, so the three verifications never share one.
		BackupRepositoryVerificationRequest Request(SftpBackupRepository repository, BackupSecrets secrets) =>
			new($"repository-verify-{Guid.NewGuid():N}", stack.Server.PasswordLogin, stack.Server.HostKey, repository, secrets);
	}

	/// <summary>Prepares and runs a restore of the backed-up snapshot and returns all its events.</summary>
	private async Task<IReadOnlyList<InstallationOperationEvent>> RestoreAsync(bool dryRun)
	{
		var service = new RestoreOperationService(Transport);
		var request = new RestoreOperationRequest(stack.Server.PasswordLogin, stack.Server.HostKey, stack.Configuration(stack.SnapshotId), stack.Secrets, dryRun);
		// The repository is prepared before the restore is started, in that order, and only then
		// observed.
		await service.PrepareRepositoryAsync(request);
		await service.StartAsync(request);
		return await BackedUpStack.UntilEndAsync(after => service.ObserveAsync(request, after));
	}

	/// <summary>
	/// A minimal installed stack (manifest, backup repository and credentials as the install verb
	/// writes them, a marker file) and one manual backup of it.
	/// </summary>
	public sealed class BackedUpStack : IDisposable
	{
		public const string Marker = "/opt/selrevia/backup-test-marker.txt";

		/// <summary>
		/// Repository and Secrets are set first because repository.json and credentials.env embed
		/// them. The marker is written last so the backup captures "original".
		/// </summary>
		public BackedUpStack()
		{
			// The repository points at the fixture's own SSH port, with a unique path under /tmp
			// for each fixture instance.
			Repository = new SftpBackupRepository("other", "127.0.0.1", int.Parse(Server["SELREVIA_SSH_PORT"]), "root",
				$"/tmp/selrevia-backup-tests/{Guid.NewGuid():N}", "direct", Server.HostKey.Algorithm, Server.HostKey.Fingerprint);
			Secrets = new BackupSecrets(null, null, "Repository-Password-1", Server["SELREVIA_SSH_PASSWORD"]);
			Directory.CreateDirectory("/opt/selrevia/backup");
			if (!File.Exists("/opt/selrevia/manifest.json"))
			{
				// The manifest is written only when absent, so an existing one is left as it is.
				File.WriteAllText("/opt/selrevia/manifest.json", """{"schemaVersion":1,"backup":{"enabled":true}}""");
			}

			// The $$ raw string keeps single braces as literal JSON and splices in the repository
			// serialized through the BackupRepository type.
			File.WriteAllText("/opt/selrevia/backup/repository.json", $$"""{"enabled":true,"repository":{{JsonSerializer.Serialize<BackupRepository>(Repository)}}}""");
			File.WriteAllText("/opt/selrevia/backup/credentials.env", $"RESTIC_PASSWORD={Secrets.RepositoryPassword}\nSFTP_PASSWORD={Secrets.SftpPassword}\n");
			File.WriteAllText(Marker, "original");
			// A constructor cannot await, so the backup is waited on synchronously and its
			// snapshot id is kept for the restore.
			SnapshotId = BackUpAsync().GetAwaiter().GetResult();
		}

		public LocalSshServer Server { get; } = new();

		public SftpBackupRepository Repository { get; }

		public BackupSecrets Secrets { get; }

		public string SnapshotId { get; }

		/// <summary>
		/// Each call builds a new restore id. A null snapshotId leaves the choice of snapshot open.
		/// </summary>
		public RestoreConfiguration Configuration(string? snapshotId) => new(
			RestoreConfiguration.CurrentSchemaVersion, $"restore-{Guid.NewGuid():N}", "installation-1", "backup-profile", "target-profile",
			new ServerTarget("127.0.0.1", Repository.Port, "root", Server.HostKey.Fingerprint), Repository, "example.com",
			RestoreDomainMode.Keep, null, RestoreWorkflowStateMode.Preserve, true, snapshotId);

		/// <summary>Polls an operation until its final event and returns all its events.</summary>
		public static async Task<IReadOnlyList<InstallationOperationEvent>> UntilEndAsync(Func<long, Task<IReadOnlyList<InstallationOperationEvent>>> observe)
		{
			List<InstallationOperationEvent> events = [];
			// Polls at most 300 times, 200 ms apart, which is about 60 seconds. It stops once the
			// last event is succeeded, failed or cancelled. The cursor is the last event's
			// sequence, or 0 before any event: if the first poll returns sequences 1 to 3, the
			// next poll asks for events after 3. On timeout it returns whatever arrived, and the
			// caller's assertions then fail.
			for (int poll = 0; poll < 300 && events.LastOrDefault()?.Type is not ("operation_succeeded" or "operation_failed" or "operation_cancelled"); poll++)
			{
				await Task.Delay(200);
				events.AddRange(await observe(events.LastOrDefault()?.Sequence ?? 0));
			}

			return events;
		}

		public void Dispose()
		{
			// Only the marker and the repository are removed; the manifest, repository.json and
			// credentials.env stay under /opt/selrevia.
			File.Delete(Marker);
			Directory.Delete(Repository.Path, recursive: true);
		}

		private async Task<string> BackUpAsync()
		{
			var service = new ManualBackupOperationService(Transport);
			var request = new ManualBackupOperationRequest($"backup-{Guid.NewGuid():N}", Server.PasswordLogin, Server.HostKey, "before the change");
			await service.StartAsync(request);
			var events = await UntilEndAsync(after => service.ObserveAsync(request, after));
			// Single throws unless exactly one backup_completed event exists. Its snapshotId
			// becomes the fixture's SnapshotId.
			return events.Single(item => item.Type == "backup_completed").Data.GetProperty("snapshotId").GetString()!;
		}
	}
}
