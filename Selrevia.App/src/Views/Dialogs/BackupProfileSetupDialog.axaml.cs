using Avalonia.Controls;

namespace Selrevia.App.Views.Dialogs;

/// <summary>
/// Asks for a new storage profile's name and credentials; bound to a BackupProfileSetupDialogViewModel.
/// </summary>
public partial class BackupProfileSetupDialog : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="BackupProfileSetupDialog"/> class.
	/// </summary>
	public BackupProfileSetupDialog()
	{
		InitializeComponent();
	}
}
