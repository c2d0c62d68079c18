using Avalonia.Controls;
using Selrevia.App.ViewModels;

namespace Selrevia.App.Views;

/// <summary>
/// The main window: the installations list and the open screen, inside the host that dialogs open
/// in.
/// </summary>
public partial class MainWindow : Window
{
	private bool _exitConfirmed;
	private bool _isAskingToExit;

	public MainWindow()
	{
		InitializeComponent();
	}

	public MainWindow(MainViewModel viewModel)
		: this()
	{
		DataContext = viewModel;
		Opened += async (_, _) => await viewModel.CheckForUpdatesAtStartAsync();
	}

	/// <summary>
	/// Keeps the window open while the settings ask to confirm the exit, asks once, and closes again
	/// when the user agrees.
	/// </summary>
	protected override async void OnClosing(WindowClosingEventArgs e)
	{
		base.OnClosing(e);
		if (e.Cancel || _exitConfirmed || e.CloseReason == WindowCloseReason.OSShutdown
			|| DataContext is not MainViewModel { ConfirmsExit: true } viewModel)
		{
			return;
		}

		e.Cancel = true;
		if (_isAskingToExit)
		{
			return;
		}

		_isAskingToExit = true;
		_exitConfirmed = await viewModel.ConfirmExitAsync();
		_isAskingToExit = false;
		if (_exitConfirmed)
		{
			Close();
		}
	}
}
