#pragma warning disable SA1310
#pragma warning disable SA1402
#pragma warning disable SA1413
#pragma warning disable SA1201

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Payload encoding for a release operation request.
/// </summary>
public enum EnginePayloadEncoding
{
    /// <summary>JSON body (UTF-8 text).</summary>
    Raw,

    /// <summary>Base64 encoded body followed by a newline (operation result transport).</summary>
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

    /// <summary>Host key did not match (SEC-014).</summary>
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
