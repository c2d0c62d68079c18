namespace Selrevia.App.ViewModels.Dialogs;

/// <summary>
/// Modal dialog that presents a diagnostic notification and completion action.
/// </summary>
/// <param name="Title">The dialog title.</param>
/// <param name="Message">The notification message.</param>
/// <param name="CloseButtonText">The completion button text.</param>
/// <param name="HighlightedMessage">Optional highlighted message.</param>
public sealed record NotificationDialogViewModel(
	string Title,
	string Message,
	string CloseButtonText,
	string? HighlightedMessage = null,
	bool IsCompact = false)
{
	/// <summary>
	/// Gets the preferred dialog width for the notification content.
	/// </summary>
	public double DialogWidth => IsCompact ? 520 : 680;

	/// <summary>
	/// Gets the maximum dialog width for the notification content.
	/// </summary>
	public double DialogMaxWidth => IsCompact ? 620 : 780;

	/// <summary>
	/// Gets a value indicating whether an optional message should be displayed.
	/// </summary>
	public bool HasHighlightedMessage => !string.IsNullOrWhiteSpace(HighlightedMessage);
}
