using Avalonia.Controls;

namespace Selrevia.App.Views;

/// <summary>
/// The availability hub's notification channels, shown inside the hub page.
/// </summary>
public partial class AvailabilityNotificationManagerView : UserControl
{
	/// <summary>
	/// InitializeComponent loads the paired AXAML; bindings resolve against
	/// AvailabilityNotificationManagerViewModel.
	/// </summary>
	public AvailabilityNotificationManagerView() => InitializeComponent();
}
