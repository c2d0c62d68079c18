/*
 * Groups the controller secret, a username and password, and optional per-channel notification
 * secrets.
 */
namespace Selrevia.Core.Availability;

public sealed record AvailabilityHubSecrets(
    string ControllerSecret,
    string KumaUsername,
    string KumaPassword,
    IReadOnlyList<AvailabilityNotificationSecret>? NotificationSecrets = null);
