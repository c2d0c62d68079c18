namespace Selrevia.App.Services.Storage;

/// <summary>
/// A stored backup storage profile.
/// </summary>
public interface IBackupStorageProfile
{
    /// <summary>Gets the profile identifier.</summary>
    string Id { get; }

    /// <summary>Gets the profile name.</summary>
    string Name { get; }

    /// <summary>Gets the storage type identifier.</summary>
    string StorageTypeId { get; }

    /// <summary>Gets the repository location.</summary>
    string Repository { get; }
}
