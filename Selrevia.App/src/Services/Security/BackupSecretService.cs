using Selrevia.App.Services.Ssh;

namespace Selrevia.App.Services.Security;

/// <summary>
/// Keeps the backup secrets of an operation in the secret store as one JSON value under the
/// reference "backup-operation:&lt;operation id&gt;".
/// </summary>
internal sealed class BackupSecretService(ISecretStore secretStore) : IBackupSecretService
{
	private readonly ISecretStore _secretStore = secretStore;

	/// <inheritdoc />
	public void Save(string operationId, BackupSecrets secrets)
	{
		ArgumentNullException.ThrowIfNull(secrets);
		_secretStore.Set(Reference(operationId), SecretJson.Serialize(secrets));
	}

	/// <inheritdoc />
	public bool TryGet(string operationId, out BackupSecrets secrets) =>
		SecretJson.TryRead(_secretStore, Reference(operationId), out secrets);

	/// <inheritdoc />
	public void Remove(string operationId) => _secretStore.Remove(Reference(operationId));

	private static string Reference(string operationId)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(operationId);
		return "backup-operation:" + operationId;
	}
}
