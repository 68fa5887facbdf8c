/*
 * Lists, creates and deletes Gmail filters for the mailbox resolved from the current user entry.
 * Each command has two paths. When the demo isolation gate is active it reads and writes an
 * in-memory per-mailbox list; otherwise it calls the filter service for the active organization.
 * Create and delete first check the change permission and ask for confirmation, and a successful
 * change ends by calling LoadFilters to rebuild the list. A Forward filter is created only after
 * its destination is registered for the mailbox with an accepted status. _loadVersion drops list
 * results from loads that a newer load has replaced.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Organizations;
namespace WorkspaceAdminTools.ViewModels.Pages;
public sealed partial class GmailFiltersViewModel : GmailViewModel
{
    private readonly GmailAdvancedSettingsService _service = new();
    private readonly ForwardingService _forwardingService = new();
    /// <summary>
    /// Counts started non-demo loads so that only the newest response fills Filters. Example:
    /// switching mailbox to A starts load 1, then switching to B starts load 2. When A's response
    /// arrives, _loadVersion is already 2, so it is discarded.
    /// </summary>
    private int _loadVersion;
    public ObservableCollection<GmailFilter> Filters { get; } = [];
    /// <summary>
    /// These labels go unchanged to CreateFilterAsync. The literal "Forward" is also compared in
    /// CreateFilter, so renaming it changes that branch.
    /// </summary>
    public ObservableCollection<string> Actions { get; } = ["Archive", "Mark read", "Trash", "Star", "Mark important", "Forward"];
    [ObservableProperty] private GmailFilter? _selectedFilter;
    /// <summary>
    /// Filter criteria. Each is trimmed before it is checked or sent.
    /// </summary>
    [ObservableProperty] private string _from = "", _to = "", _subject = "", _query = "";
    [ObservableProperty] private string _selectedAction = "Archive"; [ObservableProperty] private string _actionDestination = "";
    protected override string DiagnosticKey => "gmail-settings";
    protected override string FeatureName => "Gmail filters";
    protected override OrganizationPermission UserSuggestionPermission => OrganizationPermission.GmailFiltersView;
    /// <summary>
    /// Loads automatically only once the resolved value has an email-like shape, so partial typing
    /// triggers no calls. The returned task is discarded.
    /// </summary>
    protected override void OnUserChanged(string value) { if (LooksLikeEmailAddress(ResolveUserEmail(value))) _ = LoadFilters(); }

    [RelayCommand]
    private async Task LoadFilters()
    {
        // The demo path needs no organization and does no version check. It copies the in-memory
        // list for the mailbox.
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            // With no resolved mailbox the method returns before clearing, so the previous list
            // stays shown.
            if (ResolveUserEmail().Length == 0) return;
            Filters.Clear();
            foreach (var demoFilter in DemoWorkspaceFeatureState.FiltersFor(ResolveUserEmail())) Filters.Add(demoFilter);
            await Task.CompletedTask;
            return;
        }
        var organization = OrganizationContextService.Instance.Current.ActiveOrganization; if (organization is null || ResolveUserEmail().Length == 0) return;
        // The version is taken before the await, so a later call raises _loadVersion while this
        // one is still waiting.
        var version = ++_loadVersion;
        // The list is replaced with whatever filters the response carries, even when it failed.
        // The error dialog comes after that.
        var response = await _service.ListFiltersAsync(organization, ResolveUserEmail()); if (version != _loadVersion) return; Filters.Clear(); foreach (var filter in response.Filters) Filters.Add(filter); if (!response.Result.Success) await DialogService.ShowAsync("Could not Load Filters", response.Result.StandardError);
    }
    [RelayCommand]
    private async Task CreateFilter()
    {
        // The permission check comes before the demo branch, so demo mode also needs the change
        // permission.
        if (!await RequireTaskPermissionAsync(OrganizationPermission.GmailFiltersChange, "Gmail filters")) return;
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            if (ResolveUserEmail().Length == 0) return;
            DemoModeRuntime.EnsureOrganizationWriteAllowed(); var demoCriteria = string.Join(" ", new[] {From.Trim().Length > 0 ? "from:("+From.Trim()+")" : "", To.Trim().Length > 0 ? "to:("+To.Trim()+")" : "", Subject.Trim().Length > 0 ? "subject:("+Subject.Trim()+")" : "", Query.Trim()}.Where(x => x.Length > 0));
            if (demoCriteria.Length==0) { await DialogService.ShowAsync("Criteria Required", "Enter at least one filter criterion."); return; }
            // The demo id is "DEMO-FILTER-" plus the first 8 hex characters of a new GUID. The
            // action destination is not stored on the demo path.
            DemoWorkspaceFeatureState.FiltersFor(ResolveUserEmail()).Add(new GmailFilter("DEMO-FILTER-" + Guid.NewGuid().ToString("N")[..8], demoCriteria, SelectedAction)); await LoadFilters(); return;
        }
        var organization = OrganizationContextService.Instance.Current.ActiveOrganization; if (organization is null || ResolveUserEmail().Length == 0) return;
        // The sum of the trimmed lengths is zero only when all four criteria are blank.
        if (From.Trim().Length + To.Trim().Length + Subject.Trim().Length + Query.Trim().Length == 0) { await DialogService.ShowAsync("Criteria Required", "Enter at least one filter criterion."); return; }
        // Forward needs a destination that is already registered and accepted for this mailbox.
        // Without one, the filter would not be created.
        if (SelectedAction == "Forward")
        {
            var destination = ActionDestination.Trim();
            if (destination.Length == 0) { await DialogService.ShowAsync("Forwarding Address Required", "Enter a forwarding destination."); return; }
            // If the registrations cannot be listed, the command stops before anything changes.
            var forwardingResponse = await _forwardingService.ListAsync(organization, ResolveUserEmail());
            if (!forwardingResponse.Result.Success) { await DialogService.ShowAsync("Unable to Check Forwarding Address", "WAT could not load this mailbox's forwarding-address registrations. No changes were made."); return; }
            // Addresses are matched ignoring case.
            var existingForwardingAddress = forwardingResponse.Addresses.FirstOrDefault(item => string.Equals(item.Email, destination, StringComparison.OrdinalIgnoreCase));
            if (existingForwardingAddress is null)
            {
                // Registering the address needs its own confirmation. Cancelling it ends the whole
                // command.
                if (!await DialogService.ConfirmHighImpactAsync("Register Forwarding Address?", organization.DisplayName, ResolveUserEmail(), $"WAT will register {destination} as an approved forwarding destination for this mailbox. Account-wide auto-forwarding will remain disabled. Only messages matching this filter will be forwarded.", "Register")) return;
                var addResult = await _forwardingService.AddAsync(organization, ResolveUserEmail(), destination);
                if (!addResult.Success) { await DialogService.ShowAsync("Could Not Register Forwarding Address", addResult.StandardError); return; }
                // The list is loaded again so that the status of the newly added address can be
                // read.
                forwardingResponse = await _forwardingService.ListAsync(organization, ResolveUserEmail());
                if (!forwardingResponse.Result.Success) { await DialogService.ShowAsync("Forwarding Address Added", $"{destination} was submitted as a forwarding destination, but WAT could not reload its verification status. Account-wide forwarding remains disabled. Refresh Gmail > Forwarding before retrying the filter."); return; }
                existingForwardingAddress = forwardingResponse.Addresses.FirstOrDefault(item => string.Equals(item.Email, destination, StringComparison.OrdinalIgnoreCase));
                // The address was added but is not listed yet, so filter creation stops here.
                if (existingForwardingAddress is null) { await DialogService.ShowAsync("Forwarding Address Registration Pending", $"{destination} was submitted to Google, but it is not available for filter forwarding yet. Account-wide forwarding remains disabled. Complete any Google verification request, then retry this filter."); return; }
            }
            // Only the status "accepted" or the literal "See GAM output", in any case, lets
            // creation go on. This also applies to addresses that were found on the first lookup.
            if (!existingForwardingAddress.Status.Equals("accepted", StringComparison.OrdinalIgnoreCase) && !existingForwardingAddress.Status.Equals("See GAM output", StringComparison.OrdinalIgnoreCase)) { await DialogService.ShowAsync("Forwarding Address Verification Required", $"{destination} is now registered for {ResolveUserEmail()}, but Google reports its status as '{existingForwardingAddress.Status}'.\n\nAccount-wide forwarding is still disabled. Complete Google's verification for this destination, then retry the filter. WAT will then create only the matching-message forwarding rule."); return; }
        }
        // The confirmation text shows the criteria untrimmed, while the values sent to the service
        // are trimmed.
        if (!await DialogService.ConfirmHighImpactAsync("Create Gmail Filter?", organization.DisplayName, ResolveUserEmail(), $"Creates a Gmail filter with action {SelectedAction}. Criteria: {From} {To} {Subject} {Query}." + (SelectedAction == "Forward" ? $" Only messages matching this filter will forward to {ActionDestination.Trim()}; account-wide forwarding remains disabled." : ""), "Create")) return;
        // A rejection whose error contains "Unrecognized forwarding address" gets its own message,
        // and any other failure shows the raw error. The list is reloaded only after success.
        var result = await _service.CreateFilterAsync(organization, ResolveUserEmail(), From.Trim(), To.Trim(), Subject.Trim(), Query.Trim(), SelectedAction, ActionDestination.Trim()); if (!result.Success) { if (result.StandardError.Contains("Unrecognized forwarding address", StringComparison.OrdinalIgnoreCase)) { await DialogService.ShowAsync("Forwarding Address Not Registered", "Google rejected this forwarding filter because the destination is not registered and accepted for this mailbox. Open Gmail > Forwarding, add/verify the address, then retry."); return; } await DialogService.ShowAsync("Filter Creation Failed", result.StandardError); return; } await LoadFilters();
    }
    [RelayCommand]
    private async Task DeleteFilter()
    {
        if (!await RequireTaskPermissionAsync(OrganizationPermission.GmailFiltersChange, "Gmail filters")) return;
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            if (SelectedFilter is null) return;
            // Removes every entry with the selected Id and clears the selection before the list is
            // reloaded.
            DemoModeRuntime.EnsureOrganizationWriteAllowed(); DemoWorkspaceFeatureState.FiltersFor(ResolveUserEmail()).RemoveAll(x => x.Id == SelectedFilter.Id); SelectedFilter = null; await LoadFilters(); return;
        }
        // Deleting needs an organization and a selected filter; no mailbox check is made here.
        var organization = OrganizationContextService.Instance.Current.ActiveOrganization; if (organization is null || SelectedFilter is null) return;
        if (!await DialogService.ConfirmHighImpactAsync("Delete Gmail Filter?", organization.DisplayName, ResolveUserEmail(), $"Permanently deletes the selected Gmail filter. Criteria: {SelectedFilter.Criteria}.", "Delete"))
            return;
        // The list is reloaded only when the delete succeeded. On failure the current list and
        // selection stay as they were.
        var result = await _service.DeleteFilterAsync(organization, ResolveUserEmail(), SelectedFilter.Id); if (!result.Success) await DialogService.ShowAsync("Filter Deletion Failed", result.StandardError); else await LoadFilters();
    }
}
