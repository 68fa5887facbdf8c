/*
 * Builds this window's modal dialogs and toast notifications in code rather than markup. The GAM
 * setup dialog drives the view model's install and probe calls, and updates both its own status
 * text and the view model's page header from the probe's ConfigurationState. The inactivity notice
 * compares a computed policy signature with the stored notice state, and saves a new suppression
 * expiry only when the user opts in. Notifications create a card in the shared notification panel
 * and remove it when its duration elapses or the user dismisses it, with one cancellation source
 * tying the buttons to the wait.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using WorkspaceAdminTools.Models;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.Views.Pages;
using Avalonia.Media;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Gam;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.Views.Navigation;

namespace WorkspaceAdminTools.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// As an async void event handler, it does nothing when DataContext is not a MainViewModel, so
    /// no dialog appears in that case.
    /// </summary>
    private async void InstallAndSetUpGam_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        // The install and detect handlers both rewrite this one status block, so it always shows
        // the outcome of the most recent action.
        var status = new TextBlock
        {
            Text = "Workspace Admin Tools can help you install and configure GAM7. GAM requires Google authorization before it can manage your Workspace domain.",
            Foreground = Brush.Parse("#475467"),
            TextWrapping = TextWrapping.Wrap
        };
        var installButton = new Button
        {
            Content = OperatingSystem.IsWindows() ? "Download and install GAM7" : "Install latest GAM7",
            Padding = new Thickness(16, 9)
        };
        var detectButton = new Button
        {
            Content = "I've finished GAM setup — detect it",
            Padding = new Thickness(16, 9)
        };
        var closeButton = new Button { Content = "Close", Padding = new Thickness(16, 9) };
        var dialog = new Window
        {
            Title = "Install and Set Up GAM",
            Width = 650,
            Height = 570,
            MinWidth = 560,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // Both buttons are disabled while an install runs, so a detect cannot overlap it.
        installButton.Click += async (_, _) =>
        {
            installButton.IsEnabled = false;
            detectButton.IsEnabled = false;
            // macOS gets the Terminal-based wording, and any other platform gets the download
            // wording, before the install call is awaited.
            status.Text = OperatingSystem.IsMacOS()
                ? "Opening Terminal with the official GAM7 macOS installer. Complete its prompts, authorize GAM, leave Terminal open at its completion screen, then return here."
                : "Downloading the official GAM7 installer. Windows or GAM may ask for administrator approval to continue.";
            try
            {
                // The boolean result picks the follow-up text: true asks the user to run detection
                // next, and false points them to the setup check before retrying.
                bool installed = await viewModel.InstallLatestGamAsync();
                status.Text = installed
                    ? "GAM7 was installed. Keep Terminal open while GAM verifies its authorization, then click “I've finished GAM setup — detect it.”"
                    : "The installation was cancelled or did not complete. Review the setup check for details, then try again.";
            }
            finally
            {
                // This runs in finally, so both buttons come back even if the install call throws.
                installButton.IsEnabled = true;
                detectButton.IsEnabled = true;
            }
        };

        detectButton.Click += async (_, _) =>
        {
            detectButton.IsEnabled = false;
            installButton.IsEnabled = false;
            status.Text = "Checking GAM access and required Google Workspace services...";
            try
            {
                // The probe state is refreshed first, so GamProbeResult reflects the current
                // machine before it is read.
                await viewModel.RefreshGamSetupStateAsync();
                // The match is an ordinal, case-sensitive match on "Healthy". A null
                // GamProbeResult gives a null state, which fails the match and falls through to
                // the authorization-required messages.
                if (string.Equals(viewModel.GamProbeResult?.ConfigurationState, "Healthy", StringComparison.Ordinal))
                {
                    viewModel.PageHeader = "GAM is set up";
                    viewModel.PageSubtitle = "WAT can connect to your selected Google Workspace organization.";
                    // Closing the dialog lets the ShowDialog await at the end of this method
                    // complete. The return skips the failure text, but the finally block still
                    // re-enables the buttons.
                    dialog.Close();
                    return;
                }

                status.Text = "WAT could not confirm a usable GAM authorization. Finish GAM setup, then detect it again.";
                // The main page header and subtitle are updated even though the dialog stays open,
                // so the window reflects the failed check after it is closed.
                viewModel.PageHeader = "GAM authorization required";
                viewModel.PageSubtitle = "Finish GAM's authorization flow, then return here and choose “I've finished GAM setup — detect it.”";
            }
            finally
            {
                installButton.IsEnabled = true;
                detectButton.IsEnabled = true;
            }
        };

        // Close only dismisses the dialog and leaves the view model as it is.
        closeButton.Click += (_, _) => dialog.Close();
        // The content sits in an auto scroll viewer so the steps stay reachable when the resizable
        // dialog is shrunk toward its 560-pixel minimum width. The instruction steps differ for
        // macOS and for every other platform.
        dialog.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Margin = new Thickness(28),
                Spacing = 15,
                Children =
                {
                    new TextBlock { Text = "Install and Set Up GAM", FontSize = 23, FontWeight = FontWeight.SemiBold },
                    status,
                    new Border
                    {
                        Padding = new Thickness(14),
                        Background = Brush.Parse("#F8FAFC"),
                        BorderBrush = Brush.Parse("#D9E2EC"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Child = new TextBlock
                        {
                            Text = OperatingSystem.IsMacOS()
                                ? "macOS setup:\n\n1. Click Install latest GAM7. WAT opens Terminal and runs the current official GAM7 installer command.\n2. Use a Google Workspace Super Admin when GAM asks which administrator will configure the organization.\n3. Complete GAM's browser-based project and OAuth setup prompts.\n4. Complete GAM's service-account authorization prompts.\n5. Return to WAT and click I've finished GAM setup — detect it.\n6. Continue organization setup. WAT will show the required Domain-Wide Delegation scopes for the primary Client ID and any configured overrides.\n\nYour Google password is entered only into Google's sign-in pages, never into Workspace Admin Tools."
                                : "What will happen:\n\n1. Install GAM7 on this computer.\n2. GAM will guide you through creating or selecting its Google Cloud project.\n3. Sign in with a Google Workspace Super Admin when GAM opens browser authorization.\n4. Complete GAM's client and service-account authorization.\n5. Return here and let WAT detect the finished installation.\n\nWAT does not need your Google password and never asks you to enter it into Workspace Admin Tools.",
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = Brush.Parse("#475467")
                        }
                    },
                    installButton,
                    detectButton,
                    closeButton
                }
            }
        };
        // The dialog is shown modally over this window, and the handler resumes only after it
        // closes.
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Shows a resizable modal with a wrapped title and message, and completes when the user closes
    /// it.
    /// </summary>
    private async Task ShowInformationDialogAsync(string title, string message)
    {
        var closeButton = new Button
        {
            Content = "Close",
            MinWidth = 96,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
        };
        var dialog = new Window
        {
            Title = title,
            Width = 680,
            Height = 560,
            MinWidth = 480,
            MinHeight = 360,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                Padding = new Thickness(24),
                Child = new Grid
                {
                    RowDefinitions = new RowDefinitions("*,Auto"),
                    RowSpacing = 18,
                    Children =
                    {
                        new ScrollViewer
                        {
                            // The scroll viewer fills the star-sized first row, so a long message
                            // scrolls while the Close button in the Auto row stays visible.
                            Content = new StackPanel
                            {
                                Spacing = 14,
                                Children =
                                {
                                    new TextBlock { Text = title, FontSize = 24, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#172033"), TextWrapping = TextWrapping.Wrap },
                                    new TextBlock { Text = message, FontSize = 14, LineHeight = 20, Foreground = Brush.Parse("#475467"), TextWrapping = TextWrapping.Wrap }
                                }
                            }
                        },
                        closeButton
                    }
                }
            }
        };
        // The button is built outside the grid initializer, so its row is set here. Without this
        // it would default to row 0 and overlap the scroll viewer.
        Grid.SetRow(closeButton, 1);
        closeButton.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Shows nothing unless the organization has a custom inactivity policy.
    /// </summary>
    private async Task ShowInactivityPolicyNoticeAsync(MainViewModel viewModel)
    {
        if (!viewModel.HasCustomInactivityPolicy)
        {
            return;
        }

        // Suppression is keyed to this signature, so a changed policy produces a new value and
        // shows the notice again.
        string signature = ComputePolicySignature(viewModel.InactivityPolicySignature);
        var state = LoadPolicyNoticeState();
        // The notice is skipped only when both the signature matches and the expiry is still in
        // the future. For example, with a stored expiry set 30 days ahead, it stays hidden on day
        // 29 and reappears on day 31, or at once if the policy signature changes.
        if (string.Equals(state.Signature, signature, StringComparison.Ordinal) && state.SuppressUntilUtc > DateTime.UtcNow)
        {
            return;
        }

        // The saved expiry length comes from PolicyNoticeSuppressionDays, not from this label.
        var suppress = new CheckBox { Content = "Don't show this again for 30 days" };
        var closeButton = new Button { Content = "OK", Padding = new Thickness(20, 9) };
        var dialog = new Window
        {
            Title = "Organization inactivity policy",
            Width = 520,
            Height = 300,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // State is saved only through OK with the box ticked. Closing the window any other way
        // saves nothing, so the notice returns on the next check.
        closeButton.Click += (_, _) =>
        {
            if (suppress.IsChecked == true)
            {
                SavePolicyNoticeState(new PolicyNoticeState
                {
                    Signature = signature,
                    SuppressUntilUtc = DateTime.UtcNow.AddDays(PolicyNoticeSuppressionDays)
                });
            }
            dialog.Close();
        };
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(28),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = "Organization inactivity policy", FontSize = 22, FontWeight = FontWeight.SemiBold },
                new TextBlock
                {
                    Text = $"Your effective Workspace Admin Tools inactivity timeout is {viewModel.EffectiveInactivityTimeoutMinutes} minutes. The shortest policy across organizations you can access is enforced.",
                    TextWrapping = TextWrapping.Wrap
                },
                new TextBlock
                {
                    Text = "Clicks, scrolling, and keyboard input count as activity. Mouse movement alone does not.",
                    Foreground = Brush.Parse("#667085"),
                    TextWrapping = TextWrapping.Wrap
                },
                suppress,
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Children = { closeButton }
                }
            }
        };
        // Awaiting keeps the caller paused until the notice is dismissed.
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Returns without showing anything when no overlay exists after the host setup.
    /// </summary>
    private async Task ShowNotificationAsync(NotificationMessage notification)
    {
        EnsureNotificationHost();
        if (_notificationOverlay is null)
        {
            return;
        }
        // This single source is cancelled by the close button and by the action button. Either one
        // ends the display wait early.
        var cancellation = new CancellationTokenSource();
        var closeButton = new Button
        {
            Content = new TextBlock
            {
                Text = "✕",
                FontSize = 15,
                FontWeight = FontWeight.Medium,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            },
            Width = 34,
            Height = 34,
            MinWidth = 34,
            MinHeight = 34,
            Padding = new Thickness(0),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Background = Brush.Parse("#22000000"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(17),
            Opacity = 0.65,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top
        };
        // Hover raises the close button from 0.65 to full opacity and lowers it again on exit, so
        // it stays subtle until pointed at.
        closeButton.PointerEntered += (_, _) => closeButton.Opacity = 1;
        closeButton.PointerExited += (_, _) => closeButton.Opacity = 0.65;

        // Colors and icon glyph are chosen from the notification type as one tuple, so text, icon
        // and card stay consistent.
        var (background, border, foreground, icon) = GetNotificationAppearance(notification.Type);
        var titleText = new TextBlock { Text = notification.Title, FontWeight = FontWeight.SemiBold, Foreground = foreground, TextWrapping = TextWrapping.Wrap };
        var messageText = new TextBlock { Text = notification.Message, Foreground = foreground, TextWrapping = TextWrapping.Wrap };
        var iconText = new TextBlock { Text = icon, Foreground = foreground, FontSize = 20, FontWeight = FontWeight.Bold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Margin = new Thickness(0, 4, 0, 0) };
        var textPanel = new StackPanel
        {
            Spacing = 3,
            Children = { titleText, messageText }
        };
        // An action button is added only when an action is supplied. A null or whitespace label
        // becomes "Open".
        if (notification.Action is not null)
        {
            var actionButton = new Button
            {
                Content = string.IsNullOrWhiteSpace(notification.ActionLabel) ? "Open" : notification.ActionLabel,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Margin = new Thickness(0, 7, 0, 0),
                Padding = new Thickness(12, 6)
            };
            actionButton.Click += (_, _) =>
            {
                // The action runs first and then the card is dismissed through the shared
                // cancellation.
                notification.Action?.Invoke();
                cancellation.Cancel();
            };
            textPanel.Children.Add(actionButton);
        }

        // Icon, text and close button take three columns. Only the text column stretches, so long
        // messages wrap instead of pushing the close button out.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 14
        };
        Grid.SetColumn(iconText, 0);
        Grid.SetColumn(textPanel, 1);
        Grid.SetColumn(closeButton, 2);
        content.Children.Add(iconText);
        content.Children.Add(textPanel);
        content.Children.Add(closeButton);

        // Width is bounded between 340 and 430 so that short and long notifications stack at
        // similar widths.
        var card = new Border
        {
            Background = background,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 16),
            MinWidth = 340,
            MaxWidth = 430,
            Child = content
        };

        closeButton.Click += (_, _) => cancellation.Cancel();
        // Inserting at index 0 puts the newest card on top of the stack. The null-forgiving
        // operator relies on the panel existing whenever the overlay does.
        _notificationPanel!.Children.Insert(0, card);
        try
        {
            // Cancelling the delay throws TaskCanceledException, which is caught silently because
            // dismissal is an expected way to end the wait.
            await Task.Delay(notification.Duration, cancellation.Token);
        }
        catch (TaskCanceledException)
        {
        }
        finally
        {
            // The finally block disposes the source and removes the card whether the duration
            // elapsed or the user dismissed it.
            cancellation.Dispose();
            _notificationPanel.Children.Remove(card);
        }
    }
}
