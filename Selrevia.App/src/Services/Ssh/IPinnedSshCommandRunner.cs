namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Runs SSH commands against a server with a pinned host key.
/// </summary>
internal interface IPinnedSshCommandRunner
{
    /// <summary>Verifies the connection with the accepted host key.</summary>
    Task VerifyConnectionAsync(SshConnectionRequest connection, SshHostKey acceptedHostKey, CancellationToken cancellationToken);

    /// <summary>Executes one transport request.</summary>
    Task<EngineTransportResult> ExecuteAsync(EngineTransportRequest request, CancellationToken cancellationToken);
}
