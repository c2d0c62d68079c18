using Avalonia.Controls;

namespace Selrevia.App.Views;

/// <summary>
/// The management screen of one installation; bound to an InstallationManagementViewModel.
/// </summary>
public partial class InstallationManagementView : UserControl
{
	public InstallationManagementView()
	{
		InitializeComponent();
	}
}
