using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Selrevia.App.ViewModels;

namespace Selrevia.App.Views;

/// <summary>
/// Restore portability wizard: resource mapping from backup vault to host resources.
/// </summary>
public partial class RestoreWizardView : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="RestoreWizardView"/> class.
	/// </summary>
	public RestoreWizardView()
	{
		this.InitializeComponent();
	}

	/// <summary>
	/// Template for one row of the resource mapping list.
	/// </summary>
	internal static FuncDataTemplate<object> MappingRowTemplate { get; } =
		new FuncDataTemplate<object>((_, _) => BuildMappingRow());

	/// <summary>
	/// Binding paths are matched against the row's data context by name at run time, so renaming a
	/// property gives no compile error.
	/// </summary>
	private static Control BuildMappingRow()
	{
		var grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("190,135,120,100,130,*"),
			ColumnSpacing = 14,
		};

		grid.Children.Add(CreateCell(0, "SourceName", null));
		grid.Children.Add(CreateCell(1, "KindDisplay", "KindDescription"));
		grid.Children.Add(CreateCell(2, "SourceLocation", null));
		grid.Children.Add(CreateCell(3, "SizeDisplay", null));
		grid.Children.Add(CreateCell(4, "StatusText", null));

		var target = CreateCell(5, "TargetDisplay", "TargetTooltip");
		// Only this column is star-sized, so it takes the width left over, and long targets end in
		// an ellipsis.
		target.TextTrimming = TextTrimming.CharacterEllipsis;
		grid.Children.Add(target);

		// A fully transparent but non-null background makes the whole row hit-testable, including
		// the gaps between cells.
		return new Border
		{
			MinHeight = 44,
			Padding = new Thickness(8),
			Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
			Child = grid,
		};
	}

	private static TextBlock CreateCell(int column, string textPath, string? tipPath)
	{
		var cell = new TextBlock();
		Grid.SetColumn(cell, column);
		cell.Bind(TextBlock.TextProperty, new Binding(textPath));
		if (tipPath != null)
		{
			cell.Bind(ToolTip.TipProperty, new Binding(tipPath));
		}

		return cell;
	}
}
