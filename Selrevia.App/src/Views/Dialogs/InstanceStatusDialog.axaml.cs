using Avalonia.Controls;

namespace Selrevia.App.Views.Dialogs;

/// <summary>
/// Shows why an instance is not active; bound to an InstanceStatusDialogViewModel.
/// </summary>
public partial class InstanceStatusDialog : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="InstanceStatusDialog"/> class.
	/// </summary>
	public InstanceStatusDialog()
	{
		InitializeComponent();
	}
}
