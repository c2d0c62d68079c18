/*
 * Keeps at most one availability hub record inside the app settings. It reads the record from the
 * settings store's current snapshot and writes it through the store's Update call, which replaces
 * the AvailabilityHub property on a copied settings record. HubChanged is raised only after the
 * store reports that an update was saved.
 */
namespace Selrevia.App.Services.Storage;

using System;
using System.Collections.Generic;
using ktsu.Semantics.Strings;
using Selrevia.Core.Availability;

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
	IReadOnlyList<AvailabilityNotificationChannel>? Notifications = null,
	AvailabilityAccessProtectionStatus AccessProtectionStatus = AvailabilityAccessProtectionStatus.NotChecked);

internal sealed class AvailabilityHubStore(IAppSettingsStore settingsStore) : IAvailabilityHubStore
{
	private IAppSettingsStore SettingsStore { get; } = settingsStore;
	public AvailabilityHub? Current => this.SettingsStore.Current.AvailabilityHub;

	public bool Save(AvailabilityHub hub)
	{
		ArgumentNullException.ThrowIfNull(hub);
		var saved = this.SettingsStore.Update(
			settings => settings with { AvailabilityHub = hub });
		if (saved)
		{
			this.HubChanged?.Invoke(this, EventArgs.Empty);
		}

		return saved;
	}

	public bool Clear()
	{
		// Clearing when no hub is stored succeeds without an update and without raising
		// HubChanged.
		if (this.Current is null)
		{
			return true;
		}

		var cleared = this.SettingsStore.Update(
			settings => settings with { AvailabilityHub = null });
		if (cleared)
		{
			this.HubChanged?.Invoke(this, EventArgs.Empty);
		}

		return cleared;
	}

	public event EventHandler? HubChanged;
}
