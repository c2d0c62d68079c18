/*
 * Carries an SSH transport failure as a category plus an optional exit code, and translates it
 * into installation or readiness exceptions. Both mappers turn HostKeyChanged, Transfer and
 * Checksum into the same-named category. They send RemoteExecution to an execution category and
 * fold every other value into Connection.
 */
namespace Selrevia.App.Services.Ssh;

/// <summary>
/// A transport failure, reported by its category only, without exposing target control details, command text, payloads, or checksums.
/// </summary>
public sealed class EngineTransportException : Exception
{
    public EngineTransportException(
        EngineTransportFailure failure,
        int? exitCode = null,
        Exception? innerException = null)
        : base(failure.ToString(), innerException)
    {
        this.Failure = failure;
        this.ExitCode = exitCode;
    }

    public EngineTransportFailure Failure { get; }

    public int? ExitCode { get; }
}

internal static class EngineTransportFailureMapper
{
    public static InstallationOperationException ToInstallationException(
        this EngineTransportException exception,
        InstallationOperationFailure remoteExecutionFailure)
    {
        // RemoteExecution maps to the caller's argument, letting each install step report its own
        // failure kind; any unlisted category becomes Connection.
        InstallationOperationFailure failure = exception.Failure switch
        {
            EngineTransportFailure.HostKeyChanged => InstallationOperationFailure.HostKeyChanged,
            EngineTransportFailure.Transfer => InstallationOperationFailure.Transfer,
            EngineTransportFailure.Checksum => InstallationOperationFailure.Checksum,
            EngineTransportFailure.RemoteExecution => remoteExecutionFailure,
            _ => InstallationOperationFailure.Connection,
        };

        return new InstallationOperationException(failure, exception);
    }

    public static ServerReadinessException ToReadinessException(
        this EngineTransportException exception)
    {
        // Unlike the installation mapping, RemoteExecution always becomes Execution here.
        ServerReadinessFailure failure = exception.Failure switch
        {
            EngineTransportFailure.HostKeyChanged => ServerReadinessFailure.HostKeyChanged,
            EngineTransportFailure.Transfer => ServerReadinessFailure.Transfer,
            EngineTransportFailure.Checksum => ServerReadinessFailure.Checksum,
            EngineTransportFailure.RemoteExecution => ServerReadinessFailure.Execution,
            _ => ServerReadinessFailure.Connection,
        };

        return new ServerReadinessException(failure, exception);
    }
}
