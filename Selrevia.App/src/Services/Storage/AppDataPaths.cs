/*
 * Builds the application's data directory by joining the local application-data folder with a
 * subfolder named by the current environment profile. The settings file and the instance lock path
 * both sit inside that directory.
 */
namespace Selrevia.App.Services.Storage;

/// <summary>
/// Single authority for application-owned filesystem roots.
/// </summary>
internal static class AppDataPaths
{
    internal static string GetApplicationDataDirectory(
        Selrevia.App.Services.Lifetime.ApplicationEnvironmentProfile environment,
        string localApplicationData)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentException.ThrowIfNullOrWhiteSpace(localApplicationData);

        return Path.Combine(localApplicationData, environment.DataDirectoryName);
    }

    /// <summary>
    /// This is computed once, when the type initializes. If the special folder comes back empty or
    /// whitespace, the helper's argument check throws and the type fails to initialize.
    /// </summary>
    public static readonly string ApplicationDataDirectory = GetApplicationDataDirectory(
        Selrevia.App.Services.Lifetime.ApplicationEnvironmentProfile.Current,
        Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData));

    public static string Settings => Path.Combine(ApplicationDataDirectory, "settings.json");

    public static string InstanceLock => Path.Combine(ApplicationDataDirectory, "instance.lock");
}
