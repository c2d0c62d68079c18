using Selrevia.App.Services.Storage;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Handles operation events that need an action by the person using the application.
/// </summary>
public interface IOperationUserActionCoordinator
{
    /// <summary>Handles one operation event.</summary>
    Task HandleAsync(
        InstallationOperationEvent operationEvent,
        SshConnectionRequest connection,
        SshHostKey acceptedHostKey,
        SftpStorageProfileInfo? storageProfile,
        CancellationToken cancellationToken = default);
}
