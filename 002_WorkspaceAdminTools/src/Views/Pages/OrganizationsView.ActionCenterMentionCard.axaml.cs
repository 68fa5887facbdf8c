/*
 * Builds, in code, the visual tree for one mention card in an action center list. The tree is a
 * rounded, bordered card holding a vertical stack: a header row with a badge, the actor and a
 * timestamp, then lines for the action, the target and a comment. All text and the card's
 * background, border and badge colours come from bindings resolved by property name against the
 * item's data context. Text colours other than those are fixed values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace WorkspaceAdminTools.Views.Pages
{
    public partial class OrganizationsView : UserControl
    {
        private partial class ItemTemplateBuilders
        {
            /// <summary>
            /// Each call builds a new control tree, so every item gets its own controls. The
            /// bindings name no source, so they resolve against whatever DataContext the returned
            /// border inherits when it is shown.
            /// </summary>
            public static object BuildActionCenterMentionCard(IServiceProvider serviceProvider)
            {
                var entryBorder = new Border();
                entryBorder.Bind(Border.BackgroundProperty, new Binding("ActionCenterBackground"));
                entryBorder.Bind(Border.BorderBrushProperty, new Binding("ActionCenterBorder"));
                // Thickness 3 on the left and 1 on the bottom gives a thick left stripe and a thin
                // bottom rule, both in the bound border brush. The top and right edges draw
                // nothing.
                entryBorder.BorderThickness = new Thickness(3d, 0d, 0d, 1d);
                entryBorder.CornerRadius = new CornerRadius(5d, 5d, 5d, 5d);
                entryBorder.Padding = new Thickness(9d, 8d, 9d, 8d);
                // The bottom margin of 3 separates consecutive cards when they are stacked in a
                // list.
                entryBorder.Margin = new Thickness(0d, 0d, 0d, 3d);

                var entryPanel = new StackPanel();
                entryBorder.Child = entryPanel;
                entryPanel.Spacing = 4d;

                var headerGrid = new Grid();
                entryPanel.Children.Add(headerGrid);
                // With Auto, Star and Auto columns, the badge and timestamp take their natural
                // width and the actor name gets whatever width is left.
                headerGrid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0d, GridUnitType.Auto))
                };
                headerGrid.ColumnSpacing = 7d;

                var badgeBorder = new Border();
                // No column is set, so the badge sits in column 0.
                headerGrid.Children.Add(badgeBorder);
                badgeBorder.Bind(Border.BackgroundProperty, new Binding("ActionCenterAccent"));
                badgeBorder.CornerRadius = new CornerRadius(8d, 8d, 8d, 8d);
                badgeBorder.Padding = new Thickness(6d, 2d, 6d, 2d);

                var badgeText = new TextBlock();
                badgeBorder.Child = badgeText;
                badgeText.Bind(TextBlock.TextProperty, new Binding("ActionCenterReadLabel"));
                // This brush is fixed rather than bound, so it does not change with the bound
                // accent behind it.
                badgeText.Foreground = new ImmutableSolidColorBrush(uint.MaxValue);
                badgeText.FontSize = 10d;
                badgeText.FontWeight = FontWeight.SemiBold;

                var actorText = new TextBlock();
                headerGrid.Children.Add(actorText);
                Grid.SetColumn(actorText, 1);
                actorText.Bind(TextBlock.TextProperty, new Binding("ActorDisplay"));
                actorText.FontWeight = FontWeight.SemiBold;
                // Ellipsis trimming lets a long actor name shrink inside the star column instead
                // of pushing the timestamp out of view.
                actorText.TextTrimming = TextTrimming.CharacterEllipsis;

                var createdText = new TextBlock();
                headerGrid.Children.Add(createdText);
                Grid.SetColumn(createdText, 2);
                createdText.Bind(TextBlock.TextProperty, new Binding("CreatedDisplay"));
                // Colours are packed ARGB uint values; the timestamp and the target line use the
                // same one.
                createdText.Foreground = new ImmutableSolidColorBrush(4284903557u);
                createdText.FontSize = 11d;

                var actionText = new TextBlock();
                entryPanel.Children.Add(actionText);
                actionText.Bind(TextBlock.TextProperty, new Binding("AuditAction"));
                actionText.Foreground = new ImmutableSolidColorBrush(4281614420u);
                actionText.TextTrimming = TextTrimming.CharacterEllipsis;

                var targetText = new TextBlock();
                entryPanel.Children.Add(targetText);
                targetText.Bind(TextBlock.TextProperty, new Binding("AuditTarget"));
                targetText.Foreground = new ImmutableSolidColorBrush(4284903557u);
                targetText.FontSize = 11d;
                targetText.TextTrimming = TextTrimming.CharacterEllipsis;

                var commentText = new TextBlock();
                entryPanel.Children.Add(commentText);
                commentText.Bind(TextBlock.TextProperty, new Binding("CommentText"));
                commentText.Foreground = new ImmutableSolidColorBrush(4282864743u);
                // Wrapping lets the comment span several lines, but MaxHeight 60 cuts off anything
                // taller, with no ellipsis.
                commentText.TextWrapping = TextWrapping.Wrap;
                commentText.MaxHeight = 60d;

                // Only the outer border is returned; the panel, grid and text blocks are reached
                // through its Child.
                return entryBorder;
            }
        }
    }
}
