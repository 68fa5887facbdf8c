/*
 * Builds, in code, a bordered card for one queued archive job: three wrapped text lines and a row
 * of four buttons. None of the bindings name a source, so they all resolve against the card's
 * DataContext. That context must expose Title, Status, Destination, the four commands and the
 * CanMoveUp/CanMoveDown flags.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace WorkspaceAdminTools.Views.Pages;

public partial class GmailArchiveView : UserControl
{
    private partial class ArchiveLayoutBuilder
    {
        /// <summary>
        /// Each call returns a new, unattached control tree, so every job needs its own card.
        /// </summary>
        public static Control BuildQueuedJobCard()
        {
            // The bottom margin of 8 keeps cards apart when several are stacked.
            var card = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFDDE2E8),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var content = new StackPanel { Spacing = 8 };
            card.Child = content;

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            // Binding paths are plain strings, so renaming an item property fails only at runtime
            // and leaves this text empty.
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            content.Children.Add(title);

            var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
            status.Bind(TextBlock.TextProperty, new Binding("Status"));
            content.Children.Add(status);

            var details = new TextBlock { TextWrapping = TextWrapping.Wrap };
            details.Bind(TextBlock.TextProperty, new Binding("Destination"));
            content.Children.Add(details);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            content.Children.Add(actions);

            var moveUp = new Button { Content = "Move up" };
            moveUp.Bind(Button.CommandProperty, new Binding("MoveUpCommand"));
            // IsEnabled is bound apart from the command, so the CanMoveUp flag also decides
            // whether the button can be pressed.
            moveUp.Bind(InputElement.IsEnabledProperty, new Binding("CanMoveUp"));
            actions.Children.Add(moveUp);

            var moveDown = new Button { Content = "Move down" };
            moveDown.Bind(Button.CommandProperty, new Binding("MoveDownCommand"));
            moveDown.Bind(InputElement.IsEnabledProperty, new Binding("CanMoveDown"));
            actions.Children.Add(moveDown);

            // This button has no IsEnabled binding, so only its command governs it; the "primary"
            // class lets styles mark it out.
            var runNow = new Button { Content = "Run immediately" };
            runNow.Bind(Button.CommandProperty, new Binding("RunImmediatelyCommand"));
            runNow.Classes.Add("primary");
            actions.Children.Add(runNow);

            var cancel = new Button { Content = "Cancel job" };
            // The "Cancel job" label is wired to RemoveCommand.
            cancel.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            actions.Children.Add(cancel);

            return card;
        }
    }
}
