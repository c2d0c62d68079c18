using Avalonia.Controls;

namespace Selrevia.App.Views;

/// <summary>
/// The S3 storage profile list with the selected profile's details; its DataContext is an
/// S3StorageProfileSectionViewModel.
/// </summary>
public partial class S3StorageProfileSectionView : UserControl
{
	/// <summary>
	/// Compiled bindings assume an S3StorageProfileSectionViewModel as DataContext.
	/// </summary>
	public S3StorageProfileSectionView() => InitializeComponent();
}
