namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Runs engine commands through the pinned SSH runner and turns exit codes into failures: 85 means
/// a payload could not be transferred, 86 that its checksum differs, any other code that the
/// remote command failed. Codes the request accepts are returned as they are.
/// </summary>
internal sealed class SshEngineTransport(IPinnedSshCommandRunner runner) : IEngineTransport
{
	private const int TransferExitCode = 85;
	private const int ChecksumExitCode = 86;

	/// <inheritdoc />
	public async Task<EngineTransportResult> ExecuteAsync(EngineTransportRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		EngineTransportResult result = await runner.ExecuteAsync(request, cancellationToken);
		if (result.ExitCode == 0 || request.AcceptedExitCodes?.Contains(result.ExitCode) == true)
		{
			return result;
		}

		EngineTransportFailure failure = result.ExitCode switch
		{
			TransferExitCode => EngineTransportFailure.Transfer,
			ChecksumExitCode => EngineTransportFailure.Checksum,
			_ => EngineTransportFailure.RemoteExecution,
		};
		throw new EngineTransportException(failure, result.ExitCode);
	}
}
