using Avalonia.Controls;
using Selrevia.App.ViewModels.ManagedContainers;

namespace Selrevia.App.Views.ManagedContainers;

/// <summary>
/// Docling's settings editor: the memory limit and the API key.
/// </summary>
public partial class DoclingModuleSettingsView : UserControl
{
	/// <summary>
	/// Loads the paired AXAML and binds it to <paramref name="viewModel"/>.
	/// </summary>
	/// <param name="viewModel">The editor's view model, shared with the settings session.</param>
	public DoclingModuleSettingsView(DoclingModuleSettingsViewModel viewModel)
	{
		InitializeComponent();
		DataContext = viewModel;
	}
}
