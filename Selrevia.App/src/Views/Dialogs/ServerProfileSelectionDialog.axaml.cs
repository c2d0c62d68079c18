/*
 * Code-behind that only loads the paired AXAML of this dialog.
 */
using Avalonia.Controls;

namespace Selrevia.App.Views.Dialogs;

public partial class ServerProfileSelectionDialog : UserControl
{
	public ServerProfileSelectionDialog()
	{
		InitializeComponent();
	}
}
