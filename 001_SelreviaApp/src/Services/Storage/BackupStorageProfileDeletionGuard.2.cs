namespace Selrevia.App.Services.Storage;

public sealed class BackupStorageProfileInUseException : Exception
{
    internal BackupStorageProfileInUseException(IReadOnlyList<ManagedInstallation> installations)
        : base("The backup storage profile is used by managed installations.")
    {
        Installations = installations;
    }

    public IReadOnlyList<ManagedInstallation> Installations { get; }
}

internal static class BackupStorageProfileDeletionGuard
{
    /// <summary>
    /// Throws when any managed installation still points at the profile, so deleting it cannot
    /// leave dangling references.
    /// </summary>
    internal static void EnsureCanDelete(AppSettings settings, string profileId)
    {
        // Sorted by domain ignoring case, then by endpoint ordinally, so the listed installations
        // keep a stable order.
        ManagedInstallation[] usedBy = [.. settings.ManagedInstallations
            .Where(installation => installation.BackupProfileId == profileId)
            .OrderBy(installation => installation.Domain, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(installation => installation.Endpoint, StringComparer.Ordinal)];
        if (usedBy.Length > 0)
        {
            throw new BackupStorageProfileInUseException(usedBy);
        }
    }
}
