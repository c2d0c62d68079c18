using Selrevia.App.Services.Dialogs;

namespace Selrevia.App.ViewModels.Dialogs;

/// <summary>
/// View model for choosing a server profile; each profile's button closes the dialog with that profile.
/// </summary>
/// <param name="Prompt">The title, message and profiles to choose from.</param>
/// <param name="ManageButtonText">Text of the button that opens the profile manager.</param>
/// <param name="CancelButtonText">Text of the cancel button.</param>
public sealed record ServerProfileSelectionDialogViewModel(
	ServerProfileSelectionPrompt Prompt,
	string ManageButtonText,
	string CancelButtonText)
{
	/// <summary>Gets the result of the profile manager button.</summary>
	public ServerProfileSelectionResult ManageResult { get; } = new(ServerProfileSelectionAction.ManageProfiles);

	/// <summary>Gets the result of cancelling.</summary>
	public ServerProfileSelectionResult CancelResult { get; } = new(ServerProfileSelectionAction.Cancelled);
}
