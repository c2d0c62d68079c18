namespace Selrevia.App.Services.Storage;

/// <summary>
/// Non-secret profile of a server that has been verified.
/// </summary>
/// <param name="Id">Stable identifier.</param>
/// <param name="Name">Display name, e.g. "Production" or "Staging".</param>
/// <param name="Host">DNS name or IP address.</param>
/// <param name="SshPort">SSH port.</param>
/// <param name="User">SSH user to login as.</param>
/// <param name="HostKeyAlgorithm">SSH host key algorithm (for display).</param>
/// <param name="AcceptedHostFingerprint">SSH host key fingerprint that was accepted.</param>
public sealed record VerifiedServerProfile(
	string Id,
	string Name,
	string Host,
	int SshPort,
	string User,
	string HostKeyAlgorithm,
	string AcceptedHostFingerprint);
