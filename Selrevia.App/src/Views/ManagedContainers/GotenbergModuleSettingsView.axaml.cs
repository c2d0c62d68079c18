using Avalonia.Controls;
using Selrevia.App.ViewModels.ManagedContainers;

namespace Selrevia.App.Views.ManagedContainers;

/// <summary>
/// Gotenberg's settings editor: the memory limit.
/// </summary>
public partial class GotenbergModuleSettingsView : UserControl
{
	/// <summary>
	/// Loads the paired AXAML and binds it to <paramref name="viewModel"/>.
	/// </summary>
	/// <param name="viewModel">The editor's view model, shared with the settings session.</param>
	public GotenbergModuleSettingsView(GotenbergModuleSettingsViewModel viewModel)
	{
		InitializeComponent();
		DataContext = viewModel;
	}
}
