using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Storage;

/// <summary>
/// Keeps the list of managed installations in the application settings and raises
/// <see cref="InstallationsChanged"/> after every saved change.
/// </summary>
internal sealed class ManagedInstallationPersistenceService(IAppSettingsStore settingsStore) : IManagedInstallationService
{
	private readonly IAppSettingsStore _settingsStore = settingsStore;

	/// <inheritdoc />
	public event EventHandler? InstallationsChanged;

	/// <summary>Gets the installations ordered by domain.</summary>
	public IReadOnlyList<ManagedInstallation> GetAll() =>
		_settingsStore.Current.ManagedInstallations
			.OrderBy(installation => installation.Domain, StringComparer.CurrentCultureIgnoreCase)
			.ThenBy(installation => installation.InstallationId, StringComparer.Ordinal)
			.ToArray();

	/// <summary>
	/// Records the installation that <paramref name="configuration"/> describes, replacing the
	/// record with the same installation id (the configuration's profile id). The server profile is
	/// the saved one with the target's host and port, else the configuration's profile id. An empty
	/// <paramref name="backupProfileId"/> means no backup storage profile.
	/// </summary>
	public bool SaveSuccessfulInstallation(
		InstallationConfiguration configuration,
		string backupProfileId,
		DateTimeOffset completedAt)
	{
		ArgumentNullException.ThrowIfNull(configuration);
		var installationId = configuration.ProfileId;
		ArgumentException.ThrowIfNullOrWhiteSpace(installationId);
		var target = configuration.Target;
		var saved = _settingsStore.Update(settings =>
		{
			var serverProfileId = settings.ServerProfiles
				.FirstOrDefault(profile =>
					string.Equals(profile.Host, target.Host, StringComparison.OrdinalIgnoreCase)
					&& profile.SshPort == target.SshPort)
				?.Id ?? configuration.ProfileId;
			var installation = new ManagedInstallation(
				installationId,
				serverProfileId,
				configuration.Installation.Domain,
				target.Host,
				target.SshPort,
				string.IsNullOrWhiteSpace(backupProfileId) ? null : backupProfileId,
				configuration,
				completedAt);
			return settings with
			{
				ManagedInstallations =
				[
					.. settings.ManagedInstallations.Where(item => item.InstallationId != installationId),
					installation,
				],
			};
		});
		if (saved)
		{
			InstallationsChanged?.Invoke(this, EventArgs.Empty);
		}

		return saved;
	}

	/// <summary>
	/// Records the status a check found for the installation; the other installations stay as
	/// they are. False means the list could not be saved.
	/// </summary>
	public bool SetStatus(string installationId, ManagedInstallationStatus status)
	{
		var saved = _settingsStore.Update(settings => settings with
		{
			ManagedInstallations = [.. settings.ManagedInstallations.Select(installation =>
				installation.InstallationId == installationId ? installation with { Status = status } : installation)],
		});
		if (saved)
		{
			InstallationsChanged?.Invoke(this, EventArgs.Empty);
		}

		return saved;
	}

	/// <summary>
	/// Removes the installation from the list; nothing on the server changes. An id that is not in
	/// the list changes nothing and returns true; false means the list could not be saved.
	/// </summary>
	public bool Remove(string installationId)
	{
		if (!_settingsStore.Current.ManagedInstallations.Any(installation => installation.InstallationId == installationId))
		{
			return true;
		}

		var removed = _settingsStore.Update(settings => settings with
		{
			ManagedInstallations = [.. settings.ManagedInstallations.Where(installation => installation.InstallationId != installationId)],
		});
		if (removed)
		{
			InstallationsChanged?.Invoke(this, EventArgs.Empty);
		}

		return removed;
	}
}
