using Avalonia.Controls;

namespace Selrevia.App.Views.ManagedContainers;

/// <summary>
/// The monitoring module's settings editor: how long detailed metrics are kept.
/// </summary>
public partial class MonitoringModuleSettingsView : UserControl
{
	/// <summary>
	/// InitializeComponent loads the paired AXAML; the factory sets the data context to a MonitoringModuleSettingsViewModel.
	/// </summary>
	public MonitoringModuleSettingsView() => InitializeComponent();
}
