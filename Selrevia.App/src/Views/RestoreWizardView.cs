/*
 * Connects a restore wizard view model to this control while the control is in the visual tree. It
 * gives the view model a save-file picker callback and scrolls the content to its end when the
 * snapshot catalog becomes visible. Attaching, detaching and data context changes all go through
 * ObserveViewModel, which first drops any earlier subscription, so at most one view model is
 * observed at a time. Combo box selections are passed to the view model asynchronously.
 */
namespace Selrevia.App.Views;

using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Selrevia.App.ViewModels;

/// <summary>Interaction logic for RestoreWizardView.</summary>
public partial class RestoreWizardView : UserControl
{
	private RestoreWizardViewModel? _observedViewModel;
	private bool _isAttachedToVisualTree;
	/// <summary>
	/// Last visibility seen, so scrolling happens only when the catalog goes from hidden to
	/// visible.
	/// </summary>
	private bool _wasSnapshotCatalogVisible;

	/// <summary>Initializes a new instance of the <see cref="RestoreWizardView" /> class.</summary>
	public RestoreWizardView() => InitializeComponent();

	/// <inheritdoc />
	protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		_isAttachedToVisualTree = true;
		ObserveViewModel();
	}

	/// <inheritdoc />
	protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
	{
		_isAttachedToVisualTree = false;
		// Removing the handler and callback here stops the view model from keeping delegates that
		// point at a detached control.
		StopObservingViewModel();
		base.OnDetachedFromVisualTree(e);
	}

	/// <inheritdoc />
	protected override void OnDataContextChanged(System.EventArgs e)
	{
		base.OnDataContextChanged(e);
		ObserveViewModel();
	}

	private async void WorkflowStateSelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (sender is ComboBox comboBox &&
			comboBox.SelectedItem is RestoreWorkflowStateOption option &&
			DataContext is RestoreWizardViewModel viewModel)
		{
			await viewModel.SelectWorkflowStateOptionAsync(option);
		}
	}

	private void ObserveViewModel()
	{
		StopObservingViewModel();
		// A data context set before the control is shown is picked up later, when
		// OnAttachedToVisualTree calls back in.
		if (!_isAttachedToVisualTree || DataContext is not RestoreWizardViewModel viewModel)
		{
			return;
		}

		_observedViewModel = viewModel;
		viewModel.PickLogFileAsync = PickLogFileAsync;
		// Seeding with the current value means a catalog that is already visible scrolls once
		// here.
		_wasSnapshotCatalogVisible = viewModel.IsSnapshotCatalogVisible;
		viewModel.PropertyChanged += OnViewModelPropertyChanged;

		if (_wasSnapshotCatalogVisible)
		{
			ScrollToSnapshotCatalog(viewModel);
		}
	}

	private void StopObservingViewModel()
	{
		if (_observedViewModel is not null)
		{
			_observedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
			_observedViewModel.PickLogFileAsync = null;
			_observedViewModel = null;
		}

		_wasSnapshotCatalogVisible = false;
	}

	private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (sender is not RestoreWizardViewModel viewModel ||
			e.PropertyName != nameof(RestoreWizardViewModel.IsSnapshotCatalogVisible))
		{
			return;
		}

		var isSnapshotCatalogVisible = viewModel.IsSnapshotCatalogVisible;

		// For example, false then true scrolls; true then true, or true then false, does not.
		if (ShouldScrollToSnapshotCatalog(_wasSnapshotCatalogVisible, isSnapshotCatalogVisible))
		{
			ScrollToSnapshotCatalog(viewModel);
		}

		_wasSnapshotCatalogVisible = isSnapshotCatalogVisible;
	}

	/// <summary>
	/// Asks where to save the restore log; returns the opened file, or null when the dialog is
	/// cancelled or the platform cannot save files.
	/// </summary>
	private async Task<Stream?> PickLogFileAsync(string suggestedFileName)
	{
		// A missing storage provider or one that cannot save returns null, the same result as a
		// cancelled dialog.
		if (TopLevel.GetTopLevel(this)?.StorageProvider is not { CanSave: true } storage)
		{
			return null;
		}

		var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
		{
			Title = _observedViewModel?.SaveRestoreLogText,
			SuggestedFileName = suggestedFileName,
			DefaultExtension = "log",
			ShowOverwritePrompt = true,
		});
		return file is null ? null : await file.OpenWriteAsync();
	}

	private void ScrollToSnapshotCatalog(RestoreWizardViewModel viewModel)
	{
		// Loaded priority delays the scroll until layout has run. The check repeats because the
		// observed view model or the visibility may change before the posted action runs.
		Dispatcher.UIThread.Post(
			() =>
			{
				if (ReferenceEquals(_observedViewModel, viewModel) && viewModel.IsSnapshotCatalogVisible)
				{
					ContentScrollViewer.ScrollToEnd();
				}
			},
			DispatcherPriority.Loaded);
	}

	internal static bool ShouldScrollToSnapshotCatalog(bool wasVisible, bool isVisible) =>
		!wasVisible && isVisible;
}
