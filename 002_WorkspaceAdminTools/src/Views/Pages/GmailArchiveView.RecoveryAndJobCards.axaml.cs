/*
 * Builds two card controls in code, each a rounded, bordered border wrapping a vertical stack
 * panel. No data context is set here, so every binding path is looked up on whatever object
 * becomes the card's data context. The recovery card shows a message's subject, ID and detail, and
 * adds a drop-down whose chosen position is written back to that object. The job card shows a
 * job's title, status and destination, and adds two buttons bound to commands on the same object.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages
{
    /// <summary>
    /// Avalonia view for the Gmail and Drive archive form.
    /// </summary>
    public partial class GmailArchiveView : UserControl
    {
        /// <summary>
        /// Loads the Avalonia XAML for the archive form.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Builds the card that asks for a recovery decision on a message whose copy is uncertain.
        /// </summary>
        private static Control BuildRecoveryDecisionCard()
        {
            // The colour is a 32-bit ARGB value with an opaque alpha byte. The bottom margin of 10
            // keeps space below the card.
            var card = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFDDE2E8),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var panel = new StackPanel { Spacing = 8 };
            // A Border holds a single child, so every row goes into this panel, which spaces its
            // children 8 units apart.
            card.Child = panel;

            var title = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeight.SemiBold
            };
            title.Bind(TextBlock.TextProperty, new Binding("Subject"));
            panel.Children.Add(title);

            var sourceMessage = new TextBlock { TextWrapping = TextWrapping.Wrap };
            // StringFormat puts the bound value into the label, so an ID of "abc" shows as "Source
            // message ID: abc".
            sourceMessage.Bind(TextBlock.TextProperty, new Binding("MessageId") { StringFormat = "Source message ID: {0}" });
            panel.Children.Add(sourceMessage);

            var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            panel.Children.Add(detail);

            panel.Children.Add(new TextBlock { Text = "Recovery decision" });

            var decision = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            // The two-way binding sends the user's choice back to DecisionIndex. The index comes
            // from item order: 0 is the placeholder, 1 means skip and 2 means retry. Reordering or
            // inserting items changes what each stored number means.
            decision.Bind(ComboBox.SelectedIndexProperty, new Binding("DecisionIndex") { Mode = BindingMode.TwoWay });
            decision.Items.Add(new ComboBoxItem { Content = "Choose a decision" });
            decision.Items.Add(new ComboBoxItem { Content = "Already copied — skip this message" });
            decision.Items.Add(new ComboBoxItem { Content = "Retry missing copy — I checked the archive" });
            panel.Children.Add(decision);

            return card;
        }

        /// <summary>
        /// Builds the card for a queued archive job with its run and cancel actions.
        /// </summary>
        private static Control BuildJobCard()
        {
            // Same border as the recovery card, but with 8 units of space below instead of 10.
            var card = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFDDE2E8),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var panel = new StackPanel { Spacing = 8 };
            card.Child = panel;

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(title);

            var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
            status.Bind(TextBlock.TextProperty, new Binding("Status"));
            panel.Children.Add(status);

            var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
            // The third line shows the bound Destination value rather than a property named
            // Detail.
            detail.Bind(TextBlock.TextProperty, new Binding("Destination"));
            panel.Children.Add(detail);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            panel.Children.Add(actions);

            var runButton = new Button { Content = "Run immediately" };
            // A bound command also controls whether the button is enabled, through the command's
            // CanExecute result.
            runButton.Bind(Button.CommandProperty, new Binding("RunImmediatelyCommand"));
            // The "primary" class changes the look only where a style selects that class.
            runButton.Classes.Add("primary");
            actions.Children.Add(runButton);

            var cancelButton = new Button { Content = "Cancel job" };
            // The button is labelled "Cancel job" but runs the RemoveCommand of the data context.
            cancelButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            actions.Children.Add(cancelButton);

            return card;
        }
    }
}
