using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Selrevia.App.Controls;

/// <summary>
/// A small help button with a help icon. It runs its Command and gives screen readers and the tooltip the
/// <see cref="AccessibleName"/>.
/// </summary>
public class ContextHelpButton : Button
{
	/// <summary>
	/// Defines the <see cref="AccessibleName"/> property.
	/// </summary>
	public static readonly StyledProperty<string?> AccessibleNameProperty =
		AvaloniaProperty.Register<ContextHelpButton, string?>(nameof(AccessibleName));

	/// <summary>
	/// Initializes a new instance of the <see cref="ContextHelpButton"/> class.
	/// </summary>
	public ContextHelpButton()
	{
		Content = new MaterialIcon { Kind = MaterialIconKind.HelpCircleOutline, Width = 18, Height = 18 };
		Padding = new Thickness(4);
		Background = Brushes.Transparent;
		BorderThickness = new Thickness(0);
	}

	/// <summary>
	/// Gets or sets the name screen readers announce for the button, also shown as its tooltip.
	/// </summary>
	public string? AccessibleName
	{
		get => GetValue(AccessibleNameProperty);
		set => SetValue(AccessibleNameProperty, value);
	}

	/// <summary>Uses the Button theme.</summary>
	protected override Type StyleKeyOverride => typeof(Button);

	/// <inheritdoc />
	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == AccessibleNameProperty)
		{
			string? name = change.GetNewValue<string?>();
			AutomationProperties.SetName(this, name);
			ToolTip.SetTip(this, name);
		}
	}
}
