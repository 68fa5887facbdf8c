/*
 * Exposes a list of navigation entries and four commands, each invoking an action assigned by the
 * owner, so the page can trigger navigation without knowing its destinations.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using WorkspaceAdminTools.Models.Navigation;

namespace WorkspaceAdminTools.ViewModels.Pages;

public partial class GroupsHubViewModel : ViewModelBase
{
    /// <summary>
    /// The toolkit generates a change-notifying Tools property; the empty-array default keeps
    /// bindings from seeing null before entries are set.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<ShellNavigationEntry> _tools = Array.Empty<ShellNavigationEntry>();

    public Action? OpenDirectoryAction { get; set; }

    public Action? OpenMembershipAction { get; set; }

    public Action? OpenSettingsAction { get; set; }

    public Action? OpenBulkMembershipAction { get; set; }

    /// <summary>
    /// Each generated command does nothing while its action is unset.
    /// </summary>
    [RelayCommand]
    private void OpenDirectory() => OpenDirectoryAction?.Invoke();

    [RelayCommand]
    private void OpenMembership() => OpenMembershipAction?.Invoke();

    [RelayCommand]
    private void OpenSettings() => OpenSettingsAction?.Invoke();

    [RelayCommand]
    private void OpenBulkMembership() => OpenBulkMembershipAction?.Invoke();
}
