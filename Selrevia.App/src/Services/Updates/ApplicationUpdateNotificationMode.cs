namespace Selrevia.App.Services.Updates;

/// <summary>
/// Surface used when a preview version is detected automatically.
/// </summary>
public enum ApplicationUpdateNotificationMode
{
    /// <summary>
    /// Opens the update dialog immediately.
    /// </summary>
    Dialog,

    /// <summary>
    /// Shows unobtrusive update information in the status bar.
    /// </summary>
    StatusBarIcon,
}
