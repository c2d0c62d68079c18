using Avalonia.Controls;

namespace Selrevia.App.Views.Dialogs;

/// <summary>
/// Hosts a module's own settings editor with the apply, cancel and running controls of a
/// ManagedContainerModuleSettingsDialogViewModel.
/// </summary>
public partial class ManagedContainerModuleSettingsDialog : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="ManagedContainerModuleSettingsDialog"/> class.
	/// </summary>
	/// <param name="editor">The module's settings editor, already bound to its view model.</param>
	public ManagedContainerModuleSettingsDialog(Control editor)
	{
		InitializeComponent();
		EditorHost.Content = editor;
	}
}
