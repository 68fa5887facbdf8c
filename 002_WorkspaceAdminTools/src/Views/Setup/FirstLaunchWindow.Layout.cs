/*
 * Builds the setup window in code: a side panel of eight step labels beside scrollable step
 * content and a footer with status text and buttons, with named controls registered in one name
 * scope.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    private void InitializeComponent()
    {
        Title = "Workspace Admin Tools Setup";
        Width = 960;
        Height = 700;
        MinWidth = 860;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var nameScope = new NameScope();
        var mutedBrush = Brush.Parse("#98A2B3");
        var accentBrush = Brush.Parse("#1565C0");

        var header = new StackPanel { Spacing = 7 };
        header.Children.Add(new TextBlock
        {
            Text = "Workspace Admin Tools",
            Foreground = Brushes.White,
            FontSize = 25,
            FontWeight = FontWeight.SemiBold
        });
        header.Children.Add(new TextBlock
        {
            Text = "Initial setup",
            Foreground = Brush.Parse("#B8C2D1"),
            FontSize = 14
        });

        WelcomeStepLabel = Register(nameScope, "WelcomeStepLabel", new TextBlock
        {
            Text = "Welcome",
            Foreground = Brushes.White,
            FontWeight = FontWeight.SemiBold
        });
        GamSetupStepLabel = Register(nameScope, "GamSetupStepLabel", new TextBlock { Text = "GAM setup", Foreground = mutedBrush });
        OrganizationsStepLabel = Register(nameScope, "OrganizationsStepLabel", new TextBlock { Text = "Organizations", Foreground = mutedBrush });
        TermsStepLabel = Register(nameScope, "TermsStepLabel", new TextBlock { Text = "Terms", Foreground = mutedBrush });
        IdentityMapStepLabel = Register(nameScope, "IdentityMapStepLabel", new TextBlock { Text = "Identity Map", Foreground = mutedBrush });
        ManagementGroupsStepLabel = Register(nameScope, "ManagementGroupsStepLabel", new TextBlock { Text = "Management Groups", Foreground = mutedBrush });
        NotificationsStepLabel = Register(nameScope, "NotificationsStepLabel", new TextBlock { Text = "Notifications", Foreground = mutedBrush });
        ReviewStepLabel = Register(nameScope, "ReviewStepLabel", new TextBlock { Text = "Review", Foreground = mutedBrush });

        var steps = new StackPanel
        {
            Margin = new Thickness(0, 42, 0, 0),
            Spacing = 20
        };
        Grid.SetRow(steps, 1);
        steps.Children.Add(WelcomeStepLabel);
        steps.Children.Add(GamSetupStepLabel);
        steps.Children.Add(OrganizationsStepLabel);
        steps.Children.Add(TermsStepLabel);
        steps.Children.Add(IdentityMapStepLabel);
        steps.Children.Add(ManagementGroupsStepLabel);
        steps.Children.Add(NotificationsStepLabel);
        steps.Children.Add(ReviewStepLabel);

        var footnote = new TextBlock
        {
            Text = "Complete setup before opening the application.",
            Foreground = mutedBrush,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(footnote, 2);

        var sideGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        sideGrid.Children.Add(header);
        sideGrid.Children.Add(steps);
        sideGrid.Children.Add(footnote);

        var sidePanel = new Border
        {
            Background = Brush.Parse("#172033"),
            Padding = new Thickness(26),
            Child = sideGrid
        };
        Grid.SetColumn(sidePanel, 0);

        StepContent = Register(nameScope, "StepContent", new ContentControl());

        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = StepContent
        };
        Grid.SetRow(scrollViewer, 0);

        StatusText = Register(nameScope, "StatusText", new TextBlock
        {
            Foreground = Brush.Parse("#B42318"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });

        var backButton = Register(nameScope, "BackButton", new Button
        {
            Content = "Back",
            MinWidth = 95,
            Padding = new Thickness(16, 9, 16, 9)
        });
        backButton.Click += BackButton_Click;

        var nextButton = Register(nameScope, "NextButton", new Button
        {
            Content = "Next",
            MinWidth = 105,
            Padding = new Thickness(16, 9, 16, 9),
            Background = accentBrush,
            Foreground = Brushes.White
        });
        nextButton.Click += Next_Click;

        var finishButton = Register(nameScope, "FinishButton", new Button
        {
            Content = "Finish setup",
            MinWidth = 125,
            Padding = new Thickness(16, 9, 16, 9),
            Background = accentBrush,
            Foreground = Brushes.White,
            IsVisible = false
        });
        finishButton.Click += Finish_Click;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        Grid.SetColumn(buttons, 1);
        var skipButton = Register(nameScope, "DemoSkipSetupButton", new Button
        {
            Content = "Skip Setup",
            MinWidth = 105,
            Padding = new Thickness(16, 9, 16, 9),
            IsVisible = WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive
        });
        skipButton.Click += DemoSkipSetupButton_Click;
        buttons.Children.Add(skipButton);
        buttons.Children.Add(backButton);
        buttons.Children.Add(nextButton);
        buttons.Children.Add(finishButton);

        var footerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 20
        };
        footerGrid.Children.Add(StatusText);
        footerGrid.Children.Add(buttons);

        var footer = new Border
        {
            BorderBrush = Brush.Parse("#DDE2E8"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 20, 0, 0),
            Child = footerGrid
        };
        Grid.SetRow(footer, 1);

        var mainGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Margin = new Thickness(34)
        };
        Grid.SetColumn(mainGrid, 1);
        mainGrid.Children.Add(scrollViewer);
        mainGrid.Children.Add(footer);

        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("250,*") };
        root.Children.Add(sidePanel);
        root.Children.Add(mainGrid);

        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static T Register<T>(INameScope nameScope, string name, T control) where T : StyledElement
    {
        control.Name = name;
        // Every call must happen before InitializeComponent calls nameScope.Complete() at its end.
        nameScope.Register(name, control);
        return control;
    }

    private sealed partial class NotificationSetupState
    {
        public Guid OrganizationId { get; set; }
        public bool UseAlias { get; set; }
        public bool Verified { get; set; }
        public DateTime? LastTestUtc { get; set; }
    }
}
