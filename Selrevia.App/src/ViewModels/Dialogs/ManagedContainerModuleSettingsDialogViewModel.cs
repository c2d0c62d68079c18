using System.ComponentModel;
using ReactiveUI.Primitives;
using System.Windows.Input;
using Selrevia.App.ViewModels.ManagedContainers;
using ReactiveUI;

namespace Selrevia.App.ViewModels.Dialogs;

/// <summary>
/// Hosts generic settings fields supplied by a managed-container adapter.
/// </summary>
public sealed class ManagedContainerModuleSettingsDialogViewModel : ReactiveObject, IDisposable
{
	/// <summary>
	/// Backing field for IsComponentRunning; its value is read only when IsRuntimeControlVisible is
	/// true.
	/// </summary>
	private bool _isComponentRunning;

	/// <summary>
	/// Initializes a new instance of the <see cref="ManagedContainerModuleSettingsDialogViewModel"/> class.
	/// </summary>
	/// <param name="settings">Adapter-owned settings fields and result builder.</param>
	/// <param name="applyButtonText">Primary button text.</param>
	/// <param name="cancelButtonText">Secondary button text.</param>
	/// <param name="close">Closes the modal with the supplied result or <see langword="null" />.</param>
	/// <param name="allowRuntimeControl">Whether to expose the component running switch.</param>
	/// <param name="componentRunning">Initial runtime state for the switch.</param>
	/// <param name="runtimeControlText">Component running checkbox or heading text.</param>
	/// <param name="runtimeControlDescription">Component running checkbox description.</param>
	/// <param name="runtimeControlOnText">Running switch label.</param>
	/// <param name="runtimeControlOffText">Suspended switch label.</param>
	public ManagedContainerModuleSettingsDialogViewModel(
		IManagedContainerModuleSettingsEditorViewModel settings,
		string applyButtonText,
		string cancelButtonText,
		Action<object?>? close = null,
		bool allowRuntimeControl = false,
		bool componentRunning = true,
		string runtimeControlText = "",
		string runtimeControlDescription = "",
		string runtimeControlOnText = "On",
		string runtimeControlOffText = "Off")
	{
		Settings = settings;
		ApplyButtonText = applyButtonText;
		CancelButtonText = cancelButtonText;
		IsRuntimeControlVisible = allowRuntimeControl;
		_isComponentRunning = componentRunning;
		RuntimeControlText = runtimeControlText;
		RuntimeControlDescription = runtimeControlDescription;
		RuntimeControlOnText = runtimeControlOnText;
		RuntimeControlOffText = runtimeControlOffText;
		// With no close callback, both commands do nothing; cancelling passes null as the modal
		// result.
		CancelCommand = ReactiveCommand.Create(() => close?.Invoke(null));
		ApplyCommand = ReactiveCommand.Create(() =>
		{
			// CanApply is checked again at execution because the command has no canExecute gate; a
			// disabled button alone does not stop Execute from being called.
			if (CanApply)
			{
				close?.Invoke(BuildResult());
			}
		});
		// This handler keeps the adapter-owned settings referencing this view model until Dispose
		// removes it.
		Settings.PropertyChanged += OnSettingsPropertyChanged;
	}

	/// <summary>
	/// Gets the adapter-owned settings fields.
	/// </summary>
	public IManagedContainerModuleSettingsEditorViewModel Settings { get; }

	/// <summary>
	/// Gets the primary button text.
	/// </summary>
	public string ApplyButtonText { get; }

	/// <summary>
	/// Gets the secondary button text.
	/// </summary>
	public string CancelButtonText { get; }

	/// <summary>
	/// Gets enabled apply command.
	/// </summary>
	public ICommand ApplyCommand { get; }

	/// <summary>
	/// Gets cancel command.
	/// </summary>
	public ICommand CancelCommand { get; }

	/// <summary>
	/// Gets a value indicating whether the apply button is enabled.
	/// </summary>
	public bool CanApply => Settings.CanApply;

	/// <summary>
	/// Gets whether the runtime-control switch is displayed.
	/// </summary>
	public bool IsRuntimeControlVisible { get; }

	/// <summary>
	/// Gets or sets the shared component running state.
	/// </summary>
	public bool IsComponentRunning
	{
		get => _isComponentRunning;
		// Toggling the switch raises no ApplyResult change, so a cached ApplyResult can hold a
		// stale Suspended value until CanApply changes.
		set => this.RaiseAndSetIfChanged(ref _isComponentRunning, value);
	}

	/// <summary>
	/// Gets the runtime-control heading.
	/// </summary>
	public string RuntimeControlText { get; }

	/// <summary>
	/// Gets runtime-control description text.
	/// </summary>
	public string RuntimeControlDescription { get; }

	/// <summary>
	/// Gets the running switch label.
	/// </summary>
	public string RuntimeControlOnText { get; }

	/// <summary>
	/// Gets the suspended switch label.
	/// </summary>
	public string RuntimeControlOffText { get; }

	/// <summary>
	/// Gets the validated modal result when applying is allowed.
	/// </summary>
	public ManagedContainerModuleSettingsResult? ApplyResult => Settings.CanApply ? BuildResult() : null;

	/// <summary>
	/// Releases settings-property subscriptions.
	/// </summary>
	public void Dispose()
	{
		// Unsubscribing first stops late settings changes from raising notifications while the
		// commands are being disposed.
		Settings.PropertyChanged -= OnSettingsPropertyChanged;
		(ApplyCommand as IDisposable)?.Dispose();
		(CancelCommand as IDisposable)?.Dispose();
	}

	private void OnSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// A null or empty property name means every property may have changed, so CanApply is
		// re-raised for that case as well as for a direct CanApply change.
		if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(IManagedContainerModuleSettingsEditorViewModel.CanApply))
		{
			this.RaisePropertyChanged(nameof(CanApply));
			// ApplyResult is computed from Settings.CanApply, so bindings to it must refresh
			// whenever CanApply does.
			this.RaisePropertyChanged(nameof(ApplyResult));
		}
	}

	/// <summary>
	/// Only this path sets Suspended: it is true only when the switch is shown and turned off, so a
	/// hidden switch always yields false whatever componentRunning was passed in.
	/// </summary>
	private ManagedContainerModuleSettingsResult BuildResult()
	{
		ManagedContainerModuleSettingsResult result = Settings.BuildResult();
		return result with
		{
			Configuration = result.Configuration with { Suspended = IsRuntimeControlVisible && !IsComponentRunning },
		};
	}
}
