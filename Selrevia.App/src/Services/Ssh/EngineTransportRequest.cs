/*
 * Describes one remote command run: the connection, accepted host key, command text, timeout,
 * payloads and optional accepted exit codes.
 */
namespace Selrevia.App.Services.Ssh;

public sealed record EngineTransportRequest(
    SshConnectionRequest Connection,
    SshHostKey AcceptedHostKey,
    string CommandText,
    TimeSpan Timeout,
    IReadOnlyList<EnginePayload> Payloads,
    IReadOnlySet<int>? AcceptedExitCodes = null);
