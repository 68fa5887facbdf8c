using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using WorkspaceAdminTools.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Builds the whole dashboard visual tree in code and attaches it to the given view. The
    /// construction order matters: styles and content go in between BeginInit and EndInit, and the
    /// name scope is attached and completed only after EndInit. Every binding without an explicit
    /// Source resolves against the DataContext the view passes down. A property name that doesn't
    /// match the view model leaves that control blank or at its default rather than throwing.
    /// </summary>
    private static void PopulateLayout(DashboardView view)
    {
        var nameScope = new NameScope();
        // Between BeginInit and EndInit the view is in its initializing state, so all styles and
        // children below are added before it finishes initializing.
        view.BeginInit();
        view.Classes.Add("pageSurface");

        // Styles added to view.Styles apply to this view and its descendants only. Values set
        // directly on a control always beat these setters. That is why the CornerRadius of 12 set
        // on each card below keeps the cards at 12 even if this style's radius is changed.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("dashboardCard"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(4294967295u)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(4293191660u)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12, 12, 12, 12)),
                new Setter(Decorator.PaddingProperty, new Thickness(18, 18, 18, 18))
            }
        });
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("heroCard"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(4294967295u)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(4292731882u)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12, 12, 12, 12)),
                new Setter(Decorator.PaddingProperty, new Thickness(18, 18, 18, 18))
            }
        });
        // Small pill-shaped label background. Only Borders carrying the "eyebrow" class pick this
        // up.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("eyebrow"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(4293916927u)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(9, 9, 9, 9)),
                new Setter(Decorator.PaddingProperty, new Thickness(9, 4, 9, 4))
            }
        });
        // The Margin here is overridden on every quick-action button, because each one sets its
        // own Margin of 4 locally. Editing this Margin changes only "dashboardTool" buttons that
        // don't set one.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("dashboardTool"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 50.0),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 4, 0, 4)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8, 12, 8)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(4294507260u)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(4293191660u)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4281614420u)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)
            }
        });
        // Pseudo-classes such as ":pointerover" live in the control's Classes, so Class() matches
        // them. Later styles win over earlier ones for the same property, so this style must stay
        // after the base "dashboardTool" style. If it moves above, the hover background, border
        // and foreground are overwritten by the base values and hover shows no change.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("dashboardTool").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(4293981951u)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(4289907967u)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4279721171u))
            }
        });
        // Sets only size, padding and content alignment. The buttons that use it also carry
        // "secondary", so background and border come from whatever styles that class has.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("compactCenteredButton"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 34.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6, 12, 6)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // Same shape as "compactCenteredButton" but slightly taller and wider. It is used for the
        // header's Refresh button.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("dashboardHeaderButton"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 36.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 7, 14, 7)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // Zero padding and border thickness make the button take up only the size of its text, so
        // it lines up with the surrounding text edges.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("linkButton"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4279721171u)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)
            }
        });

        // Horizontal scrolling is Disabled rather than Hidden, so the content is measured against
        // the viewport width. That is what lets the wrapping text and star-sized grids below fit
        // the window. Vertical scrolling appears only when the page is taller than the viewport.
        var pageScroll = new ScrollViewer
        {
            Name = "PageScroll",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Only the scroll viewer is given a name in this scope. Every other control here is
        // unnamed and cannot be found by name.
        nameScope.Register("PageScroll", pageScroll);
        view.Content = pageScroll;

        // Left alignment stops the stack from stretching on its own; its width comes only from the
        // binding below.
        var rootStack = new StackPanel
        {
            Spacing = 18,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        pageScroll.Content = rootStack;

        // The converter is looked up in the view's own resources first and in the application
        // resources only when that yields nothing. If neither holds an IValueConverter under this
        // key, the result is null and the binding passes the raw viewport width through unchanged.
        // The converter is read once here, so replacing the resource later does not affect this
        // binding.
        var widthConverter = (view.FindResource("ScrollViewportWidthConverter")
            ?? Application.Current?.FindResource("ScrollViewportWidthConverter")) as IValueConverter;
        // Ties the content width to the scroll viewer's visible width, so the stack follows window
        // resizes instead of sizing to its widest child. Without this, the star columns and
        // wrapping text further down would have no fixed width to share out.
        rootStack.Bind(Layoutable.WidthProperty, new Binding("Viewport.Width")
        {
            Source = pageScroll,
            Converter = widthConverter
        });

        // The title column is "*" so the heading and subtitle wrap within the remaining width. The
        // Refresh button in the Auto column keeps its natural size at the right.
        rootStack.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 2),
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock
                        {
                            // FontSize, weight and foreground are set locally, so any style for
                            // "pageTitle" cannot change them here. The same applies to
                            // "pageSubtitle" below.
                            Text = "Home",
                            FontSize = 26,
                            FontWeight = FontWeight.SemiBold,
                            Foreground = new ImmutableSolidColorBrush(4279244840u),
                            Classes = { "pageTitle" },
                            TextWrapping = TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text = "Workspace health, administration, and recent activity at a glance.",
                            Foreground = new ImmutableSolidColorBrush(4284903557u),
                            FontSize = 13,
                            Classes = { "pageSubtitle" },
                            TextWrapping = TextWrapping.Wrap
                        }
                    }
                },
                new Button
                {
                    [Grid.ColumnProperty] = 1,
                    Content = "↻  Refresh",
                    [!Button.CommandProperty] = new Binding("RefreshCommand"),
                    [!Button.IsEnabledProperty] = new Binding("!IsBusy"),
                    Classes = { "secondary", "dashboardHeaderButton" },
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        });

        // All three rows are Auto, so a row whose card is hidden through IsVisible takes no
        // height.
        rootStack.Children.Add(new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            RowSpacing = 16,
            Children =
            {
                new Border
                {
                    // The "heroCard" style is added after "dashboardCard" and sets the same
                    // properties. This card carries only "heroCard", so its border brush comes
                    // from that style alone.
                    Classes = { "heroCard", "pageCard" },
                    CornerRadius = new CornerRadius(12, 12, 12, 12),
                    [Grid.RowProperty] = 0,
                    Child = new StackPanel
                    {
                        Spacing = 16,
                        Children =
                        {
                            new Grid
                            {
                                // Proportional split of the hero row. For example, with 1000 px
                                // available, 18 px go to the gap and the remaining 982 px are
                                // split 1.35 : 1, about 564 px and 418 px.
                                ColumnDefinitions = new ColumnDefinitions("1.35*,*"),
                                ColumnSpacing = 18,
                                Children =
                                {
                                    new StackPanel
                                    {
                                        Spacing = 12,
                                        Children =
                                        {
                                            new Border
                                            {
                                                Classes = { "eyebrow" },
                                                HorizontalAlignment = HorizontalAlignment.Left,
                                                Child = new TextBlock
                                                {
                                                    Text = "CURRENT ORGANIZATION",
                                                    FontSize = 10,
                                                    FontWeight = FontWeight.SemiBold,
                                                    Foreground = new ImmutableSolidColorBrush(4279721171u)
                                                }
                                            },
                                            new StackPanel
                                            {
                                                Spacing = 3,
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        // Ellipsis trimming keeps a long organization name
                                                        // or domain on one line inside the star column.
                                                        // Wrapping here would push the rest of the left
                                                        // column down.
                                                        [!TextBlock.TextProperty] = new Binding("OrganizationName"),
                                                        FontSize = 25,
                                                        FontWeight = FontWeight.SemiBold,
                                                        Foreground = new ImmutableSolidColorBrush(4279244840u),
                                                        TextTrimming = TextTrimming.CharacterEllipsis
                                                    },
                                                    new TextBlock
                                                    {
                                                        [!TextBlock.TextProperty] = new Binding("PrimaryDomain"),
                                                        FontSize = 13,
                                                        Foreground = new ImmutableSolidColorBrush(4284903557u),
                                                        TextTrimming = TextTrimming.CharacterEllipsis
                                                    }
                                                }
                                            },
                                            new StackPanel
                                            {
                                                Orientation = Orientation.Horizontal,
                                                Spacing = 8,
                                                Children =
                                                {
                                                    new Border
                                                    {
                                                        Background = new ImmutableSolidColorBrush(4294112503u),
                                                        CornerRadius = new CornerRadius(6, 6, 6, 6),
                                                        Padding = new Thickness(10, 6, 10, 6),
                                                        Child = new TextBlock
                                                        {
                                                            [!TextBlock.TextProperty] = new Binding("ConnectionMethod"),
                                                            FontSize = 11,
                                                            FontWeight = FontWeight.SemiBold,
                                                            Foreground = new ImmutableSolidColorBrush(4281614420u),
                                                            VerticalAlignment = VerticalAlignment.Center
                                                        }
                                                    },
                                                    new Button
                                                    {
                                                        [!Visual.IsVisibleProperty] = new Binding("ShowOperationalTools"),
                                                        Content = "Manage organization",
                                                        [!Button.CommandProperty] = new Binding("ShowOrganizationsCommand"),
                                                        Classes = { "secondary", "compactCenteredButton" }
                                                    }
                                                }
                                            }
                                        }
                                    },
                                    new Border
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        [!Border.BackgroundProperty] = new Binding("ConnectionBackground"),
                                        [!Border.BorderBrushProperty] = new Binding("ConnectionBorder"),
                                        BorderThickness = new Thickness(1, 1, 1, 1),
                                        CornerRadius = new CornerRadius(10, 10, 10, 10),
                                        Padding = new Thickness(16, 16, 16, 16),
                                        Child = new StackPanel
                                        {
                                            Spacing = 9,
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Children =
                                            {
                                                new Grid
                                                {
                                                    // The "*" column takes the remaining width for the
                                                    // title, while the status pill in the Auto column is
                                                    // sized to its text and stays on the right edge.
                                                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            Text = "Connection health",
                                                            [!TextBlock.ForegroundProperty] = new Binding("ConnectionForeground"),
                                                            FontWeight = FontWeight.SemiBold,
                                                            VerticalAlignment = VerticalAlignment.Center
                                                        },
                                                        new Border
                                                        {
                                                            [Grid.ColumnProperty] = 1,
                                                            Background = new ImmutableSolidColorBrush(553648127u),
                                                            CornerRadius = new CornerRadius(10, 10, 10, 10),
                                                            Padding = new Thickness(9, 4, 9, 4),
                                                            Child = new TextBlock
                                                            {
                                                                [!TextBlock.TextProperty] = new Binding("ConnectionStatus"),
                                                                [!TextBlock.ForegroundProperty] = new Binding("ConnectionForeground"),
                                                                FontWeight = FontWeight.SemiBold,
                                                                FontSize = 12,
                                                                VerticalAlignment = VerticalAlignment.Center,
                                                                HorizontalAlignment = HorizontalAlignment.Center
                                                            }
                                                        }
                                                    }
                                                },
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("CapabilitySummary"),
                                                    [!TextBlock.ForegroundProperty] = new Binding("ConnectionForeground"),
                                                    TextWrapping = TextWrapping.Wrap,
                                                    FontSize = 13
                                                },
                                                new Grid
                                                {
                                                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                                    ColumnSpacing = 8,
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            // Label and value share the bound foreground. Only
                                                            // the opacity, 0.7 against 0.9, sets the label
                                                            // apart, so a change to ConnectionForeground
                                                            // recolours both.
                                                            Text = "Last tested",
                                                            [!TextBlock.ForegroundProperty] = new Binding("ConnectionForeground"),
                                                            Opacity = 0.7,
                                                            FontSize = 11
                                                        },
                                                        new TextBlock
                                                        {
                                                            [Grid.ColumnProperty] = 1,
                                                            [!TextBlock.TextProperty] = new Binding("LastTested"),
                                                            [!TextBlock.ForegroundProperty] = new Binding("ConnectionForeground"),
                                                            Opacity = 0.9,
                                                            FontSize = 11
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                },
                new Border
                {
                    Classes = { "dashboardCard", "quickRail", "pageCard" },
                    [!Visual.IsVisibleProperty] = new Binding("ShowOperationalTools"),
                    VerticalAlignment = VerticalAlignment.Top,
                    CornerRadius = new CornerRadius(12, 12, 12, 12),
                    [Grid.RowProperty] = 1,
                    Child = new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                        Children =
                        {
                            new StackPanel
                            {
                                Spacing = 3,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Text = "Quick actions",
                                        FontSize = 19,
                                        FontWeight = FontWeight.SemiBold,
                                        Foreground = new ImmutableSolidColorBrush(4279244840u)
                                    },
                                    new TextBlock
                                    {
                                        Text = "Common Workspace tools",
                                        FontSize = 12,
                                        Foreground = new ImmutableSolidColorBrush(4284903557u)
                                    }
                                }
                            },
                            new Border
                            {
                                [Grid.RowProperty] = 1,
                                Height = 1,
                                Background = new ImmutableSolidColorBrush(4293586160u),
                                Margin = new Thickness(0, 14, 0, 14)
                            },
                            new ResponsiveTilePanel
                            {
                                [Grid.RowProperty] = 2,
                                MinimumColumnWidth = 210,
                                MaximumColumns = 3,
                                Margin = new Thickness(-4, 0, -4, 0),
                                Children =
                                {
                                    new Button
                                    {
                                        // A local Margin of 4 on all sides replaces the style's
                                        // 0,4,0,4, giving an 8 px gap between neighbouring tiles
                                        // (4 + 4).
                                        Content = "Find users",
                                        [!Button.CommandProperty] = new Binding("ShowUsersCommand"),
                                        Classes = { "dashboardTool" },
                                        Margin = new Thickness(4, 4, 4, 4)
                                    },
                                    new Button
                                    {
                                        Content = "Gmail delegation",
                                        [!Button.CommandProperty] = new Binding("ShowGmailDelegationCommand"),
                                        Classes = { "dashboardTool" },
                                        Margin = new Thickness(4, 4, 4, 4)
                                    },
                                    new Button
                                    {
                                        Content = "Vacation / Auto Reply",
                                        [!Button.CommandProperty] = new Binding("ShowGmailVacationCommand"),
                                        Classes = { "dashboardTool" },
                                        Margin = new Thickness(4, 4, 4, 4)
                                    },
                                    new Button
                                    {
                                        Content = "Group directory",
                                        [!Button.CommandProperty] = new Binding("ShowGroupDirectoryCommand"),
                                        Classes = { "dashboardTool" },
                                        Margin = new Thickness(4, 4, 4, 4)
                                    },
                                    new Button
                                    {
                                        Content = "Group membership",
                                        [!Button.CommandProperty] = new Binding("ShowGroupMembershipCommand"),
                                        Classes = { "dashboardTool" },
                                        Margin = new Thickness(4, 4, 4, 4)
                                    },
                                    new Button
                                    {
                                        Content = "Calendar permissions",
                                        [!Button.CommandProperty] = new Binding("ShowCalendarPermissionsCommand"),
                                        Classes = { "dashboardTool" },
                                        Margin = new Thickness(4, 4, 4, 4)
                                    },
                                    new Button
                                    {
                                        Content = "Search calendar events",
                                        [!Button.CommandProperty] = new Binding("ShowCalendarEventsCommand"),
                                        Classes = { "dashboardTool" },
                                        Margin = new Thickness(4, 4, 4, 4)
                                    },
                                    new Button
                                    {
                                        Content = "Drive files and sharing",
                                        [!Button.CommandProperty] = new Binding("ShowDriveFilesCommand"),
                                        Classes = { "dashboardTool" },
                                        Margin = new Thickness(4, 4, 4, 4)
                                    },
                                    new Button
                                    {
                                        Content = "Administrative reports",
                                        [!Button.CommandProperty] = new Binding("ShowReportsCommand"),
                                        Classes = { "dashboardTool" },
                                        Margin = new Thickness(4, 4, 4, 4)
                                    }
                                }
                            }
                        }
                    }
                },
                new StackPanel
                {
                    Spacing = 16,
                    [Grid.RowProperty] = 2,
                    Children =
                    {
                        new Grid
                        {
                            // The wider 1.18* column is on the left in this row and on the right
                            // in the next row ("*,1.18*"). With 800 px and a 14 px gap, the 786 px
                            // split to about 426 px and 360 px.
                            ColumnDefinitions = new ColumnDefinitions("1.18*,*"),
                            ColumnSpacing = 14,
                            Children =
                            {
                                new Border
                                {
                                    Classes = { "dashboardCard", "pageCard" },
                                    CornerRadius = new CornerRadius(12, 12, 12, 12),
                                    Child = new StackPanel
                                    {
                                        Spacing = 10,
                                        Children =
                                        {
                                            new Grid
                                            {
                                                // The header uses "*,Auto" so the health badge hugs
                                                // the right edge whatever the title length.
                                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        Text = "Core ↔ WAT health",
                                                        FontSize = 18,
                                                        FontWeight = FontWeight.SemiBold,
                                                        Foreground = new ImmutableSolidColorBrush(4279244840u)
                                                    },
                                                    new Border
                                                    {
                                                        [Grid.ColumnProperty] = 1,
                                                        Background = new ImmutableSolidColorBrush(4293916927u),
                                                        CornerRadius = new CornerRadius(9, 9, 9, 9),
                                                        Padding = new Thickness(9, 4, 9, 4),
                                                        Child = new TextBlock
                                                        {
                                                            [!TextBlock.TextProperty] = new Binding("CoreWatHealth"),
                                                            FontSize = 11,
                                                            FontWeight = FontWeight.SemiBold,
                                                            Foreground = new ImmutableSolidColorBrush(4279721171u)
                                                        }
                                                    }
                                                }
                                            },
                                            new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Binding("CoreWatHealthDetail"),
                                                Foreground = new ImmutableSolidColorBrush(4282864743u),
                                                TextWrapping = TextWrapping.Wrap
                                            }
                                        }
                                    }
                                },
                                new Border
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "dashboardCard", "pageCard" },
                                    CornerRadius = new CornerRadius(12, 12, 12, 12),
                                    Child = new StackPanel
                                    {
                                        Spacing = 9,
                                        Children =
                                        {
                                            new Grid
                                            {
                                                // The pending count sits in an Auto column on the
                                                // right, beside the title.
                                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        Text = "Pending activities",
                                                        FontSize = 18,
                                                        FontWeight = FontWeight.SemiBold,
                                                        Foreground = new ImmutableSolidColorBrush(4279244840u)
                                                    },
                                                    new TextBlock
                                                    {
                                                        [Grid.ColumnProperty] = 1,
                                                        [!TextBlock.TextProperty] = new Binding("PendingCoreActivities"),
                                                        FontSize = 24,
                                                        FontWeight = FontWeight.SemiBold,
                                                        Foreground = new ImmutableSolidColorBrush(4290070280u)
                                                    }
                                                }
                                            },
                                            new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Binding("PendingCoreActivitySummary"),
                                                Foreground = new ImmutableSolidColorBrush(4282864743u),
                                                TextWrapping = TextWrapping.Wrap
                                            },
                                            new TextBlock
                                            {
                                                Text = "Core → WAT Google operations",
                                                FontSize = 11,
                                                Foreground = new ImmutableSolidColorBrush(4284903557u)
                                            }
                                        }
                                    }
                                }
                            }
                        },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,1.18*"),
                            ColumnSpacing = 14,
                            Children =
                            {
                                new Border
                                {
                                    Classes = { "dashboardCard", "pageCard" },
                                    CornerRadius = new CornerRadius(12, 12, 12, 12),
                                    Child = new StackPanel
                                    {
                                        Spacing = 14,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                Text = "Administrative activity",
                                                FontSize = 18,
                                                FontWeight = FontWeight.SemiBold,
                                                Foreground = new ImmutableSolidColorBrush(4279244840u)
                                            },
                                            new Grid
                                            {
                                                ColumnDefinitions = new ColumnDefinitions("*,*"),
                                                ColumnSpacing = 10,
                                                Children =
                                                {
                                                    new Border
                                                    {
                                                        // The two counters split their row evenly ("*,*").
                                                        // Each text colour matches its own tile.
                                                        Background = new ImmutableSolidColorBrush(4293721587u),
                                                        CornerRadius = new CornerRadius(9, 9, 9, 9),
                                                        Padding = new Thickness(14, 14, 14, 14),
                                                        Child = new StackPanel
                                                        {
                                                            Spacing = 3,
                                                            Children =
                                                            {
                                                                new TextBlock
                                                                {
                                                                    Text = "Successful",
                                                                    FontSize = 11,
                                                                    Foreground = new ImmutableSolidColorBrush(4278613575u)
                                                                },
                                                                new TextBlock
                                                                {
                                                                    [!TextBlock.TextProperty] = new Binding("SuccessfulActions"),
                                                                    FontSize = 27,
                                                                    FontWeight = FontWeight.SemiBold,
                                                                    Foreground = new ImmutableSolidColorBrush(4278613575u)
                                                                }
                                                            }
                                                        }
                                                    },
                                                    new Border
                                                    {
                                                        [Grid.ColumnProperty] = 1,
                                                        Background = new ImmutableSolidColorBrush(4294898674u),
                                                        CornerRadius = new CornerRadius(9, 9, 9, 9),
                                                        Padding = new Thickness(14, 14, 14, 14),
                                                        Child = new StackPanel
                                                        {
                                                            Spacing = 3,
                                                            Children =
                                                            {
                                                                new TextBlock
                                                                {
                                                                    Text = "Failed",
                                                                    FontSize = 11,
                                                                    Foreground = new ImmutableSolidColorBrush(4289995544u)
                                                                },
                                                                new TextBlock
                                                                {
                                                                    [!TextBlock.TextProperty] = new Binding("FailedActions"),
                                                                    FontSize = 27,
                                                                    FontWeight = FontWeight.SemiBold,
                                                                    Foreground = new ImmutableSolidColorBrush(4289995544u)
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            },
                                            new Button
                                            {
                                                Content = "View audit history →",
                                                [!Button.CommandProperty] = new Binding("ShowHistoryCommand"),
                                                Classes = { "linkButton" },
                                                HorizontalAlignment = HorizontalAlignment.Left
                                            }
                                        }
                                    }
                                },
                                new Border
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "dashboardCard", "pageCard" },
                                    CornerRadius = new CornerRadius(12, 12, 12, 12),
                                    Child = new StackPanel
                                    {
                                        Spacing = 12,
                                        Children =
                                        {
                                            new Grid
                                            {
                                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        Text = "Latest activity",
                                                        FontSize = 18,
                                                        FontWeight = FontWeight.SemiBold,
                                                        Foreground = new ImmutableSolidColorBrush(4279244840u)
                                                    },
                                                    new Border
                                                    {
                                                        [Grid.ColumnProperty] = 1,
                                                        Background = new ImmutableSolidColorBrush(4294112503u),
                                                        CornerRadius = new CornerRadius(9, 9, 9, 9),
                                                        Padding = new Thickness(8, 3, 8, 3),
                                                        Child = new TextBlock
                                                        {
                                                            Text = "AUDIT",
                                                            FontSize = 9,
                                                            FontWeight = FontWeight.SemiBold,
                                                            Foreground = new ImmutableSolidColorBrush(4284903557u)
                                                        }
                                                    }
                                                }
                                            },
                                            new Border
                                            {
                                                Background = new ImmutableSolidColorBrush(4294507260u),
                                                BorderBrush = new ImmutableSolidColorBrush(4293586160u),
                                                BorderThickness = new Thickness(1, 1, 1, 1),
                                                CornerRadius = new CornerRadius(8, 8, 8, 8),
                                                Padding = new Thickness(14, 14, 14, 14),
                                                Child = new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("RecentActivity"),
                                                    Foreground = new ImmutableSolidColorBrush(4282864743u),
                                                    TextWrapping = TextWrapping.Wrap,
                                                    LineHeight = 19
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        },
                        new Border
                        {
                            Classes = { "dashboardCard", "pageCard" },
                            [!Visual.IsVisibleProperty] = new Binding("ShowAuditTools"),
                            CornerRadius = new CornerRadius(12, 12, 12, 12),
                            Child = new StackPanel
                            {
                                Spacing = 13,
                                Children =
                                {
                                    new StackPanel
                                    {
                                        Spacing = 2,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                Text = "Audit activity",
                                                FontSize = 18,
                                                FontWeight = FontWeight.SemiBold,
                                                Foreground = new ImmutableSolidColorBrush(4279244840u)
                                            },
                                            new TextBlock
                                            {
                                                Text = "Administrative changes since the previous dashboard visit.",
                                                FontSize = 12,
                                                Foreground = new ImmutableSolidColorBrush(4284903557u)
                                            }
                                        }
                                    },
                                    new Grid
                                    {
                                        ColumnDefinitions = new ColumnDefinitions("*,*,1.35*"),
                                        ColumnSpacing = 10,
                                        Children =
                                        {
                                            new Border
                                            {
                                                Background = new ImmutableSolidColorBrush(4294507260u),
                                                BorderBrush = new ImmutableSolidColorBrush(4293586160u),
                                                BorderThickness = new Thickness(1, 1, 1, 1),
                                                CornerRadius = new CornerRadius(9, 9, 9, 9),
                                                Padding = new Thickness(13, 13, 13, 13),
                                                Child = new StackPanel
                                                {
                                                    Spacing = 3,
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            Text = "Changes",
                                                            FontSize = 11,
                                                            Foreground = new ImmutableSolidColorBrush(4284903557u)
                                                        },
                                                        new TextBlock
                                                        {
                                                            [!TextBlock.TextProperty] = new Binding("ChangesSinceLastVisit"),
                                                            FontSize = 24,
                                                            FontWeight = FontWeight.SemiBold,
                                                            Foreground = new ImmutableSolidColorBrush(4281614420u)
                                                        }
                                                    }
                                                }
                                            },
                                            new Border
                                            {
                                                [Grid.ColumnProperty] = 1,
                                                Background = new ImmutableSolidColorBrush(4294965483u),
                                                BorderBrush = new ImmutableSolidColorBrush(4294893449u),
                                                BorderThickness = new Thickness(1, 1, 1, 1),
                                                CornerRadius = new CornerRadius(9, 9, 9, 9),
                                                Padding = new Thickness(13, 13, 13, 13),
                                                Child = new StackPanel
                                                {
                                                    Spacing = 3,
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            Text = "High impact",
                                                            FontSize = 11,
                                                            Foreground = new ImmutableSolidColorBrush(4287837965u)
                                                        },
                                                        new TextBlock
                                                        {
                                                            [!TextBlock.TextProperty] = new Binding("HighImpactChanges"),
                                                            FontSize = 24,
                                                            FontWeight = FontWeight.SemiBold,
                                                            Foreground = new ImmutableSolidColorBrush(4290070280u)
                                                        }
                                                    }
                                                }
                                            },
                                            new Border
                                            {
                                                [Grid.ColumnProperty] = 2,
                                                Background = new ImmutableSolidColorBrush(4294507260u),
                                                BorderBrush = new ImmutableSolidColorBrush(4293586160u),
                                                BorderThickness = new Thickness(1, 1, 1, 1),
                                                CornerRadius = new CornerRadius(9, 9, 9, 9),
                                                Padding = new Thickness(13, 13, 13, 13),
                                                Child = new StackPanel
                                                {
                                                    Spacing = 5,
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            Text = "Audit attention",
                                                            FontSize = 11,
                                                            Foreground = new ImmutableSolidColorBrush(4284903557u)
                                                        },
                                                        new TextBlock
                                                        {
                                                            [!TextBlock.TextProperty] = new Binding("AuditCommentSummary"),
                                                            FontSize = 12,
                                                            Foreground = new ImmutableSolidColorBrush(4282864743u),
                                                            TextWrapping = TextWrapping.Wrap
                                                        },
                                                        new Button
                                                        {
                                                            Content = "Open history →",
                                                            [!Button.CommandProperty] = new Binding("ShowHistoryCommand"),
                                                            Classes = { "linkButton" },
                                                            HorizontalAlignment = HorizontalAlignment.Left
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        },
                        new Border
                        {
                            Classes = { "dashboardCard", "pageCard" },
                            IsVisible = false,
                            CornerRadius = new CornerRadius(12, 12, 12, 12),
                            Child = new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,*,1.4*"),
                                ColumnSpacing = 18,
                                Children =
                                {
                                    new StackPanel
                                    {
                                        Spacing = 4,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                Text = "Changes since last visit",
                                                Foreground = new ImmutableSolidColorBrush(4284903557u),
                                                FontSize = 11
                                            },
                                            new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Binding("ChangesSinceLastVisit"),
                                                FontSize = 28,
                                                FontWeight = FontWeight.SemiBold
                                            }
                                        }
                                    },
                                    new StackPanel
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Spacing = 4,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                Text = "High-impact changes",
                                                Foreground = new ImmutableSolidColorBrush(4284903557u),
                                                FontSize = 11
                                            },
                                            new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Binding("HighImpactChanges"),
                                                FontSize = 28,
                                                FontWeight = FontWeight.SemiBold
                                            }
                                        }
                                    },
                                    new StackPanel
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        Spacing = 7,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                Text = "Audit comments",
                                                Foreground = new ImmutableSolidColorBrush(4284903557u),
                                                FontSize = 11
                                            },
                                            new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Binding("AuditCommentSummary"),
                                                TextWrapping = TextWrapping.Wrap
                                            },
                                            new StackPanel
                                            {
                                                Orientation = Orientation.Horizontal,
                                                Spacing = 8,
                                                Children =
                                                {
                                                    new Button
                                                    {
                                                        Content = "Audit history",
                                                        [!Button.CommandProperty] = new Binding("ShowHistoryCommand"),
                                                        Classes = { "secondary", "compactCenteredButton" }
                                                    },
                                                    new Button
                                                    {
                                                        Content = "Reports",
                                                        [!Button.CommandProperty] = new Binding("ShowReportsCommand"),
                                                        Classes = { "secondary", "compactCenteredButton" }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        });

        // Ends the initializing state opened by BeginInit. It must stay after all styles and
        // content have been added.
        view.EndInit();
        // The scope is attached only after the tree and EndInit are done. Lookups by name on the
        // view, such as "PageScroll", succeed only once this has run.
        NameScope.SetNameScope(view, nameScope);
        // Completing the scope marks it as finished, so later Register calls on it are no longer
        // accepted. Any control that must be findable by name has to be registered above this
        // line.
        nameScope.Complete();
    }
}
