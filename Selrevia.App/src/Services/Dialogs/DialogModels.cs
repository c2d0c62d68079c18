#pragma warning disable SA1402
#pragma warning disable SA1649

namespace Selrevia.App.Services.Dialogs;

/// <summary>How the about dialog was left.</summary>
public enum AboutDialogResult
{
	Closed,
	Website,
	HelpCenter,
	Feedback,
}

/// <summary>How the instance status dialog was left.</summary>
public enum InstanceStatusDialogResult
{
	Closed,
	DiagnosticLog,
}

/// <summary>What the user chose in the server profile selection dialog.</summary>
public enum ServerProfileSelectionAction
{
	Selected,
	ManageProfiles,
	Cancelled,
}

/// <summary>One line of the about dialog's system information.</summary>
public sealed record AboutInformationItem(string Label, string Value);

/// <summary>
/// A confirmation that only goes ahead once the user has typed ExpectedText exactly.
/// </summary>
public sealed record TypedConfirmationPrompt(
	string Title,
	string Message,
	string ExpectedText,
	string ConfirmButtonText,
	string CancelButtonText);

/// <summary>
/// Creates the settings editor of one module.
/// </summary>
public interface IManagedContainerModuleSettingsEditorFactory
{
	string ModuleId { get; }

	ManagedContainerModuleSettingsEditorSession Create(ManagedContainerModuleSettingsPrompt prompt);
}

/// <summary>
/// Finds the settings editor of a module.
/// </summary>
public interface IManagedContainerModuleSettingsEditorRegistry
{
	bool HasEditor(string moduleId);

	ManagedContainerModuleSettingsEditorSession Create(ManagedContainerModuleSettingsPrompt prompt);
}
