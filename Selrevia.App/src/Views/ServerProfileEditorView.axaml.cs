using Avalonia.Controls;

namespace Selrevia.App.Views;

/// <summary>
/// Embedded editor for one remote server's admin connection.
/// </summary>
public partial class ServerProfileEditorView : UserControl
{
	/// <summary>
	/// InitializeComponent loads the paired AXAML; bindings resolve against
	/// ServerProfileEditorViewModel.
	/// </summary>
	public ServerProfileEditorView() => InitializeComponent();
}
