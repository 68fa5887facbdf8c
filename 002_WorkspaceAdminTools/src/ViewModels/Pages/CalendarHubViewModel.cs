/*
 * Backs the Calendar Hub page by forwarding each generated command to an Action delegate that the
 * owner assigns after construction, so the page itself holds no navigation logic.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Navigation;

namespace WorkspaceAdminTools.ViewModels.Pages;

public partial class CalendarHubViewModel : ViewModelBase
{
    /// <summary>
    /// Starts as an empty list rather than null, so bindings can enumerate it before tools are
    /// assigned.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<ShellNavigationEntry> _tools = [];

    /// <summary>
    /// When true (default), the Calendar Hub exposes the Calendar / Room directory
    /// sub-card.
    /// </summary>
    [ObservableProperty]
    private bool _showResourceCalendars = true;

    /// <summary>
    /// If one of these delegates is left null, its command silently does nothing.
    /// </summary>
    public System.Action? OpenPermissionsAction { get; set; }
    public System.Action? OpenUserCalendarsAction { get; set; }
    public System.Action? OpenResourcesAction { get; set; }
    public System.Action? OpenEventsAction { get; set; }

    /// <summary>
    /// The toolkit generates an OpenPermissionsCommand property from this method for the view to
    /// bind.
    /// </summary>
    [RelayCommand]
    private void OpenPermissions() { OpenPermissionsAction?.Invoke(); }

    [RelayCommand]
    private void OpenUserCalendars() { OpenUserCalendarsAction?.Invoke(); }

    [RelayCommand]
    private void OpenResources() { OpenResourcesAction?.Invoke(); }

    [RelayCommand]
    private void OpenEvents() { OpenEventsAction?.Invoke(); }
}
