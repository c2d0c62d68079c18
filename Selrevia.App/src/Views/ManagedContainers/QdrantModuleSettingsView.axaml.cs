using Avalonia.Controls;
using Selrevia.App.ViewModels.ManagedContainers;

namespace Selrevia.App.Views.ManagedContainers;

/// <summary>
/// Qdrant's settings editor: the memory limit, the backup mode and the API key.
/// </summary>
public partial class QdrantModuleSettingsView : UserControl
{
	/// <summary>
	/// Loads the paired AXAML and binds it to <paramref name="viewModel"/>.
	/// </summary>
	/// <param name="viewModel">The editor's view model, shared with the settings session.</param>
	public QdrantModuleSettingsView(QdrantModuleSettingsViewModel viewModel)
	{
		InitializeComponent();
		DataContext = viewModel;
	}
}
