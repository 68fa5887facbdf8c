/*
 * Builds, in code rather than markup, the card control that shows one account action item, with
 * every text and priority color bound by property path to the DataContext the card inherits. A
 * bordered card holds a vertical stack: a three-column header with a priority badge, the action
 * text and the due text, then the name, email and reason lines. PriorityForeground fills the badge
 * and colors the due text, while PriorityBackground fills the card, so one item's priority tints
 * three places.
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
    private partial class ItemTemplateBuilders
    {
        /// <summary>
        /// Binding paths are plain strings resolved at runtime against the inherited DataContext,
        /// so a renamed or missing item property leaves that element at its default value instead
        /// of failing to compile.
        /// </summary>
        public static object BuildAccountActionItemCard(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFEAECF0),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 5)
            };
            // The card background comes from the item, so the whole card takes on the priority
            // tint.
            card.Bind(Border.BackgroundProperty, new Binding("PriorityBackground"));

            var content = new StackPanel { Spacing = 4 };
            card.Child = content;

            // With Auto,*,Auto the badge and due text keep their natural widths and the action
            // text gets the remaining space, which is why only the action text needs ellipsis
            // trimming.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 7
            };
            content.Children.Add(header);

            // The badge sets no column, so it stays in column 0.
            var priorityBadge = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 2, 6, 2)
            };
            priorityBadge.Bind(Border.BackgroundProperty, new Binding("PriorityForeground"));
            header.Children.Add(priorityBadge);

            var priorityText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(Colors.White),
                FontSize = 10,
                FontWeight = FontWeight.SemiBold
            };
            priorityText.Bind(TextBlock.TextProperty, new Binding("PriorityDisplay"));
            priorityBadge.Child = priorityText;

            var actionText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(actionText, 1);
            actionText.Bind(TextBlock.TextProperty, new Binding("ActionDisplay"));
            header.Children.Add(actionText);

            var dueText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 11
            };
            Grid.SetColumn(dueText, 2);
            dueText.Bind(TextBlock.TextProperty, new Binding("DueDisplay"));
            // This is the same brush as the badge background, so the due text matches the badge.
            dueText.Bind(TextBlock.ForegroundProperty, new Binding("PriorityForeground"));
            header.Children.Add(dueText);

            var nameText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF344054),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            content.Children.Add(nameText);

            var emailText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF667085),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            emailText.Bind(TextBlock.TextProperty, new Binding("AccountEmail"));
            content.Children.Add(emailText);

            // The reason wraps rather than trims, so of all the card's lines only it can span
            // several lines and make the card taller.
            var reasonText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF475467),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            reasonText.Bind(TextBlock.TextProperty, new Binding("ReasonDisplay"));
            content.Children.Add(reasonText);

            // Each call builds a new tree, so no two items share controls.
            return card;
        }
    }
}
