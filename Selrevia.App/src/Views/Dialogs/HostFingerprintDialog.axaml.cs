using Avalonia.Controls;

namespace Selrevia.App.Views.Dialogs;

/// <summary>
/// Asks whether an SSH host key may be trusted; bound to a HostFingerprintDialogViewModel.
/// </summary>
public partial class HostFingerprintDialog : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="HostFingerprintDialog"/> class.
	/// </summary>
	public HostFingerprintDialog()
	{
		InitializeComponent();
	}
}
