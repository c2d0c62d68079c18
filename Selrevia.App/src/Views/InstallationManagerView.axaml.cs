/*
 * Lists installations in a list whose rows are built in code rather than in markup. The
 * constructor gives the list a template that turns each InstallationItemViewModel into one row.
 * Most bindings in a row read that item. The remove button instead reaches up to the enclosing
 * view's DataContext for the shared delete command, label and enable flag, and it passes the row's
 * item as the command parameter.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Selrevia.App.Views;

/// <summary>
/// The installations list of the main window.
/// </summary>
public partial class InstallationManagerView : UserControl
{
	public InstallationManagerView()
	{
		InitializeComponent();
		// The template is assigned after InitializeComponent, since InstallationsList exists only
		// once the markup has loaded. The lambda ignores its arguments and builds fresh controls
		// for each row.
		InstallationsList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Selrevia.App.ViewModels.InstallationItemViewModel>(
			(_, _) => InstallationRow.Build());
	}

	private static class InstallationRow
	{
		/// <summary>
		/// Builds one installation row; the row's DataContext is the installation item, while
		/// page-level values are reached through the enclosing view.
		/// </summary>
		public static Control Build()
		{
			// The text column takes the leftover width, while the icon and button columns size to
			// their content.
			var grid = new Grid
			{
				Margin = new Thickness(8),
				ColumnDefinitions = new ColumnDefinitions
				{
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto),
					new ColumnDefinition(GridLength.Auto)
				},
				ColumnSpacing = 8
			};

			var textPanel = new StackPanel
			{
				VerticalAlignment = VerticalAlignment.Center
			};
			grid.Children.Add(textPanel);

			var nameText = new TextBlock
			{
				FontWeight = FontWeight.SemiBold
			};
			nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
			textPanel.Children.Add(nameText);

			// Trimming with NoWrap keeps a long topology label on one line ending in an ellipsis
			// instead of making the row taller.
			var topologyText = new TextBlock
			{
				Margin = new Thickness(0, 3, 0, 0),
				Opacity = 0.7,
				TextTrimming = TextTrimming.CharacterEllipsis,
				TextWrapping = TextWrapping.NoWrap
			};
			topologyText.Bind(TextBlock.TextProperty, new Binding("TopologyLabel"));
			textPanel.Children.Add(topologyText);

			var statusIcon = new MaterialIcon
			{
				Width = 21,
				Height = 21,
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(statusIcon, 1);
			// The icon shows no text, so its automation name and tooltip both carry
			// AvailabilityText.
			statusIcon.Bind(AutomationProperties.NameProperty, new Binding("AvailabilityText"));
			statusIcon.Classes.Add("availability-status");
			// Each availability class follows its own bool on the item. If several flags are true
			// at once, several classes apply together.
			statusIcon.BindClass("availability-up", new Binding("IsHealthy"), null);
			statusIcon.BindClass("availability-down", new Binding("HasProblem"), null);
			statusIcon.BindClass("availability-paused", new Binding("IsPaused"), null);
			statusIcon.BindClass("availability-pending", new Binding("IsPending"), null);
			statusIcon.Bind(MaterialIcon.KindProperty, new Binding("StatusIconKind"));
			statusIcon.Bind(ToolTip.TipProperty, new Binding("AvailabilityText"));
			grid.Children.Add(statusIcon);

			var removeButton = new Button();
			// Code-built rows have no name scope, so the page is found as the ancestor view.
			var page = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(InstallationManagerView) };
			Grid.SetColumn(removeButton, 2);
			// Name, command, enablement and tooltip come from the page's DataContext, so every row
			// shares one delete command and one label.
			removeButton.Bind(AutomationProperties.NameProperty, new Binding("DataContext.RemoveCardActionLabel") { RelativeSource = page });
			removeButton.Classes.Add("management-list-remove");
			removeButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteCommand") { RelativeSource = page });
			// An empty binding passes the row's own DataContext, the installation item, so the
			// shared DeleteCommand knows which installation to remove.
			removeButton.Bind(Button.CommandParameterProperty, new Binding());
			removeButton.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.CanDeleteInstallation") { RelativeSource = page });
			removeButton.Bind(ToolTip.TipProperty, new Binding("DataContext.RemoveCardActionLabel") { RelativeSource = page });

			var deleteIcon = new MaterialIcon
			{
				Width = 18,
				Height = 18
			};
			// Binding to the parent button's Foreground makes the icon take whatever colour the
			// button's styles give it.
			deleteIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("Foreground")
			{
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
				{
					AncestorType = typeof(Button)
				}
			});
			deleteIcon.Kind = MaterialIconKind.Delete;
			removeButton.Content = deleteIcon;
			grid.Children.Add(removeButton);

			return grid;
		}
	}
}
