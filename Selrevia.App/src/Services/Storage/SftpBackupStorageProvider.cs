/*
 * Adapts the SFTP storage profile service to the backup storage provider contract. Listing and
 * change events pass straight through to that service. Matching and selection translate between
 * saved profiles and SFTP backup repositories: RepositoryMatches compares a repository with a
 * profile field by field after trimming host and path, and TryCreateSelection turns a profile and
 * its stored credentials into the repository and secrets an operation needs.
 */
using Selrevia.App.Services.Ssh;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Storage;

/// <summary>
/// The SFTP storage profiles as a backup storage provider.
/// </summary>
internal sealed class SftpBackupStorageProvider(ISftpStorageProfileService profiles) : IBackupStorageProvider
{
	private readonly ISftpStorageProfileService _profiles = profiles;

	/// <inheritdoc />
	public string StorageTypeId => BackupStorageTypeIds.Sftp;

	/// <inheritdoc />
	public event EventHandler? ProfilesChanged
	{
		// Handlers are attached to the profile service's own event, so they are raised by its
		// saves and deletes, not by this class.
		add => _profiles.ProfilesChanged += value;
		remove => _profiles.ProfilesChanged -= value;
	}

	/// <inheritdoc />
	public IReadOnlyList<IBackupStorageProfile> GetAll() => _profiles.GetAll();

	/// <summary>
	/// Same server profile kind, host (ignoring case), port, user, folder and network mode; when
	/// both sides pin a host key, the keys must be the same too.
	/// </summary>
	public bool RepositoryMatches(BackupRepository repository, IBackupStorageProfile profile) =>
		repository is SftpBackupRepository sftp
		&& profile is SftpStorageProfileInfo info
		&& string.Equals(sftp.Profile, info.Profile, StringComparison.Ordinal)
		&& string.Equals(sftp.Host.Trim(), info.Host.Trim(), StringComparison.OrdinalIgnoreCase)
		&& sftp.Port == info.Port
		&& string.Equals(sftp.User, info.User, StringComparison.Ordinal)
		&& string.Equals(NormalizePath(sftp.Path), NormalizePath(info.Path), StringComparison.Ordinal)
		&& string.Equals(sftp.NetworkMode, info.NetworkMode, StringComparison.Ordinal)
		&& HostKeysAgree(sftp, info);

	/// <inheritdoc />
	public bool TryCreateSelection(IBackupStorageProfile profile, out BackupStorageSelection selection)
	{
		// A profile of another kind, or one whose credentials cannot be found in the secret store,
		// gives false.
		if (profile is SftpStorageProfileInfo info && _profiles.TryGetCredentials(info.Id, out var credentials))
		{
			selection = new BackupStorageSelection(
				info,
				new SftpBackupRepository(
					info.Profile,
					info.Host,
					info.Port,
					info.User,
					info.Path,
					info.NetworkMode,
					info.HostKeyAlgorithm,
					info.AcceptedHostFingerprint),
				new BackupSecrets(null, null, credentials.RepositoryPassword, credentials.SftpPassword));
			return true;
		}

		// The selection is null only when false is returned, so callers must check the result
		// before using it.
		selection = null!;
		return false;
	}

	/// <summary>
	/// A pinned key narrows the match only when both sides carry a fingerprint; a repository
	/// without one matches a pinned profile.
	/// </summary>
	private static bool HostKeysAgree(SftpBackupRepository repository, SftpStorageProfileInfo profile) =>
		string.IsNullOrWhiteSpace(repository.AcceptedHostFingerprint)
		|| string.IsNullOrWhiteSpace(profile.AcceptedHostFingerprint)
		|| (string.Equals(repository.HostKeyAlgorithm, profile.HostKeyAlgorithm, StringComparison.Ordinal)
			&& string.Equals(repository.AcceptedHostFingerprint, profile.AcceptedHostFingerprint, StringComparison.Ordinal));

	private static string NormalizePath(string path)
	{
		var trimmed = path.Trim();
		// Trailing slashes are cut except on a one-character path, so "/backups/" equals
		// "/backups" and "/" stays "/".
		return trimmed.Length > 1 ? trimmed.TrimEnd('/') : trimmed;
	}
}
