/*
 * Hosts toast notifications in the window's overlay layer and wires up the shell navigation: the
 * tool search box, section and route buttons, the context tools menu, and a periodic job refresh.
 * Notifications arrive as service events, are moved onto the UI thread, and are filtered by
 * organization generation before being shown. Most handlers do nothing unless the DataContext is a
 * MainViewModel, and several also require HasMainAccess. Keyboard shortcuts are attached at window
 * level so they work wherever focus sits.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.ViewModels;

namespace WorkspaceAdminTools.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Attaches the host lazily and at most once. If the window has no overlay layer yet, the field
    /// stays null so a later call tries again. The host is sized to the client area as it is at
    /// attach time.
    /// </summary>
    private void EnsureNotificationHost()
    {
        if (_notificationOverlay is not null)
        {
            return;
        }

        _notificationOverlay = OverlayLayer.GetOverlayLayer(this);
        if (_notificationOverlay is null)
        {
            return;
        }

        _notificationHost.Width = ClientSize.Width;
        _notificationHost.Height = ClientSize.Height;

        // The Contains checks stop the panel and the host from being added twice.
        if (!_notificationHost.Children.Contains(_notificationPanel))
        {
            _notificationHost.Children.Add(_notificationPanel);
        }

        if (!_notificationOverlay.Children.Contains(_notificationHost))
        {
            _notificationOverlay.Children.Add(_notificationHost);
        }
    }

    /// <summary>
    /// Notifications whose generation differs from the current OrganizationViewIsolation.Generation
    /// are dropped, so a message raised for an organization view that has since been replaced never
    /// appears.
    /// </summary>
    private async void NotificationService_NotificationRequested(object sender, NotificationMessage notification)
    {
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (notification.OrganizationGeneration == OrganizationViewIsolation.Generation)
            {
                await ShowNotificationAsync(notification);
            }
        });
    }


    /// <summary>
    /// Returns the surface, border and accent brushes plus a glyph; any type other than Success,
    /// Warning or Error gets the informational palette.
    /// </summary>
    private static (IBrush Surface, IBrush Border, IBrush Accent, string Glyph) GetNotificationAppearance(NotificationType type)
    {
        return type switch
        {
            NotificationType.Success =>
                (Brush.Parse("#DCFCE7"), Brush.Parse("#86EFAC"), Brush.Parse("#166534"), "✓"),
            NotificationType.Warning =>
                (Brush.Parse("#FFF4E5"), Brush.Parse("#F0CF95"), Brush.Parse("#7A4A00"), "!"),
            NotificationType.Error =>
                (Brush.Parse("#FEE2E2"), Brush.Parse("#FCA5A5"), Brush.Parse("#991B1B"), "×"),
            _ =>
                (Brush.Parse("#EAF3FF"), Brush.Parse("#B5D3F5"), Brush.Parse("#244E78"), "i")
        };
    }

    /// <summary>
    /// Works as a toggle: a click while the menu is open only hides it. Otherwise a new menu is
    /// built from the current ShellContextTools.
    /// </summary>
    private void ShellContextTools_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || DataContext is not MainViewModel viewModel || !viewModel.HasMainAccess)
        {
            return;
        }

        if (_shellContextMenu?.IsOpen == true)
        {
            _shellContextMenu.Hide();
            return;
        }

        _shellContextMenu = WorkspaceAdminTools.Controls.ShellContextMenuBuilder.Create(viewModel.ShellContextTools);
        _shellContextMenu.ShowAt(button);
    }

    private void InitializeCompactNavigation()
    {
        // Refreshes shell jobs every 5 seconds, but only while main access is granted; the timer
        // stops when the window closes.
        var refresh = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };

        refresh.Tick += (_, _) =>
        {
            if (DataContext is MainViewModel viewModel && viewModel.HasMainAccess)
            {
                viewModel.RefreshShellJobs();
            }
        };

        refresh.Start();
        Closed += (_, _) => refresh.Stop();

        // Registered with handledEventsToo so the shortcuts still fire after a focused control has
        // handled the key.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Accepts Meta or Control, so both Cmd+K and Ctrl+K open the search.
            if (e.Key == Key.K && (e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Control))
                && DataContext is MainViewModel { HasMainAccess: true })
            {
                FocusShellSearch();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape && DataContext is MainViewModel { HasShellSearch: true } searchModel)
            {
                searchModel.ShellToolSearch = "";
                e.Handled = true;
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private void FocusShellSearch()
    {
        if (DataContext is not MainViewModel viewModel || !viewModel.HasMainAccess)
        {
            return;
        }

        // The sidebar is shown first, and focusing is posted so it runs after the visibility
        // change has been processed.
        viewModel.IsSidebarVisible = true;
        Dispatcher.UIThread.Post(() => this.FindControl<TextBox>("ShellToolSearchBox")
            ?.Focus());
    }

    private void FocusShellSearch_Click(object sender, RoutedEventArgs e)
    {
        FocusShellSearch();
    }

    private void ShellSection_Click(object sender, RoutedEventArgs e)
    {
        _shellContextMenu?.Hide();
        if (sender is not Button { DataContext: Models.Navigation.ShellNavigationEntry entry } ||
            DataContext is not MainViewModel viewModel)
        {
            return;
        }

        // Clears any active search before toggling the chosen section's submenu.
        viewModel.ShellToolSearch = "";
        viewModel.ToggleShellSubmenu(entry);
    }

    private void ShellRoute_Click(object sender, RoutedEventArgs e)
    {
        _shellContextMenu?.Hide();
        if (DataContext is MainViewModel viewModel)
        {
            // Posted so the button's command runs first: clearing the search removes the button.
            Dispatcher.UIThread.Post(() => viewModel.ShellToolSearch = "");
        }
    }
}
