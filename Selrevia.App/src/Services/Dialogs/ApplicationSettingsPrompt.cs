using Selrevia.App.Services.Theme;
using Selrevia.App.Services.Updates;

namespace Selrevia.App.Services.Dialogs;

/// <summary>
/// Contains editable application settings shown in a dialog.
/// </summary>
/// <param name="Theme">The selected application theme.</param>
/// <param name="Culture">The selected culture identifier.</param>
/// <param name="CheckForUpdatesOnStartup">Whether application updates should be checked when the application starts.</param>
/// <param name="ConfirmApplicationExit">Whether the user should be asked to confirm before the application exits.</param>
/// <param name="UpdateNotificationMode">How the application should notify the user about available updates.</param>
public sealed record ApplicationSettingsPrompt(
	AppTheme Theme,
	string Culture,
	bool CheckForUpdatesOnStartup,
	bool ConfirmApplicationExit,
	ApplicationUpdateNotificationMode UpdateNotificationMode = ApplicationUpdateNotificationMode.Dialog);
