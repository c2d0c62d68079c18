using System.Text.Json;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Checks on the server that a backup repository opens with its secrets (engine verb
/// repository-verify: the repository JSON and the secrets as payloads). A missing or unreachable
/// repository and a wrong password fail with BackupRepositoryVerificationFailure.Repository.
/// </summary>
public sealed class BackupRepositoryVerificationService(IEngineTransport transport) : IBackupRepositoryVerificationService
{
	/// <inheritdoc />
	public Task VerifyAsync(BackupRepositoryVerificationRequest request, CancellationToken cancellationToken = default) =>
		transport.InspectAsync<BackupRepositoryVerificationFailure>(
			request.Connection,
			request.AcceptedHostKey,
			request.OperationId,
			"repository-verify",
			JsonSerializer.SerializeToUtf8Bytes(request.Repository),
			request.Secrets,
			"repository_verification_completed",
			(failure, inner) => new BackupRepositoryVerificationException(failure, inner),
			cancellationToken);
}
