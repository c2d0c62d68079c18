using Avalonia.Controls;

namespace Selrevia.App.Views.ManagedContainers;

/// <summary>
/// Shows a module secret that the server generated, after the user asks for it; its data context is a
/// ManagedContainerModuleSecretViewModel.
/// </summary>
public partial class ManagedContainerModuleSecretView : UserControl
{
	/// <summary>
	/// InitializeComponent loads the paired AXAML.
	/// </summary>
	public ManagedContainerModuleSecretView() => InitializeComponent();
}
