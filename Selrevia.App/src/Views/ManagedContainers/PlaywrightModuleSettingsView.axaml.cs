using Avalonia.Controls;
using Selrevia.App.ViewModels.ManagedContainers;

namespace Selrevia.App.Views.ManagedContainers;

/// <summary>
/// Playwright's settings editor: the memory limit, the shared browser context and the additional environment
/// variables.
/// </summary>
public partial class PlaywrightModuleSettingsView : UserControl
{
	/// <summary>
	/// Loads the paired AXAML and binds it to <paramref name="viewModel"/>.
	/// </summary>
	/// <param name="viewModel">The editor's view model, shared with the settings session.</param>
	public PlaywrightModuleSettingsView(PlaywrightModuleSettingsViewModel viewModel)
	{
		InitializeComponent();
		DataContext = viewModel;
	}
}
