namespace Selrevia.Core.Deployment;

/// <summary>
/// SSH target for a deployment. <see cref="AcceptedHostFingerprint"/> is optional so the
/// record can be constructed for validation and rendering without a live SSH server.
/// </summary>
public sealed record ServerTarget
{
    /// <summary>Initialises a new <see cref="ServerTarget"/> value.</summary>
    public ServerTarget(string Host, int SshPort, string User, string? AcceptedHostFingerprint)
    {
        // No check is made on SshPort or Host, so range and format validation has to happen before
        // or after construction.
        this.Host = Host;
        this.SshPort = SshPort;
        this.User = User;
        // A null fingerprint is allowed so the record can be built for validation or rendering
        // without contacting the server.
        this.AcceptedHostFingerprint = AcceptedHostFingerprint;
    }

    /// <summary>Server host name or IP address.</summary>
    public string Host { get; init; }
    /// <summary>SSH port on the target host.</summary>
    public int SshPort { get; init; }
    /// <summary>POSIX username that will execute the deployment commands.</summary>
    public string User { get; init; }
    /// <summary>
    /// Fingerprint of the SSH host key accepted at first trust; may be <see langword="null"/>.
    /// </summary>
    public string? AcceptedHostFingerprint { get; init; }

    /// <summary>
    /// Deconstructs the record into its constructor parts.
    /// </summary>
    public void Deconstruct(out string Host, out int SshPort, out string User, out string? AcceptedHostFingerprint)
    {
        // Order matches the constructor so positional patterns and deconstruction stay symmetric.
        Host = this.Host;
        SshPort = this.SshPort;
        User = this.User;
        AcceptedHostFingerprint = this.AcceptedHostFingerprint;
    }
}
