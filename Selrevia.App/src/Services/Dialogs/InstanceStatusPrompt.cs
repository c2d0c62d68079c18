/*
 * Holds the title, status, report, button labels and log-availability flag for an instance status
 * dialog.
 */
using Selrevia.App.ViewModels;

namespace Selrevia.App.Services.Dialogs;

public sealed record InstanceStatusPrompt(
	string Title,
	string Status,
	string Report,
	string DiagnosticLogButtonText,
	string CloseButtonText,
	bool CanViewDiagnosticLog);
