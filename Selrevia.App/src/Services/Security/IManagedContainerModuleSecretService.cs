using Selrevia.Core.Containers;

namespace Selrevia.App.Services.Security;

/// <summary>
/// Stores and protects managed container module secrets.
/// </summary>
public interface IManagedContainerModuleSecretService
{
    /// <summary>
    /// Saves the secrets for one module.
    /// </summary>
    /// <param name="installationId">The installation identifier.</param>
    /// <param name="moduleId">The module identifier.</param>
    /// <param name="secrets">The secrets to save.</param>
    void Save(string installationId, string moduleId, ManagedContainerModuleSecrets secrets);

    /// <summary>
    /// Tries to get existing secrets.
    /// </summary>
    /// <param name="installationId">The installation identifier.</param>
    /// <param name="moduleId">The module identifier.</param>
    /// <param name="secrets">The secret set, when resolved.</param>
    /// <returns>The resolution state.</returns>
    bool TryGet(string installationId, string moduleId, out ManagedContainerModuleSecrets secrets);

    /// <summary>
    /// Removes all secrets for one module.
    /// </summary>
    /// <param name="installationId">The installation identifier.</param>
    /// <param name="moduleId">The module identifier.</param>
    void Remove(string installationId, string moduleId);
}
