/*
 * Code-behind for the archive success dialog: with a ProfileArchiveSuccessPrompt as data context,
 * it copies the archive's file path or opens its folder.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Selrevia.App.Services.Dialogs;

namespace Selrevia.App.Views.Dialogs;

public partial class ProfileArchiveSuccessDialog : UserControl
{
	public ProfileArchiveSuccessDialog()
	{
		InitializeComponent();
	}

	private async void OnCopyPath(object? sender, RoutedEventArgs e)
	{
		// Any other data context leaves the clipboard untouched.
		if (DataContext is ProfileArchiveSuccessPrompt prompt)
		{
			await TopLevel.GetTopLevel(this)!.Clipboard!.SetTextAsync(prompt.FilePath);
		}
	}

	/// <summary>Opens the archive's folder in the system's file manager.</summary>
	private async void OnOpenFolder(object? sender, RoutedEventArgs e)
	{
		// A bare file name yields an empty folder, so nothing opens; "/data/a.zip" opens "/data".
		if (DataContext is ProfileArchiveSuccessPrompt prompt && Path.GetDirectoryName(prompt.FilePath) is { Length: > 0 } folder)
		{
			await TopLevel.GetTopLevel(this)!.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(folder));
		}
	}
}
