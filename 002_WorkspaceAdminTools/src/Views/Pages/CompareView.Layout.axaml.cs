/*
 * Builds the Compare & Sync page entirely in code: button styles, converter resources, and a
 * four-row control tree whose bindings all resolve against the view's DataContext. BuildLayout
 * does the work in a fixed order: it adds styles and converters, assembles the header, selection
 * card, summary cards and results area, then publishes a NameScope so the grid, details panel and
 * details toggle can be looked up by name. CreateFilterCard reads converters that BuildLayout has
 * already put in Resources, so it only works after that step. The remaining static helpers build
 * templates, detail lines and brushes that are shared by the layout.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

using WorkspaceAdminTools.Converters;

namespace WorkspaceAdminTools.Views.Pages;

public partial class CompareView : UserControl
{
    /// <summary>
    /// Colours are packed 32-bit ARGB values with the alpha byte first, so the leading FF makes
    /// each of these fully opaque; SolidBrush turns them into brushes.
    /// </summary>
    private const uint White = 0xFFFFFFFF;
    private const uint TextDark = 0xFF172033;
    private const uint TextMuted = 0xFF667085;
    private const uint TextHint = 0xFF98A2B3;
    private const uint TextSecondary = 0xFF475467;
    private const uint CardBorder = 0xFFDDE2E8;

    /// <summary>
    /// Replaces any markup with a tree built by hand; every Binding here has no explicit Source, so
    /// it resolves against whatever DataContext the view receives, and unresolved paths simply
    /// leave the target at its fallback or default.
    /// </summary>
    private void BuildLayout()
    {
        // Filled with Register calls as controls are created and attached to the view only at the
        // end, so lookups by name succeed only once BuildLayout has finished.
        var nameScope = new NameScope();

        // Only adds a class name; any styling it triggers comes from styles defined outside this
        // method.
        Classes.Add("pageSurface");

        // Base look for the "Run comparison" button; these setters sit in the view's own Styles,
        // so they apply to any Button with the compareAction class inside this view.
        Styles.Add(new Style(x => x.OfType<Button>().Class("compareAction"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFF1565C0)),
                new Setter(TemplatedControl.ForegroundProperty, SolidBrush(White)),
                new Setter(TemplatedControl.BorderBrushProperty, SolidBrush(0xFF0D47A1)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            },
        });
        // The pointer-over selector is more specific than the base style, so only Background
        // changes on hover while the border and weight stay as set above.
        Styles.Add(new Style(x => x.OfType<Button>().Class("compareAction").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFF0D47A1)),
                new Setter(TemplatedControl.ForegroundProperty, SolidBrush(White)),
            },
        });
        // Targets the ContentPresenter inside the button template rather than the Button, because
        // a value set on the presenter itself wins over the Foreground it would otherwise inherit
        // from the Button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("compareAction").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.ForegroundProperty, SolidBrush(White)),
            },
        });
        // Apply action uses the same shape as compareAction with a different palette, which keeps
        // it visually separate from the neutral "secondary" buttons.
        Styles.Add(new Style(x => x.OfType<Button>().Class("applyAction"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFFDC2626)),
                new Setter(TemplatedControl.ForegroundProperty, SolidBrush(White)),
                new Setter(TemplatedControl.BorderBrushProperty, SolidBrush(0xFFB91C1C)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("applyAction").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFFB91C1C)),
                new Setter(TemplatedControl.ForegroundProperty, SolidBrush(White)),
            },
        });
        // Same presenter override as for compareAction, so the label text stays white in the
        // normal state.
        Styles.Add(new Style(x => x.OfType<Button>().Class("applyAction").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.ForegroundProperty, SolidBrush(White)),
            },
        });
        // A second presenter rule limited to pointer-over, so the white label also holds while the
        // pointer is over the Apply button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("applyAction").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.ForegroundProperty, SolidBrush(White)),
            },
        });

        // These must be in Resources before CreateFilterCard and the Changed column are built,
        // because both fetch them with the indexer and a null-forgiving cast instead of looking
        // them up safely.
        Resources.Add("ActiveFilterBrushConverter", new ActiveFilterBrushConverter());
        Resources.Add("ActiveFilterBorderConverter", new ActiveFilterBorderConverter());
        Resources.Add("ChangedFieldBrushConverter", new ChangedFieldBrushConverter());

        // Rows are header (0), selection card (1), summary cards (2) and results (3); only the
        // last is star-sized. Inside a vertical ScrollViewer the height is unbounded, so MinHeight
        // keeps the results row from shrinking to its content.
        var rootGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
            RowSpacing = 10,
            MinHeight = 620,
        };

        // Horizontal scrolling is disabled so the grid is given the viewport width and wrapping
        // text and star columns can fit it, while vertical scrolling appears only when the content
        // is taller than the view.
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = rootGrid,
        };

        // Header
        var headerGrid = new Grid
        {
            [Grid.RowProperty] = 0,
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16,
        };
        // Left column is star-sized so the title and subtitle wrap instead of pushing the Apply
        // button out of view.
        headerGrid.Children.Add(new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            Spacing = 5,
            Children =
            {
                new TextBlock
                {
                    Text = "Compare & Sync",
                    Foreground = SolidBrush(TextDark),
                    FontSize = 26,
                    FontWeight = FontWeight.SemiBold,
                    Classes = { "pageTitle" },
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock
                {
                    Text = "Review proposed shared-contact changes before applying them.",
                    Foreground = SolidBrush(TextMuted),
                    FontSize = 13,
                    Classes = { "pageSubtitle" },
                    TextWrapping = TextWrapping.Wrap,
                },
            },
        });
        // Enablement is driven twice: by the bound CanApplySelectedChanges value and by whatever
        // CanExecute the bound command reports.
        headerGrid.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 1,
            Content = "Apply selected changes",
            Classes = { "applyAction" },
            [!Button.CommandProperty] = new Binding("ApplySelectedChangesCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("CanApplySelectedChanges"),
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(16, 8),
        });
        rootGrid.Children.Add(headerGrid);

        // Comparison card
        var organizationGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            ColumnSpacing = 12,
        };
        // Column layout "*,Auto,*" gives source and destination equal widths with the arrow
        // between them.
        organizationGrid.Children.Add(new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Source organization", Foreground = SolidBrush(TextMuted) },
                new ComboBox
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("AvailableOrganizations"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedSourceOrganization"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    MinWidth = 180,
                    [AutomationProperties.NameProperty] = "Source organization",
                    ItemTemplate = CreateOrganizationTemplate(),
                },
            },
        });
        // Purely visual separator in the Auto column; it carries no binding.
        organizationGrid.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Text = "→",
            FontSize = 18,
            Foreground = SolidBrush(TextMuted),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        organizationGrid.Children.Add(new StackPanel
        {
            [Grid.ColumnProperty] = 2,
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Destination organization", Foreground = SolidBrush(TextMuted) },
                new ComboBox
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("AvailableOrganizations"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedDestinationOrganization"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    MinWidth = 180,
                    [AutomationProperties.NameProperty] = "Destination organization",
                    ItemTemplate = CreateOrganizationTemplate(),
                },
            },
        });

        // Keeps the organization card stretching while the Run comparison button takes only the
        // width it needs on the right.
        var comparisonGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 14,
        };
        // The light card wraps only the two pickers, so the Run button sits outside it.
        comparisonGrid.Children.Add(new Border
        {
            [Grid.ColumnProperty] = 0,
            Background = SolidBrush(0xFFF8FAFC),
            BorderBrush = SolidBrush(CardBorder),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = organizationGrid,
        });
        // HorizontalAlignment.Stretch on the button fills the Auto column's width, which here
        // equals the button's own desired width.
        comparisonGrid.Children.Add(new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                new Button
                {
                    Content = "Run comparison",
                    Classes = { "compareAction" },
                    [!Button.CommandProperty] = new Binding("CompareDirectoriesCommand"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(16, 8),
                },
            },
        });

        // Each toggle's Tag string matches the position at which a column is added to CompareGrid
        // below, for example "5" for the sixth column, "Changed"; all toggles start checked,
        // matching columns that start visible.
        var columnsPanel = new StackPanel
        {
            Spacing = 7,
            MinWidth = 190,
            Margin = new Thickness(8),
            Children =
            {
                new TextBlock { Text = "Visible columns", FontWeight = FontWeight.SemiBold, FontSize = 15 },
                ColumnToggle("Select", "0"),
                ColumnToggle("Action", "1"),
                ColumnToggle("Name", "2"),
                ColumnToggle("Email", "3"),
                ColumnToggle("Changes", "5"),
            },
        };

        // One star column for the search box and three Auto columns, so the buttons keep their
        // natural width and the search box takes the rest.
        var searchGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            ColumnSpacing = 6,
        };
        // PropertyChanged pushes each keystroke into SearchText instead of waiting for focus to
        // leave the box.
        searchGrid.Children.Add(new TextBox
        {
            [Grid.ColumnProperty] = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Watermark = "Search name, email, department, title, or changed field...",
            [AutomationProperties.NameProperty] = "Search comparison results",
            [!TextBox.TextProperty] = new Binding("SearchText") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
        });
        // The button label comes from SortModeText, so it can change whenever the bound sort mode
        // changes.
        searchGrid.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 1,
            [!ContentControl.ContentProperty] = new Binding("SortModeText"),
            Classes = { "secondary" },
            [!Button.CommandProperty] = new Binding("ToggleSortCommand"),
            Padding = new Thickness(11, 6),
        });
        // Sends ExportPreviewCommand; this view adds no other behaviour to the button.
        searchGrid.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 2,
            Content = "Export CSV",
            Classes = { "secondary" },
            [!Button.CommandProperty] = new Binding("ExportPreviewCommand"),
            Padding = new Thickness(11, 6),
        });
        // Has no Command; clicking it only opens the flyout holding columnsPanel, aligned to the
        // button's right edge below it.
        searchGrid.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 3,
            Content = "Columns",
            Classes = { "secondary" },
            Padding = new Thickness(11, 6),
            Flyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight,
                Content = columnsPanel,
            },
        });

        // Name is set on the control and registered in the scope, since only the scope makes it
        // findable once the tree is built in code.
        var detailsToggle = new Button
        {
            Name = "DetailsToggle",
            Content = "Show details",
            Classes = { "secondary" },
            Padding = new Thickness(11, 6),
        };
        // Registration must come before nameScope.Complete at the end of BuildLayout.
        nameScope.Register("DetailsToggle", detailsToggle);
        // The only event wired directly on this button; its effect lives in DetailsToggle_Click.
        detailsToggle.Click += DetailsToggle_Click;

        // WrapPanel lets the filter and selection controls flow onto extra lines when the card is
        // narrow, with 8 px between items and between lines.
        var selectionPanel = new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 8,
            Children =
            {
                new ComboBox
                {
                    // Fixed width keeps the action filter from resizing as different filter items
                    // are selected.
                    Width = 160,
                    [!ItemsControl.ItemsSourceProperty] = new Binding("ActionFilters"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedActionFilter"),
                },
                new CheckBox
                {
                    Content = "Show only checked results",
                    [!ToggleButton.IsCheckedProperty] = new Binding("SelectedOnly"),
                    VerticalAlignment = VerticalAlignment.Center,
                    [ToolTip.TipProperty] = "Show only rows that you have checked",
                },
                new Button
                {
                    Content = "Select visible",
                    Classes = { "secondary" },
                    [!Button.CommandProperty] = new Binding("SelectAllVisibleCommand"),
                    Padding = new Thickness(11, 6),
                },
                new Button
                {
                    Content = "Clear",
                    Classes = { "secondary" },
                    [!Button.CommandProperty] = new Binding("ClearSelectionCommand"),
                    Padding = new Thickness(11, 6),
                },
                new Button
                {
                    Content = "Invert",
                    Classes = { "secondary" },
                    [!Button.CommandProperty] = new Binding("InvertSelectionCommand"),
                    Padding = new Thickness(11, 6),
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("SelectedCount") { StringFormat = "{0} selected" },
                    Foreground = SolidBrush(TextMuted),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                detailsToggle,
            },
        };

        // Stacks the picker row, the search row and the selection row into one card in root row 1.
        rootGrid.Children.Add(new Border
        {
            [Grid.RowProperty] = 1,
            Background = SolidBrush(White),
            BorderBrush = SolidBrush(CardBorder),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 0, 2),
            Classes = { "pageCard" },
            Child = new StackPanel
            {
                Spacing = 7,
                Children = { comparisonGrid, searchGrid, selectionPanel },
            },
        });

        // Filter summary cards
        var summaryGrid = new Grid
        {
            [Grid.RowProperty] = 2,
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*"),
            ColumnSpacing = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Each card takes its grid column and four binding paths; for column 0 the Button runs
        // FilterCreatesCommand, the count shows CreateCount, and IsCreatesFilterActive drives the
        // card colours. Only Creates uses a 19 pt count, the rest use 18.
        summaryGrid.Children.Add(CreateFilterCard(0, "Creates", "FilterCreatesCommand", "IsCreatesFilterActive", "CreateCount", 19));
        summaryGrid.Children.Add(CreateFilterCard(1, "Updates", "FilterUpdatesCommand", "IsUpdatesFilterActive", "UpdateCount", 18));
        summaryGrid.Children.Add(CreateFilterCard(2, "Deleted", "FilterDeletedCommand", "IsDeletedFilterActive", "DeletedCount", 18));
        summaryGrid.Children.Add(CreateFilterCard(3, "Excluded", "FilterExcludedCommand", "IsExcludedFilterActive", "ExcludedCount", 18));
        summaryGrid.Children.Add(CreateFilterCard(4, "No change", "FilterNoChangeCommand", "IsNoChangeFilterActive", "NoChangeCount", 18));
        // Five star columns split the row evenly, so each card gets one fifth of the width left
        // after four 12 px gaps.
        rootGrid.Children.Add(summaryGrid);

        // Results and details
        var changedFieldConverter = (IValueConverter)Resources["ChangedFieldBrushConverter"]!;

        // Grid.RowProperty here refers to the inner results card grid defined below ("Auto,*"), so
        // the DataGrid fills its star row. IsReadOnly stops cell editing, while the template
        // CheckBox in the first column still writes IsSelected through its binding.
        var compareGrid = new DataGrid
        {
            Name = "CompareGrid",
            [Grid.RowProperty] = 1,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserResizeColumns = true,
            CanUserReorderColumns = true,
            CanUserSortColumns = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            [!DataGrid.ItemsSourceProperty] = new Binding("PreviewItems"),
            [!DataGrid.SelectedItemProperty] = new Binding("SelectedPreviewItem"),
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 0,
        };
        // Registered so code elsewhere can reach the grid and its Columns by name.
        nameScope.Register("CompareGrid", compareGrid);
        // The CheckBox binds IsSelected on each row item; IsChecked binds two-way by default, so
        // clicks update the item.
        compareGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Sync",
            Width = new DataGridLength(58),
            CellTemplate = new FuncDataTemplate<object>((_, _) => new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                [!ToggleButton.IsCheckedProperty] = new Binding("IsSelected"),
            }),
        });
        // Fixed 88 px column; together with the 58 px Sync column that leaves 146 px before the
        // star columns share space.
        compareGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Action",
            Binding = new Binding("Action"),
            Width = new DataGridLength(88),
        });
        // Star columns share what remains in the ratio 2 : 3.2 : 1.4 : 2.5 (total 9.1). With about
        // 1000 px available, 854 px remain, giving Name about 188, Email 300, Department 131 and
        // Changed 235 px.
        compareGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Name",
            Binding = new Binding("Name"),
            Width = new DataGridLength(2, DataGridLengthUnitType.Star),
        });
        compareGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Email",
            Binding = new Binding("Email"),
            Width = new DataGridLength(3.2, DataGridLengthUnitType.Star),
        });
        compareGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Department",
            Binding = new Binding("Department"),
            Width = new DataGridLength(1.4, DataGridLengthUnitType.Star),
        });
        // Text and colour come from different properties: ChangedFieldsDisplay supplies the words,
        // while ChangedFields goes through the converter fetched from Resources to pick the
        // foreground.
        compareGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Changed",
            Width = new DataGridLength(2.5, DataGridLengthUnitType.Star),
            CellTemplate = new FuncDataTemplate<object>((_, _) => new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("ChangedFieldsDisplay"),
                [!TextBlock.ForegroundProperty] = new Binding("ChangedFields") { Converter = changedFieldConverter },
            }),
        });

        // Column 0 holds the results card; the Auto column holds the details panel, so it takes no
        // width while that panel is hidden.
        var resultsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
            VerticalAlignment = VerticalAlignment.Stretch,
            MinHeight = 0,
        };
        // Adding before setting the row is fine, since Grid reads the attached Row value at layout
        // time.
        rootGrid.Children.Add(resultsGrid);
        Grid.SetRow(resultsGrid, 3);

        // The inner grid keeps an Auto row above the DataGrid's star row, and MinHeight 0 lets the
        // card shrink inside the root grid's star row.
        resultsGrid.Children.Add(new Border
        {
            Background = SolidBrush(White),
            BorderBrush = SolidBrush(CardBorder),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18),
            Classes = { "pageCard" },
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                MinHeight = 0,
                VerticalAlignment = VerticalAlignment.Stretch,
                Children = { compareGrid },
            },
        });

        // Starts hidden with a fixed 310 px width; nothing in this file shows it, so its
        // visibility depends on code outside BuildLayout. Its own ScrollViewer lets long details
        // scroll independently of the page.
        var detailsPanel = new Border
        {
            Name = "DetailsPanel",
            Width = 310,
            IsVisible = false,
            Background = SolidBrush(White),
            BorderBrush = SolidBrush(CardBorder),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18),
            Classes = { "pageCard" },
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            // The fixed heading; the lines after it bind through
                            // SelectedPreviewItem, and FallbackValue shows when that path cannot
                            // resolve, for example "Select a result" when no row is selected. The
                            // DetailValue lines have no fallback.
                            Text = "Comparison details",
                            Foreground = SolidBrush(TextDark),
                            FontSize = 18,
                            FontWeight = FontWeight.SemiBold,
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("SelectedPreviewItem.Name") { FallbackValue = "Select a result" },
                            Foreground = SolidBrush(TextDark),
                            FontSize = 18,
                            FontWeight = FontWeight.SemiBold,
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("SelectedPreviewItem.Email") { FallbackValue = "—" },
                            Foreground = SolidBrush(TextSecondary),
                            TextWrapping = TextWrapping.Wrap,
                        },
                        new StackPanel
                        {
                            Spacing = 4,
                            Children =
                            {
                                new TextBlock { Text = "Action", Foreground = SolidBrush(TextMuted), FontSize = 12 },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("SelectedPreviewItem.Action") { FallbackValue = "—" },
                                    Foreground = SolidBrush(TextDark),
                                },
                            },
                        },
                        new StackPanel
                        {
                            Spacing = 4,
                            Children =
                            {
                                new TextBlock { Text = "Changed fields", Foreground = SolidBrush(TextMuted), FontSize = 12 },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("SelectedPreviewItem.ChangedFieldsDisplay") { FallbackValue = "—" },
                                    Foreground = SolidBrush(TextDark),
                                    TextWrapping = TextWrapping.Wrap,
                                },
                            },
                        },
                        new Separator(),
                        DetailHeading("Display name"),
                        DetailValue("SelectedPreviewItem.CurrentDisplayName", "Current: {0}", TextMuted, true),
                        DetailValue("SelectedPreviewItem.NewDisplayName", "New: {0}", TextDark, true),
                        DetailHeading("Department"),
                        DetailValue("SelectedPreviewItem.CurrentDepartment", "Current: {0}", TextMuted, false),
                        DetailValue("SelectedPreviewItem.NewDepartment", "New: {0}", TextDark, false),
                        DetailHeading("Title"),
                        DetailValue("SelectedPreviewItem.CurrentTitle", "Current: {0}", TextMuted, true),
                        DetailValue("SelectedPreviewItem.NewTitle", "New: {0}", TextDark, true),
                        DetailHeading("Phone"),
                        DetailValue("SelectedPreviewItem.CurrentPhone", "Current: {0}", TextMuted, false),
                        DetailValue("SelectedPreviewItem.NewPhone", "New: {0}", TextDark, false),
                        new StackPanel
                        {
                            Spacing = 4,
                            Children =
                            {
                                new TextBlock { Text = "Exclusion reason", Foreground = SolidBrush(TextMuted), FontSize = 12 },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("SelectedPreviewItem.ExcludedReason") { FallbackValue = "—" },
                                    Foreground = SolidBrush(TextDark),
                                    TextWrapping = TextWrapping.Wrap,
                                },
                            },
                        },
                    },
                },
            },
        };
        // Registered under the same string as its Name so both lookups agree.
        nameScope.Register("DetailsPanel", detailsPanel);

        // Wrapped in a grid placed in column 1, so the Border keeps its own layout inside that
        // cell.
        resultsGrid.Children.Add(new Grid
        {
            [Grid.ColumnProperty] = 1,
            Children = { detailsPanel },
        });

        // Attaching the scope to the view is what lets lookups started from this control find
        // CompareGrid, DetailsPanel and DetailsToggle.
        NameScope.SetNameScope(this, nameScope);
        // Marks the scope finished, so it must stay after every Register call above.
        nameScope.Complete();

        // Local helper used only by columnsPanel; it captures nothing and exists to attach the
        // shared click handler to each toggle.
        CheckBox ColumnToggle(string header, string index)
        {
            // Tag holds the column position as a string, for example "3" for Email, and the click
            // handler receives the toggle as sender.
            var toggle = new CheckBox { Content = header, Tag = index, IsChecked = true };
            toggle.Click += ColumnVisibility_Click;
            return toggle;
        }
    }

    /// <summary>
    /// Builds one clickable summary card: the Button supplies the command and grid column, and a
    /// bound Border draws the card whose colours reflect the active filter state.
    /// </summary>
    private Button CreateFilterCard(int column, string label, string commandPath, string activePath, string countPath, double countFontSize)
    {
        // Both converters are read from Resources, which BuildLayout fills before it calls this
        // method.
        var brushConverter = (IValueConverter)Resources["ActiveFilterBrushConverter"]!;
        var borderConverter = (IValueConverter)Resources["ActiveFilterBorderConverter"]!;

        // Transparent background with zero border, padding and margin removes the button's own
        // chrome, so only the inner Border is seen, and content stretching lets that Border fill
        // the column.
        return new Button
        {
            [Grid.ColumnProperty] = column,
            [!Button.CommandProperty] = new Binding(commandPath),
            Background = SolidBrush(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = new Border
            {
                [!Border.BackgroundProperty] = new Binding(activePath) { Converter = brushConverter },
                [!Border.BorderBrushProperty] = new Binding(activePath) { Converter = borderConverter },
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,Auto"),
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new StackPanel
                        {
                            // Label and count span both columns of row 0, leaving row 1 for the
                            // small "Select" hint aligned to the right.
                            [Grid.RowProperty] = 0,
                            [Grid.ColumnSpanProperty] = 2,
                            Children =
                            {
                                new TextBlock { Text = label, Foreground = SolidBrush(TextMuted) },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding(countPath),
                                    Foreground = SolidBrush(TextDark),
                                    FontSize = countFontSize,
                                    FontWeight = FontWeight.SemiBold,
                                },
                            },
                        },
                        new TextBlock
                        {
                            [Grid.RowProperty] = 1,
                            [Grid.ColumnProperty] = 1,
                            Text = "Select",
                            Foreground = SolidBrush(TextHint),
                            FontSize = 10,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Margin = new Thickness(0, 6, 0, 0),
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Called once per ComboBox, so each picker gets its own template instance.
    /// </summary>
    private static IDataTemplate CreateOrganizationTemplate()
    {
        // Each organization item is shown by its DisplayName; an item without that property shows
        // no text.
        return new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DisplayName"),
        });
    }

    /// <summary>
    /// Plain bold label for one detail group; it carries no binding.
    /// </summary>
    private static TextBlock DetailHeading(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = SolidBrush(TextDark),
            FontWeight = FontWeight.SemiBold,
        };
    }

    /// <summary>
    /// Builds one bound detail line; the format wraps the value, so "Sales" with "Current: {0}"
    /// shows "Current: Sales".
    /// </summary>
    private static TextBlock DetailValue(string path, string format, uint color, bool wrap)
    {
        // StringFormat applies only to the bound value, so the brush and wrapping settings stay
        // separate.
        var textBlock = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(path) { StringFormat = format },
            Foreground = SolidBrush(color),
        };
        // Wrapping is requested only for the display-name and title lines; the other lines stay on
        // one line.
        if (wrap)
        {
            textBlock.TextWrapping = TextWrapping.Wrap;
        }

        return textBlock;
    }

    /// <summary>
    /// Makes a new immutable brush on each call from a packed ARGB value, so callers never share a
    /// mutable brush.
    /// </summary>
    private static IBrush SolidBrush(uint color) => new ImmutableSolidColorBrush(color);
}
