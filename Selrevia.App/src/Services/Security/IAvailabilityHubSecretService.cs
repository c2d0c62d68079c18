#pragma warning disable SA1310

using Selrevia.Core.Availability;

namespace Selrevia.App.Services.Security;

/// <summary>
/// Creates and protects availability hub secrets.
/// </summary>
internal interface IAvailabilityHubSecretService
{
    /// <summary>
    /// Gets or creates the secrets for one hub.
    /// </summary>
    /// <param name="hubId">The hub identifier.</param>
    /// <returns>The hub secrets.</returns>
    AvailabilityHubSecrets GetOrCreate(string hubId);

    /// <summary>
    /// Replaces all secrets for one hub and revokes their previous values.
    /// </summary>
    /// <param name="hubId">The hub identifier.</param>
    /// <returns>The new secrets.</returns>
    AvailabilityHubSecrets Rotate(string hubId);

    /// <summary>
    /// Tries to get existing secrets.
    /// </summary>
    /// <param name="hubId">The hub identifier.</param>
    /// <param name="secrets">The secret set, when resolved.</param>
    /// <returns>The resolution state.</returns>
    bool TryGet(string hubId, out AvailabilityHubSecrets secrets);

    /// <summary>
    /// Stores one channel delivery secret.
    /// </summary>
    /// <param name="hubId">The hub identifier.</param>
    /// <param name="secret">The channel secret.</param>
    void SaveNotificationSecret(string hubId, AvailabilityNotificationSecret secret);

    /// <summary>
    /// Removes one channel delivery secret.
    /// </summary>
    /// <param name="hubId">The hub identifier.</param>
    /// <param name="channelId">The notification channel identifier.</param>
    void RemoveNotificationSecret(string hubId, string channelId);

    /// <summary>
    /// Removes all secrets for one hub.
    /// </summary>
    /// <param name="hubId">The hub identifier.</param>
    void Remove(string hubId);
}
