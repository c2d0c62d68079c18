/*
 * Two records with the same shape, each naming an operation and giving the SSH connection and
 * accepted host key to use.
 */
namespace Selrevia.App.Services.Ssh;

public sealed record InstallationCompositionInspectionRequest(
    string OperationId,
    SshConnectionRequest Connection,
    SshHostKey AcceptedHostKey);

public sealed record InstallationAccessProtectionOperationRequest(
    string OperationId,
    SshConnectionRequest Connection,
    SshHostKey AcceptedHostKey);
