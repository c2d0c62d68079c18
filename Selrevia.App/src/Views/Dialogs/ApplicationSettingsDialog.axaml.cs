/*
 * Code-behind that only loads the settings dialog's paired AXAML layout.
 */
using Avalonia.Controls;

namespace Selrevia.App.Views.Dialogs;

public partial class ApplicationSettingsDialog : UserControl
{
	public ApplicationSettingsDialog()
	{
		InitializeComponent();
	}
}
