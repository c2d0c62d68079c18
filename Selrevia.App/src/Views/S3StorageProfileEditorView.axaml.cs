namespace Selrevia.App.Views;

using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Selrevia.App.ViewModels;

/// <summary>
/// The view backing <see cref="S3StorageProfileEditorViewModel"/>; the clone path preselects the new profile's name and exposes a copy action
/// for the repository password.
/// </summary>
public partial class S3StorageProfileEditorView : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="S3StorageProfileEditorView"/> class; reselects the cloned profile's name whenever the
	/// data context changes while the editor is visible.
	/// </summary>
	public S3StorageProfileEditorView()
	{
		this.InitializeComponent();

		// The focus step is posted to the UI thread rather than run inline, so it happens after
		// the new data context has been applied and the input is ready to take focus.
		this.DataContextChanged += (_, _) =>
			Avalonia.Threading.Dispatcher.UIThread.Post(() =>
			{
				if (this.IsVisible && this.DataContext is S3StorageProfileEditorViewModel { IsCloning: true })
				{
					this.ProfileNameInput.Focus();
					this.ProfileNameInput.SelectAll();
				}
			});
	}

	private async void CopyRepositoryPassword_OnClick(object? sender, RoutedEventArgs e)
	{
		// A missing or empty password leaves the clipboard untouched instead of clearing it.
		if (this.DataContext is not S3StorageProfileEditorViewModel viewModel || string.IsNullOrEmpty(viewModel.RepositoryPassword))
		{
			return;
		}

		// Without a top level or clipboard, the copy is silently skipped.
		if (TopLevel.GetTopLevel(this)?.Clipboard is IClipboard clipboard)
		{
			await clipboard.SetTextAsync(viewModel.RepositoryPassword);
		}
	}
}
