/*
 * Backs a page that lists, creates and deletes Gmail filters for one user mailbox in the active
 * organization. The bound form fields feed the create command, and the selected filter feeds the
 * delete command. The non-demo path of each command opens an organization view scope and awaits
 * through it, so a change of organization mid-call raises StaleOrganizationViewException, which
 * ends the operation silently. When demo isolation is active, the commands read and change
 * in-memory demo state instead of calling the services. A Forward action must have its destination
 * registered and accepted for the mailbox before the filter is created.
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
    /// <summary>
    /// Each view model instance creates its own services: _service lists, creates and deletes
    /// filters, and _forwardingService lists and registers forwarding addresses for the mailbox.
    /// </summary>
    private readonly GmailAdvancedSettingsService _service = new();
    private readonly ForwardingService _forwardingService = new();

    [ObservableProperty]
    private GmailFilter? _selectedFilter;

    [ObservableProperty]
    private string _from = "";

    [ObservableProperty]
    private string _to = "";

    [ObservableProperty]
    private string _subject = "";

    [ObservableProperty]
    private string _query = "";

    /// <summary>
    /// Starts as "Archive", the first entry in Actions, and ResetOrganizationViewState restores it
    /// to the same value.
    /// </summary>
    [ObservableProperty]
    private string _selectedAction = "Archive";

    /// <summary>
    /// Passed trimmed to CreateFilterAsync for every action, but it is only validated when the
    /// selected action is "Forward".
    /// </summary>
    [ObservableProperty]
    private string _actionDestination = "";

    protected override string DiagnosticKey => "gmail-settings";
    protected override string FeatureName => "Gmail filters";
    protected override OrganizationPermission UserSuggestionPermission => OrganizationPermission.GmailFiltersView;

    public ObservableCollection<GmailFilter> Filters { get; } = [];
    /// <summary>
    /// CreateFilter compares these strings literally, and "Forward" triggers the forwarding checks,
    /// so renaming an entry here means changing those comparisons too.
    /// </summary>
    public ObservableCollection<string> Actions { get; } = ["Archive", "Mark read", "Trash", "Star", "Mark important", "Forward"];

    /// <summary>
    /// Filters load automatically only when the resolved user looks like an email address. The task
    /// is discarded, so the user change does not wait for the load.
    /// </summary>
    protected override void OnUserChanged(string value)
    {
        if (LooksLikeEmailAddress(ResolveUserEmail(value)))
            _ = LoadFilters();
    }

    [RelayCommand]
    private async Task LoadFilters()
    {
        // The demo path reads in-memory filters for the user and does no organization or scope
        // checks.
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            if (ResolveUserEmail().Length == 0) return;
            Filters.Clear();
            foreach (var demoFilter in DemoWorkspaceFeatureState.FiltersFor(ResolveUserEmail())) Filters.Add(demoFilter);
            await Task.CompletedTask;
            return;
        }
        // Each await goes through the scope; if the organization changed meanwhile, the catch
        // below drops the results instead of showing them for the wrong organization.
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            var organization = OrganizationContextService.Instance.Current.ActiveOrganization;
            if (organization is null || ResolveUserEmail().Length == 0) return;
            var result = await scope.Await(_service.ListFiltersAsync(organization, ResolveUserEmail()));
            // The list is cleared only after the service returns, so the old filters stay visible
            // during the call. On failure, any filters the service returned are still shown before
            // the error dialog appears.
            Filters.Clear();
            foreach (var findingFilter in result.Filters) Filters.Add(findingFilter);
            if (!result.Result.Success) await scope.Await(DialogService.ShowAsync("Could not Load Filters", result.Result.StandardError));
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    [RelayCommand]
    private async Task CreateFilter()
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            // The change permission is checked before the demo branch, so demo mode also enforces
            // it.
            if (!await scope.Await(RequireTaskPermissionAsync(OrganizationPermission.GmailFiltersChange, "Gmail filters"))) return;
            if (DemoIsolationGate.IsActive)
            {
                DemoWorkspaceFeatureState.EnsureRuntime();
                if (ResolveUserEmail().Length == 0) return;
                // Builds a Gmail search string from the trimmed fields, drops empty parts and
                // joins the rest with spaces. For example, From " boss " and Subject "report" with
                // an empty To and Query give "from:(boss) subject:(report)".
                DemoModeRuntime.EnsureOrganizationWriteAllowed(); var demoCriteria = string.Join(" ", new[] {From.Trim().Length > 0 ? "from:("+From.Trim()+")" : "", To.Trim().Length > 0 ? "to:("+To.Trim()+")" : "", Subject.Trim().Length > 0 ? "subject:("+Subject.Trim()+")" : "", Query.Trim()}.Where(x => x.Length > 0));
                if (demoCriteria.Length==0) { await DialogService.ShowAsync("Criteria Required", "Enter at least one filter criterion."); return; }
                // The demo id is "DEMO-FILTER-" plus the first 8 hex characters of a new GUID. The
                // destination is not stored, and the list is reloaded to show the addition.
                DemoWorkspaceFeatureState.FiltersFor(ResolveUserEmail()).Add(new GmailFilter("DEMO-FILTER-" + Guid.NewGuid().ToString("N")[..8], demoCriteria, SelectedAction)); await LoadFilters(); return;
            }
            var cachedOrganization = OrganizationContextService.Instance.Current.ActiveOrganization;
            if (cachedOrganization is null || ResolveUserEmail().Length == 0) return;
            // A total trimmed length of zero means every field is blank or whitespace-only, so at
            // least one criterion is required.
            if (From.Trim().Length + To.Trim().Length + Subject.Trim().Length + Query.Trim().Length == 0)
            {
                await scope.Await(DialogService.ShowAsync("Criteria Required", "Enter at least one filter criterion."));
                return;
            }

            if (SelectedAction == "Forward")
            {
                var forwardingDestination = ActionDestination.Trim();
                if (forwardingDestination.Length == 0)
                {
                    await scope.Await(DialogService.ShowAsync("Forwarding Address Required", "Enter a forwarding destination."));
                    return;
                }

                // If the registrations cannot be listed, the command stops before any change is
                // made.
                var forwardingAddresses = await scope.Await(_forwardingService.ListAsync(cachedOrganization, ResolveUserEmail()));
                if (!forwardingAddresses.Result.Success)
                {
                    await scope.Await(DialogService.ShowAsync("Unable to Check Forwarding Address",
                        "WAT could not load this mailbox's forwarding-address registrations. No changes were made."));
                    return;
                }

                // The trimmed destination is matched case-insensitively against the registered
                // addresses.
                var registeredAddress = forwardingAddresses.Addresses.FirstOrDefault(item => string.Equals(item.Email, forwardingDestination, StringComparison.OrdinalIgnoreCase));
                if (registeredAddress is null)
                {
                    // Registering an unknown destination needs its own confirmation, and
                    // cancelling ends the command with nothing changed.
                    if (!await scope.Await(DialogService.ConfirmHighImpactAsync("Register Forwarding Address?",
                        cachedOrganization.DisplayName, ResolveUserEmail(),
                        $"WAT will register {forwardingDestination} as an approved forwarding destination for this mailbox. Account-wide auto-forwarding will remain disabled. Only messages matching this filter will be forwarded.",
                        "Register", null))) return;
                    var added = await scope.Await(_forwardingService.AddAsync(cachedOrganization, ResolveUserEmail(), forwardingDestination));
                    if (!added.Success)
                    {
                        await scope.Await(DialogService.ShowAsync("Could Not Register Forwarding Address", added.StandardError));
                        return;
                    }

                    // The list is reloaded after registering to get the new entry and its status.
                    // If the reload fails or the address is still missing, the command stops and
                    // explains why.
                    forwardingAddresses = await scope.Await(_forwardingService.ListAsync(cachedOrganization, ResolveUserEmail()));
                    if (!forwardingAddresses.Result.Success)
                    {
                        await scope.Await(DialogService.ShowAsync("Forwarding Address Added",
                            $"{forwardingDestination} was submitted as a forwarding destination, but WAT could not reload its verification status. Account-wide forwarding remains disabled. Refresh Gmail > Forwarding before retrying the filter."));
                        return;
                    }

                    registeredAddress = forwardingAddresses.Addresses.FirstOrDefault(item => string.Equals(item.Email, forwardingDestination, StringComparison.OrdinalIgnoreCase));
                    if (registeredAddress is null)
                    {
                        await scope.Await(DialogService.ShowAsync("Forwarding Address Registration Pending",
                            $"{forwardingDestination} was submitted to Google, but it is not available for filter forwarding yet. Account-wide forwarding remains disabled. Complete any Google verification request, then retry this filter."));
                        return;
                    }
                }

                // The command continues only when the status is "accepted" or "See GAM output",
                // ignoring case. Any other status, such as a pending one, ends it before the
                // filter is created.
                if (!registeredAddress.Status.Equals("accepted", StringComparison.OrdinalIgnoreCase) &&
                    !registeredAddress.Status.Equals("See GAM output", StringComparison.OrdinalIgnoreCase))
                {
                    await scope.Await(DialogService.ShowAsync("Forwarding Address Verification Required",
                        $"{forwardingDestination} is now registered for {ResolveUserEmail()}, but Google reports its status as '{registeredAddress.Status}'.\n\nAccount-wide forwarding is still disabled. Complete Google's verification for this destination, then retry the filter. WAT will then create only the matching-message forwarding rule."));
                    return;
                }
            }

            // The confirmation shows the field values untrimmed. The forwarding sentence is added
            // only for the Forward action.
            if (!await scope.Await(DialogService.ConfirmHighImpactAsync("Create Gmail Filter?",
                cachedOrganization.DisplayName, ResolveUserEmail(),
                $"Creates a Gmail filter with action {SelectedAction}. Criteria: {From} {To} {Subject} {Query}." +
                (SelectedAction == "Forward" ? $" Only messages matching this filter will forward to {ActionDestination.Trim()}; account-wide forwarding remains disabled." : ""), "Create", null))) return;
            var result = await scope.Await(_service.CreateFilterAsync(cachedOrganization, ResolveUserEmail(), From.Trim(), To.Trim(), Subject.Trim(), Query.Trim(), SelectedAction, ActionDestination.Trim()));
            if (!result.Success)
            {
                // A rejection whose error contains "Unrecognized forwarding address" gets a
                // guidance dialog. Any other failure shows the service's raw error text.
                if (result.StandardError.Contains("Unrecognized forwarding address", StringComparison.OrdinalIgnoreCase))
                    await scope.Await(DialogService.ShowAsync("Forwarding Address Not Registered", "Google rejected this forwarding filter because the destination is not registered and accepted for this mailbox. Open Gmail > Forwarding, add/verify the address, then retry."));
                else
                    await scope.Await(DialogService.ShowAsync("Filter Creation Failed", result.StandardError));
                return;
            }
            // LoadFilters opens its own scope; awaiting it through this scope also stops the
            // refresh if the organization became stale.
            await scope.Await(LoadFilters());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    [RelayCommand]
    private async Task DeleteFilter()
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            if (!await scope.Await(RequireTaskPermissionAsync(OrganizationPermission.GmailFiltersChange, "Gmail filters"))) return;
            if (DemoIsolationGate.IsActive)
            {
                DemoWorkspaceFeatureState.EnsureRuntime();
                if (SelectedFilter is null) return;
                // Removes every demo filter with the selected Id from the user's list, clears the
                // selection, then reloads.
                DemoModeRuntime.EnsureOrganizationWriteAllowed(); DemoWorkspaceFeatureState.FiltersFor(ResolveUserEmail()).RemoveAll(x => x.Id == SelectedFilter.Id); SelectedFilter = null; await LoadFilters(); return;
            }
            var cachedOrganization = OrganizationContextService.Instance.Current.ActiveOrganization;
            // With no active organization or no selected filter, the command returns without a
            // dialog.
            if (cachedOrganization is null || SelectedFilter is null) return;
            if (!await scope.Await(DialogService.ConfirmHighImpactAsync("Delete Gmail Filter?",
                cachedOrganization.DisplayName, ResolveUserEmail(),
                $"Permanently deletes the selected Gmail filter. Criteria: {SelectedFilter.Criteria}.", "Delete", null))) return;
            // The id is read after the confirmation and just before the service call.
            var filterId = SelectedFilter.Id;
            var result = await scope.Await(_service.DeleteFilterAsync(cachedOrganization, ResolveUserEmail(), filterId));
            if (!result.Success)
            {
                await scope.Await(DialogService.ShowAsync("Filter Deletion Failed", result.StandardError));
                return;
            }
            await scope.Await(LoadFilters());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Returning true marks this page as organization-scoped for the base class.
    /// </summary>
    protected override bool UsesOrganizationScope => true;

    /// <summary>
    /// Clears the list and selection and returns every form field to the same value as its
    /// initializer.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        Filters?.Clear();
        SelectedFilter = null;
        From = "";
        To = "";
        Subject = "";
        Query = "";
        SelectedAction = "Archive";
        ActionDestination = "";
    }

    /// <summary>
    /// Only delegates to the base; this page keeps no busy state of its own.
    /// </summary>
    protected override void ResetOrganizationBusyState()
    {
        base.ResetOrganizationBusyState();
    }
}
