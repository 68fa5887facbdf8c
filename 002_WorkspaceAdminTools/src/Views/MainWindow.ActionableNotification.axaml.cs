/*
 * Builds a toast card for one notification and shows it at the top of the notification panel until
 * its duration elapses, its close button is clicked or its optional action runs. One
 * CancellationTokenSource links these paths: each click handler cancels it, which ends the awaited
 * delay early. The finally block then removes the card on every path. If EnsureNotificationHost
 * leaves no overlay, nothing is shown.
 */
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.Services.Notifications;

namespace WorkspaceAdminTools.Views;

public partial class MainWindow : Window
{
    private async Task ShowActionableNotificationAsync(NotificationMessage notification)
    {
        EnsureNotificationHost();
        // Returning here drops the notification without showing it or raising an error.
        if (_notificationOverlay == null)
        {
            return;
        }
        using var cancellation = new CancellationTokenSource();
        var closeButton = new Button
        {
            Content = new TextBlock
            {
                Text = "✕",
                FontSize = 15,
                FontWeight = FontWeight.Medium,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            },
            Width = 34,
            Height = 34,
            MinWidth = 34,
            MinHeight = 34,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brush.Parse("#22000000"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(17),
            Opacity = 0.65,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        };
        // The hover handlers raise the button from its resting opacity of 0.65 to fully opaque,
        // then restore it when the pointer leaves.
        closeButton.PointerEntered += (_, _) => closeButton.Opacity = 1;
        closeButton.PointerExited += (_, _) => closeButton.Opacity = 0.65;
        // The type-based appearance supplies the icon, text colour, background and border, so
        // every part of the card shares one colour scheme.
        var appearance = GetNotificationAppearance(notification.Type);
        var leftIcon = new TextBlock
        {
            Text = appearance.Icon,
            Foreground = appearance.Text,
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 0, 0)
        };
        var text = new StackPanel
        {
            Spacing = 3,
            Children =
            {
                new TextBlock
                {
                    Text = notification.Title,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = appearance.Text,
                    TextWrapping = TextWrapping.Wrap
                },
                new TextBlock
                {
                    Text = notification.Message,
                    Foreground = appearance.Text,
                    TextWrapping = TextWrapping.Wrap
                }
            }
        };

        // The action button is added only when an action exists. A null or whitespace label falls
        // back to "Open".
        if (notification.Action != null)
        {
            var openButton = new Button
            {
                Content = string.IsNullOrWhiteSpace(notification.ActionLabel) ? "Open" : notification.ActionLabel,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 7, 0, 0),
                Padding = new Thickness(12, 6)
            };
            // Running the action and then cancelling means the card closes as soon as its action
            // has been invoked.
            openButton.Click += (_, _) =>
            {
                notification.Action();
                cancellation.Cancel();
            };
            text.Children.Add(openButton);
        }

        // The icon and close columns size to their content, and the star column takes the rest.
        // The text therefore wraps inside the card's 340 to 430 width limits.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 14
        };
        Grid.SetColumn(leftIcon, 0);
        Grid.SetColumn(text, 1);
        Grid.SetColumn(closeButton, 2);
        content.Children.Add(leftIcon);
        content.Children.Add(text);
        content.Children.Add(closeButton);

        var card = new Border
        {
            Background = appearance.Background,
            BorderBrush = appearance.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 16),
            MinWidth = 340,
            MaxWidth = 430,
            Child = content
        };
        closeButton.Click += (_, _) => cancellation.Cancel();
        // Inserting at index 0 places the newest card above any cards already showing.
        _notificationPanel!.Children.Insert(0, card);
        try
        {
            // The delay waits for the notification's Duration. Cancelling the token ends it early
            // with a TaskCanceledException, which the handler below absorbs.
            await Task.Delay(notification.Duration, cancellation.Token);
        }
        catch (TaskCanceledException)
        {
            // Close button or action canceled the automatic dismissal.
        }
        finally
        {
            // This runs after both a timeout and a cancel, so the card is removed from the panel
            // in either case.
            _notificationPanel!.Children.Remove(card);
        }
    }
}
