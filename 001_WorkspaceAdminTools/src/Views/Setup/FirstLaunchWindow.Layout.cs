/*
 * Builds the whole setup window in code instead of markup. It makes a fixed-width sidebar with a
 * title, one label per setup step and a footer note, plus a main area with a scrollable content
 * host above a footer holding status text and the action buttons. Each control that must be found
 * again by name goes through RegisterName into one shared NameScope. That scope is attached to the
 * window and sealed only after every registration. Button clicks are wired to this class's handler
 * methods, and the initial state shows the Welcome step emphasized and the Finish button hidden.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace WorkspaceAdminTools.Views.Setup
{
    public partial class FirstLaunchWindow : Window
    {
        /// <summary>
        /// Named controls resolve through the window only after the last two statements attach and
        /// complete the scope, so new named controls belong above them.
        /// </summary>
        private void BuildLayout()
        {
            // Every RegisterName call feeds this one scope, so each name passed below must be
            // unique.
            var nameScope = new NameScope();

            Title = "Workspace Admin Tools Setup";
            Width = 960.0;
            Height = 700.0;
            MinWidth = 860.0;
            MinHeight = 620.0;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // The sidebar column stays at 250 pixels and the star column takes the rest: at the
            // 960 default width the main area gets 710, and at the 860 minimum it gets 610.
            var rootGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(250.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
                }
            };
            Content = rootGrid;

            var sidebar = new Border
            {
                Background = new ImmutableSolidColorBrush(4279705651u),
                Padding = new Thickness(26.0, 26.0, 26.0, 26.0)
            };
            Grid.SetColumn(sidebar, 0);
            rootGrid.Children.Add(sidebar);

            // Header and footer rows size to their content while the star row gives the step list
            // all leftover height, which keeps the footer note pinned to the bottom.
            var sidebarGrid = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new RowDefinition(new GridLength(0.0, GridUnitType.Auto))
                }
            };
            sidebar.Child = sidebarGrid;

            var header = new StackPanel { Spacing = 7.0 };
            sidebarGrid.Children.Add(header);
            // No Grid.SetRow call is made for the header, so it stays in row 0 by default.
            header.Children.Add(new TextBlock
            {
                Text = "Workspace Admin Tools",
                Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
                FontSize = 25.0,
                FontWeight = FontWeight.SemiBold
            });
            header.Children.Add(new TextBlock
            {
                Text = "Initial setup",
                Foreground = new ImmutableSolidColorBrush(4290298577u),
                FontSize = 14.0
            });

            var steps = new StackPanel
            {
                Margin = new Thickness(0.0, 42.0, 0.0, 0.0),
                Spacing = 20.0
            };
            Grid.SetRow(steps, 1);
            sidebarGrid.Children.Add(steps);

            // Only Welcome is restyled here; every other label keeps the muted brush and normal
            // weight set in AddStepLabel. Labels appear top to bottom in call order.
            TextBlock welcomeStepLabel = AddStepLabel(nameScope, steps, "WelcomeStepLabel", "Welcome");
            welcomeStepLabel.Foreground = new ImmutableSolidColorBrush(uint.MaxValue);
            welcomeStepLabel.FontWeight = FontWeight.SemiBold;
            AddStepLabel(nameScope, steps, "BrandingStepLabel", "Application");
            AddStepLabel(nameScope, steps, "GamSetupStepLabel", "GAM setup");
            AddStepLabel(nameScope, steps, "OrganizationsStepLabel", "Organizations");
            AddStepLabel(nameScope, steps, "TermsStepLabel", "Terms");
            AddStepLabel(nameScope, steps, "IdentityMapStepLabel", "Identity Map");
            AddStepLabel(nameScope, steps, "ManagementGroupsStepLabel", "Management Groups");
            AddStepLabel(nameScope, steps, "NotificationsStepLabel", "Notifications");
            AddStepLabel(nameScope, steps, "ReviewStepLabel", "Review");

            var sidebarFooter = new TextBlock
            {
                Text = "Complete setup before opening the application.",
                Foreground = new ImmutableSolidColorBrush(4288193203u),
                FontSize = 12.0,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(sidebarFooter, 2);
            sidebarGrid.Children.Add(sidebarFooter);

            // The 34-pixel margin insets both rows; the star row takes whatever height the
            // auto-sized footer leaves.
            var mainGrid = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new RowDefinition(new GridLength(0.0, GridUnitType.Auto))
                },
                Margin = new Thickness(34.0, 34.0, 34.0, 34.0)
            };
            Grid.SetColumn(mainGrid, 1);
            rootGrid.Children.Add(mainGrid);

            // Disabling horizontal scrolling limits content to the viewport width so text can
            // wrap, while the vertical bar appears only when content overflows.
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            Grid.SetRow(scrollViewer, 0);
            mainGrid.Children.Add(scrollViewer);

            // The ContentControl starts empty; its registered name is the way step content is
            // found and swapped later.
            var stepContent = new ContentControl();
            RegisterName(nameScope, stepContent, "StepContent");
            scrollViewer.Content = stepContent;

            // The border draws only a top line, separating the footer from the scrolling area
            // above.
            var footer = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(4292731624u),
                BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0),
                Padding = new Thickness(0.0, 20.0, 0.0, 0.0)
            };
            Grid.SetRow(footer, 1);
            mainGrid.Children.Add(footer);

            var footerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                },
                ColumnSpacing = 20.0
            };
            footer.Child = footerGrid;

            // Status text starts empty and sits in the star column. Long messages therefore wrap
            // and grow the footer's height rather than pushing the buttons aside.
            var statusText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(4289995544u),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            RegisterName(nameScope, statusText, "StatusText");
            footerGrid.Children.Add(statusText);

            // The horizontal panel shows buttons left to right in the order they are added: Skip
            // Setup, Back, Next, Finish setup.
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10.0
            };
            Grid.SetColumn(buttons, 1);
            footerGrid.Children.Add(buttons);

            Button skipButton = AddButton(nameScope, buttons, "DemoSkipSetupButton", "Skip Setup", 105.0);
            skipButton.Click += DemoSkipSetupButton_Click;

            Button backButton = AddButton(nameScope, buttons, "BackButton", "Back", 95.0);
            backButton.Click += BackButton_Click;

            Button nextButton = AddButton(nameScope, buttons, "NextButton", "Next", 105.0);
            nextButton.Click += NextButton_Click;
            nextButton.Background = new ImmutableSolidColorBrush(4279592384u);
            nextButton.Foreground = new ImmutableSolidColorBrush(uint.MaxValue);

            Button finishButton = AddButton(nameScope, buttons, "FinishButton", "Finish setup", 125.0);
            finishButton.Click += FinishButton_Click;
            finishButton.Background = new ImmutableSolidColorBrush(4279592384u);
            finishButton.Foreground = new ImmutableSolidColorBrush(uint.MaxValue);
            // Finish starts hidden and shares Next's colors, so the two can trade places in the
            // same slot.
            finishButton.IsVisible = false;

            // The scope is attached to the window and then marked complete; later calls to
            // Register on it are not allowed, so all names must be added first.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// The label gets the default muted foreground, is registered under the given name, and is
        /// appended to the panel. It is returned so the caller can restyle it, as done for Welcome.
        /// </summary>
        private static TextBlock AddStepLabel(NameScope nameScope, Panel panel, string name, string text)
        {
            var label = new TextBlock
            {
                Text = text,
                Foreground = new ImmutableSolidColorBrush(4288193203u)
            };
            RegisterName(nameScope, label, name);
            panel.Children.Add(label);
            return label;
        }

        /// <summary>
        /// Padding is fixed at 16 horizontal and 9 vertical, while MinWidth comes from the caller,
        /// e.g. 125 for the longer "Finish setup" text versus 95 for Back.
        /// </summary>
        private static Button AddButton(NameScope nameScope, Panel panel, string name, string content, double minWidth)
        {
            var button = new Button
            {
                Content = content,
                MinWidth = minWidth,
                Padding = new Thickness(16.0, 9.0, 16.0, 9.0)
            };
            RegisterName(nameScope, button, name);
            panel.Children.Add(button);
            return button;
        }

        /// <summary>
        /// Setting Name and registering the same string together keeps the element's own name and
        /// its scope entry identical.
        /// </summary>
        private static void RegisterName(NameScope nameScope, StyledElement element, string name)
        {
            element.Name = name;
            nameScope.Register(name, element);
        }
    }
}
