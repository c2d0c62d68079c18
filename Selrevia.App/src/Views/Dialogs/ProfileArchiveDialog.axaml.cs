/*
 * Code-behind that only loads the paired AXAML of this dialog.
 */
using Avalonia.Controls;

namespace Selrevia.App.Views.Dialogs;

public partial class ProfileArchiveDialog : UserControl
{
	public ProfileArchiveDialog()
	{
		InitializeComponent();
	}
}
