/*
 * Holds the exit code and the captured output and error text of one remote command.
 */
namespace Selrevia.App.Services.Ssh;

public sealed record EngineTransportResult(int ExitCode, string StandardOutput, string StandardError);
