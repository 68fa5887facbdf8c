/*
 * Backs a shared-contacts page that loads one organization's Directory Sync shared contacts,
 * filters them by text and by calendar-permission state, and lets an administrator remove contacts
 * or change Free/Busy calendar access one at a time or in bulk. Organization choices come from the
 * shared OrganizationContextService snapshot. Changing SelectedOrganization clears the loaded list
 * and may call RefreshContacts, which starts a background pass that resolves each contact's source
 * organization and reads its calendar ACL state. The removal and calendar commands ask for
 * high-impact confirmation, re-check Directory Sync access, call connectors, save
 * CalendarSyncState records through SyncHistoryService, and write audit entries for the attempts
 * they complete. IsBusy blocks overlapping contact loads and marks long-running operations.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Core.Sync;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Connectors;
using IOrganizationConnector = WorkspaceAdminTools.Core.Connectors.IOrganizationConnector;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Calendar;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public partial class ContactsViewModel : ViewModelBase
{
    /// <summary>
    /// Shared context instance. Its Current snapshot supplies every organization list used for
    /// matching, and several methods call RefreshAsync before reading Current so they work from
    /// updated profiles.
    /// </summary>
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;
    /// <summary>
    /// Connectors are requested from this manager at the point of use. Only the local dictionaries
    /// inside the calendar methods reuse a connector across several contacts.
    /// </summary>
    private readonly DirectorySyncConnectorManager _connectorManager = new();
    /// <summary>
    /// Unfiltered contacts from the last successful load. FilteredContacts is rebuilt from this
    /// list by ApplyFilter, and the checkbox state used by the bulk commands lives on these
    /// objects, so contacts hidden by a filter can still be checked.
    /// </summary>
    private readonly List<SelectableContact> _allContacts = [];
    private readonly SyncHistoryService _historyService = new();
    private readonly OrganizationProfileService _organizationService = new();
    /// <summary>
    /// Sorted display names. A selected name is turned back into a profile by a case-insensitive
    /// display-name match in ResolveSelectedOrganization.
    /// </summary>
    public ObservableCollection<string> OrganizationOptions { get; } = [];
    public ObservableCollection<SelectableContact> FilteredContacts { get; } = [];

    [ObservableProperty]
    private string _selectedOrganization = string.Empty;

    /// <summary>
    /// Each value is compared case-insensitively with a contact's CalendarPermissionDisplay. "Yes",
    /// "No", "Error", "Unavailable" and "No Source" are written by the background permission check,
    /// "Checking..." is the value that check's failure handler looks for, and "All" turns the
    /// filter off.
    /// </summary>
    public IReadOnlyList<string> CalendarPermissionFilters { get; } = ["All", "Yes", "No", "Checking...", "Error", "Unavailable", "No Source"];

    [ObservableProperty]
    private string _calendarPermissionFilter = "All";

    [ObservableProperty]
    private string _searchText = string.Empty;
    [ObservableProperty]
    private string _statusText = "Select an organization and click Refresh contacts.";
    [ObservableProperty]
    private SelectableContact? _selectedContact;

    [ObservableProperty]
    private int _checkedCount;

    /// <summary>
    /// Target state for ApplyCheckedCalendarSettings: true ensures Free/Busy access for each
    /// checked contact, false removes the access this tool manages.
    /// </summary>
    [ObservableProperty]
    private bool _bulkCalendarSyncEnabled = true;

    /// <summary>
    /// Two-way toggle for the selected contact. A user change starts the confirm-and-apply flow
    /// through OnSelectedCalendarSyncEnabledChanged. Writes made by
    /// LoadSelectedCalendarSettingsAsync are ignored through _loadingSelectedCalendarSettings.
    /// </summary>
    [ObservableProperty]
    private bool _selectedCalendarSyncEnabled;
    /// <summary>
    /// True only while LoadSelectedCalendarSettingsAsync writes the toggle. Without it, showing the
    /// stored state would look like a user edit and would open the confirmation dialog again.
    /// </summary>
    private bool _loadingSelectedCalendarSettings;
    [ObservableProperty]
    private bool _isBusy;
    [ObservableProperty]
    private string _selectedCalendarStatus = "Not configured";

    /// <summary>
    /// When true, selecting another organization loads its contacts at once instead of waiting for
    /// the Refresh command. ApplyApplicationSettings sets it.
    /// </summary>
    [ObservableProperty]
    private bool _refreshWhenOrganizationChanges = true;

    public ContactsViewModel()
    {
        // The handler is posted to the UI thread because it changes OrganizationOptions and
        // SelectedOrganization, which are bound to the view, whatever thread raised
        // ContextChanged.
        _organizationContext.ContextChanged += (_, eventArgs) =>
            Dispatcher.UIThread.Post(() => ApplyOrganizationOptions(eventArgs.Snapshot));
        // Fire-and-forget initial load. The constructor returns before the options are filled.
        _ = RefreshOrganizationOptionsAsync();
    }

    /// <summary>
    /// Bulk mode starts at two checked contacts. With exactly one check, UpdateCheckedCount makes
    /// that contact the selected one instead, so the detail pane stays in use.
    /// </summary>
    public bool HasBulkSelection => CheckedCount >= 2;
    public bool ShowContactDetails => !HasBulkSelection;
    public bool CanViewContactDetails => SelectedContact is not null && !HasBulkSelection;
    public string RemoveButtonText => $"Remove from {SelectedOrganization}";
    public string BulkRemoveButtonText => $"Remove checked from {SelectedOrganization}";

    private async Task RefreshOrganizationOptionsAsync()
    {
        ApplyOrganizationOptions(await _organizationContext.RefreshAsync());
    }

    /// <summary>
    /// Rebuilds the option list only when the names differ, ignoring case, so bound controls are
    /// not reset on every context change. The current selection is kept when it still exists.
    /// Otherwise the choice falls back to the default source organization, then to the first name
    /// alphabetically, then to an empty string.
    /// </summary>
    private void ApplyOrganizationOptions(OrganizationContextSnapshot context)
    {
        var current = SelectedOrganization?.Trim() ?? string.Empty;
        var options = context.DirectorySyncOrganizations
            .OrderBy(item => item.DisplayName)
            .Select(item => item.DisplayName)
            .ToArray();

        // A count check first skips the element comparison when the lengths already differ. For
        // example, options Alpha and Beta against stored alpha and beta count as equal, so the
        // collection is left unchanged.
        if (OrganizationOptions.Count != options.Length || !OrganizationOptions.SequenceEqual(options, StringComparer.OrdinalIgnoreCase))
        {
            OrganizationOptions.Clear();
            foreach (var option in options)
                OrganizationOptions.Add(option);
        }

        // Keeping an existing valid choice here prevents OnSelectedOrganizationChanged from
        // firing, so contacts that are already loaded are not cleared.
        if (!string.IsNullOrWhiteSpace(current)
            && options.Contains(current, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        // Worked fallback: if the current name has disappeared and DefaultSourceOrganization's Id
        // matches Beta, Beta is chosen. With no default match the alphabetically first option is
        // used, and with no organizations the selection becomes empty.
        var selected = context.DirectorySyncOrganizations.FirstOrDefault(item => item.Id == context.DefaultSourceOrganization?.Id)?.DisplayName
            ?? options.FirstOrDefault()
            ?? string.Empty;
        // Assignment happens only on a real change, because setting SelectedOrganization clears
        // the list and may start a refresh. Names that differ only by case count as equal and are
        // not reassigned.
        if (!string.Equals(SelectedOrganization, selected, StringComparison.OrdinalIgnoreCase))
            SelectedOrganization = selected;
    }

    /// <summary>
    /// Returns null when nothing is selected or when the name is no longer among the current
    /// Directory Sync organizations, for example after a refreshed snapshot drops it. Callers treat
    /// null as "organization required".
    /// </summary>
    private OrganizationProfile? ResolveSelectedOrganization()
    {
        var selected = SelectedOrganization?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(selected))
            return null;

        return _organizationContext.Current.DirectorySyncOrganizations.FirstOrDefault(item =>
            string.Equals(item.DisplayName, selected, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A non-empty company name that matches another Directory Sync organization's display name
    /// wins, and the destination is excluded so a contact never resolves to its own organization
    /// this way. Otherwise the choice is left to OrganizationDomainResolver, which is given the
    /// email, the destination Id and the organization list.
    /// </summary>
    private OrganizationProfile? ResolveSourceOrganizationForContact(string email, OrganizationProfile destination, string? sourceCompany = null)
    {
        if (!string.IsNullOrWhiteSpace(sourceCompany))
        {
            var byCompany = _organizationContext.Current.DirectorySyncOrganizations.FirstOrDefault(item =>
                item.Id != destination.Id
                && string.Equals(item.DisplayName, sourceCompany.Trim(), StringComparison.OrdinalIgnoreCase));
            if (byCompany is not null)
                return byCompany;
        }

        return OrganizationDomainResolver.ResolveSourceForEmail(
            email,
            destination.Id,
            _organizationContext.Current.DirectorySyncOrganizations);
    }

    /// <summary>
    /// Returns a calendar connector that supports ACL management for the source, or null after
    /// telling the user why. Without showInstructions, a connector that already works is returned
    /// directly. With showInstructions, or when ACL support is missing, Google API sources go
    /// through credential setup: an instruction dialog, a JSON pick, a service-account check,
    /// saving the value on the profile, refreshing the context and creating a new connector. Any
    /// exception becomes an error dialog and a null result.
    /// </summary>
    private async Task<ICalendarSharingConnector?> GetOrConfigureCalendarConnectorAsync(
        OrganizationProfile source,
        bool showInstructions = false)
    {
        try
        {
            // Refreshing first picks up credentials saved since the caller resolved its profile.
            // If the profile is gone from the new snapshot, the passed-in copy is still used.
            await _organizationContext.RefreshAsync();
            var refreshedSource = _organizationContext.Current.DirectorySyncOrganizations
                .FirstOrDefault(item => item.Id == source.Id) ?? source;
            var connector = await _connectorManager.CreateConnectorAsync(refreshedSource);
            // showInstructions bypasses this early return, so a caller retrying after a failed
            // credential test always reaches the setup dialogs, even when the connector reports
            // ACL support.
            if (!showInstructions && connector is ICalendarSharingConnector existing
                && existing.SupportsCalendarAcl)
            {
                return existing;
            }

            // Only Google API sources can be configured here. Other connector types end with an
            // explanation and null.
            if (refreshedSource.ConnectorType != ConnectorType.GoogleApi)
            {
                await DialogService.ShowAsync(
                    "Calendar Connector Not Available",
                    refreshedSource.DisplayName + "'s connector does not support Calendar ACL management.");
                return null;
            }

            // The project id comes from whatever calendar service-account path the profile
            // currently resolves, and is shown in the setup dialog.
            var projectId = Core.Configuration.ServiceAccountCredentialPathResolver.GetProjectId(
                refreshedSource.GoogleApi.ResolveServiceAccountPath("calendar"));
            if (!await DialogService.ShowCalendarCredentialSetupAsync(
                    refreshedSource.DisplayName,
                    projectId))
            {
                return null;
            }

            // Cancelling the picker yields an empty value and ends setup with null. The picked
            // value is validated and then stored as CalendarServiceAccountPath.
            var json = await DialogService.PickCalendarServiceAccountJsonAsync();
            if (string.IsNullOrWhiteSpace(json))
                return null;
            if (!Core.Configuration.ServiceAccountCredentialPathResolver.IsServiceAccountFile(json))
            {
                await DialogService.ShowAsync(
                    "Invalid Calendar Credentials",
                    "The selected JSON is not a Google service-account key. OAuth client JSON cannot perform delegated Calendar ACL management.");
                return null;
            }

            // The change is made on a clone rather than on the profile held by the shared
            // snapshot. The refreshed snapshot supplies the profile that the new connector is
            // built from.
            var updated = refreshedSource.Clone();
            updated.GoogleApi.CalendarServiceAccountPath = json;
            await _organizationService.UpdateAsync(updated);
            await _organizationContext.RefreshAsync();
            // First throws if the organization vanished between the update and the refresh. The
            // outer catch turns that into the error dialog.
            var organization = _organizationContext.Current.DirectorySyncOrganizations
                .First(item => item.Id == refreshedSource.Id);
            // The as-cast yields null when the new connector lacks the calendar interface. This
            // path does not check SupportsCalendarAcl, so callers test it again.
            return await _connectorManager.CreateConnectorAsync(organization) as ICalendarSharingConnector;
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Calendar Connector Error", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Re-checks Directory Sync access just before a change, after refreshing the context so that
    /// revoked access is seen. A non-null message from the gate means the change must not run; the
    /// user is told and false is returned.
    /// </summary>
    private async Task<bool> RefreshDirectorySyncMutationAuthorizationAsync()
    {
        await _organizationContext.RefreshAsync();
        var error = DirectorySyncRuntimeGate.Validate();
        if (error is null)
            return true;

        await DialogService.ShowAsync("Directory Sync Access Changed", error);
        return false;
    }

    /// <summary>
    /// Writes one administrative history entry. The exit code is 0 on success and 1 on failure. Any
    /// exception is logged and swallowed, so a failed audit write never interrupts or changes the
    /// result the user is shown.
    /// </summary>
    private async Task RecordDirectorySyncAdministrativeAuditAsync(
        string action,
        OrganizationProfile organization,
        string target,
        string? secondaryTarget,
        bool success,
        string? summary,
        string error = "")
    {
        try
        {
            var result = new AdministrativeOperationResult(
                success,
                success ? 0 : 1,
                summary,
                error,
                action,
                "DirectorySync");
            var auditService = new AdministrativeHistoryService(null, null);
            await auditService.RecordAsync(action, organization, target, secondaryTarget, result);
        }
        catch (Exception ex)
        {
            Services.Logging.ApplicationLog.Error("Unable to record Directory Sync administrative audit.", ex);
        }
    }

    /// <summary>
    /// Single removal order: confirm, re-check access, resolve the destination, remove inside the
    /// busy window, audit, report, then reload on success. Calendar cleanup inside
    /// TryRemoveContactAsync must succeed before the contact itself is deleted.
    /// </summary>
    [RelayCommand]
    private async Task RemoveSelectedContact()
    {
        var contact = SelectedContact;
        if (contact is null)
        {
            await DialogService.ShowAsync("No Contact Selected", "Select a shared contact first.");
            return;
        }

        // Only the name is captured for the dialog. The profile is resolved after the access
        // check, because that check refreshes the context snapshot.
        var organization = SelectedOrganization;
        if (!await DialogService.ConfirmHighImpactAsync(
            "Remove Shared Contact?",
            organization,
            $"{contact.DisplayName}\n{contact.Email}",
            "Removes this Shared Contact and any destination-domain Free/Busy permission created by Workspace Admin Tools.",
            "Remove",
            "Calendars and events are not deleted."))
        {
            return;
        }

        if (!await RefreshDirectorySyncMutationAuthorizationAsync())
            return;

        var destination = ResolveSelectedOrganization();
        if (destination is null)
        {
            await DialogService.ShowAsync("Organization Required", "Select an enabled organization before removing a shared contact.");
            return;
        }
        // The connector is created inside the busy window, and a failure to create it counts
        // as a failed removal.
        IsBusy = true;
        (bool removed, string message) result = (false, "The contact could not be removed.");
        try
        {
            var destinationConnector = await _connectorManager.CreateConnectorAsync(destination);
            result = await TryRemoveContactAsync(contact, destination, destinationConnector);
        }
        catch (Exception ex)
        {
            result = (false, ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
        // The audit and the dialog run after IsBusy is cleared, so the final RefreshContacts is
        // not rejected by its busy guard.
        var (removed, message) = result;
        await RecordDirectorySyncAdministrativeAuditAsync(
            "Directory Sync Remove Shared Contact",
            destination,
            contact.Email,
            null,
            removed,
            removed ? "Shared contact removed after managed Calendar cleanup." : "Shared contact was preserved.",
            removed ? string.Empty : message);
        await DialogService.ShowAsync(removed ? "Contact Removed" : "Contact Not Removed", message);
        if (removed)
        {
            // Clearing the selection before reloading resets the detail pane. The old wrapper
            // object would not be part of the new list anyway.
            SelectedContact = null;
            await RefreshContacts();
        }
    }

    [RelayCommand]
    private async Task RemoveCheckedContacts()
    {
        // Checked contacts are taken from the full list, so contacts hidden by the current filters
        // are removed too.
        var selected = _allContacts.Where(contact => contact.IsChecked).ToList();
        var destination = ResolveSelectedOrganization();
        if (selected.Count < 2 || destination is null)
        {
            await DialogService.ShowAsync(
                "Bulk Removal Unavailable",
                "Check at least two shared contacts and select an organization first.");
            return;
        }

        if (!await DialogService.ConfirmHighImpactAsync(
            "Remove Checked Shared Contacts?",
            destination.DisplayName,
            $"{selected.Count:N0} checked Shared Contact(s)",
            "Removes the selected Shared Contacts after removing their WAT-managed Calendar permissions. A contact is preserved if its managed Calendar permission cannot be cleaned up.",
            "Remove checked",
            "Calendars and events are never deleted. Removed Shared Contacts are not automatically restored."))
        {
            return;
        }

        if (!await RefreshDirectorySyncMutationAuthorizationAsync())
            return;

        IsBusy = true;
        try
        {
            // One destination connector serves the whole loop. Contacts are processed one after
            // another, and a failure on one is recorded while the loop continues with the next.
            var destinationConnector = await _connectorManager.CreateConnectorAsync(destination);
            var removed = 0;
            var failures = new List<string>();
            foreach (var contact in selected)
            {
                var (success, message) = await TryRemoveContactAsync(contact, destination, destinationConnector);
                if (success)
                    removed++;
                else
                    failures.Add(contact.Email + ": " + message);
            }

            // Cleared early because RefreshContacts returns at once while IsBusy is true. The
            // finally block clears it again for the exception path.
            IsBusy = false;
            await RefreshContacts();
            var summary = $"Removed: {removed:N0}\nFailed: {failures.Count:N0}";
            // Only the first ten failures are listed. The count line above still gives the full
            // total.
            if (failures.Count > 0)
                summary += "\n\n" + string.Join("\n", failures.Take(10));
            await RecordDirectorySyncAdministrativeAuditAsync(
                "Directory Sync Bulk Remove Shared Contacts",
                destination,
                "Shared Contacts",
                $"Requested={selected.Count}; Removed={removed}; Failed={failures.Count}",
                failures.Count == 0,
                $"Requested={selected.Count}; Removed={removed}; Failed={failures.Count}",
                failures.Count == 0 ? string.Empty : "One or more shared contacts were preserved because cleanup/removal failed.");
            await DialogService.ShowAsync(
                failures.Count == 0 ? "Shared Contacts Removed" : "Removal Completed with Errors",
                summary);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Removes a contact only after its tracked calendar permissions are cleaned up. States not
    /// marked as managed by this tool are left alone, but get a note saved. Managed states need a
    /// source organization and a calendar connector, and their ACL rule is removed. Any cleanup
    /// failure preserves the contact. For example, with one managed state cleaned and one unmanaged
    /// state skipped, the contact is deleted. Exceptions become a (false, message) result instead
    /// of propagating.
    /// </summary>
    private async Task<(bool Success, string Message)> TryRemoveContactAsync(
        SelectableContact contact,
        OrganizationProfile destination,
        IOrganizationConnector destinationConnector)
    {
        try
        {
            var states = await _historyService.FindCalendarStatesForDestinationContactAsync(destination.Id, contact.Email);
            var messages = new List<string>();
            var cleanupFailed = false;

            foreach (var state in states)
            {
                if (!state.ManagedByWorkspaceAdminTools)
                {
                    state.LastResult = "ACL removal skipped because permission was not created by WorkspaceAdminTools";
                    state.LastVerifiedAt = DateTimeOffset.UtcNow;
                    await _historyService.SaveCalendarStateAsync(state);
                    continue;
                }

                // The source is looked up in the full Organizations list, not only the Directory
                // Sync subset used elsewhere.
                var source = _organizationContext.Current.Organizations
                    .FirstOrDefault(item => item.Id == state.SourceOrganizationId);
                if (source is null)
                {
                    messages.Add($"Source organization {state.SourceOrganizationName} is unavailable.");
                    cleanupFailed = true;
                    continue;
                }

                // This creates a connector for each state without checking SupportsCalendarAcl. A
                // connector without the calendar interface counts as a cleanup failure.
                if (await _connectorManager.CreateConnectorAsync(source) is not ICalendarSharingConnector calendarConnector)
                {
                    messages.Add("Calendar cleanup is unsupported by the source connector.");
                    cleanupFailed = true;
                    continue;
                }

                var cleanup = await calendarConnector.RemoveManagedFreeBusyAccessAsync(
                    state.SourceUserEmail,
                    state.DestinationDomain,
                    state.AclRuleId);
                state.Status = cleanup.Status;
                state.LastError = cleanup.Error;
                state.LastResult = cleanup.Message;
                state.LastVerifiedAt = DateTimeOffset.UtcNow;
                // Ownership is dropped only on success, so a failed removal stays marked as
                // managed and can be tried again later.
                if (cleanup.IsSuccess)
                    state.ManagedByWorkspaceAdminTools = false;
                // The state is saved before the failure check, so failed attempts also record
                // their status and error.
                await _historyService.SaveCalendarStateAsync(state);

                if (!cleanup.IsSuccess)
                {
                    messages.Add(string.IsNullOrWhiteSpace(cleanup.Error) ? cleanup.Message : cleanup.Error);
                    cleanupFailed = true;
                }
            }

            if (cleanupFailed)
            {
                return (false, $"Calendar cleanup failed, so the shared contact was preserved. "
                    + string.Join(" ", messages));
            }

            // This line is reached only when every managed permission was removed or skipped.
            await destinationConnector.DeleteSharedContactAsync(contact.Contact);
            return (true, contact.Email + " was removed from " + destination.DisplayName + " Shared Contacts.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public void ApplyApplicationSettings(bool refreshContactsWhenOpened)
    {
        RefreshWhenOrganizationChanges = refreshContactsWhenOpened;
    }

    /// <summary>
    /// Loads the selected organization's contacts, replaces the list, reapplies filters and then
    /// starts the calendar-permission pass without awaiting it. IsBusy is cleared while that pass
    /// is still running.
    /// </summary>
    [RelayCommand]
    public async Task RefreshContacts()
    {
        // A second call during a load, such as an organization change mid-load, is ignored without
        // any message.
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            if (DirectorySyncRuntimeGate.Validate() is not null)
            {
                StatusText = "Directory Sync is not available for your current access.";
                return;
            }
            // When the snapshot has no Directory Sync organizations, the options are loaded on
            // demand before a selection is resolved.
            if (_organizationContext.Current.DirectorySyncOrganizations.Count == 0)
                await RefreshOrganizationOptionsAsync();

            var organization = ResolveSelectedOrganization();
            if (organization is null)
            {
                StatusText = "Select an organization.";
                await DialogService.ShowAsync(
                    "Organization Required",
                    "Select an enabled organization before refreshing shared contacts.");
                return;
            }
            StatusText = $"Loading {organization.DisplayName} shared contacts...";

            var connector = await _connectorManager.CreateConnectorAsync(organization);
            var contacts = await connector.GetSharedContactsAsync();

            _allContacts.Clear();
            // Each wrapper gets UpdateCheckedCount as a callback, so the counts and the bulk state
            // can follow checkbox changes.
            _allContacts.AddRange(contacts.Select(contact => new SelectableContact(contact, UpdateCheckedCount)));
            // Recomputed after the list is replaced, because checks on the previous wrappers no
            // longer apply.
            UpdateCheckedCount();
            ApplyFilter();
            StatusText = $"Loaded {_allContacts.Count:N0} {organization.DisplayName} shared contacts.";
            // Not awaited. The method catches its own failures, and each contact's display value
            // updates as its check finishes.
            _ = RefreshSharedContactCalendarPermissionsAsync(organization);
        }
        catch (Exception ex)
        {
            StatusText = "Shared contact loading failed.";
            await DialogService.ShowAsync("Unable to Load Shared Contacts", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Works out which other organization owns each contact's calendar, then reads whether the
    /// destination domain has Free/Busy access. Email and domain maps are built from each
    /// candidate's primary domain and from user directories loaded in parallel. Each contact is
    /// resolved by exact email, then by an unambiguous domain, then by the general resolver. One
    /// connector is created per distinct source, and reads run at most eight at a time with up to
    /// three attempts each.
    /// </summary>
    private async Task RefreshSharedContactCalendarPermissionsAsync(OrganizationProfile destination)
    {
        try
        {
            await _organizationContext.RefreshAsync();
            // Takes a snapshot so that a new load or an organization change that clears
            // _allContacts does not affect this pass.
            var contacts = _allContacts.ToArray();
            if (contacts.Length == 0)
                return;

            // The destination is excluded so a contact can never be credited to the organization
            // it is listed in.
            var sourceCandidates = _organizationContext.Current.EnabledOrganizations
                .Where(organization => organization.IsEnabled && organization.Id != destination.Id)
                .ToArray();
            var exactEmailSources = new Dictionary<string, OrganizationProfile?>(StringComparer.OrdinalIgnoreCase);
            var domainSources = new Dictionary<string, OrganizationProfile?>(StringComparer.OrdinalIgnoreCase);

            // Normalizes a domain, for example " @Example.COM. " becomes "example.com", and
            // records its owner. When a second, different organization claims the same domain the
            // entry is set to null, and it stays null: later claims see a null existing value and
            // leave it, so an ambiguous domain never resolves.
            void AddOrganizationDomain(string? value, OrganizationProfile organization)
            {
                var domain = (value ?? string.Empty).Trim().TrimStart('@').TrimEnd('.').ToLowerInvariant();
                if (domain.Length == 0)
                    return;
                if (!domainSources.TryGetValue(domain, out var existing))
                    domainSources[domain] = organization;
                else if (existing is not null && existing.Id != organization.Id)
                    domainSources[domain] = null;
            }

            foreach (var organization in sourceCandidates)
                AddOrganizationDomain(organization.Domain, organization);

            // Lowercases and trims. A null value becomes an empty string.
            static string NormalizeEmail(string? value)
                => (value ?? string.Empty).Trim().ToLowerInvariant();

            static string DomainFor(string email)
            {
                var normalized = NormalizeEmail(email);
                var atIndex = normalized.LastIndexOf('@');
                return atIndex < 0 || atIndex == normalized.Length - 1
                    ? string.Empty
                    : normalized[(atIndex + 1)..];
            }

            // Maps a user's email or alias to its organization with the same ambiguity rule as
            // domains: two organizations sharing an address make it unresolvable. The address's
            // domain is also registered, so alias domains feed the domain map.
            void AddExactEmail(string? value, OrganizationProfile organization)
            {
                var email = NormalizeEmail(value);
                if (email.Length == 0 || !email.Contains('@', StringComparison.Ordinal))
                    return;
                if (!exactEmailSources.TryGetValue(email, out var existing))
                    exactEmailSources[email] = organization;
                else if (existing is not null && existing.Id != organization.Id)
                    exactEmailSources[email] = null;
                AddOrganizationDomain(DomainFor(email), organization);
            }

            // Runs once per candidate organization, all at the same time. A failed directory read
            // leaves only that organization's primary domain in the maps.
            async Task LoadUserDirectoryAsync(OrganizationProfile organization)
            {
                try
                {
                    var users = new UserAdminService();
                    var directoryUsers = await users.GetUsersAsync(
                        organization,
                        OrganizationPermission.DirectorySyncRun,
                        CancellationToken.None);
                    // The one lock guards both dictionaries, because AddExactEmail also writes
                    // domainSources through AddOrganizationDomain.
                    lock (exactEmailSources)
                    {
                        foreach (var user in directoryUsers)
                        {
                            AddExactEmail(user.Email, organization);
                            foreach (var alias in user.Aliases)
                                AddExactEmail(alias, organization);
                        }
                    }
                }
                catch
                {
                    // Tenant org metadata remains a fallback if the user directory cannot be enumerated.
                }
            }

            // Every directory task swallows its own errors, so this awaits completion without
            // failing the pass.
            await Task.WhenAll(sourceCandidates.Select(LoadUserDirectoryAsync));

            // An exact address match comes first, so a user whose address is on another
            // organization's domain still resolves to the directory that lists them. Ambiguous
            // entries are null and fall through to the next level.
            OrganizationProfile? ResolveSourceForContact(string email)
            {
                var normalizedEmail = NormalizeEmail(email);
                if (exactEmailSources.TryGetValue(normalizedEmail, out var exact) && exact is not null)
                    return exact;

                var domain = DomainFor(normalizedEmail);
                if (domainSources.TryGetValue(domain, out var domainOwner) && domainOwner is not null)
                    return domainOwner;

                return ResolveSourceOrganizationForContact(normalizedEmail, destination);
            }

            // Keyed case-insensitively, so contacts whose addresses differ only by case share one
            // resolution.
            var sourcesByEmail = new Dictionary<string, OrganizationProfile?>(StringComparer.OrdinalIgnoreCase);
            foreach (var contact in contacts)
                sourcesByEmail[contact.Email] = ResolveSourceForContact(contact.Email);

            // A null value marks a source whose connector failed or lacks ACL support. Its
            // contacts show "Unavailable".
            var calendarConnectors = new Dictionary<Guid, ICalendarSharingConnector?>();
            // Reduces the resolved sources to one profile per Id, keeping the first, so each
            // organization gets exactly one connector.
            var sources = sourcesByEmail.Values
                .Where(source => source is not null)
                .Cast<OrganizationProfile>()
                .GroupBy(source => source.Id)
                .Select(group => group.First());
            foreach (var source in sources)
            {
                try
                {
                    var connector = await _connectorManager.CreateConnectorAsync(source);
                    // Gives null both when the connector does not implement the calendar interface
                    // and when it does but reports no ACL support.
                    calendarConnectors[source.Id] = connector as ICalendarSharingConnector is { SupportsCalendarAcl: true } calendarConnector
                        ? calendarConnector
                        : null;
                }
                catch
                {
                    calendarConnectors[source.Id] = null;
                }
            }

            // Transient failures are recognized by substrings in the combined error and message
            // text, such as a 429 code or quota wording, not by a status value.
            static bool IsTransientCalendarResult(CalendarFreeBusyResult result)
            {
                var text = (result.Error ?? string.Empty) + " " + (result.Message ?? string.Empty);
                return text.Contains("429", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("rateLimit", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("rate limit", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("quota", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("temporarily unavailable", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("backendError", StringComparison.OrdinalIgnoreCase);
            }

            static bool IsTransientCalendarException(Exception exception)
            {
                var text = exception.Message;
                return text.Contains("429", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("rateLimit", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("rate limit", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("quota", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("temporarily unavailable", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("backendError", StringComparison.OrdinalIgnoreCase);
            }

            // Maps a read result to the filter vocabulary. Statuses not listed fall back to
            // IsSuccess, giving "Yes" or "No".
            static string DisplayFor(CalendarFreeBusyResult result)
            {
                return result.Status switch
                {
                    CalendarFreeBusyStatus.Enabled => "Yes",
                    CalendarFreeBusyStatus.AlreadyEnabled => "Yes",
                    CalendarFreeBusyStatus.ExistingBroaderAccess => "Yes",
                    CalendarFreeBusyStatus.NotConfigured => "No",
                    CalendarFreeBusyStatus.Failed => "Error",
                    _ => result.IsSuccess ? "Yes" : "No"
                };
            }

            // Caps concurrent calendar reads at eight, even though every contact task is started
            // at once.
            const int maximumConcurrentCalendarReads = 8;
            using var calendarGate = new SemaphoreSlim(
                maximumConcurrentCalendarReads,
                maximumConcurrentCalendarReads);
            // Incremented with Interlocked, because tasks can finish in any order and their
            // continuations are not assumed to share a thread.
            var completedChecks = 0;

            // Waits for a free slot, then sets the contact's display value. A contact without a
            // resolved source shows "No Source", and one whose source has no usable connector
            // shows "Unavailable", without any API call.
            async Task RefreshContactAsync(SelectableContact contact)
            {
                await calendarGate.WaitAsync();
                try
                {
                    if (!sourcesByEmail.TryGetValue(contact.Email, out var source) || source is null)
                    {
                        contact.CalendarPermissionDisplay = "No Source";
                        return;
                    }
                    if (!calendarConnectors.TryGetValue(source.Id, out var calendarConnector) || calendarConnector is null)
                    {
                        contact.CalendarPermissionDisplay = "Unavailable";
                        return;
                    }

                    CalendarFreeBusyResult? result = null;
                    // Three attempts. A transient result on attempt 0 waits 250 ms and retries,
                    // and on attempt 1 waits 750 ms; attempt 2 keeps whatever it gets. A transient
                    // exception on attempt 0 or 1 is also retried, while any other exception, or
                    // one on attempt 2, goes to the catch below and shows "Error".
                    for (var attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            result = await calendarConnector.GetFreeBusyAccessAsync(contact.Email, destination.Domain);
                            if (!IsTransientCalendarResult(result) || attempt == 2)
                                break;
                        }
                        catch (Exception ex) when (IsTransientCalendarException(ex) && attempt < 2)
                        {
                        }

                        await Task.Delay(attempt == 0 ? 250 : 750);
                    }
                    contact.CalendarPermissionDisplay = result is null ? "Error" : DisplayFor(result);
                }
                catch
                {
                    contact.CalendarPermissionDisplay = "Error";
                }
                finally
                {
                    // The slot is released first so waiting tasks continue, then the completion
                    // count decides when to refresh the view. With 20 contacts, refreshes are
                    // posted after 8, 16 and 20 checks.
                    calendarGate.Release();
                    var completed = Interlocked.Increment(ref completedChecks);
                    if (completed % 8 == 0 || completed == contacts.Length)
                        Dispatcher.UIThread.Post(RefreshCalendarPermissionView);
                }
            }

            // Keep every contact's initial "Checking..." value visible without
            // hammering Google Calendar when an organization has hundreds of contacts.
            await Task.WhenAll(contacts.Select(RefreshContactAsync));
        }
        catch
        {
            // A failure while building the maps or connectors leaves contacts at "Checking...".
            // They are switched to "Error", matched on the current list rather than the snapshot.
            foreach (var contact in _allContacts.Where(item => string.Equals(item.CalendarPermissionDisplay, "Checking...", StringComparison.Ordinal)))
                contact.CalendarPermissionDisplay = "Error";
            Dispatcher.UIThread.Post(RefreshCalendarPermissionView);
        }
    }

    /// <summary>
    /// Under a permission filter, changed display values can move contacts in or out of the view,
    /// so the list is rebuilt. Under "All" the membership cannot change, and only the status line
    /// is refreshed.
    /// </summary>
    private void RefreshCalendarPermissionView()
    {
        if (!string.Equals(CalendarPermissionFilter, "All", StringComparison.OrdinalIgnoreCase))
        {
            ApplyFilter();
            return;
        }

        if (_allContacts.Count > 0)
            StatusText = $"Showing {FilteredContacts.Count:N0} of {_allContacts.Count:N0} {SelectedOrganization} shared contacts.";
    }

    /// <summary>
    /// Contacts from the previous organization are dropped at once, so no command can act on them
    /// against the new destination. The detail selection and the checked count are reset to match.
    /// </summary>
    partial void OnSelectedOrganizationChanged(string value)
    {
        OnPropertyChanged(nameof(RemoveButtonText));
        OnPropertyChanged(nameof(BulkRemoveButtonText));
        _allContacts.Clear();
        FilteredContacts.Clear();
        SelectedContact = null;
        CheckedCount = 0;
        StatusText = string.IsNullOrWhiteSpace(value)
            ? "Select an organization and click Refresh contacts."
            : "Click Refresh contacts to load " + value + ".";
        // Auto-refresh is skipped when Directory Sync access is missing, so no load starts, and
        // the status line tells the user to refresh manually. The call is not awaited.
        if (RefreshWhenOrganizationChanges
            && !string.IsNullOrWhiteSpace(value)
            && DirectorySyncRuntimeGate.Validate() is null)
            _ = RefreshContacts();
    }

    partial void OnCalendarPermissionFilterChanged(string value)
    {
        ApplyFilter();
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter();
    }

    /// <summary>
    /// Combines the permission filter and the text search with AND. The search is trimmed and
    /// matched as a case-insensitive substring across six fields. For example, filter "No" with
    /// search "sales" keeps only contacts showing "No" whose name, email, company, department,
    /// title or phone contains "sales". The status line is updated only when contacts are loaded.
    /// </summary>
    private void ApplyFilter()
    {
        FilteredContacts.Clear();

        IEnumerable<SelectableContact> query = _allContacts;
        if (!string.Equals(CalendarPermissionFilter, "All", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(contact =>
                string.Equals(contact.CalendarPermissionDisplay, CalendarPermissionFilter, StringComparison.OrdinalIgnoreCase));
        }
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var search = SearchText.Trim();
            query = query.Where(contact =>
                contact.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || contact.Email.Contains(search, StringComparison.OrdinalIgnoreCase)
                || contact.Company.Contains(search, StringComparison.OrdinalIgnoreCase)
                || contact.Department.Contains(search, StringComparison.OrdinalIgnoreCase)
                || contact.Title.Contains(search, StringComparison.OrdinalIgnoreCase)
                || contact.Phone.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        foreach (var contact in query)
            FilteredContacts.Add(contact);

        if (_allContacts.Count > 0)
            StatusText = $"Showing {FilteredContacts.Count:N0} of {_allContacts.Count:N0} {SelectedOrganization} shared contacts.";
    }

    /// <summary>
    /// Counts checks across all contacts, including hidden ones. Exactly one check also makes that
    /// contact the selected one. With zero or several checks the existing selection is left as it
    /// is.
    /// </summary>
    private void UpdateCheckedCount()
    {
        var checkedContacts = _allContacts.Where(contact => contact.IsChecked).ToList();
        CheckedCount = checkedContacts.Count;
        if (checkedContacts.Count == 1)
        {
            SelectedContact = checkedContacts[0];
        }
    }

    /// <summary>
    /// Checks only the contacts that are currently visible. Hidden contacts keep their earlier
    /// checkbox state.
    /// </summary>
    [RelayCommand]
    private void SelectAllVisible()
    {
        foreach (var contact in FilteredContacts)
            contact.IsChecked = true;
        UpdateCheckedCount();
    }

    /// <summary>
    /// Clears checks on every contact, visible or not, so a hidden check cannot carry into a bulk
    /// command.
    /// </summary>
    [RelayCommand]
    private void ClearChecks()
    {
        foreach (var contact in _allContacts)
            contact.IsChecked = false;
        UpdateCheckedCount();
    }

    /// <summary>
    /// Each selection change reloads the calendar toggle and status for the new contact without
    /// awaiting it.
    /// </summary>
    partial void OnSelectedContactChanged(SelectableContact? value)
    {
        OnPropertyChanged(nameof(CanViewContactDetails));
        _ = LoadSelectedCalendarSettingsAsync();
    }

    /// <summary>
    /// These derived properties depend on CheckedCount, so the view is told to read them again.
    /// </summary>
    partial void OnCheckedCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasBulkSelection));
        OnPropertyChanged(nameof(ShowContactDetails));
        OnPropertyChanged(nameof(CanViewContactDetails));
    }

    /// <summary>
    /// Shows the most recently verified tracked state for the selected contact. The toggle is on
    /// only for Enabled, AlreadyEnabled and ExistingBroaderAccess. With no state, or no contact or
    /// destination, it shows "Not configured" and off. Writes happen under the loading flag so they
    /// do not start an apply.
    /// </summary>
    private async Task LoadSelectedCalendarSettingsAsync()
    {
        var contact = SelectedContact;
        var destination = ResolveSelectedOrganization();
        CalendarSyncState? state = null;
        if (contact is not null && destination is not null)
        {
            state = (await _historyService.FindCalendarStatesForDestinationContactAsync(destination.Id, contact.Email))
                .OrderByDescending(item => item.LastVerifiedAt)
                .FirstOrDefault();
            // If the selection changed during the history lookup, this older load stops, so it
            // cannot overwrite the newer contact's values.
            if (!ReferenceEquals(contact, SelectedContact))
                return;
        }
        _loadingSelectedCalendarSettings = true;
        try
        {
            if (contact is null || destination is null)
            {
                SelectedCalendarSyncEnabled = false;
                SelectedCalendarStatus = "Not configured";
                return;
            }
            SelectedCalendarSyncEnabled = state is not null
                && state.Status is CalendarFreeBusyStatus.Enabled
                or CalendarFreeBusyStatus.AlreadyEnabled
                or CalendarFreeBusyStatus.ExistingBroaderAccess;
            // A null state falls to the default branch, as do statuses without a label.
            SelectedCalendarStatus = state?.Status switch
            {
                CalendarFreeBusyStatus.Enabled => "Enabled",
                CalendarFreeBusyStatus.AlreadyEnabled => "Already enabled",
                CalendarFreeBusyStatus.ExistingBroaderAccess => "Broader access exists",
                CalendarFreeBusyStatus.Failed => "Failed",
                CalendarFreeBusyStatus.Removed => "Removed",
                CalendarFreeBusyStatus.Pending => "Pending",
                _ => "Not configured"
            };
        }
        finally
        {
            _loadingSelectedCalendarSettings = false;
        }
    }

    partial void OnSelectedCalendarSyncEnabledChanged(bool value)
    {
        // Ignores values written while loading; only user toggles reach the apply flow.
        if (_loadingSelectedCalendarSettings)
            return;
        _ = RunSelectedCalendarSettingsChangeAsync();
    }

    /// <summary>
    /// Any exception from the apply flow is shown, and the toggle is reloaded from history, so the
    /// view again reflects the recorded state rather than the value the user asked for.
    /// </summary>
    private async Task RunSelectedCalendarSettingsChangeAsync()
    {
        try
        {
            await ConfirmAndApplySelectedCalendarSettingsAsync();
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Shared Calendar Update Failed", ex.Message);
            await LoadSelectedCalendarSettingsAsync();
        }
    }

    /// <summary>
    /// The toggle's new value is the request. Tracked states decide the path: with none, the only
    /// possible action is creating access through a resolved source; with some, each tracked
    /// permission is updated or removed through its own source organization. Cancelling or losing
    /// access reloads the toggle to its recorded value.
    /// </summary>
    private async Task ConfirmAndApplySelectedCalendarSettingsAsync()
    {
        var contact = SelectedContact;
        var destination = ResolveSelectedOrganization();
        if (contact is null || destination is null || HasBulkSelection)
            return;

        var action = SelectedCalendarSyncEnabled
            ? "enable Free/Busy-only Calendar access"
            : "remove WorkspaceAdminTools-managed Calendar access";
        if (!await DialogService.ConfirmHighImpactAsync(
            "Change Shared Calendar Settings?",
            destination.DisplayName,
            $"{contact.DisplayName}\n{contact.Email}",
            "This will " + action + ".",
            "Apply"))
        {
            await LoadSelectedCalendarSettingsAsync();
            return;
        }

        if (!await RefreshDirectorySyncMutationAuthorizationAsync())
        {
            await LoadSelectedCalendarSettingsAsync();
            return;
        }

        // The history is read again after the access check instead of reusing the value loaded for
        // display.
        var states = await _historyService.FindCalendarStatesForDestinationContactAsync(destination.Id, contact.Email);
        if (states.Count == 0)
        {
            // With no tracked state there is nothing this tool created, so a request to turn
            // access off stops here.
            if (!SelectedCalendarSyncEnabled)
            {
                await DialogService.ShowAsync(
                    "Calendar Not Managed",
                    "WorkspaceAdminTools did not create a Calendar permission for this contact, so there is nothing it can safely remove.");
                await LoadSelectedCalendarSettingsAsync();
                return;
            }

            // The contact's company name is tried first. If nothing matches, the context is
            // refreshed once and the match retried, since a newly added organization may be
            // missing from the snapshot.
            var source = ResolveSourceOrganizationForContact(contact.Email, destination, contact.Company);
            if (source is null)
            {
                await _organizationContext.RefreshAsync();
                // The destination is looked up again in the refreshed snapshot. The old profile is
                // kept if the name no longer resolves.
                destination = ResolveSelectedOrganization() ?? destination;
                source = ResolveSourceOrganizationForContact(contact.Email, destination, contact.Company);
            }
            if (source is null)
            {
                await DialogService.ShowAsync(
                    "Source Organization Not Found",
                    "WorkspaceAdminTools could not match this contact's email domain to another configured organization. Verify that organization's Primary Domain and the selected destination organization.");
                await LoadSelectedCalendarSettingsAsync();
                return;
            }
            // This can run the credential setup dialogs. A null connector, or one without ACL
            // support, ends the flow with the toggle reloaded.
            if (await GetOrConfigureCalendarConnectorAsync(source) is not ICalendarSharingConnector connector
                || !connector.SupportsCalendarAcl)
            {
                await LoadSelectedCalendarSettingsAsync();
                return;
            }

            // The service is given the history service so it can record the permission it creates.
            // The result for this contact is read from the returned map by email.
            var bootstrapService = new CalendarFreeBusySyncService(_historyService);
            var result = (await bootstrapService.ApplyAsync(
                source,
                destination,
                connector,
                new[]
                {
                    new CalendarFreeBusySyncRequest
                    {
                        UserEmail = contact.Email,
                        Enabled = true,
                        ContactSyncSucceeded = true
                    }
                },
                globallyEnabled: true))[contact.Email];
            // Repeats until the permission is created or the user abandons setup. Each failure is
            // shown, and the credential setup runs again with instructions forced. A null
            // replacement ends the loop with the failed result, which is still audited.
            while (!result.IsSuccess)
            {
                await DialogService.ShowAsync(
                    "Calendar Credential Test Failed",
                    string.IsNullOrWhiteSpace(result.Error) ? result.Message : result.Error);
                var replacement = await GetOrConfigureCalendarConnectorAsync(source, showInstructions: true);
                if (replacement is null)
                    break;
                result = (await bootstrapService.ApplyAsync(
                    source,
                    destination,
                    replacement,
                    new[]
                    {
                        new CalendarFreeBusySyncRequest
                        {
                            UserEmail = contact.Email,
                            Enabled = true,
                            ContactSyncSucceeded = true
                        }
                    },
                    globallyEnabled: true))[contact.Email];
            }

            await RecordDirectorySyncAdministrativeAuditAsync(
                "Directory Sync Calendar Access Change",
                destination,
                contact.Email,
                SelectedCalendarSyncEnabled ? "Enable Free/Busy" : "Remove managed Free/Busy",
                result.IsSuccess,
                result.IsSuccess ? "Calendar access updated." : "Calendar access update failed.",
                result.IsSuccess ? string.Empty : string.IsNullOrWhiteSpace(result.Error) ? result.Message : result.Error);

            // Only success gets a dialog here, because each failure was already shown inside the
            // loop.
            if (result.IsSuccess)
            {
                await DialogService.ShowAsync(
                    "Shared Calendar Updated",
                    "WorkspaceAdminTools tested, created, and recorded the Calendar permission.");
            }
            await LoadSelectedCalendarSettingsAsync();
            return;
        }

        // Tracked path: each stored state is handled separately with the source organization it
        // names. Turning access on calls ApplyAsync and turning it off calls RemoveAsync. A failed
        // result gets one retry through a reconfigured connector.
        IsBusy = true;
        try
        {
            var updated = 0;
            var failed = 0;
            foreach (var state in states)
            {
                // A state whose source is no longer a Directory Sync organization counts as failed
                // without any API call.
                var source = _organizationContext.Current.DirectorySyncOrganizations
                    .FirstOrDefault(item => item.Id == state.SourceOrganizationId);
                if (source is null)
                {
                    failed++;
                    continue;
                }
                if (await GetOrConfigureCalendarConnectorAsync(source) is not ICalendarSharingConnector connector
                    || !connector.SupportsCalendarAcl)
                {
                    failed++;
                    continue;
                }
                var bootstrapService = new CalendarFreeBusySyncService(_historyService);
                var result = SelectedCalendarSyncEnabled
                    ? (await bootstrapService.ApplyAsync(
                        source,
                        destination,
                        connector,
                        new[]
                        {
                            new CalendarFreeBusySyncRequest
                            {
                                UserEmail = contact.Email,
                                Enabled = true,
                                ContactSyncSucceeded = true
                            }
                        },
                        globallyEnabled: true))[contact.Email]
                    : await bootstrapService.RemoveAsync(source, destination, contact.Email, connector);
                // Only one retry. If setup is cancelled, or the retry also fails, the state counts
                // as failed.
                if (!result.IsSuccess)
                {
                    await DialogService.ShowAsync(
                        "Calendar Credential Test Failed",
                        string.IsNullOrWhiteSpace(result.Error) ? result.Message : result.Error);
                    if (await GetOrConfigureCalendarConnectorAsync(source, showInstructions: true) is { } replacement)
                    {
                        result = SelectedCalendarSyncEnabled
                            ? (await bootstrapService.ApplyAsync(
                                source,
                                destination,
                                replacement,
                                new[]
                                {
                                    new CalendarFreeBusySyncRequest
                                    {
                                        UserEmail = contact.Email,
                                        Enabled = true,
                                        ContactSyncSucceeded = true
                                    }
                                },
                                globallyEnabled: true))[contact.Email]
                            : await bootstrapService.RemoveAsync(source, destination, contact.Email, replacement);
                    }
                }
                if (result.IsSuccess)
                    updated++;
                else
                    failed++;
            }
            // Counts are per tracked state, so a contact with two states can report Updated=1;
            // Failed=1.
            await RecordDirectorySyncAdministrativeAuditAsync(
                "Directory Sync Calendar Access Change",
                destination,
                contact.Email,
                SelectedCalendarSyncEnabled ? "Enable Free/Busy" : "Remove managed Free/Busy",
                failed == 0,
                $"Updated={updated}; Failed={failed}",
                failed == 0 ? string.Empty : "One or more Calendar ACL operations failed.");
            await DialogService.ShowAsync("Shared Calendar Updated", $"Updated: {updated:N0}\nFailed: {failed:N0}");
            await LoadSelectedCalendarSettingsAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Bulk calendar change in four phases. Tracked states are loaded and the sources needed are
    /// gathered. One connector is built per source, which may prompt for credentials. Checked
    /// contacts are processed four at a time, collecting results without touching shared counters.
    /// After each batch, results are saved to history and tallied one by one. A summary dialog and
    /// an audit entry follow.
    /// </summary>
    [RelayCommand]
    private async Task ApplyCheckedCalendarSettings()
    {
        var selected = _allContacts.Where(contact => contact.IsChecked).ToList();
        var destination = ResolveSelectedOrganization();
        // Bulk edit needs at least two checked contacts and a resolvable destination. Single
        // contacts go through the detail toggle instead.
        if (selected.Count < 2 || destination is null)
        {
            await DialogService.ShowAsync(
                "Calendar Bulk Edit Unavailable",
                "Check at least two shared contacts first.");
            return;
        }

        var action = BulkCalendarSyncEnabled
            ? "enable Free/Busy-only Calendar access"
            : "remove WorkspaceAdminTools-managed Calendar access";
        if (!await DialogService.ConfirmHighImpactAsync(
            "Apply Shared Calendar Settings?",
            destination.DisplayName,
            $"{selected.Count:N0} checked Shared Contact(s)",
            "This will " + action + " for the selected contacts.",
            "Apply"))
        {
            return;
        }

        if (!await RefreshDirectorySyncMutationAuthorizationAsync())
            return;

        IsBusy = true;
        // Progress is counted in contacts, using the number of checked contacts as the total.
        BeginOperationProgress(
            BulkCalendarSyncEnabled ? "Applying calendar sharing..." : "Removing calendar sharing...",
            selected.Count);
        var updated = 0;
        var skipped = 0;
        var failed = 0;
        var processed = 0;
        var failures = new List<string>();
        try
        {
            var stateMap = new Dictionary<string, IReadOnlyList<CalendarSyncState>>(StringComparer.OrdinalIgnoreCase);
            var bootstrapSourceMap = new Dictionary<string, OrganizationProfile?>(StringComparer.OrdinalIgnoreCase);
            var sourceProfiles = new Dictionary<Guid, OrganizationProfile>();
            foreach (var contact in selected)
            {
                var states = await _historyService.FindCalendarStatesForDestinationContactAsync(destination.Id, contact.Email);
                stateMap[contact.Email] = states;
                // Untracked contacts only need a source when access is being enabled. When access
                // is being disabled they are skipped later.
                if (states.Count == 0)
                {
                    if (BulkCalendarSyncEnabled)
                    {
                        var source = ResolveSourceOrganizationForContact(contact.Email, destination, contact.Company);
                        bootstrapSourceMap[contact.Email] = source;
                        if (source is not null)
                            sourceProfiles[source.Id] = source;
                    }
                    continue;
                }
                foreach (var state in states)
                {
                    // Sources that are no longer Directory Sync organizations are left out of
                    // sourceProfiles, so their states are later reported as unavailable.
                    var source = _organizationContext.Current.DirectorySyncOrganizations
                        .FirstOrDefault(item => item.Id == state.SourceOrganizationId);
                    if (source is not null)
                        sourceProfiles[source.Id] = source;
                }
            }
            // Built one after another because GetOrConfigureCalendarConnectorAsync may show
            // dialogs. A null value marks a source whose contacts fail with "connector
            // unavailable".
            var calendarConnectors = new Dictionary<Guid, ICalendarSharingConnector?>();
            foreach (var source in sourceProfiles.Values)
            {
                var connector = await GetOrConfigureCalendarConnectorAsync(source);
                calendarConnectors[source.Id] = connector is { SupportsCalendarAcl: true } ? connector : null;
            }

            // Batches of four: ten contacts run as 0–3, 4–7 and 8–9. Tasks in a batch only read
            // the maps built above. Counters, failures and history writes are handled after
            // WhenAll, outside the concurrent part.
            for (var offset = 0; offset < selected.Count; offset += 4)
            {
                var batchResults = await Task.WhenAll(selected.Skip(offset).Take(4).Select(async contact =>
                {
                    // One entry per attempted ACL operation. The third tuple value marks a contact
                    // skipped as untracked.
                    var results = new List<(OrganizationProfile? Source, CalendarSyncState? Previous, CalendarFreeBusyResult Result)>();
                    var previousStates = stateMap[contact.Email];
                    if (previousStates.Count == 0)
                    {
                        // Untracked with access being removed: nothing to do, reported only
                        // through the skipped count.
                        if (!BulkCalendarSyncEnabled)
                            return (contact, results, true);
                        bootstrapSourceMap.TryGetValue(contact.Email, out var source);
                        if (source is null)
                        {
                            results.Add((null, null, new CalendarFreeBusyResult
                            {
                                Status = CalendarFreeBusyStatus.Failed,
                                Error = "No configured source organization owns this account.",
                                Message = "Unable to resolve the calendar-owning source organization."
                            }));
                            return (contact, results, false);
                        }
                        if (!calendarConnectors.TryGetValue(source.Id, out var connector) || connector is null)
                        {
                            results.Add((source, null, new CalendarFreeBusyResult
                            {
                                Status = CalendarFreeBusyStatus.Failed,
                                Error = "Calendar API connector is unavailable for the source organization.",
                                Message = "Calendar API connector is unavailable."
                            }));
                            return (contact, results, false);
                        }

                        // Creates access for an untracked contact. Previous is null, so the saved
                        // state gets a new CreatedAt only when the result reports the rule as
                        // managed.
                        var bootstrapResult = await RetryTransientAsync(() => connector.EnsureFreeBusyAccessAsync(
                            contact.Email,
                            destination.Domain,
                            suppressNotifications: true));
                        results.Add((source, null, bootstrapResult));
                        return (contact, results, false);
                    }

                    foreach (var previous in previousStates)
                    {
                        if (!sourceProfiles.TryGetValue(previous.SourceOrganizationId, out var source))
                        {
                            results.Add((null, previous, new CalendarFreeBusyResult
                            {
                                Status = CalendarFreeBusyStatus.Failed,
                                Error = $"Source organization '{previous.SourceOrganizationName}' is unavailable.",
                                Message = "Calendar source organization is unavailable."
                            }));
                            continue;
                        }
                        if (!calendarConnectors.TryGetValue(source.Id, out var connector) || connector is null)
                        {
                            results.Add((source, previous, new CalendarFreeBusyResult
                            {
                                Status = CalendarFreeBusyStatus.Failed,
                                Error = "Calendar API connector is unavailable for the source organization.",
                                Message = "Calendar API connector is unavailable."
                            }));
                            continue;
                        }

                        CalendarFreeBusyResult result;
                        // When removing, managed permissions are deleted by their recorded domain
                        // and rule id. Unmanaged ones get a Removed result without any API call,
                        // leaving the calendar untouched.
                        if (!BulkCalendarSyncEnabled)
                        {
                            result = previous.ManagedByWorkspaceAdminTools
                                ? await RetryTransientAsync(() => connector.RemoveManagedFreeBusyAccessAsync(
                                    contact.Email,
                                    previous.DestinationDomain,
                                    previous.AclRuleId))
                                : new CalendarFreeBusyResult
                                {
                                    Status = CalendarFreeBusyStatus.Removed,
                                    Message = "ACL removal skipped because permission was not created by WorkspaceAdminTools."
                                };
                        }
                        else
                        {
                            // When enabling over a managed "reader" rule, that rule is removed
                            // first, using the destination's domain, before access is ensured. If
                            // that removal fails, its failure is reported and the ensure step is
                            // skipped for this state.
                            if (previous.ManagedByWorkspaceAdminTools
                                && string.Equals(previous.Role, "reader", StringComparison.OrdinalIgnoreCase))
                            {
                                var removedEmailChange = await RetryTransientAsync(
                                    () => connector.RemoveManagedFreeBusyAccessAsync(
                                        contact.Email,
                                        destination.Domain,
                                        previous.AclRuleId));
                                if (!removedEmailChange.IsSuccess)
                                {
                                    results.Add((source, previous, removedEmailChange));
                                    continue;
                                }
                            }
                            result = await RetryTransientAsync(() => connector.EnsureFreeBusyAccessAsync(
                                contact.Email,
                                destination.Domain,
                                suppressNotifications: true));
                        }
                        results.Add((source, previous, result));
                    }
                    return (contact, results, false);
                }));
                foreach (var contactResult in batchResults)
                {
                    // A skipped contact adds to the skipped count only; it has no ACL results.
                    if (contactResult.Item3)
                        skipped++;
                    foreach (var item in contactResult.results)
                    {
                        var result = item.Result;
                        // Results without a known source cannot be linked to an organization, so
                        // they are only counted, not saved.
                        if (item.Source is not null)
                        {
                            try
                            {
                                if (BulkCalendarSyncEnabled)
                                {
                                    var previous = item.Previous;
                                    // Ownership carries over when the previous state was managed
                                    // and the API returned either no rule id or the same one. For
                                    // example, previous managed rule "r1" with result "r1" stays
                                    // managed even if the result does not say so; with result "r2"
                                    // it is managed only if the result says so.
                                    var ruleMatched = previous?.ManagedByWorkspaceAdminTools == true
                                        && (string.IsNullOrWhiteSpace(result.AclRuleId)
                                            || string.Equals(previous.AclRuleId, result.AclRuleId, StringComparison.Ordinal));
                                    var managed = result.ManagedByWorkspaceAdminTools || ruleMatched;
                                    var now = DateTimeOffset.UtcNow;
                                    // A new record replaces the tracking for this source and
                                    // contact. An empty rule id keeps the previous one, and
                                    // CreatedAt keeps the previous value, getting the current time
                                    // only for a newly managed rule.
                                    await _historyService.SaveCalendarStateAsync(new CalendarSyncState
                                    {
                                        SourceOrganizationId = item.Source.Id,
                                        SourceOrganizationName = item.Source.DisplayName,
                                        SourceUserEmail = contactResult.contact.Email,
                                        DestinationOrganizationId = destination.Id,
                                        DestinationOrganizationName = destination.DisplayName,
                                        DestinationDomain = destination.Domain,
                                        CalendarId = result.CalendarId,
                                        AclRuleId = string.IsNullOrWhiteSpace(result.AclRuleId)
                                            ? item.Previous?.AclRuleId ?? string.Empty
                                            : result.AclRuleId,
                                        Role = result.Role,
                                        ManagedByWorkspaceAdminTools = managed,
                                        Status = result.Status,
                                        CreatedAt = managed
                                            ? item.Previous?.CreatedAt ?? now
                                            : item.Previous?.CreatedAt,
                                        LastVerifiedAt = now,
                                        LastError = result.Error,
                                        LastResult = result.Message
                                    });
                                }
                                else if (item.Previous is not null)
                                {
                                    // When removing, the existing record is updated in place and
                                    // gives up ownership only if the API call succeeded.
                                    item.Previous.Status = result.Status;
                                    item.Previous.LastVerifiedAt = DateTimeOffset.UtcNow;
                                    item.Previous.LastError = result.Error;
                                    item.Previous.LastResult = result.Message;
                                    if (result.IsSuccess)
                                        item.Previous.ManagedByWorkspaceAdminTools = false;
                                    await _historyService.SaveCalendarStateAsync(item.Previous);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A history write failure counts as a failure even if the calendar
                                // change succeeded, and the success tally is skipped for that
                                // result.
                                failures.Add($"{contactResult.contact.Email}: Calendar ACL returned {result.Status}, but local tracking failed: {ex.Message}");
                                failed++;
                                continue;
                            }
                        }

                        // Tallies are per ACL result, not per contact: a contact with two tracked
                        // states can add two to updated or failed, while skipped counts contacts.
                        if (result.IsSuccess)
                            updated++;
                        else
                        {
                            failed++;
                            var message = string.IsNullOrWhiteSpace(result.Error) ? result.Message : result.Error;
                            failures.Add($"{contactResult.contact.Email}: {message}");
                        }
                    }
                    processed++;
                    ReportOperationProgress(processed, selected.Count, contactResult.contact.Email);
                }
            }

            // Lists the first five failures. With eight failures, five are shown followed by "…and
            // 3 more."
            var failureSummary = failures.Count == 0
                ? string.Empty
                : "\n\nFirst errors:\n" + string.Join("\n", failures.Take(5).Select(item => "• " + item));
            if (failures.Count > 5)
                failureSummary += $"\n• …and {failures.Count - 5:N0} more.";
            await RecordDirectorySyncAdministrativeAuditAsync(
                "Directory Sync Bulk Calendar Access Change",
                destination,
                "Shared Contacts Calendar ACLs",
                $"Requested={selected.Count}; " +
                $"Updated={updated}; " +
                $"Skipped={skipped}; " +
                $"Failed={failed}",
                failed == 0,
                $"Requested={selected.Count}; " +
                $"Updated={updated}; " +
                $"Skipped={skipped}; " +
                $"Failed={failed}",
                failed == 0 ? string.Empty : string.Join(" | ", failures.Take(5)));
            // The title depends on the mix: no failures, only failures, or some of each.
            await DialogService.ShowAsync(
                failed == 0
                    ? "Shared Calendar Updated"
                    : updated == 0
                        ? "Shared Calendar Update Failed"
                        : "Shared Calendar Updated with Errors",
                $"Updated: {updated:N0}\n" +
                $"Skipped untracked contacts: {skipped:N0}\n" +
                $"Failed: {failed:N0}" +
                failureSummary);
        }
        catch (Exception ex)
        {
            // An unexpected exception ends the command with a dialog but no audit entry. Progress
            // and IsBusy are still reset below.
            await DialogService.ShowAsync("Shared Calendar Update Failed", ex.Message);
        }
        finally
        {
            EndOperationProgress();
            IsBusy = false;
        }
    }

    /// <summary>
    /// Same transient test as the local one in the background permission pass. This static copy
    /// serves RetryTransientAsync.
    /// </summary>
    private static bool IsTransientCalendarResult(CalendarFreeBusyResult result)
    {
        var text = (result.Error ?? string.Empty) + " " + (result.Message ?? string.Empty);
        return text.Contains("429", StringComparison.OrdinalIgnoreCase)
            || text.Contains("rateLimit", StringComparison.OrdinalIgnoreCase)
            || text.Contains("rate limit", StringComparison.OrdinalIgnoreCase)
            || text.Contains("quota", StringComparison.OrdinalIgnoreCase)
            || text.Contains("temporarily unavailable", StringComparison.OrdinalIgnoreCase)
            || text.Contains("backendError", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs a calendar operation up to three times, waiting 300 ms and then 900 ms between tries. A
    /// non-transient result returns at once. Any exception becomes a Failed result carrying its
    /// message and is retried whether or not it looks transient. On the third attempt the result,
    /// transient or failed, is returned as it is. The bulk code can therefore rely on getting a
    /// result object instead of an exception.
    /// </summary>
    private static async Task<CalendarFreeBusyResult> RetryTransientAsync(
        Func<Task<CalendarFreeBusyResult>> operation)
    {
        CalendarFreeBusyResult? last = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                last = await operation();
                if (!IsTransientCalendarResult(last) || attempt == 2)
                {
                    return last;
                }
            }
            catch (Exception ex)
            {
                last = new CalendarFreeBusyResult
                {
                    Status = CalendarFreeBusyStatus.Failed,
                    Error = ex.Message,
                    Message = "Calendar API operation failed."
                };
                if (attempt == 2)
                    return last;
            }

            await Task.Delay(attempt == 0 ? 300 : 900);
        }

        return last ?? new CalendarFreeBusyResult
        {
            Status = CalendarFreeBusyStatus.Failed,
            Error = "Calendar API operation returned no result.",
            Message = "Calendar API operation returned no result."
        };
    }
}
