/*
 * Builds the main window's navigation controls in code: a shell section button with an expandable
 * list of subpage routes, and a plain nav button. Each control binds to properties of its
 * DataContext by name, so the bound object must expose the names each builder uses (IsActive,
 * Title, IconGeometry, ShowLabel, Routes, IsExpanded, Command or Label). Clicks go to the owning
 * window's ShellSection_Click or ShellRoute_Click handlers. On the route buttons, the bound
 * Command also runs from the same click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using WorkspaceAdminTools.Models.Navigation;
using WorkspaceAdminTools.Handlers;
using WorkspaceAdminTools.ViewModels;
namespace WorkspaceAdminTools.Views;
public partial class MainWindow : Avalonia.Controls.Window
{
    private static partial class NavButtonBuilders
    {
        public static Control BuildShellLayout(MainWindow owner)
        {
            var panel = new StackPanel();

            var sectionButton = new Button();
            sectionButton.Classes.Add("nav");
            // The "active" style class turns on and off with the bound IsActive value, so styles
            // for nav.active decide how the current section is highlighted.
            sectionButton.BindClass("active", new Binding("IsActive"), null);
            sectionButton.Bind(ToolTip.TipProperty, new Binding("Title"));
            // The handler is registered for both Direct and Bubble routing, so the owner's handler
            // receives the click raised on this button.
            sectionButton.AddHandler(Button.ClickEvent, owner.ShellSection_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 12,
                Margin = new Thickness(12, 0, 12, 0)
            };

            var icon = new Path
            {
                StrokeThickness = 1.6,
                Width = 19,
                Height = 19,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.Bind(Path.DataProperty, new Binding("IconGeometry"));
            // The stroke follows the enclosing Button's Foreground, so the icon colour changes
            // with whatever the nav and active styles set on the button.
            icon.Bind(Shape.StrokeProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
            });
            grid.Children.Add(icon);

            var label = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 1);
            label.Bind(TextBlock.TextProperty, new Binding("Title"));
            // When ShowLabel is false, only the icon in the Auto column stays visible, and the
            // tooltip still shows the title.
            label.Bind(Visual.IsVisibleProperty, new Binding("ShowLabel"));
            grid.Children.Add(label);

            sectionButton.Content = grid;
            panel.Children.Add(sectionButton);

            var routes = new ItemsControl
            {
                Margin = new Thickness(20, 2, 0, 6),
                ItemTemplate = new FuncDataTemplate<ShellNavigationEntry>((entry, _) => BuildSubpageButton(owner))
            };
            routes.Bind(ItemsControl.ItemsSourceProperty, new Binding("Routes"));
            // Routes are shown only while the section's IsExpanded value is true.
            routes.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
            panel.Children.Add(routes);

            return panel;
        }

        public static Control BuildSubpageButton(MainWindow owner)
        {
            var button = new Button();
            button.Classes.Add("nav");
            button.Classes.Add("subpage");
            button.BindClass("active", new Binding("IsActive"), null);
            button.Bind(Button.CommandProperty, new Binding("Command"));
            // One click both runs the bound Command and calls the window's ShellRoute_Click.
            button.AddHandler(Button.ClickEvent, owner.ShellRoute_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            button.Bind(ToolTip.TipProperty, new Binding("Title"));

            var text = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            text.Bind(TextBlock.TextProperty, new Binding("Title"));
            button.Content = text;

            return button;
        }

        public static Control BuildNavButton(MainWindow owner)
        {
            var button = new Button();
            button.Classes.Add("nav");
            button.Bind(Button.CommandProperty, new Binding("Command"));
            button.AddHandler(Button.ClickEvent, owner.ShellRoute_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            button.Padding = new Thickness(10, 0, 10, 0);
            // The visible label is cut to one line with an ellipsis, so the tooltip carries the
            // full text.
            button.Bind(ToolTip.TipProperty, new Binding("Label"));

            var text = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1
            };
            text.Bind(TextBlock.TextProperty, new Binding("Label"));
            button.Content = text;

            return button;
        }
    }
}
