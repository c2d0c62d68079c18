#pragma warning disable SA1310
#pragma warning disable SA1402
#pragma warning disable SA1413
#pragma warning disable SA1201

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// How a payload body is written to the server.
/// </summary>
public enum EnginePayloadEncoding
{
    /// <summary>Body as it is (UTF-8 text).</summary>
    Raw,

    /// <summary>Base64 encoded body followed by a newline.</summary>
    Base64Line,
}

/// <summary>
/// Transport status.
/// </summary>
public enum EngineTransportFailure
{
    /// <summary>Connection failed or timed out.</summary>
    Connection,

    /// <summary>SSH authentication failed.</summary>
    Authentication,

    /// <summary>Host key did not match.</summary>
    HostKeyChanged,

    /// <summary>Timeout elapsed.</summary>
    Timeout,

    /// <summary>Payload transfer failed.</summary>
    Transfer,

    /// <summary>Checksum verification failed.</summary>
    Checksum,

    /// <summary>Remote execution failed or exited nonzero.</summary>
    RemoteExecution,
}
