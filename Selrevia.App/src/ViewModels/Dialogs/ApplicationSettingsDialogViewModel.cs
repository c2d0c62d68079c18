/*
 * Builds the settings dialog's choice lists from the theme and update-notification enums and from
 * the localization service's supported cultures, then preselects the values the prompt carries.
 * The lists must exist before those selections are picked from them. Each option pairs a value
 * with its localized label. Result turns the current selections and the two switches back into an
 * ApplicationSettingsPrompt.
 */
#pragma warning disable SA1402
#pragma warning disable SA1649

using Selrevia.App.Services.Dialogs;
using Selrevia.App.Services.Localization;
using Selrevia.App.Services.Theme;
using Selrevia.App.Services.Updates;

namespace Selrevia.App.ViewModels.Dialogs;

/// <summary>One choice of a settings list; the list shows its label.</summary>
public sealed record SettingsOption<T>(T Value, string Label)
{
	/// <summary>
	/// Returning Label makes a list that shows the option as text display the label rather than the
	/// record's default text of member names and values.
	/// </summary>
	public override string ToString() => Label;
}

/// <summary>
/// Edits the application settings; the dialog closes with this view model and <see cref="Result"/> holds the
/// chosen values.
/// </summary>
public sealed class ApplicationSettingsDialogViewModel
{
	private readonly ILocalizationService _localization;

	public ApplicationSettingsDialogViewModel(ApplicationSettingsPrompt prompt, ILocalizationService localization)
	{
		_localization = localization;
		// There is one option per enum value, labelled by the key "SettingsTheme" followed by the
		// value's name.
		Themes = [.. Enum.GetValues<AppTheme>().Select(theme => new SettingsOption<AppTheme>(theme, localization["SettingsTheme" + theme]))];
		// The empty-string culture comes first and stands for the system language. The supported
		// cultures follow, labelled with their native names.
		Cultures =
		[
			new(string.Empty, localization["SettingsLanguageSystem"]),
			.. localization.SupportedCultures.Select(culture => new SettingsOption<string>(culture.Name, culture.NativeName)),
		];
		NotificationModes =
		[
			.. Enum.GetValues<ApplicationUpdateNotificationMode>().Select(mode =>
				new SettingsOption<ApplicationUpdateNotificationMode>(mode, localization["SettingsUpdateNotification" + mode])),
		];
		// First throws when no option matches, so prompt.Theme and prompt.UpdateNotificationMode
		// must be defined enum values. The culture instead falls back to the system entry at index
		// 0 when the saved culture is not among the supported ones.
		SelectedTheme = Themes.First(option => option.Value == prompt.Theme);
		SelectedCulture = Cultures.FirstOrDefault(option => option.Value == prompt.Culture) ?? Cultures[0];
		SelectedNotificationMode = NotificationModes.First(option => option.Value == prompt.UpdateNotificationMode);
		CheckForUpdatesOnStartup = prompt.CheckForUpdatesOnStartup;
		ConfirmApplicationExit = prompt.ConfirmApplicationExit;
	}

	public string Title => _localization["SettingsTitle"];

	public string ThemeLabel => _localization["SettingsTheme"];

	public string LanguageLabel => _localization["SettingsLanguage"];

	public string CheckForUpdatesLabel => _localization["SettingsCheckForUpdatesOnStartup"];

	public string ConfirmExitLabel => _localization["SettingsConfirmApplicationExit"];

	public string NotificationModeLabel => _localization["SettingsUpdateNotification"];

	public string SaveButtonText => _localization["CommonApply"];

	public string CancelButtonText => _localization["CommonCancel"];

	public IReadOnlyList<SettingsOption<AppTheme>> Themes { get; }

	public IReadOnlyList<SettingsOption<string>> Cultures { get; }

	public IReadOnlyList<SettingsOption<ApplicationUpdateNotificationMode>> NotificationModes { get; }

	public SettingsOption<AppTheme> SelectedTheme { get; set; }

	public SettingsOption<string> SelectedCulture { get; set; }

	public SettingsOption<ApplicationUpdateNotificationMode> SelectedNotificationMode { get; set; }

	public bool CheckForUpdatesOnStartup { get; set; }

	public bool ConfirmApplicationExit { get; set; }

	/// <summary>Gets the settings as chosen now.</summary>
	public ApplicationSettingsPrompt Result => new(
		SelectedTheme.Value,
		SelectedCulture.Value,
		CheckForUpdatesOnStartup,
		ConfirmApplicationExit,
		SelectedNotificationMode.Value);
}
