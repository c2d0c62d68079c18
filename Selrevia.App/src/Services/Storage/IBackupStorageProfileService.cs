namespace Selrevia.App.Services.Storage;

/// <summary>
/// Manages the profiles of one backup storage type.
/// </summary>
/// <typeparam name="TProfile">The profile type.</typeparam>
public interface IBackupStorageProfileService<out TProfile>
    where TProfile : IBackupStorageProfile
{
    /// <summary>Raised when profiles change.</summary>
    event EventHandler? ProfilesChanged;

    /// <summary>Gets all profiles.</summary>
    IReadOnlyList<TProfile> GetAll();

    /// <summary>Ensures that the profile can be deleted.</summary>
    void EnsureCanDelete(string profileId);

    /// <summary>Deletes the profile.</summary>
    void Delete(string profileId);
}
