namespace Selrevia.App.ViewModels.Dialogs;

/// <summary>
/// View model for a read-only diagnostic log.
/// </summary>
/// <param name="Title">The dialog title.</param>
/// <param name="Log">The log text.</param>
/// <param name="CloseButtonText">The close button text.</param>
public sealed record DiagnosticLogDialogViewModel(
	string Title,
	string Log,
	string CloseButtonText);
