namespace Selrevia.App.Services.Support;

/// <summary>
/// Gets application identity and project details without adding diagnostic or server information.
/// </summary>
public interface IAboutApplicationInfoProvider
{
    /// <summary>
    /// Creates displayable application identity details.
    /// </summary>
    /// <param name="applicationVersion">Installed application version.</param>
    AboutApplicationInfo Get(string applicationVersion);
}
