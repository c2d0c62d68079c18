/*
 * Holds the operation id, SSH connection, accepted host key and domain for a diagnostic.
 */
namespace Selrevia.App.Services.Ssh;
public sealed record InstallationDiagnosticRequest(string OperationId, SshConnectionRequest Connection, SshHostKey AcceptedHostKey, string Domain);
