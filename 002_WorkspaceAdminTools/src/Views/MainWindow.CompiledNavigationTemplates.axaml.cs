/*
 * Builds two item templates in code and returns each root control as an object. The first is a
 * navigation button whose "active" class, command, tooltip, icon geometry, label text and label
 * visibility all come from the data context. The second is a bordered card with a title, a
 * right-aligned value, a wrapped description and an optional note. All data-context bindings go
 * through DataBinding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;
using System;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace WorkspaceAdminTools.Views;

public partial class MainWindow : Window
{
    private partial class NavButtonBuilders
    {
        /// <summary>
        /// Builds a single-step path that reads the given property from the data context through an
        /// INotifyPropertyChanged accessor, so the target updates whenever the source raises
        /// PropertyChanged for it.
        /// </summary>
        private static CompiledBinding DataBinding(IPropertyInfo property)
        {
            return new CompiledBinding(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }

        public static object BuildNavButton2(IServiceProvider serviceProvider)
        {
            // In this builder the context is used only to reach the root object that owns
            // ShellRoute_Click.
            var context = CreateContext(serviceProvider);

            var button = new Button();
            button.Classes.Add("nav");
            // Adds the "active" class while the bound value is true and removes it when it turns
            // false.
            StyledElementExtensions.BindClass(button, "active", DataBinding(XamlIlHelpers.aaeu()), null);
            button.Bind(Button.CommandProperty, DataBinding(XamlIlHelpers.ypi()));
            // The handler is registered alongside the Command binding, so a click reaches both.
            // Listening for Direct and Bubble routing covers the event whether it is raised on the
            // button itself or bubbles up to it.
            button.AddHandler(Button.ClickEvent, context.RootObject.ShellRoute_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // The tooltip uses the same property as the label text, so the name stays available
            // when the label is hidden.
            button.Bind(ToolTip.TipProperty, DataBinding(XamlIlHelpers.ypk()));

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12.0,
                Margin = new Thickness(12.0, 0.0, 12.0, 0.0)
            };
            button.Content = content;

            var icon = new ShapePath();
            icon.Bind(ShapePath.DataProperty, DataBinding(XamlIlHelpers.ypm()));
            // Ancestor level 0 selects the nearest Button, so the icon stroke follows whatever
            // Foreground that button currently has.
            icon.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, new CompiledBinding(new CompiledBindingPathBuilder()
                .Ancestor(typeof(Button), 0)
                .Property((IPropertyInfo)TemplatedControl.ForegroundProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .Build()));
            icon.StrokeThickness = 1.6;
            icon.Width = 19.0;
            icon.Height = 19.0;
            // Uniform scaling fits geometry of any coordinate size into the 19x19 box while
            // keeping its aspect ratio.
            icon.Stretch = Stretch.Uniform;
            icon.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(icon);

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, DataBinding(XamlIlHelpers.ypk()));
            // Lets the data context hide the label, leaving only the icon visible.
            label.Bind(Visual.IsVisibleProperty, DataBinding(XamlIlHelpers.aaew()));
            label.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(label);

            return button;
        }

        public static object BuildInfoCard(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0),
                Padding = new Thickness(10.0, 10.0, 10.0, 10.0),
                BorderBrush = new ImmutableSolidColorBrush(4292469484u),
                BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0),
                CornerRadius = new CornerRadius(7.0, 7.0, 7.0, 7.0),
                Background = new ImmutableSolidColorBrush(4294967295u)
            };

            var stackPanel = new StackPanel { Spacing = 4.0 };
            border.Child = stackPanel;

            var header = new Grid();
            // The star column gives the title all remaining width, and the auto column sizes to
            // the value's text.
            header.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
            };
            stackPanel.Children.Add(header);

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, DataBinding(XamlIlHelpers.aamm()));
            title.FontWeight = FontWeight.SemiBold;
            header.Children.Add(title);

            var value = new TextBlock();
            // Without this call the value would share column 0 and draw on top of the title.
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, DataBinding(XamlIlHelpers.aamp()));
            value.Foreground = new ImmutableSolidColorBrush(4284903557u);
            header.Children.Add(value);

            var description = new TextBlock();
            description.Bind(TextBlock.TextProperty, DataBinding(XamlIlHelpers.aams()));
            description.TextWrapping = TextWrapping.Wrap;
            description.Foreground = new ImmutableSolidColorBrush(4282864743u);
            stackPanel.Children.Add(description);

            var note = new TextBlock();
            note.Bind(TextBlock.TextProperty, DataBinding(XamlIlHelpers.aamv()));
            // The note takes no space unless the bound visibility value is true.
            note.Bind(Visual.IsVisibleProperty, DataBinding(XamlIlHelpers.aamx()));
            note.TextWrapping = TextWrapping.Wrap;
            note.FontSize = 12.0;
            note.Foreground = new ImmutableSolidColorBrush(4289995544u);
            stackPanel.Children.Add(note);

            return border;
        }
    }
}
