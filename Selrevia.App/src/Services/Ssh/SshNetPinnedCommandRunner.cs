using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Runs commands through SSH.NET on a server whose host key must equal the accepted one. The key is
/// compared during the key exchange, so a server with another key never receives credentials.
/// </summary>
internal sealed class SshNetPinnedCommandRunner : IPinnedSshCommandRunner
{
	/// <summary>
	/// Upper bound for the connect step alone. ExecuteAsync lowers it to the request timeout when
	/// that is shorter.
	/// </summary>
	private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

	/// <inheritdoc />
	public async Task VerifyConnectionAsync(SshConnectionRequest connection, SshHostKey acceptedHostKey, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(connection);
		ArgumentNullException.ThrowIfNull(acceptedHostKey);
		using SshClient client = await ConnectAsync(connection, acceptedHostKey, ConnectTimeout, cancellationToken);
		client.Disconnect();
	}

	/// <inheritdoc />
	public async Task<EngineTransportResult> ExecuteAsync(EngineTransportRequest request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(request);
		using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// One deadline covers connecting, uploading and running the command. The caller's token
		// still cancels through the linked source.
		timeout.CancelAfter(request.Timeout);
		try
		{
			using SshClient client = await ConnectAsync(
				request.Connection,
				request.AcceptedHostKey,
				request.Timeout < ConnectTimeout ? request.Timeout : ConnectTimeout,
				timeout.Token);
			using SshCommand command = client.CreateCommand(request.CommandText);
			// The command is started before anything is written, because the payloads reach it
			// only through its standard input.
			Task run = command.ExecuteAsync(timeout.Token);
			try
			{
				// Disposing the input stream sends EOF, which ends a reader such as `cat`.
				await using Stream input = command.CreateInputStream();
				foreach (EnginePayload payload in request.Payloads)
				{
					// Base64Line payloads are sent as one ASCII line: 3 bytes become 4 base64
					// characters plus "\n", 5 bytes in all. Other payloads are sent as raw bytes.
					byte[] bytes = payload.Encoding == EnginePayloadEncoding.Base64Line
						? System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(payload.Content.Span) + "\n")
						: payload.Content.ToArray();
					await input.WriteAsync(bytes, timeout.Token);
				}
			}
			catch (Exception exception) when (exception is SshException or IOException or ObjectDisposedException)
			{
				// A command that ends before reading all input reports through its exit code.
				if (!run.IsCompleted)
				{
					// Only an upload error while the command is still running counts as a transfer
					// failure.
					throw new EngineTransportException(EngineTransportFailure.Transfer, innerException: exception);
				}
			}

			await run;
			// A nonzero exit code is returned as a result, not thrown. Only a missing exit status
			// is treated as a failure.
			return command.ExitStatus is int exitCode
				? new EngineTransportResult(exitCode, command.Result, command.Error)
				: throw new EngineTransportException(EngineTransportFailure.RemoteExecution);
		}
		catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
		{
			// Cancellation by the caller propagates unchanged. Only the internal deadline becomes
			// a Timeout failure.
			throw new EngineTransportException(EngineTransportFailure.Timeout, innerException: exception);
		}
		catch (SshOperationTimeoutException exception)
		{
			// This catch sits before the general SshException catch, so an SSH.NET timeout is
			// reported as Timeout and not as Connection.
			throw new EngineTransportException(EngineTransportFailure.Timeout, innerException: exception);
		}
		catch (Exception exception) when (exception is SshException or SocketException or IOException)
		{
			throw new EngineTransportException(EngineTransportFailure.Connection, innerException: exception);
		}
	}

	/// <summary>
	/// Connects and logs in with the key file at KeyPath, or else with the password. Failures are
	/// reported as EngineTransportException with the failure's category.
	/// </summary>
	private static async Task<SshClient> ConnectAsync(
		SshConnectionRequest connection,
		SshHostKey acceptedHostKey,
		TimeSpan connectTimeout,
		CancellationToken cancellationToken)
	{
		AuthenticationMethod authentication;
		if (connection.KeyPath is { } keyPath)
		{
			try
			{
				authentication = new PrivateKeyAuthenticationMethod(connection.User, new PrivateKeyFile(keyPath));
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SshException)
			{
				throw new EngineTransportException(EngineTransportFailure.Authentication, innerException: exception);
			}
		}
		else
		{
			// Without a key path, password login is used, and a null password is sent as an empty
			// one.
			authentication = new PasswordAuthenticationMethod(connection.User, connection.Password ?? string.Empty);
		}

		// The handler records a refusal so that the resulting connect error can be reported as
		// HostKeyChanged.
		bool hostKeyRefused = false;
		SshClient client = new(new ConnectionInfo(connection.Host, connection.Port, connection.User, authentication) { Timeout = connectTimeout });
		client.HostKeyReceived += (_, e) =>
		{
			// Both the algorithm name and "SHA256:" plus the fingerprint must match exactly.
			// Returning false aborts the connection before authentication.
			e.CanTrust = string.Equals(e.HostKeyName, acceptedHostKey.Algorithm, StringComparison.Ordinal)
				&& string.Equals("SHA256:" + e.FingerPrintSHA256, acceptedHostKey.Fingerprint, StringComparison.Ordinal);
			hostKeyRefused = !e.CanTrust;
		};
		try
		{
			await client.ConnectAsync(cancellationToken);
			return client;
		}
		catch (Exception exception)
		{
			// The caller never receives the client on failure, so it is disposed here.
			client.Dispose();
			// The host key refusal is tested first because it surfaces as an ordinary SSH
			// connection error.
			EngineTransportFailure? failure = exception switch
			{
				_ when hostKeyRefused => EngineTransportFailure.HostKeyChanged,
				SshAuthenticationException => EngineTransportFailure.Authentication,
				SshOperationTimeoutException => EngineTransportFailure.Timeout,
				SshException or SocketException or ProxyException or IOException => EngineTransportFailure.Connection,
				_ => null,
			};
			if (failure is null)
			{
				// Unmapped exceptions, including OperationCanceledException, keep their original
				// type and stack.
				throw;
			}

			throw new EngineTransportException(failure.Value, innerException: exception);
		}
	}
}
