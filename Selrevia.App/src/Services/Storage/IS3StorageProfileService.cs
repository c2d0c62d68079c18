using Selrevia.App.Services.Security;

namespace Selrevia.App.Services.Storage;

/// <summary>
/// Manages S3 storage profiles.
/// </summary>
public interface IS3StorageProfileService : IBackupStorageProfileService<S3StorageProfileInfo>
{
    /// <summary>Tries to get the credentials of a profile.</summary>
    bool TryGetCredentials(string profileId, out S3StorageCredentials credentials);

    /// <summary>Saves a profile and its credentials.</summary>
    void Save(S3StorageProfileInput profile, S3StorageCredentials credentials);
}
