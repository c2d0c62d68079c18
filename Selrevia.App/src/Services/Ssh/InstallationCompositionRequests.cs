/*
 * Immutable records pair an operation id, SSH connection and accepted host key with either a
 * composition configuration or the installation, module and key naming one secret.
 */
namespace Selrevia.App.Services.Ssh;

/// <summary>
/// BackupSecrets must be passed, even if null, while PlaywrightSecrets may be omitted and then
/// defaults to null.
/// </summary>
public sealed record InstallationCompositionOperationRequest(
    string OperationId,
    SshConnectionRequest Connection,
    SshHostKey AcceptedHostKey,
    Selrevia.Core.Deployment.InstallationCompositionConfiguration Configuration,
    BackupSecrets? BackupSecrets,
    Selrevia.Core.Containers.ManagedContainerModuleSecrets? PlaywrightSecrets = null);

public sealed record InstallationCompositionSecretReadRequest(
    string OperationId,
    SshConnectionRequest Connection,
    SshHostKey AcceptedHostKey,
    string InstallationId,
    string ModuleId,
    string SecretKey);
