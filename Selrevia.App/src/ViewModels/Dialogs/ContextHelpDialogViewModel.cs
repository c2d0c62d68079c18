namespace Selrevia.App.ViewModels.Dialogs;

/// <summary>
/// View model for one help topic shown as markdown.
/// </summary>
/// <param name="Title">The topic title.</param>
/// <param name="Markdown">The topic text in markdown.</param>
/// <param name="CloseButtonText">The close button text.</param>
public sealed record ContextHelpDialogViewModel(
	string Title,
	string Markdown,
	string CloseButtonText);
