/*
 * Shell navigation for the main view model: it builds the navigation entries once and keeps them,
 * then works out the sidebar lists, the current section and tool, the connector label and a Gmail
 * archive job summary from them. None of these values is stored, so bindings only see changes when
 * property-change events are raised. RefreshCompactNavigation refreshes each entry, expands the
 * accordion when the active section changes, gives filtered tool lists to the hub pages, and then
 * raises events for every derived property. ToggleShellSubmenu either runs an entry's command or
 * opens and closes its submenu.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WorkspaceAdminTools.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        public void ToggleShellSubmenu(WorkspaceAdminTools.Models.Navigation.ShellNavigationEntry entry)
        {
            // Clicking an unavailable entry does nothing.
            if (!entry.IsAvailable)
            {
                return;
            }

            // An entry without a submenu acts as a direct link, and its command runs only if
            // CanExecute allows it.
            if (!entry.HasSubmenu)
            {
                if (entry.Command.CanExecute(null))
                {
                    entry.Command.Execute(null);
                }
                return;
            }

            // The sidebar is made visible first so that an expanded submenu can be seen.
            IsSidebarVisible = true;
            WorkspaceAdminTools.Models.Navigation.ShellNavigationAccordion.Toggle(ShellEntries, entry);
        }

        public bool HasShellSearch => !string.IsNullOrWhiteSpace(ShellToolSearch);
        /// <summary>
        /// This is true only when non-blank search text finds nothing, so blank text never shows
        /// the empty-results state.
        /// </summary>
        public bool ShellSearchEmpty => HasShellSearch && ShellSearchResults.Length == 0;
        /// <summary>
        /// The search runs again on every read, so NotifyShellSearch must be raised whenever the
        /// search text changes.
        /// </summary>
        public WorkspaceAdminTools.Models.Navigation.ShellNavigationEntry[] ShellSearchResults => WorkspaceAdminTools.Models.Navigation.ShellNavigationSearch.Find(ShellEntries, ShellToolSearch);
        /// <summary>
        /// Pinned entries are left out here so each entry shows in only one of the two lists.
        /// </summary>
        public WorkspaceAdminTools.Models.Navigation.ShellNavigationEntry[] ShellPrimaryEntries => ShellEntries.Where(x => x.IsPrimary && !x.IsPinned && x.IsAvailable).ToArray();
        public WorkspaceAdminTools.Models.Navigation.ShellNavigationEntry[] ShellPinnedEntries => ShellEntries.Where(x => x.IsPinned && x.IsAvailable).ToArray();

        /// <summary>
        /// Falls back to "Workspace" when no available primary entry is active.
        /// </summary>
        public string ShellSection =>
            ShellEntries.FirstOrDefault(x => x.IsPrimary && x.IsAvailable && x.IsActive)?.Section ?? "Workspace";

        public WorkspaceAdminTools.Models.Navigation.ShellNavigationEntry[] ShellContextTools =>
            ShellEntries.Where(x => x.Section == ShellSection && x.IsAvailable && !x.IsPinned && (!x.IsPrimary || x.Section is "Gmail" or "Groups" or "Calendar" or "Drive")).ToArray();

        /// <summary>
        /// A single tool is not treated as a set of context tools.
        /// </summary>
        public bool HasShellContextTools => ShellContextTools.Length > 1;

        /// <summary>
        /// Licensing shows its own title, and the dashboard-type pages and the three hub pages show
        /// "Overview".
        /// </summary>
        public string ShellCurrentTool =>
            IsLicensingActive ? _licenseManagement.CurrentTitle :
            IsDashboardActive || IsOrganizationProfileActive || IsDirectorySyncOverviewActive || ReferenceEquals(Navigation.CurrentPage, _gmailHub) || ReferenceEquals(Navigation.CurrentPage, _groups) || ReferenceEquals(Navigation.CurrentPage, _calendar) ? "Overview" :
            Navigation.CurrentPageTitle;

        public string ShellConnector =>
            SelectedOrganization is null ? "No organization" :
            SelectedOrganization.ConnectorType == WorkspaceAdminTools.Core.Connectors.ConnectorType.Gam ? "GAM" : "Google API";

        public string ShellJobStatus
        {
            get
            {
                // Without these permissions the job manager is not queried at all.
                if (!HasMainAccess || !CanViewGmailArchive)
                {
                    return "No active jobs";
                }

                var manager = WorkspaceAdminTools.Services.Admin.GmailArchiveJobManager.Instance;
                // The "D" format gives the hyphenated form that is compared with each job's
                // OrganizationId string. If there is no active organization this is null.
                var org = _organizationContext.Current.ActiveOrganization?.Id.ToString("D");
                var current = manager.Current;
                // The current job may also be in one of the lists, so DistinctBy on JobId counts
                // it only once.
                var jobs = manager.QueuedJobs.Concat(manager.ReturningJobs).Concat(manager.ActiveGroupJobs).Concat(current is null ? Array.Empty<WorkspaceAdminTools.Services.Admin.GmailArchiveJobState>() : new[] { current })
                    .Where(x => x.OrganizationId == org).DistinctBy(x => x.JobId).ToArray();
                var running = jobs.Count(x => x.Status is "Running" or "GroupImporting" or "Pausing" || x.Group.Status == "Running");
                // A queued job that is current while the queue is paused counts as paused, and the
                // matching check in the next line stops it from also counting as waiting.
                var paused = jobs.Count(x => x.Status is "Paused" or "Interrupted" or "NeedsReview" || (manager.QueuePaused && manager.Current?.JobId == x.JobId && x.Status == "Queued"));
                var waiting = jobs.Count(x => x.Status is "Queued" or "RetryScheduled" && !(manager.QueuePaused && manager.Current?.JobId == x.JobId && x.Status == "Queued"));
                // Running takes priority over paused. For example, 1 running, 3 paused and 2
                // waiting gives "1 running · 2 waiting".
                return running > 0 ? $"{running} running" + (waiting > 0 ? $" · {waiting} waiting" : "") :
                    paused > 0 ? $"{paused} paused" + (waiting > 0 ? $" · {waiting} waiting" : "") :
                    waiting > 0 ? $"{waiting} waiting" : "No active jobs";
            }
        }

        private void NotifyShellSearch()
        {
            OnPropertyChanged(nameof(HasShellSearch));
            OnPropertyChanged(nameof(ShellSearchResults));
            OnPropertyChanged(nameof(ShellSearchEmpty));
        }

        public void RefreshShellJobs() => OnPropertyChanged(nameof(ShellJobStatus));

        private void RefreshCompactNavigation()
        {
            // Navigation may not be set yet when this is first called.
            if (Navigation is null)
            {
                return;
            }

            foreach (var entry in ShellEntries)
            {
                entry.Refresh();
            }

            // The accordion is expanded only when the section changes, so a submenu the user
            // collapses stays collapsed while they remain in that section.
            if (_lastShellNavigationSection != ShellSection)
            {
                _lastShellNavigationSection = ShellSection;
                WorkspaceAdminTools.Models.Navigation.ShellNavigationAccordion.Expand(ShellEntries, ShellSection);
            }

            if (_gmailHub is not null)
            {
                _gmailHub.Tools = ShellEntries.Where(x => x.Section == "Gmail" && !x.IsPrimary && x.IsAvailable).ToArray();
            }

            if (_groups is not null)
            {
                _groups.Tools = ShellEntries.Where(x => x.Section == "Groups" && !x.IsPrimary && x.IsAvailable).ToArray();
            }

            if (_calendar is not null)
            {
                _calendar.Tools = ShellEntries.Where(x => x.Section == "Calendar" && !x.IsPrimary && x.IsAvailable).ToArray();
            }

            if (_bulkTools is not null)
            {
                // Only these three Bulk Tools entries are handed to the bulk tools page.
                _bulkTools.Tools = ShellEntries.Where(x => x.Section == "Bulk Tools" && x.Title is "Group Delete" or "More Tools" or "Bulk Group Membership" && x.IsAvailable).ToArray();
            }

            // These notifications make bindings read the derived lists again after the entries
            // have been refreshed.
            OnPropertyChanged(nameof(ShellPrimaryEntries));
            OnPropertyChanged(nameof(ShellPinnedEntries));
            OnPropertyChanged(nameof(ShellSection));
            OnPropertyChanged(nameof(ShellContextTools));
            OnPropertyChanged(nameof(HasShellContextTools));
            OnPropertyChanged(nameof(ShellCurrentTool));
            OnPropertyChanged(nameof(ShellConnector));
            RefreshShellJobs();
            NotifyShellSearch();
        }

        /// <summary>
        /// Built on first access and then cached in _shellEntries.
        /// </summary>
        private List<WorkspaceAdminTools.Models.Navigation.ShellNavigationEntry> ShellEntries => _shellEntries ??= BuildShellNavigation();
    }
}
