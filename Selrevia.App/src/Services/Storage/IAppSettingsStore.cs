namespace Selrevia.App.Services.Storage;

/// <summary>
/// Reads and updates the application settings.
/// </summary>
internal interface IAppSettingsStore
{
    /// <summary>Gets the current settings.</summary>
    AppSettings Current { get; }

    /// <summary>Applies an update to the settings.</summary>
    bool Update(Func<AppSettings, AppSettings> update);
}
