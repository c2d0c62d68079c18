using Avalonia.Controls;

namespace Selrevia.App.Views;

/// <summary>
/// Finds an installation on a server and adds it to the list; compiled bindings assume a ConnectInstallationViewModel.
/// </summary>
public partial class ConnectInstallationView : UserControl
{
	public ConnectInstallationView() => InitializeComponent();
}
