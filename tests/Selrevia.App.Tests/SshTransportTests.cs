/*
 * Runs the SSH connection check and the engine transport against a real local SSH server that
 * every test in the class shares through a class fixture. Host key reads and login checks go
 * through SshConnectionCheckService with password login. Engine commands go through
 * SshEngineTransport with key login and the pinned host key. Each result is compared with what the
 * machine itself reports (the host key file, /proc/meminfo, the processor count) or with the
 * Failure and ExitCode carried by the thrown exception.
 */
using Selrevia.App.Services.Ssh;

namespace Selrevia.App.Tests;

public sealed class SshTransportTests(LocalSshServer server) : IClassFixture<LocalSshServer>
{
	/// <summary>
	/// Both services get their own runner instance, so the check and the transport share no
	/// connection state.
	/// </summary>
	private readonly SshConnectionCheckService _check = new(new SshNetPinnedCommandRunner());
	private readonly SshEngineTransport _transport = new(new SshNetPinnedCommandRunner());

	[Fact]
	public async Task HostKeyReadEqualsTheServersKeyFile()
	{
		// ssh-keygen -l prints the key size, the fingerprint, the comment and the type separated
		// by spaces, so field 1 is the SHA256 fingerprint that GetHostKeyAsync must report.
		string fingerprint = LocalSshServer.Run("ssh-keygen", "-lf", server["SELREVIA_SSH_HOST_PUBLIC_KEY"], "-E", "sha256").Split(' ')[1];

		SshHostKey hostKey = await _check.GetHostKeyAsync(server.PasswordLogin);

		Assert.Equal(new SshHostKey("ssh-ed25519", fingerprint), hostKey);
	}

	[Fact]
	public async Task LoginIsRefusedForAnotherHostKeyOrAWrongPassword()
	{
		// A correct password and the real key must pass first, so the two failures below come only
		// from the one input each of them changes.
		await _check.VerifyAsync(server.PasswordLogin, server.HostKey);

		// SHA256 is 32 bytes, which is 43 unpadded base64 characters, so this fingerprint has the
		// real one's shape but cannot match the server's key.
		SshHostKey otherKey = server.HostKey with { Fingerprint = "SHA256:" + new string('A', 43) };
		var changed = await Assert.ThrowsAsync<SshConnectionCheckException>(() => _check.VerifyAsync(server.PasswordLogin, otherKey));
		var refused = await Assert.ThrowsAsync<SshConnectionCheckException>(
			() => _check.VerifyAsync(server.PasswordLogin with { Password = "Wrong-Password-1" }, server.HostKey));

		Assert.Equal(SshConnectionFailure.HostKeyChanged, changed.Failure);
		Assert.Equal(SshConnectionFailure.Authentication, refused.Failure);
	}

