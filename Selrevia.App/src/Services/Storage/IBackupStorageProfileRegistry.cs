using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Storage;

/// <summary>
/// Finds backup storage profiles across all storage types.
/// </summary>
public interface IBackupStorageProfileRegistry
{
    /// <summary>Raised when profiles change.</summary>
    event EventHandler? ProfilesChanged;

    /// <summary>Gets all profiles.</summary>
    IReadOnlyList<IBackupStorageProfile> GetAll();

    /// <summary>Finds a profile by its identifier.</summary>
    IBackupStorageProfile? FindById(string profileId);

    /// <summary>Finds a profile matching the repository.</summary>
    IBackupStorageProfile? FindMatching(BackupRepository repository);

    /// <summary>Finds all profiles matching the repository.</summary>
    IReadOnlyList<IBackupStorageProfile> FindAllMatching(BackupRepository repository);

    /// <summary>Determines whether the repository belongs to the profile.</summary>
    bool RepositoryMatches(BackupRepository repository, IBackupStorageProfile profile);

    /// <summary>Tries to create a storage selection from the profile.</summary>
    bool TryCreateSelection(IBackupStorageProfile profile, out BackupStorageSelection selection);

    /// <summary>Tries to resolve a storage selection for the profile and repository.</summary>
    bool TryResolve(string profileId, BackupRepository repository, out BackupStorageSelection selection);
}
