/*
 * Code-behind for the SFTP profile editor that focuses and selects the profile name when a cloning
 * view model arrives, and copies the repository password to the clipboard.
 */
using Selrevia.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Selrevia.App.Views;

public partial class SftpStorageProfileEditorView : UserControl
{
    public SftpStorageProfileEditorView()
    {
        InitializeComponent();
        // Posted to the UI thread so the check runs after the data-context change completes.
        DataContextChanged += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (IsVisible && DataContext is SftpStorageProfileEditorViewModel { IsCloning: true })
            {
                ProfileNameInput.Focus();
                ProfileNameInput.SelectAll();
            }
        });
    }

    private async void CopyRepositoryPassword_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SftpStorageProfileEditorViewModel vm
            || string.IsNullOrEmpty(vm.RepositoryPassword))
        {
            return;
        }

        // Without an attached top-level there is no clipboard, so nothing is copied.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(vm.RepositoryPassword);
        }
    }
}
