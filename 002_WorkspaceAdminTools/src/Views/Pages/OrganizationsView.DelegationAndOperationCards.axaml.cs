/*
 * Builds, in code, the control trees used as item templates for delegation and operation lists on
 * the organizations page. Each static builder creates new controls on every call. Each binds its
 * text, and in one case a command, by property name, so what shows comes from the item in the
 * built control's data context. Delegation rows are lines ruled only along the bottom and carry a
 * review button. Pending operations are outlined cards with a fixed badge, failed operations are
 * outlined cards that show the error, and the last builder yields a bare text line.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Microsoft.Win32;
using WorkspaceAdminTools.Models;
using WorkspaceAdminTools.Services;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    private partial class ItemTemplateBuilders
    {
        /// <summary>
        /// Lays out four bound text lines on the left and a button on the right. The item must
        /// expose Mailbox, Delegate, Status, Dates and OpenCommand for every part to be filled.
        /// </summary>
        public static object BuildMailboxDelegationRow(IServiceProvider serviceProvider)
        {
            var mailboxText = new TextBlock { FontWeight = FontWeight.SemiBold };
            mailboxText.Bind(TextBlock.TextProperty, new Binding("Mailbox"));

            var delegateText = new TextBlock();
            delegateText.Bind(TextBlock.TextProperty, new Binding("Delegate"));

            var statusText = new TextBlock();
            statusText.Bind(TextBlock.TextProperty, new Binding("Status"));

            var datesText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF667085)
            };
            datesText.Bind(TextBlock.TextProperty, new Binding("Dates"));

            var details = new StackPanel { Spacing = 4 };
            details.Children.Add(mailboxText);
            details.Children.Add(delegateText);
            details.Children.Add(statusText);
            details.Children.Add(datesText);

            var reviewButton = new Button
            {
                Content = "Review access",
                VerticalAlignment = VerticalAlignment.Center
            };
            // The button goes in column 1, while the details panel keeps the default column 0.
            // With the "*,Auto" columns the button takes only its own width and the text takes the
            // rest.
            Grid.SetColumn(reviewButton, 1);
            // Clicking runs the command held by the bound item, so the review action comes from
            // the data item and not from this view.
            reviewButton.Bind(Button.CommandProperty, new Binding("OpenCommand"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 12
            };
            grid.Children.Add(details);
            grid.Children.Add(reviewButton);

            // Only the bottom edge is drawn, so rows stacked in a list are split by single rules
            // instead of being boxed.
            return new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFE4E7EC),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 8, 0, 8),
                Child = grid
            };
        }

        public static object BuildPendingOperationCard(IServiceProvider serviceProvider)
        {
            var operationText = new TextBlock { FontWeight = FontWeight.SemiBold };
            operationText.Bind(TextBlock.TextProperty, new Binding("Operation"));

            var requestedByText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF475467),
                FontSize = 12
            };
            requestedByText.Bind(TextBlock.TextProperty, new Binding("RequestedBy"));

            var requestedAtText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF667085),
                FontSize = 11
            };
            // The "g" format shows RequestedAt as a short date plus short time, placed after the
            // word Requested.
            requestedAtText.Bind(TextBlock.TextProperty, new Binding("RequestedAt") { StringFormat = "Requested {0:g}" });

            var details = new StackPanel { Spacing = 3 };
            details.Children.Add(operationText);
            details.Children.Add(requestedByText);
            details.Children.Add(requestedAtText);

            // The badge text is set here and not bound, so every card built by this method reads
            // Pending whatever the item holds. Top alignment keeps the badge level with the first
            // line when the details stack is taller than the badge.
            var badge = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFFFF4E5),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(7, 2, 7, 2),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = "Pending",
                    Foreground = new ImmutableSolidColorBrush(0xFF9A3412),
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 10
                }
            };
            Grid.SetColumn(badge, 1);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8
            };
            grid.Children.Add(details);
            grid.Children.Add(badge);

            return new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFEAECF0),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 5),
                Child = grid
            };
        }

        /// <summary>
        /// Unlike the pending card, this one has no grid or badge: the operation name simply sits
        /// above the bound ExecutionError text.
        /// </summary>
        public static object BuildFailedOperationCard(IServiceProvider serviceProvider)
        {
            var operationText = new TextBlock { FontWeight = FontWeight.SemiBold };
            operationText.Bind(TextBlock.TextProperty, new Binding("Operation"));

            // Wrapping lets a long error message make the card taller instead of wider.
            var errorText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFB42318),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            errorText.Bind(TextBlock.TextProperty, new Binding("ExecutionError"));

            var details = new StackPanel();
            details.Children.Add(operationText);
            details.Children.Add(errorText);

            return new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFFECACA),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 5),
                Child = details
            };
        }

        /// <summary>
        /// Returns only the bound Operation text with default styling, with no border, padding or
        /// other layout around it.
        /// </summary>
        public static object BuildOperationText(IServiceProvider serviceProvider)
        {
            var operationText = new TextBlock();
            operationText.Bind(TextBlock.TextProperty, new Binding("Operation"));
            return operationText;
        }
    }
}
