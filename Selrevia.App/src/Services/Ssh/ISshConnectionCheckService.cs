namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Reads host keys and verifies SSH connections.
/// </summary>
public interface ISshConnectionCheckService
{
    /// <summary>Reads the server's host key.</summary>
    Task<SshHostKey> GetHostKeyAsync(SshConnectionRequest request, CancellationToken cancellationToken = default);

    /// <summary>Verifies the connection with the accepted host key.</summary>
    Task VerifyAsync(SshConnectionRequest request, SshHostKey acceptedHostKey, CancellationToken cancellationToken = default);
}
