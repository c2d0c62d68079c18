namespace Selrevia.App.Services.Theme;

/// <summary>
/// The visual theme selection.
/// </summary>
public enum AppTheme
{
    /// <summary>
    /// Follows the computer's current theme preference.
    /// </summary>
    System,

    /// <summary>
    /// Always uses the light theme.
    /// </summary>
    Light,

    /// <summary>
    /// Always uses the dark theme.
    /// </summary>
    Dark,
}

/// <summary>
/// Manages the application theme selection and system theme synchronisation.
/// Handles Avalonia theme loading.
/// CA1040 suppressed: serves as the central DI contract for theme management.
/// </summary>
#pragma warning disable CA1040
public interface IThemeService
#pragma warning restore CA1040
{
    /// <summary>
    /// Gets the currently selected theme.
    /// </summary>
    AppTheme CurrentTheme { get; }

    /// <summary>
    /// Sets the application theme and persists the selection immediately.
    /// </summary>
    /// <param name="theme">The chosen theme selection.</param>
    void SetTheme(AppTheme theme);

    /// <summary>
    /// Raised when the selected or effective theme changes so bound surfaces can refresh source-generated
    /// resources without rebuilding the full application view.
    /// </summary>
    event EventHandler ThemeChanged;
}
