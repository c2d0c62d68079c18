namespace Selrevia.App.Services.Support;

/// <summary>
/// Opens the product website.
/// </summary>
public interface IWebsiteLauncher
{
    /// <summary>Gets whether a website is configured.</summary>
    bool IsConfigured { get; }

    /// <summary>Opens the website.</summary>
    Task<bool> OpenAsync();
}
