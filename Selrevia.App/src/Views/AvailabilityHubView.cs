/*
 * Builds the availability hub page entirely in code, with no XAML layout: it registers class-based
 * styles, then fills a three-row grid with a header, a body and a footer. Text, commands,
 * visibility and enabled state all come from bindings to the view model in the DataContext.
 * Colours and backgrounds come from theme resource keys. The body stacks three layers in one grid
 * cell: an empty-state card, the overview with summary metrics and the target list, and a
 * notification manager. Each layer is shown by its own boolean property, and the later layers draw
 * on top of the earlier ones. Most input controls are disabled while IsBusy is true.
 */
namespace Selrevia.App.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;
    using Avalonia.Styling;
    using Material.Icons;
    using Material.Icons.Avalonia;
    using Selrevia.App.ViewModels;

    /// <summary>
    /// AvailabilityHubView
    /// </summary>
    public partial class AvailabilityHubView : UserControl
    {
        /// <summary>
        /// Resource key shared by captions, descriptions and metric values (and, in App.axaml, the
        /// default status icon colour), so one theme entry recolours all of them.
        /// </summary>
        private const string SecondaryTextBrush = "SelreviaTextSecondaryBrush";

        /// <summary>
        /// Builds the page; its DataContext is the AvailabilityHubViewModel.
        /// </summary>
        public AvailabilityHubView()
        {
            // Calls the private method below, which builds and assigns the whole control tree, so
            // the page is complete once the constructor returns.
            InitializeComponent();
        }

        /// <summary>
        /// Styles are added before any control is built, so every control created below matches
        /// them from its first layout pass. The status icon colours are in App.axaml, which the
        /// installations list shares.
        /// </summary>
        private void InitializeComponent()
        {
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("card"),
                Resource(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush"),
                Resource(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush"),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(14))));
            Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("caption"),
                new Setter(TextBlock.FontSizeProperty, 12d),
                Resource(TextBlock.ForegroundProperty, SecondaryTextBrush)));
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("availability-card"),
                Resource(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush"),
                Resource(Border.BorderBrushProperty, "ComponentNeutralBorderBrush"),
                new Setter(Border.BorderThicknessProperty, new Thickness(1.5)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(14))));
            Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("metric-value"),
                new Setter(TextBlock.FontSizeProperty, 13d),
                Resource(TextBlock.ForegroundProperty, SecondaryTextBrush)));
            Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("metric-value").Class("attention"),
                Resource(TextBlock.ForegroundProperty, "ConnectionVerifiedBrush")));
            Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("failure-detail"),
                new Setter(TextBlock.FontSizeProperty, 12d),
                Resource(TextBlock.ForegroundProperty, "ConnectionFailedBrush")));
            Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("attention-detail"),
                new Setter(TextBlock.FontSizeProperty, 12d),
                Resource(TextBlock.ForegroundProperty, "ConnectionVerifiedBrush")));

            var root = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                RowSpacing = 22
            };
            root.Children.Add(CreateHeader());
            root.Children.Add(CreateBody());
            root.Children.Add(CreateFooter());
            Content = root;
        }

        /// <summary>
        /// Uses two columns: the title and description take the star column and stretch, while the
        /// action buttons take the Auto column and keep their natural width on the right.
        /// </summary>
        private Grid CreateHeader()
        {
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 18
            };

            var headerText = new StackPanel();
            var title = new TextBlock { FontSize = 28, FontWeight = FontWeight.SemiBold };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            headerText.Children.Add(title);
            var description = new TextBlock
            {
                Margin = new Thickness(0, 7, 0, 0),
                MaxWidth = 720,
                TextWrapping = TextWrapping.Wrap
            };
            // Takes the shared secondary brush instead of the caption class, because that class
            // would also shrink the description to 12pt. A dynamic resource follows theme changes
            // while the page is open.
            description.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(SecondaryTextBrush));
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            headerText.Children.Add(description);
            header.Children.Add(headerText);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            Grid.SetColumn(actions, 1);
            // All three bulk buttons are hidden together while HasTargets is false.
            actions.Bind(IsVisibleProperty, new Binding("HasTargets"));

            // The null icon size keeps the MaterialIcon at its own default size; 8 is the gap
            // between the icon and the label.
            var checkAllButton = new Button { Content = IconLabel(MaterialIconKind.Refresh, "CheckAllText", 8, null) };
            checkAllButton.Bind(Button.CommandProperty, new Binding("CheckAllCommand"));
            // A leading "!" negates the bound value. Avalonia also weighs the command's
            // CanExecute, so the button is usable only when both allow it.
            checkAllButton.Bind(IsEnabledProperty, new Binding("!IsBusy"));
            actions.Children.Add(checkAllButton);

            var pauseAllButton = new Button { Content = IconLabel(MaterialIconKind.Pause, "PauseAllText", 8, null) };
            pauseAllButton.Bind(Button.CommandProperty, new Binding("PauseAllCommand"));
            pauseAllButton.Bind(IsEnabledProperty, new Binding("!IsBusy"));
            actions.Children.Add(pauseAllButton);

            // The resume button shows text only, so it is built directly instead of through
            // IconLabel.
            var resumeAllText = new TextBlock();
            resumeAllText.Bind(TextBlock.TextProperty, new Binding("ResumeAllText"));
            var resumeAllButton = new Button { Content = resumeAllText };
            resumeAllButton.Bind(Button.CommandProperty, new Binding("ResumeAllCommand"));
            resumeAllButton.Bind(IsEnabledProperty, new Binding("!IsBusy"));
            actions.Children.Add(resumeAllButton);

            header.Children.Add(actions);
            return header;
        }

        /// <summary>
        /// Everything goes into a single-cell grid in row 1. The empty state, overview and
        /// notification host overlap, and each is toggled by IsEmpty, HasTargets or
        /// IsNotificationManagerOpen. This method does not make those flags exclusive.
        /// </summary>
        private Grid CreateBody()
        {
            var body = new Grid();
            Grid.SetRow(body, 1);

            body.Children.Add(CreateEmptyState());

            // The Auto row keeps the summary card at its natural height; the star row gives the
            // rest to the scrolling list.
            var overview = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                RowSpacing = 16
            };
            overview.Bind(IsVisibleProperty, new Binding("HasTargets"));

            var summaryCard = new Border { Padding = new Thickness(20) };
            summaryCard.Classes.Add("card");
            // Five equal star columns hold one metric each; the indexes 0 to 4 passed below pick
            // the column.
            var summary = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*"),
                ColumnSpacing = 18
            };
            summary.Children.Add(CreateMetric(0, "TotalCaption", "TotalValue"));
            summary.Children.Add(CreateMetric(1, "UpCaption", "UpValue"));
            summary.Children.Add(CreateMetric(2, "DownCaption", "DownValue"));
            summary.Children.Add(CreateMetric(3, "PausedCaption", "PausedValue"));
            summary.Children.Add(CreateMetric(4, "PendingCaption", "PendingValue"));
            summaryCard.Child = summary;
            overview.Children.Add(summaryCard);

            // The list header, the add row and the target cards all sit inside this viewer, so
            // they scroll together.
            var scrollViewer = new ScrollViewer();
            Grid.SetRow(scrollViewer, 1);
            var list = new StackPanel { Spacing = 10 };

            var listHeader = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 16
            };
            var listTitle = new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold };
            listTitle.Bind(TextBlock.TextProperty, new Binding("TargetsTitle"));
            listHeader.Children.Add(listTitle);
            var listSummary = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(listSummary, 1);
            listSummary.Classes.Add("caption");
            listSummary.Bind(TextBlock.TextProperty, new Binding("TargetsSummary"));
            listHeader.Children.Add(listSummary);
            list.Children.Add(listHeader);
            // Because this row is part of the overview, it is visible only while HasTargets is
            // true. The empty state carries its own copy of these controls.
            list.Children.Add(CreateAddTargetRow());

            // The template ignores the item and the parent and builds a fresh control each time.
            // Each row then gets its values from the AvailabilityTargetItemViewModel that the
            // ItemsControl sets as its DataContext.
            var targets = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<AvailabilityTargetItemViewModel>((_, _) => BuildAvailabilityTargetItem())
            };
            // The ItemsControl makes each item of Targets the DataContext of the card built for
            // it.
            targets.Bind(ItemsControl.ItemsSourceProperty, new Binding("Targets"));
            list.Children.Add(targets);

            scrollViewer.Content = list;
            overview.Children.Add(scrollViewer);
            body.Children.Add(overview);

            // Added last, so when open it draws over the overview and the empty state in the same
            // cell.
            var notificationHost = new Grid();
            notificationHost.Bind(IsVisibleProperty, new Binding("IsNotificationManagerOpen"));
            var notificationManager = new AvailabilityNotificationManagerView();
            // Rebinds the inner view's DataContext to the hub's NotificationManager property, so
            // the inner view binds against that object and not the hub.
            notificationManager.Bind(DataContextProperty, new Binding("NotificationManager"));
            notificationHost.Children.Add(notificationManager);
            body.Children.Add(notificationHost);

            return body;
        }

        /// <summary>
        /// Centres a card of at most 650 wide in the body cell, shown only while IsEmpty is true.
        /// </summary>
        private Border CreateEmptyState()
        {
            var card = new Border
            {
                Padding = new Thickness(32),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 650
            };
            card.Classes.Add("card");
            card.Bind(IsVisibleProperty, new Binding("IsEmpty"));

            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 14 };
            content.Children.Add(new MaterialIcon { Width = 54, Height = 54, Kind = MaterialIconKind.HeartPulse });

            var emptyTitle = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 21,
                FontWeight = FontWeight.SemiBold
            };
            emptyTitle.Bind(TextBlock.TextProperty, new Binding("EmptyTitle"));
            content.Children.Add(emptyTitle);

            var emptyDescription = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            emptyDescription.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(SecondaryTextBrush));
            emptyDescription.Bind(TextBlock.TextProperty, new Binding("EmptyDescription"));
            content.Children.Add(emptyDescription);

            var actions = new StackPanel
            {
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };

            // Before the hub exists only its set-up shows; afterwards the address box and the add
            // and import buttons take its place.
            var setUpButton = new Button();
            // The accent class marks setup as the primary action here.
            setUpButton.Classes.Add("accent");
            setUpButton.Bind(Button.CommandProperty, new Binding("SetUpHubCommand"));
            setUpButton.Bind(IsEnabledProperty, new Binding("!IsBusy"));
            setUpButton.Bind(IsVisibleProperty, new Binding("!HasHub"));
            setUpButton.Bind(ContentControl.ContentProperty, new Binding("SetUpHubText"));
            actions.Children.Add(setUpButton);

            var address = CreateAddressBox();
            // The fixed width is needed because a TextBox in a horizontal StackPanel would
            // otherwise size to its text. In the add row, the star column sizes it instead.
            address.Width = 300;
            address.Bind(IsVisibleProperty, new Binding("HasHub"));
            actions.Children.Add(address);

            // Binds to the same command, label and busy state as the button in the add row. The
            // two differ only in being shown through HasHub.
            var addButton = new Button();
            addButton.Classes.Add("accent");
            addButton.Bind(Button.CommandProperty, new Binding("AddTargetCommand"));
            addButton.Bind(IsEnabledProperty, new Binding("!IsBusy"));
            addButton.Bind(IsVisibleProperty, new Binding("HasHub"));
            addButton.Bind(ContentControl.ContentProperty, new Binding("AddTargetText"));
            actions.Children.Add(addButton);

            var importButton = new Button();
            importButton.Bind(Button.CommandProperty, new Binding("ImportTargetsCommand"));
            importButton.Bind(IsEnabledProperty, new Binding("!IsBusy"));
            importButton.Bind(IsVisibleProperty, new Binding("HasHub"));
            importButton.Bind(ContentControl.ContentProperty, new Binding("ImportTargetsText"));
            actions.Children.Add(importButton);

            content.Children.Add(actions);
            card.Child = content;
            return card;
        }

        /// <summary>
        /// Address box and add/import buttons above the target cards, so targets can be added
        /// once the list is no longer empty.
        /// </summary>
        private Grid CreateAddTargetRow()
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 10
            };
            // Left in the default column 0, the star column, so the address box fills whatever
            // width the two buttons leave.
            row.Children.Add(CreateAddressBox());

            var addButton = new Button();
            // The two Auto columns hold the buttons at their natural width, to the right of the
            // box.
            Grid.SetColumn(addButton, 1);
            addButton.Bind(Button.CommandProperty, new Binding("AddTargetCommand"));
            addButton.Bind(IsEnabledProperty, new Binding("!IsBusy"));
            addButton.Bind(ContentControl.ContentProperty, new Binding("AddTargetText"));
            row.Children.Add(addButton);

            var importButton = new Button();
            Grid.SetColumn(importButton, 2);
            importButton.Bind(Button.CommandProperty, new Binding("ImportTargetsCommand"));
            importButton.Bind(IsEnabledProperty, new Binding("!IsBusy"));
            importButton.Bind(ContentControl.ContentProperty, new Binding("ImportTargetsText"));
            row.Children.Add(importButton);

            return row;
        }

        /// <summary>
        /// Each call returns a new TextBox, since one control can have only one parent. Both boxes
        /// write to the same NewTargetAddress through the two-way Text binding, so text typed in
        /// either reaches the view model.
        /// </summary>
        private static TextBox CreateAddressBox()
        {
            var address = new TextBox();
            address.Bind(TextBox.TextProperty, new Binding("NewTargetAddress") { Mode = BindingMode.TwoWay });
            address.Bind(TextBox.PlaceholderTextProperty, new Binding("NewTargetAddressPlaceholder"));
            address.Bind(IsEnabledProperty, new Binding("!IsBusy"));
            return address;
        }

        /// <summary>
        /// One target card: AvailabilityTargetCard.axaml, bound to the item it is built for.
        /// </summary>
        private static Control BuildAvailabilityTargetItem() => new AvailabilityTargetCard();

        /// <summary>
        /// Right-aligned in row 2, the Auto row, so the footer stays below the body whatever the
        /// body's height.
        /// </summary>
        private StackPanel CreateFooter()
        {
            var footer = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };
            Grid.SetRow(footer, 2);

            // Footer buttons use a fixed 18-pixel icon and a spacing of 7, where the header uses
            // the default icon size and 8.
            var notificationsButton = new Button { Content = IconLabel(MaterialIconKind.BellOutline, "ManageNotificationsText", 7, 18) };
            notificationsButton.Bind(Button.CommandProperty, new Binding("ManageNotificationsCommand"));
            // The same flag controls both enabled state and visibility, so when
            // CanManageNotifications is false the button is hidden and disabled.
            notificationsButton.Bind(IsEnabledProperty, new Binding("CanManageNotifications"));
            notificationsButton.Bind(IsVisibleProperty, new Binding("CanManageNotifications"));
            footer.Children.Add(notificationsButton);

            // MinWidth keeps the close button from shrinking to the width of a short translated
            // label.
            var closeButton = new Button
            {
                MinWidth = 110,
                Content = IconLabel(MaterialIconKind.Close, "CloseText", 7, 18)
            };
            closeButton.Bind(Button.CommandProperty, new Binding("CloseCommand"));
            footer.Children.Add(closeButton);

            return footer;
        }

        /// <summary>
        /// Builds one caption/value pair. The caption gets the caption style, 12pt in the secondary
        /// brush, and the value is semi-bold, 5 pixels below it. For example, CreateMetric(2,
        /// "DownCaption", "DownValue") places the pair in the third summary column.
        /// </summary>
        private static StackPanel CreateMetric(int column, string captionPath, string valuePath)
        {
            var metric = new StackPanel();
            Grid.SetColumn(metric, column);

            var caption = new TextBlock();
            caption.Classes.Add("caption");
            caption.Bind(TextBlock.TextProperty, new Binding(captionPath));
            metric.Children.Add(caption);

            var value = new TextBlock { Margin = new Thickness(0, 5, 0, 0), FontWeight = FontWeight.SemiBold };
            value.Bind(TextBlock.TextProperty, new Binding(valuePath));
            metric.Children.Add(value);

            return metric;
        }

        /// <summary>
        /// With a null size the icon's Width and Height stay unset and it keeps its default size.
        /// With 18, as in the footer, it is drawn at 18 by 18.
        /// </summary>
        private static StackPanel IconLabel(MaterialIconKind kind, string textPath, double spacing, double? iconSize)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
            var icon = new MaterialIcon { Kind = kind };
            if (iconSize.HasValue)
            {
                icon.Width = iconSize.Value;
                icon.Height = iconSize.Value;
            }
            panel.Children.Add(icon);
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(textPath));
            panel.Children.Add(text);
            return panel;
        }

        /// <summary>
        /// Avalonia passes null as the starting selector, so x.OfType&lt;T&gt;() begins a fresh
        /// chain. Chained Class calls, as in "metric-value" plus "attention", match only controls
        /// that carry both classes. The params array lets each call list any number of setters.
        /// </summary>
        private static Style CreateStyle(Func<Selector?, Selector> selector, params Setter[] setters)
        {
            var style = new Style(selector);
            foreach (var setter in setters)
            {
                style.Setters.Add(setter);
            }
            return style;
        }

        /// <summary>
        /// The setter's value is a DynamicResourceExtension, so the brush is looked up by key at
        /// run time and changes with the theme without rebuilding any control.
        /// </summary>
        private static Setter Resource(AvaloniaProperty property, string key)
        {
            return new Setter(property, new DynamicResourceExtension(key));
        }
    }
}
