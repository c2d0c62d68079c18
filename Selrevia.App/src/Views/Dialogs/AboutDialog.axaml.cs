/*
 * Code-behind for the about dialog: loads the layout and copies the AboutDialogPrompt's system
 * information to the clipboard.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Selrevia.App.Services.Dialogs;

namespace Selrevia.App.Views.Dialogs;

public partial class AboutDialog : UserControl
{
	public AboutDialog()
	{
		InitializeComponent();
	}

	/// <summary>Copies the system information and says so on the button.</summary>
	private async void OnCopySystemInformation(object? sender, RoutedEventArgs e)
	{
		// Without a prompt as data context or a Button sender, nothing happens.
		if (DataContext is AboutDialogPrompt prompt && sender is Button button)
		{
			await TopLevel.GetTopLevel(this)!.Clipboard!.SetTextAsync(prompt.SystemInformation);
			button.Content = prompt.CopiedButtonText;
		}
	}
}
