using Selrevia.App.Services.Dialogs;

namespace Selrevia.App.ViewModels.Dialogs;

/// <summary>
/// View model for instance-start failure status.
/// </summary>
/// <param name="Prompt">The structured failure prompt.</param>
public sealed record InstanceStatusDialogViewModel(
	InstanceStatusPrompt Prompt)
{
	/// <summary>
	/// Gets the dialog title.
	/// </summary>
	public string Title => Prompt.Title;

	/// <summary>
	/// Gets the reason the instance could not become active.
	/// </summary>
	public string Status => Prompt.Status;

	/// <summary>
	/// Gets the explicit no-data diagnostic report.
	/// </summary>
	public string Report => Prompt.Report;

	/// <summary>
	/// Gets the diagnostic-log button text.
	/// </summary>
	public string DiagnosticLogButtonText => Prompt.DiagnosticLogButtonText;

	/// <summary>
	/// Gets the close button text.
	/// </summary>
	public string CloseButtonText => Prompt.CloseButtonText;

	/// <summary>
	/// Gets a value indicating whether a diagnostic log can be opened.
	/// </summary>
	public bool CanViewDiagnosticLog => Prompt.CanViewDiagnosticLog;

	/// <summary>
	/// Gets the dialog result returned by the diagnostic-log action.
	/// </summary>
	public InstanceStatusDialogResult DiagnosticLogResult => InstanceStatusDialogResult.DiagnosticLog;

	/// <summary>
	/// Gets the dialog result returned by close and dismissal.
	/// </summary>
	public InstanceStatusDialogResult CloseResult => InstanceStatusDialogResult.Closed;
}
