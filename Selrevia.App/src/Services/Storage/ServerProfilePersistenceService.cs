using Selrevia.App.Services.Security;

namespace Selrevia.App.Services.Storage;

/// <summary>
/// Keeps server profiles without their secrets in the application settings, and each remembered
/// secret in the secret store under the reference "server-profile:&lt;profile id&gt;".
/// </summary>
internal sealed class ServerProfilePersistenceService(IAppSettingsStore settingsStore, ISecretStore secretStore) : IServerProfileService
{
	private readonly IAppSettingsStore _settingsStore = settingsStore;
	private readonly ISecretStore _secretStore = secretStore;

	/// <inheritdoc />
	public event EventHandler? ProfilesChanged;

	/// <summary>Gets the profiles ordered by name.</summary>
	public IReadOnlyList<ServerProfileInfo> GetAll() =>
		_settingsStore.Current.ServerProfiles
			.OrderBy(profile => profile.Name, StringComparer.CurrentCultureIgnoreCase)
			.ThenBy(profile => profile.Id, StringComparer.Ordinal)
			.ToArray();

	/// <summary>
	/// Reads the remembered secret; a failing secret store is a <see cref="SecretStoreException"/>.
	/// </summary>
	public bool TryGetSecret(string profileId, out string secret) =>
		_secretStore.TryGet(SecretReference(profileId), out secret);

	/// <summary>
	/// Adds the profile or replaces the one with the same id, as verified now. The secret is kept
	/// only when <paramref name="rememberSecret"/> is set; otherwise a secret stored earlier is
	/// removed. A failing secret store is a <see cref="SecretStoreException"/>, a settings file that
	/// cannot be written a <see cref="ServerProfilePersistenceException"/>.
	/// </summary>
	public void Save(VerifiedServerProfile profile, string secret, bool rememberSecret)
	{
		ArgumentNullException.ThrowIfNull(profile);
		ArgumentException.ThrowIfNullOrWhiteSpace(profile.Id);
		ArgumentNullException.ThrowIfNull(secret);
		var saved = new ServerProfileInfo(
			profile.Id,
			profile.Name,
			profile.Host,
			profile.SshPort,
			profile.User,
			profile.HostKeyAlgorithm,
			profile.AcceptedHostFingerprint,
			HasSavedSecret: rememberSecret,
			LastVerifiedAt: DateTimeOffset.UtcNow);
		if (rememberSecret)
		{
			_secretStore.Set(SecretReference(profile.Id), secret);
		}

		Write(settings => settings with
		{
			ServerProfiles = [.. settings.ServerProfiles.Where(item => item.Id != profile.Id), saved],
		});
		if (!rememberSecret)
		{
			_secretStore.Remove(SecretReference(profile.Id));
		}

		ProfilesChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Sets the profile's last verification time to now; an unknown id changes nothing.
	/// </summary>
	public void MarkVerified(string profileId)
	{
		if (!_settingsStore.Current.ServerProfiles.Any(profile => profile.Id == profileId))
		{
			return;
		}

		var verifiedAt = DateTimeOffset.UtcNow;
		Write(settings => settings with
		{
			ServerProfiles = [.. settings.ServerProfiles.Select(profile => profile.Id == profileId
				? profile with { LastVerifiedAt = verifiedAt }
				: profile)],
		});
		ProfilesChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Throws <see cref="ServerProfileInUseException"/> while a managed installation or the
	/// availability hub uses the profile.
	/// </summary>
	public void EnsureCanDelete(string profileId) => EnsureCanDelete(_settingsStore.Current, profileId);

	/// <summary>
	/// Removes the profile and its secret; a profile in use is refused like
	/// <see cref="EnsureCanDelete(string)"/>.
	/// </summary>
	public void Delete(string profileId)
	{
		EnsureCanDelete(profileId);
		try
		{
			_secretStore.Remove(SecretReference(profileId));
		}
		catch (SecretStoreException exception)
		{
			throw new ServerProfilePersistenceException("The server profile secret could not be removed.", exception);
		}

		Write(settings => settings with
		{
			ServerProfiles = [.. settings.ServerProfiles.Where(profile => profile.Id != profileId)],
		});
		ProfilesChanged?.Invoke(this, EventArgs.Empty);
	}

	private static void EnsureCanDelete(AppSettings settings, string profileId)
	{
		var installations = settings.ManagedInstallations
			.Where(installation => installation.ProfileId == profileId)
			.OrderBy(installation => installation.Domain, StringComparer.CurrentCultureIgnoreCase)
			.ThenBy(installation => installation.Endpoint, StringComparer.Ordinal)
			.ToArray();
		var hub = settings.AvailabilityHub is { } availabilityHub && availabilityHub.ProfileId == profileId
			? availabilityHub
			: null;
		if (installations.Length > 0 || hub is not null)
		{
			throw new ServerProfileInUseException(installations, hub);
		}
	}

	private static string SecretReference(string profileId)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(profileId);
		return "server-profile:" + profileId;
	}

	private void Write(Func<AppSettings, AppSettings> update)
	{
		if (!_settingsStore.Update(update))
		{
			throw new ServerProfilePersistenceException("The server profiles could not be saved.");
		}
	}
}
