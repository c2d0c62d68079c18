using Selrevia.App.Services.Security;

namespace Selrevia.App.Services.Storage;

/// <summary>
/// Keeps S3 storage profiles without their credentials in the application settings, and the
/// credentials in the secret store as one JSON value under "s3-storage-profile:&lt;profile id&gt;".
/// </summary>
internal sealed class S3StorageProfilePersistenceService(IAppSettingsStore settingsStore, ISecretStore secretStore) : IS3StorageProfileService
{
	private readonly IAppSettingsStore _settingsStore = settingsStore;
	private readonly ISecretStore _secretStore = secretStore;

	/// <inheritdoc />
	public event EventHandler? ProfilesChanged;

	/// <summary>Gets the profiles ordered by name.</summary>
	public IReadOnlyList<S3StorageProfileInfo> GetAll() =>
		_settingsStore.Current.S3StorageProfiles
			.OrderBy(profile => profile.Name, StringComparer.CurrentCultureIgnoreCase)
			.ThenBy(profile => profile.Id, StringComparer.Ordinal)
			.ToArray();

	/// <summary>
	/// Reads the stored credentials; a failing secret store is a <see cref="SecretStoreException"/>.
	/// </summary>
	public bool TryGetCredentials(string profileId, out S3StorageCredentials credentials) =>
		SecretJson.TryRead(_secretStore, SecretReference(profileId), out credentials);

	/// <summary>
	/// Adds the profile or replaces the one with the same id, with its credentials. A failing secret
	/// store is a <see cref="SecretStoreException"/>, a settings file that cannot be written a
	/// <see cref="S3StorageProfilePersistenceException"/>.
	/// </summary>
	public void Save(S3StorageProfileInput profile, S3StorageCredentials credentials)
	{
		ArgumentNullException.ThrowIfNull(profile);
		ArgumentNullException.ThrowIfNull(credentials);
		ArgumentException.ThrowIfNullOrWhiteSpace(profile.Id);
		var saved = new S3StorageProfileInfo(
			profile.Id,
			profile.Name,
			profile.Endpoint,
			profile.Bucket,
			profile.Region,
			profile.Provider,
			HasSavedCredentials: true,
			UpdatedAt: DateTimeOffset.UtcNow);
		_secretStore.Set(SecretReference(profile.Id), SecretJson.Serialize(credentials));

		Write(settings => settings with
		{
			S3StorageProfiles = [.. settings.S3StorageProfiles.Where(item => item.Id != profile.Id), saved],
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
			throw new S3StorageProfilePersistenceException("The S3 storage credentials could not be removed.", exception);
		}

		Write(settings => settings with
		{
			S3StorageProfiles = [.. settings.S3StorageProfiles.Where(profile => profile.Id != profileId)],
		});
		ProfilesChanged?.Invoke(this, EventArgs.Empty);
	}

	private static string SecretReference(string profileId)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(profileId);
		return "s3-storage-profile:" + profileId;
	}

	private void Write(Func<AppSettings, AppSettings> update)
	{
		if (!_settingsStore.Update(update))
		{
			throw new S3StorageProfilePersistenceException("The S3 storage profiles could not be saved.");
		}
	}
}
