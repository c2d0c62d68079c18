/*
 * Carries one hub operation: an action, the issuing controller with its generation, targets,
 * notification channels and an optional test notification id, stamped with a schema version.
 */
namespace Selrevia.Core.Availability;

public sealed record AvailabilityHubConfiguration(
    int SchemaVersion,
    string OperationId,
    AvailabilityHubAction Action,
    string HubId,
    string ControllerId,
    int ControllerGeneration,
    IReadOnlyList<AvailabilityTarget> Targets,
    IReadOnlyList<AvailabilityNotificationChannel> Notifications,
    string? TestNotificationId = null)
{
    public const int CurrentSchemaVersion = 2;
    public const string SupportedKumaVersion = "2.3.2";

    /// <summary>
    /// Fixes SchemaVersion to CurrentSchemaVersion and copies both sequences with ToArray; a null
    /// notifications argument becomes an empty array, so Notifications is never null here.
    /// </summary>
    public static AvailabilityHubConfiguration Create(
        string operationId,
        AvailabilityHubAction action,
        string hubId,
        string controllerId,
        int controllerGeneration,
        IEnumerable<AvailabilityTarget> targets,
        IEnumerable<AvailabilityNotificationChannel>? notifications = null,
        string? testNotificationId = null)
        => new(
            CurrentSchemaVersion,
            operationId,
            action,
            hubId,
            controllerId,
            controllerGeneration,
            targets.ToArray(),
            notifications?.ToArray() ?? [],
            testNotificationId);
}
