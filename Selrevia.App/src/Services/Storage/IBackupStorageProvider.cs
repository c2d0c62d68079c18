using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Storage;

/// <summary>
/// Provides the profiles of one backup storage type.
/// </summary>
public interface IBackupStorageProvider
{
    /// <summary>Gets the storage type identifier.</summary>
    string StorageTypeId { get; }

    /// <summary>Raised when profiles change.</summary>
    event EventHandler? ProfilesChanged;

    /// <summary>Gets all profiles.</summary>
    IReadOnlyList<IBackupStorageProfile> GetAll();

    /// <summary>Determines whether the repository belongs to the profile.</summary>
    bool RepositoryMatches(BackupRepository repository, IBackupStorageProfile profile);

    /// <summary>Tries to create a storage selection from the profile.</summary>
    bool TryCreateSelection(IBackupStorageProfile profile, out BackupStorageSelection selection);
}
