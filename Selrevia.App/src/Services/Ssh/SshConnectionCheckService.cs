using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Reads a server's host key and verifies logins against an accepted key.
/// </summary>
internal sealed class SshConnectionCheckService(IPinnedSshCommandRunner runner) : ISshConnectionCheckService
{
	/// <summary>
	/// Ends the connection during the key exchange by refusing the key, so no credentials are sent;
	/// the refused key is the result.
	/// </summary>
	public async Task<SshHostKey> GetHostKeyAsync(SshConnectionRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		SshHostKey? hostKey = null;
		using SshClient client = new(new ConnectionInfo(request.Host, request.Port, request.User, new NoneAuthenticationMethod(request.User)));
		client.HostKeyReceived += (_, e) =>
		{
			hostKey = new SshHostKey(e.HostKeyName, "SHA256:" + e.FingerPrintSHA256);
			e.CanTrust = false;
		};
		try
		{
			await client.ConnectAsync(cancellationToken);
		}
		catch (Exception exception) when (exception is SshException or SocketException or IOException)
		{
			if (hostKey is null)
			{
				throw new SshConnectionCheckException(SshConnectionFailure.Connection, exception);
			}
		}

		return hostKey ?? throw new SshConnectionCheckException(SshConnectionFailure.Connection);
	}

	/// <inheritdoc />
	public async Task VerifyAsync(SshConnectionRequest request, SshHostKey acceptedHostKey, CancellationToken cancellationToken = default)
	{
		try
		{
			await runner.VerifyConnectionAsync(request, acceptedHostKey, cancellationToken);
		}
		catch (EngineTransportException exception)
		{
			SshConnectionFailure failure = exception.Failure switch
			{
				EngineTransportFailure.HostKeyChanged => SshConnectionFailure.HostKeyChanged,
				EngineTransportFailure.Authentication => SshConnectionFailure.Authentication,
				_ => SshConnectionFailure.Connection,
			};
			throw new SshConnectionCheckException(failure, exception);
		}
	}
}
