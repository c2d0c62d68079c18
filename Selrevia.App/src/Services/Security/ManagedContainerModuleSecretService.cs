using Selrevia.Core.Containers;

namespace Selrevia.App.Services.Security;

/// <summary>
/// Keeps the secrets of one module of one installation in the secret store as one JSON value under
/// the reference "container-module:&lt;installation id&gt;:&lt;module id&gt;".
/// </summary>
internal sealed class ManagedContainerModuleSecretService(ISecretStore secretStore) : IManagedContainerModuleSecretService
{
	private readonly ISecretStore _secretStore = secretStore;

	/// <inheritdoc />
	public void Save(string installationId, string moduleId, ManagedContainerModuleSecrets secrets)
	{
		ArgumentNullException.ThrowIfNull(secrets);
		_secretStore.Set(Reference(installationId, moduleId), SecretJson.Serialize(secrets));
	}

	/// <inheritdoc />
	public bool TryGet(string installationId, string moduleId, out ManagedContainerModuleSecrets secrets) =>
		SecretJson.TryRead(_secretStore, Reference(installationId, moduleId), out secrets);

	/// <inheritdoc />
	public void Remove(string installationId, string moduleId) =>
		_secretStore.Remove(Reference(installationId, moduleId));

	private static string Reference(string installationId, string moduleId)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(installationId);
		ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);
		return $"container-module:{installationId}:{moduleId}";
	}
}
