namespace Selrevia.App.Services.Support;

/// <summary>
/// Opens external addresses.
/// </summary>
public interface IExternalUriLauncher
{
    /// <summary>Opens the address.</summary>
    Task<bool> OpenAsync(Uri uri);
}
