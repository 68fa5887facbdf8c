/*
 * Builds two card layouts in code for showing items in the organizations view. Each is a rounded,
 * bordered Border around a Grid whose TextBlocks bind to properties of the data context the card
 * inherits. The details card shows name and Id, status, start date and expiry date in four
 * columns. The search card shows name and wrapped description beside an Inquire button. The
 * button's command comes from the nearest ItemsControl's data context, and the item's Id is passed
 * as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    private partial class LayoutClosure
    {
        /// <summary>
        /// The result is an untyped object, a single Border holding the finished element tree, with
        /// every value coming from bindings rather than being filled in here.
        /// </summary>
        public static object BuildDetailsLayout(IServiceProvider serviceProvider)
        {
            // One immutable brush is shared by the Id text and all three captions, so they keep
            // the same grey.
            var mutedBrush = new ImmutableSolidColorBrush(0xFF667085);

            var card = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFE4E7EC),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 8)
            };

            // Column widths: the Auto expiry column takes its content width first, then the rest
            // is split 2:1:1. For example, 400 px left after spacing gives 200, 100 and 100.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,*,*,Auto"),
                ColumnSpacing = 16
            };
            card.Child = grid;

            var namePanel = new StackPanel { Spacing = 3 };
            // These bindings have no explicit source, so they resolve against the inherited
            // DataContext and show values only once the card sits under an item that has these
            // properties.
            namePanel.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name"),
                FontWeight = FontWeight.SemiBold
            });
            namePanel.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Id"),
                Foreground = mutedBrush
            });
            // No column is set here, so the panel stays in column 0, the widest star column.
            grid.Children.Add(namePanel);

            var statusPanel = new StackPanel { Spacing = 3 };
            Grid.SetColumn(statusPanel, 1);
            statusPanel.Children.Add(new TextBlock
            {
                Text = "Status",
                Foreground = mutedBrush,
                FontSize = 11
            });
            statusPanel.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Status"),
                FontWeight = FontWeight.SemiBold
            });
            grid.Children.Add(statusPanel);

            var startPanel = new StackPanel { Spacing = 3 };
            Grid.SetColumn(startPanel, 2);
            startPanel.Children.Add(new TextBlock
            {
                Text = "Starts",
                Foreground = mutedBrush,
                FontSize = 11
            });
            startPanel.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("StartDate") { StringFormat = "{0:d}" }
            });
            grid.Children.Add(startPanel);

            var expiryPanel = new StackPanel { Spacing = 3 };
            Grid.SetColumn(expiryPanel, 3);
            expiryPanel.Children.Add(new TextBlock
            {
                Text = "Expires",
                Foreground = mutedBrush,
                FontSize = 11
            });
            expiryPanel.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("ExpirationDate") { StringFormat = "{0:d}" }
            });
            grid.Children.Add(expiryPanel);

            return card;
        }

        public static object BuildSearchLayout(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFE4E7EC),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 8)
            };

            // The star column takes whatever width the button leaves. That fixed width is what
            // lets the description wrap instead of stretching the row.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 16
            };
            card.Child = grid;

            var textPanel = new StackPanel { Spacing = 4 };
            textPanel.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name"),
                FontWeight = FontWeight.SemiBold,
                FontSize = 15
            });
            textPanel.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Description"),
                Foreground = new ImmutableSolidColorBrush(0xFF667085),
                TextWrapping = TextWrapping.Wrap
            });
            grid.Children.Add(textPanel);

            // The card's own DataContext is the item, so the command is looked up on the
            // DataContext of the nearest ItemsControl ancestor. Without such an ancestor the
            // binding finds no source and the command stays unset.
            var inquireButton = new Button
            {
                Content = "Inquire",
                [!Button.CommandProperty] = new Binding("DataContext.InquireCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                },
                [!Button.CommandParameterProperty] = new Binding("Id"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(inquireButton, 1);
            // The class lets any style selector targeting "secondary" restyle this button.
            inquireButton.Classes.Add("secondary");
            grid.Children.Add(inquireButton);

            return card;
        }
    }
}
