#pragma warning disable SA1310
namespace Selrevia.App.Services.Security;

/// <summary>
/// Abstracts where short-lived secrets are stored.
/// The preferred Linux production backend is Secret Service/libsecret.
/// A session backend is used for development and tests, but its data is never persisted.
/// </summary>
internal interface ISecretStore
{
    /// <summary>
    /// Gets a display/debug name that identifies the backend without exposing stored material.
    /// </summary>
    string BackendName { get; }

    /// <summary>
    /// Attempts to read a secret from the store.
    /// </summary>
    /// <param name="reference">The secret reference key.</param>
    /// <param name="secret">The retrieved secret, if found.</param>
    /// <returns>True if the secret was found, false otherwise.</returns>
    bool TryGet(string reference, out string secret);

    /// <summary>
    /// Stores a secret in the store.
    /// </summary>
    /// <param name="reference">The secret reference key.</param>
    /// <param name="secret">The secret value to store.</param>
    void Set(string reference, string secret);

    /// <summary>
    /// Removes a secret from the store.
    /// </summary>
    /// <param name="reference">The secret reference key.</param>
    void Remove(string reference);
}
