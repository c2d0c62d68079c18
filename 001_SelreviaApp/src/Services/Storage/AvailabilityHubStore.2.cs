namespace Selrevia.App.Services.Storage;

public sealed record AvailabilityHub(
    string HubId,
    string ProfileId,
    string Host,
    int SshPort,
    string ControllerId,
    int ControllerGeneration,
    string KumaVersion,
    DateTimeOffset ConnectedAt,
    DateTimeOffset? LastSynchronizedAt,
    AvailabilityHubStatus Status,
    IReadOnlyList<AvailabilityTargetState> Targets,
    IReadOnlyList<Selrevia.Core.Availability.AvailabilityNotificationChannel>? Notifications = null,
    AvailabilityAccessProtectionStatus AccessProtectionStatus = AvailabilityAccessProtectionStatus.NotChecked);

/// <summary>
/// Keeps the connected availability hub in app settings and raises HubChanged only after a
/// successful write.
/// </summary>
internal sealed class AvailabilityHubStore(IAppSettingsStore settingsStore) : IAvailabilityHubStore
{
    public event EventHandler? HubChanged;

    public AvailabilityHub? Current => settingsStore.Current.AvailabilityHub;

    public bool Save(AvailabilityHub hub)
    {
        ArgumentNullException.ThrowIfNull(hub);
        // Replaces the whole hub record in one settings update, so readers of Current see old or
        // new, never a mix.
        bool saved = settingsStore.Update(settings => settings with { AvailabilityHub = hub });
        if (saved)
        {
            HubChanged?.Invoke(this, EventArgs.Empty);
        }

        return saved;
    }

    public bool Clear()
    {
        // Clearing with no hub stored is a success with no write and no HubChanged event.
        if (Current is null)
        {
            return true;
        }

        bool cleared = settingsStore.Update(settings => settings with { AvailabilityHub = null });
        if (cleared)
        {
            HubChanged?.Invoke(this, EventArgs.Empty);
        }

        return cleared;
    }
}
