using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Storage;

/// <summary>
/// Finds backup storage profiles across the storage types, one <see cref="IBackupStorageProvider"/>
/// per type id of <see cref="BackupStorageTypeIds"/>.
/// </summary>
internal sealed class BackupStorageProfileRegistry : IBackupStorageProfileRegistry
{
	private readonly IReadOnlyList<IBackupStorageProvider> _providers;

	private BackupStorageProfileRegistry(IReadOnlyList<IBackupStorageProvider> providers)
	{
		_providers = providers;
		foreach (var provider in providers)
		{
			provider.ProfilesChanged += (_, _) => ProfilesChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <inheritdoc />
	public event EventHandler? ProfilesChanged;

	/// <summary>
	/// Builds the registry over the S3 and SFTP profile services.
	/// </summary>
	public static IBackupStorageProfileRegistry Create(
		IS3StorageProfileService s3Profiles,
		ISftpStorageProfileService sftpProfiles) =>
		new BackupStorageProfileRegistry([
			new S3BackupStorageProvider(s3Profiles),
			new SftpBackupStorageProvider(sftpProfiles),
		]);

	/// <inheritdoc />
	public IReadOnlyList<IBackupStorageProfile> GetAll() =>
		[.. _providers.SelectMany(provider => provider.GetAll())];

	/// <inheritdoc />
	public IBackupStorageProfile? FindById(string profileId) =>
		GetAll().FirstOrDefault(profile => profile.Id == profileId);

	/// <inheritdoc />
	public IBackupStorageProfile? FindMatching(BackupRepository repository) =>
		FindAllMatching(repository).FirstOrDefault();

	/// <inheritdoc />
	public IReadOnlyList<IBackupStorageProfile> FindAllMatching(BackupRepository repository)
	{
		ArgumentNullException.ThrowIfNull(repository);
		return [.. GetAll().Where(profile => RepositoryMatches(repository, profile))];
	}

	/// <inheritdoc />
	public bool RepositoryMatches(BackupRepository repository, IBackupStorageProfile profile) =>
		ProviderFor(profile) is { } provider && provider.RepositoryMatches(repository, profile);

	/// <summary>
	/// Builds the selection from the profile and its stored credentials; false when the
	/// credentials are not in the secret store.
	/// </summary>
	public bool TryCreateSelection(IBackupStorageProfile profile, out BackupStorageSelection selection)
	{
		if (ProviderFor(profile) is { } provider)
		{
			return provider.TryCreateSelection(profile, out selection);
		}

		selection = null!;
		return false;
	}

	/// <summary>
	/// Resolves the profile with the id when it points at <paramref name="repository"/> and its
	/// credentials are stored.
	/// </summary>
	public bool TryResolve(string profileId, BackupRepository repository, out BackupStorageSelection selection)
	{
		if (FindById(profileId) is { } profile && RepositoryMatches(repository, profile))
		{
			return TryCreateSelection(profile, out selection);
		}

		selection = null!;
		return false;
	}

	private IBackupStorageProvider? ProviderFor(IBackupStorageProfile profile)
	{
		ArgumentNullException.ThrowIfNull(profile);
		return _providers.FirstOrDefault(provider => provider.StorageTypeId == profile.StorageTypeId);
	}
}
