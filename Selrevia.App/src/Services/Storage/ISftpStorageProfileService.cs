using Selrevia.App.Services.Security;

namespace Selrevia.App.Services.Storage;

/// <summary>
/// Manages SFTP storage profiles.
/// </summary>
public interface ISftpStorageProfileService : IBackupStorageProfileService<SftpStorageProfileInfo>
{
    /// <summary>Tries to get the credentials of a profile.</summary>
    bool TryGetCredentials(string profileId, out SftpStorageCredentials credentials);

    /// <summary>Saves a profile and its credentials.</summary>
    void Save(SftpStorageProfileInput profile, SftpStorageCredentials credentials);

    /// <summary>Stores the accepted host key of a profile.</summary>
    void AcceptHostKey(string profileId, string algorithm, string fingerprint);
}
