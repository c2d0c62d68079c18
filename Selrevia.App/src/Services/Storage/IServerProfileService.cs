namespace Selrevia.App.Services.Storage;

/// <summary>
/// Manages stored server profiles.
/// </summary>
public interface IServerProfileService
{
    /// <summary>Raised when profiles change.</summary>
    event EventHandler? ProfilesChanged;

    /// <summary>Gets all profiles.</summary>
    IReadOnlyList<ServerProfileInfo> GetAll();

    /// <summary>Tries to get the stored secret of a profile.</summary>
    bool TryGetSecret(string profileId, out string secret);

    /// <summary>Saves a verified profile.</summary>
    void Save(VerifiedServerProfile profile, string secret, bool rememberSecret);

    /// <summary>Marks a profile as verified.</summary>
    void MarkVerified(string profileId);

    /// <summary>Ensures that the profile can be deleted.</summary>
    void EnsureCanDelete(string profileId);

    /// <summary>Deletes the profile.</summary>
    void Delete(string profileId);
}
