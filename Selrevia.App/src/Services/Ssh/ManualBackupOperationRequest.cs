using Selrevia.App.Validation;

namespace Selrevia.App.Services.Ssh;

/// <summary>
/// Describes the manually started backup operation.
/// </summary>
public sealed record ManualBackupOperationRequest(
	string OperationId,
	SshConnectionRequest Connection,
	SshHostKey AcceptedHostKey,
	string? Comment = null,
	bool IncludeQdrantData = false);
