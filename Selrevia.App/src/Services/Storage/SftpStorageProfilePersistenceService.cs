using Selrevia.App.Services.Security;

namespace Selrevia.App.Services.Storage;

/// <summary>
/// Keeps SFTP storage profiles without their credentials in the application settings, and the
/// credentials in the secret store as one JSON value under "sftp-storage-profile:&lt;profile id&gt;".
/// </summary>
internal sealed class SftpStorageProfilePersistenceService(IAppSettingsStore settingsStore, ISecretStore secretStore) : ISftpStorageProfileService
{
	private readonly IAppSettingsStore _settingsStore = settingsStore;
	private readonly ISecretStore _secretStore = secretStore;

	/// <inheritdoc />
	public event EventHandler? ProfilesChanged;

	/// <summary>Gets the profiles ordered by name.</summary>
	public IReadOnlyList<SftpStorageProfileInfo> GetAll() =>
		_settingsStore.Current.SftpStorageProfiles
			.OrderBy(profile => profile.Name, StringComparer.CurrentCultureIgnoreCase)
			.ThenBy(profile => profile.Id, StringComparer.Ordinal)
			.ToArray();

	/// <summary>
	/// Reads the stored credentials; a failing secret store is a <see cref="SecretStoreException"/>.
	/// </summary>
	public bool TryGetCredentials(string profileId, out SftpStorageCredentials credentials) =>
		SecretJson.TryRead(_secretStore, SecretReference(profileId), out credentials);

	/// <summary>
	/// Adds the profile or replaces the one with the same id, with its credentials. A failing secret
	/// store is a <see cref="SecretStoreException"/>, a settings file that cannot be written a
	/// <see cref="SftpStorageProfilePersistenceException"/>.
	/// </summary>
	public void Save(SftpStorageProfileInput profile, SftpStorageCredentials credentials)
	{
		ArgumentNullException.ThrowIfNull(profile);
		ArgumentNullException.ThrowIfNull(credentials);
		ArgumentException.ThrowIfNullOrWhiteSpace(profile.Id);
		var saved = new SftpStorageProfileInfo(
			profile.Id,
			profile.Name,
			profile.Profile,
			profile.Host,
			profile.Port,
			profile.User,
			profile.Path,
			profile.NetworkMode,
			profile.HostKeyAlgorithm,
			profile.AcceptedHostFingerprint,
			HasSavedCredentials: true,
			UpdatedAt: DateTimeOffset.UtcNow);
		_secretStore.Set(SecretReference(profile.Id), SecretJson.Serialize(credentials));

		Write(settings => settings with
		{
			SftpStorageProfiles = [.. settings.SftpStorageProfiles.Where(item => item.Id != profile.Id), saved],
		});
		ProfilesChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Pins the server's host key for the profile; an unknown id changes nothing.
	/// </summary>
	public void AcceptHostKey(string profileId, string algorithm, string fingerprint)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(algorithm);
		ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
		if (!_settingsStore.Current.SftpStorageProfiles.Any(profile => profile.Id == profileId))
		{
			return;
		}

		var updatedAt = DateTimeOffset.UtcNow;
		Write(settings => settings with
		{
			SftpStorageProfiles = [.. settings.SftpStorageProfiles.Select(profile => profile.Id == profileId
				? profile with { HostKeyAlgorithm = algorithm, AcceptedHostFingerprint = fingerprint, UpdatedAt = updatedAt }
				: profile)],
		});
		ProfilesChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Throws <see cref="BackupStorageProfileInUseException"/> while a managed installation backs
	/// up to the profile.
	/// </summary>
	public void EnsureCanDelete(string profileId) =>
		BackupStorageProfileDeletionGuard.EnsureCanDelete(_settingsStore.Current, profileId);

	/// <summary>
	/// Removes the profile and its credentials; a profile in use is refused like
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
			throw new SftpStorageProfilePersistenceException("The SFTP storage credentials could not be removed.", exception);
		}

		Write(settings => settings with
		{
			SftpStorageProfiles = [.. settings.SftpStorageProfiles.Where(profile => profile.Id != profileId)],
		});
		ProfilesChanged?.Invoke(this, EventArgs.Empty);
	}

	private static string SecretReference(string profileId)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(profileId);
		return "sftp-storage-profile:" + profileId;
	}

	private void Write(Func<AppSettings, AppSettings> update)
	{
		if (!_settingsStore.Update(update))
		{
			throw new SftpStorageProfilePersistenceException("The SFTP storage profiles could not be saved.");
		}
	}
}
