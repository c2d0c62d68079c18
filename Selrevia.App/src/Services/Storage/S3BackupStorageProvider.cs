/*
 * Adapts the S3 storage profile service to the common backup storage provider contract that the
 * registry queries by storage type. Profiles are matched to an S3 repository by their normalized
 * endpoint, bucket and region, and a selection is built only when the profile's credentials can be
 * read.
 */
using Selrevia.App.Services.Ssh;
using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Storage;

/// <summary>
/// The S3 storage profiles as a backup storage provider.
/// </summary>
internal sealed class S3BackupStorageProvider(IS3StorageProfileService profiles) : IBackupStorageProvider
{
	private readonly IS3StorageProfileService _profiles = profiles;

	/// <inheritdoc />
	public string StorageTypeId => BackupStorageTypeIds.S3;

	/// <inheritdoc />
	public event EventHandler? ProfilesChanged
	{
		// Handlers are attached to the profile service itself, so the sender they receive is that
		// service, not this provider.
		add => _profiles.ProfilesChanged += value;
		remove => _profiles.ProfilesChanged -= value;
	}

	/// <inheritdoc />
	public IReadOnlyList<IBackupStorageProfile> GetAll() => _profiles.GetAll();

	/// <summary>
	/// Same endpoint (ignoring surrounding spaces, trailing slashes and case), bucket and region.
	/// </summary>
	public bool RepositoryMatches(BackupRepository repository, IBackupStorageProfile profile) =>
		repository is S3BackupRepository s3
		&& profile is S3StorageProfileInfo info
		&& string.Equals(NormalizeEndpoint(s3.EndpointValue), NormalizeEndpoint(info.Endpoint), StringComparison.OrdinalIgnoreCase)
		&& string.Equals(s3.BucketValue.Trim(), info.Bucket.Trim(), StringComparison.Ordinal)
		&& string.Equals(s3.RegionValue.Trim(), info.Region.Trim(), StringComparison.Ordinal);

	/// <inheritdoc />
	public bool TryCreateSelection(IBackupStorageProfile profile, out BackupStorageSelection selection)
	{
		// Non-S3 profiles and profiles without readable credentials both return false.
		if (profile is S3StorageProfileInfo info && _profiles.TryGetCredentials(info.Id, out var credentials))
		{
			selection = new BackupStorageSelection(
				info,
				new S3BackupRepository(NormalizeEndpoint(info.Endpoint), info.Bucket, info.Region),
				new BackupSecrets(credentials.AccessKeyId, credentials.SecretAccessKey, credentials.RepositoryPassword));
			return true;
		}

		selection = null!;
		return false;
	}

	/// <summary>
	/// Example: an endpoint with a leading space and two trailing slashes becomes the bare
	/// endpoint. Case is left as it is and is ignored only when comparing.
	/// </summary>
	private static string NormalizeEndpoint(string endpoint) => endpoint.Trim().TrimEnd('/');
}