	[Fact]
	public async Task ReadinessCheckReportsThisMachine()
	{
		// MemTotal is given in kB, and integer division by 1024 gives MiB; for example, 16384000
		// kB gives 16000 MiB, the same rounding the readiness result must use.
		long memoryTotalMib = long.Parse(File.ReadLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024;

		ServerReadinessResult result = await new ServerReadinessService(_transport).RunAsync(
			new ServerReadinessRequest(NewOperationId(), server.KeyLogin, server.HostKey, "n8n.example.test", "127.0.0.1"));

		Assert.Equal(memoryTotalMib, result.Capacity!.MemoryTotalMib);
		Assert.Equal(Environment.ProcessorCount, result.Capacity.LogicalCpu);
		Assert.Contains(new ServerReadinessCheck("root", PreflightCheckStatus.Success, "running as root"), result.Checks);
		// The check ids must come back in exactly this order, not just as a set.
		Assert.Equal(new[] { "operating_system", "root", "memory", "disk", "port_80", "port_443", "domain" }, result.Checks.Select(check => check.Id));
	}

	[Fact]
	public async Task ExitCodesBecomeTransportFailuresUnlessAccepted()
	{
		EnginePayload engine = EnginePayload.Raw(ServerReadinessService.LoadEngine());
		// The checksum passed is for the bytes "other" and not for the engine payload that is
		// sent, so the remote side is expected to refuse with exit code 86.
		string wrongChecksum = EngineRemoteCommandBuilder.BuildPreflight("/tmp/selrevia-test.sh", SshPayloadTransfer.ComputeChecksum("other"u8), "op", "n8n.example.test", "127.0.0.1");
		string cancel = EngineRemoteCommandBuilder.BuildCancel(NewOperationId());

		var checksum = await Assert.ThrowsAsync<EngineTransportException>(() => RunAsync(wrongChecksum, engine));
		var noUnit = await Assert.ThrowsAsync<EngineTransportException>(() => RunAsync(cancel));
		// The same cancel command that throws above is returned as a result once 87 is in
		// AcceptedExitCodes.
		EngineTransportResult accepted = await _transport.ExecuteAsync(Request(cancel) with { AcceptedExitCodes = new HashSet<int> { 87 } });
		// A one-second timeout on a five-second sleep must end as a Timeout failure and not wait
		// for the command.
		var timeout = await Assert.ThrowsAsync<EngineTransportException>(() => _transport.ExecuteAsync(Request("sleep 5") with { Timeout = TimeSpan.FromSeconds(1) }));

		Assert.Equal((EngineTransportFailure.Checksum, 86), (checksum.Failure, checksum.ExitCode));
		Assert.Equal((EngineTransportFailure.RemoteExecution, 87), (noUnit.Failure, noUnit.ExitCode));
		Assert.Equal(87, accepted.ExitCode);
		Assert.Equal(EngineTransportFailure.Timeout, timeout.Failure);
	}

	[Fact]
	public async Task ObserveReturnsOnlyEventsAfterTheCursor()
	{
		string operationId = NewOperationId();
		// The engine is sent as a base64 line here, where the checksum test above sends it raw.
		EnginePayload engine = EnginePayload.Base64Line(ServerReadinessService.LoadEngine());
		await RunAsync(
			EngineRemoteCommandBuilder.BuildEngineCommand(engine.Checksum, "machine", "preflight", "--operation-id", EngineRemoteCommandBuilder.Quote(operationId), "--domain", "n8n.example.test", "--target-host", "127.0.0.1"),
			engine);

		var all = InstallationOperationProtocolParser.Parse(await RunAsync(EngineRemoteCommandBuilder.BuildObserve(operationId, 0)), operationId, 0);
		// Cursor 2 must skip the events with sequence 1 and 2, so the first event returned is 3,
		// and the list must match the full list with its first two items dropped.
		var later = InstallationOperationProtocolParser.Parse(await RunAsync(EngineRemoteCommandBuilder.BuildObserve(operationId, 2)), operationId, 0);

		Assert.Equal(all.Skip(2).Select(item => item.Sequence), later.Select(item => item.Sequence));
		Assert.Equal(3, later[0].Sequence);
		Assert.Equal("preflight_completed", later[^1].Type);
		// An operation id that never ran yields empty output rather than an error.
		Assert.Empty(await RunAsync(EngineRemoteCommandBuilder.BuildObserve(NewOperationId(), 0)));
	}

	private static string NewOperationId() => "test-" + Guid.NewGuid().ToString("N");

	/// <summary>
	/// Every transport call uses key login, the pinned host key and a 60-second timeout unless a
	/// test overrides them with a with-expression.
	/// </summary>
	private EngineTransportRequest Request(string command, params EnginePayload[] payloads) =>
		new(server.KeyLogin, server.HostKey, command, TimeSpan.FromSeconds(60), payloads);

	private async Task<string> RunAsync(string command, params EnginePayload[] payloads) =>
		(await _transport.ExecuteAsync(Request(command, payloads))).StandardOutput;
}
