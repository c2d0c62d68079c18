using Avalonia.Controls;
using Selrevia.App.ViewModels;

namespace Selrevia.App.Views;

/// <summary>
/// The main window: the installations list and the open screen, inside the host that dialogs open
/// in.
/// </summary>
public partial class MainWindow : Window
{
	public MainWindow()
	{
		InitializeComponent();
	}

	public MainWindow(MainViewModel viewModel)
		: this()
	{
		DataContext = viewModel;
	}
}
