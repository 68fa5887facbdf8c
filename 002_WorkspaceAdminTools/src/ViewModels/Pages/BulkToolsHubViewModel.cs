/*
 * Backs a bulk-tools hub page with a bindable list of navigation entries and two commands that
 * forward to callbacks the owner assigns.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Navigation;

namespace WorkspaceAdminTools.ViewModels.Pages
{
    public partial class BulkToolsHubViewModel : ViewModelBase
    {
        /// <summary>
        /// Generates a notifying Tools property that starts as an empty array rather than null.
        /// </summary>
        [ObservableProperty]
        private IReadOnlyList<ShellNavigationEntry> _tools = Array.Empty<ShellNavigationEntry>();

        public Action? OpenGeneralAction { get; set; }
        public Action? OpenGroupsAction { get; set; }

        /// <summary>
        /// Generates OpenGeneralCommand; if the action is unassigned, running it does nothing.
        /// </summary>
        [RelayCommand]
        private void OpenGeneral() => OpenGeneralAction?.Invoke();

        [RelayCommand]
        private void OpenGroups() => OpenGroupsAction?.Invoke();
    }
}
