using Selrevia.App.Services.Ssh;

namespace Selrevia.App.Services.Security;

/// <summary>
/// Stores high-entropy backup secrets in the secret store and places only non-sensitive
/// references into operation metadata.
/// </summary>
public interface IBackupSecretService
{
    /// <summary>
    /// Saves a complete backup secret set for an active operation.
    /// </summary>
    /// <param name="operationId">The operation identifier.</param>
    /// <param name="secrets">The backup secrets to save.</param>
    void Save(string operationId, BackupSecrets secrets);

    /// <summary>
    /// Attempts to retrieve backup secrets for an operation.
    /// </summary>
    /// <param name="operationId">The operation identifier.</param>
    /// <param name="secrets">The retrieved secrets, if found.</param>
    /// <returns>True if secrets were found, false otherwise.</returns>
    bool TryGet(string operationId, out BackupSecrets secrets);

    /// <summary>
    /// Removes backup secrets for an operation after completion.
    /// </summary>
    /// <param name="operationId">The operation identifier.</param>
    void Remove(string operationId);
}
