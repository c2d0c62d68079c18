using Avalonia.Controls;

namespace Selrevia.App.Views;

/// <summary>
/// The installation wizard's steps; compiled bindings assume an InstallationWizardViewModel as DataContext.
/// </summary>
public partial class InstallationWizardView : UserControl
{
	public InstallationWizardView() => InitializeComponent();
}
