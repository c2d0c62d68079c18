namespace Selrevia.App.ViewModels.Dialogs;

/// <summary>
/// View model for a yes-or-no confirmation.
/// </summary>
/// <param name="Title">The dialog title.</param>
/// <param name="Message">The question to confirm.</param>
/// <param name="ConfirmButtonText">Confirmation action text.</param>
/// <param name="CancelButtonText">Rejection action text.</param>
public sealed record ConfirmationDialogViewModel(
	string Title,
	string Message,
	string ConfirmButtonText,
	string CancelButtonText)
{
	/// <summary>
	/// Gets the dialog result returned by the confirmation action.
	/// </summary>
	public bool ConfirmResult => true;

	/// <summary>
	/// Gets the dialog result returned by rejection.
	/// </summary>
	public bool CancelResult => false;
}
