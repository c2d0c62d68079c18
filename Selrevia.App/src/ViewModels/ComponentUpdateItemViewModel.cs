using System;
using System.Collections.Generic;
using System.Linq;
using ReactiveUI.Primitives;
using Selrevia.Core.Updates;
using ReactiveUI;

namespace Selrevia.App.ViewModels;

/// <summary>Represents one selectable purchased implementation update row.</summary>
public sealed class ComponentUpdateItemViewModel : ViewModelBase
{
	/// <summary>Initializes a new <see cref="ComponentUpdateItemViewModel"/> instance.</summary>
	public ComponentUpdateItemViewModel(
		ComponentUpdateInfo update,
		IReadOnlyList<ComponentUpdateInfo> sourceUpdates,
		string displayName,
		string availabilityText,
		string helpAccessibleName,
		Func<System.Threading.Tasks.Task> showHelp,
		Action selectionChanged)
	{
		Update = update;
		SourceUpdates = sourceUpdates;
		DisplayName = displayName;
		AvailabilityText = availabilityText;
		HelpAccessibleName = helpAccessibleName;
		ShowHelpCommand = ReactiveCommand.CreateFromTask(showHelp);
		_selectionChanged = selectionChanged;
		// Rows start selected exactly when they can be selected, so a row that cannot be selected
		// never begins in the selected state.
		_isSelected = update.CanSelect;
	}

	private readonly Action _selectionChanged;
	private bool _isSelected;

	/// <summary>Gets the protocol update row.</summary>
	public ComponentUpdateInfo Update { get; }

	/// <summary>Gets the protocol rows represented by this product row.</summary>
	public IReadOnlyList<ComponentUpdateInfo> SourceUpdates { get; }

	/// <summary>Gets the component identifiers covered by this product row.</summary>
	public IReadOnlyList<string> OperationComponentIds => SourceUpdates
		.Select(item => item.ComponentId)
		.ToArray();

	/// <summary>Gets the canonical rule component identifier.</summary>
	public string ComponentId => Update.ComponentId;

	/// <summary>Gets display label text.</summary>
	public string DisplayName { get; }

	/// <summary>Gets the current version text.</summary>
	public string CurrentVersion => Update.CurrentVersion ?? "—";

	/// <summary>Gets the target version text.</summary>
	public string TargetVersion => Update.TargetVersion ?? "—";

	/// <summary>Gets availability explanation text.</summary>
	public string AvailabilityText { get; }

	/// <summary>Gets the accessible name for the update details command.</summary>
	public string HelpAccessibleName { get; }

	/// <summary>Gets the command that opens update details.</summary>
	public ReactiveCommand<RxVoid, RxVoid> ShowHelpCommand { get; }

	/// <summary>Gets a value indicating whether the row can be selected.</summary>
	public bool CanSelect => Update.CanSelect;

	/// <summary>Gets or sets a value indicating whether the row is selected.</summary>
	public bool IsSelected
	{
		get => _isSelected;
		set
		{
			// A row that cannot be selected ignores every write, so bindings cannot select it.
			if (!CanSelect || _isSelected == value)
			{
				return;
			}

			// The equality check above also keeps the callback from firing when the value is
			// written again unchanged.
			_ = this.RaiseAndSetIfChanged(ref _isSelected, value);
			// The owner is notified only after the new value is stored, so it reads the updated
			// selection.
			_selectionChanged();
		}
	}
}
