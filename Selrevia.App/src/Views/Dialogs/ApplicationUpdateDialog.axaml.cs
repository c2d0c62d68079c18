/*
 * Code-behind that only loads the update dialog's paired AXAML layout.
 */
using Avalonia.Controls;

namespace Selrevia.App.Views.Dialogs;

public partial class ApplicationUpdateDialog : UserControl
{
	public ApplicationUpdateDialog()
	{
		InitializeComponent();
	}
}
