using Avalonia.Controls;
using Selrevia.App.ViewModels.ManagedContainers;

namespace Selrevia.App.Views.ManagedContainers;

/// <summary>
/// Valkey's settings editor: the worker count and the password.
/// </summary>
public partial class ValkeyModuleSettingsView : UserControl
{
	/// <summary>
	/// Loads the paired AXAML and binds it to <paramref name="viewModel"/>.
	/// </summary>
	/// <param name="viewModel">The editor's view model, shared with the settings session.</param>
	public ValkeyModuleSettingsView(ValkeyModuleSettingsViewModel viewModel)
	{
		InitializeComponent();
		DataContext = viewModel;
	}
}
