namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Discovers existing installations on a server.
/// </summary>
public interface IInstallationDiscoveryService
{
    /// <summary>Discovers installations on the connected server.</summary>
    Task<InstallationDiscoveryResult> DiscoverAsync(
        string operationId,
        SshConnectionRequest connection,
        SshHostKey acceptedHostKey,
        CancellationToken cancellationToken = default);
}
