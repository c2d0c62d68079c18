using Avalonia.Controls;

namespace Selrevia.App.Views;

/// <summary>
/// The SFTP storage profile list with the selected profile's details; its DataContext is an
/// SftpStorageProfileSectionViewModel.
/// </summary>
public partial class SftpStorageProfileSectionView : UserControl
{
	/// <summary>
	/// Compiled bindings assume an SftpStorageProfileSectionViewModel as DataContext.
	/// </summary>
	public SftpStorageProfileSectionView() => InitializeComponent();
}
