/*
 * Avalonia user control code-behind whose constructor only loads the paired markup layout.
 */
using Avalonia.Controls;

namespace Selrevia.App.Views.Dialogs;

public partial class ContextHelpDialog : UserControl
{
	public ContextHelpDialog()
	{
		InitializeComponent();
	}
}
