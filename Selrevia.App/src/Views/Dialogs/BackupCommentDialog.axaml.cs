/*
 * Code-behind that only loads the backup comment dialog's AXAML layout.
 */
using Avalonia.Controls;

namespace Selrevia.App.Views.Dialogs;

public partial class BackupCommentDialog : UserControl
{
	public BackupCommentDialog()
	{
		InitializeComponent();
	}
}
