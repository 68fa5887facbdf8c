/*
 * Drives the Gmail forwarding page. Commands first check the GmailForwardingChange permission and
 * copy the chosen address into ForwardingAddress, then call one of the private workers. Each
 * worker either edits the demo list from DemoWorkspaceFeatureState or asks for a high-impact
 * confirmation and runs the matching ForwardingService call. Every service result writes its
 * standard error, or the command preview when error output is empty, into
 * ForwardingTechnicalDetails. Each successful write ends with ReadAsync, which refills
 * ForwardingAddresses, restores the selection by email and rebuilds ForwardingSummary.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Demo;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class GmailForwardingViewModel : GmailViewModel
{
    protected override string FeatureName => "Gmail forwarding";
    protected override OrganizationPermission UserSuggestionPermission => OrganizationPermission.GmailForwardingView;
    /// <summary>
    /// One service instance serves every list, add, enable, disable and remove call made by this
    /// page.
    /// </summary>
    private readonly ForwardingService _forwarding = new();
    /// <summary>
    /// Shared input read by every worker through ValidateInputs or its demo branch; the add form
    /// edits it, and the selection commands overwrite it with the selected email before running.
    /// </summary>
    [ObservableProperty] private string _forwardingAddress = "";
    [ObservableProperty] private bool _isAddingForwardingAddress;
    [ObservableProperty] private string _forwardingTechnicalDetails = "";
    [ObservableProperty] private string _forwardingSummary = "Select a user and load forwarding settings.";
    /// <summary>
    /// Changes reach OnSelectedForwardingAddressChanged, which refreshes the four computed flags
    /// below.
    /// </summary>
    [ObservableProperty] private GmailForwardingAddress? _selectedForwardingAddress;
    public ObservableCollection<GmailForwardingAddress> ForwardingAddresses { get; } = new();
    public bool HasSelectedForwardingAddress => SelectedForwardingAddress is not null;
    /// <summary>
    /// Enable is offered only for an address that is registered but not delivering and whose status
    /// is "accepted" or the literal "See GAM output". Comparisons ignore case, so "Accepted"
    /// qualifies, while an "Automatic" entry never does.
    /// </summary>
    public bool CanEnableSelectedForwarding => SelectedForwardingAddress is not null
        && SelectedForwardingAddress.Delivery.Equals("Registered only", StringComparison.OrdinalIgnoreCase)
        && (SelectedForwardingAddress.Status.Equals("accepted", StringComparison.OrdinalIgnoreCase) || SelectedForwardingAddress.Status.Equals("See GAM output", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Any delivery value other than "Registered only" counts as active, so disable is offered
    /// whatever the status is.
    /// </summary>
    public bool CanDisableSelectedForwarding => SelectedForwardingAddress is not null && !SelectedForwardingAddress.Delivery.Equals("Registered only", StringComparison.OrdinalIgnoreCase);
    public bool CanRemoveSelectedForwarding => SelectedForwardingAddress is not null;

    [RelayCommand] private async Task ViewForwardingAddresses() => await ReadAsync();
    /// <summary>
    /// Clearing the selection hides the selection-driven buttons while the add form is open.
    /// </summary>
    [RelayCommand] private void BeginAddForwardingAddress() { ForwardingAddress = ""; IsAddingForwardingAddress = true; SelectedForwardingAddress = null; }
    [RelayCommand] private void CancelAddForwardingAddress() { ForwardingAddress = ""; IsAddingForwardingAddress = false; }
    /// <summary>
    /// The permission check runs before input validation, so a user without change permission never
    /// reaches a confirmation dialog.
    /// </summary>
    [RelayCommand] private async Task AddForwardingAddress() { if (!await RequireTaskPermissionAsync(OrganizationPermission.GmailForwardingChange, "Gmail forwarding")) return; await AddAndEnableAsync(); }
    /// <summary>
    /// The email is copied because SetEnabledAsync reads the destination from ForwardingAddress,
    /// not from the selection.
    /// </summary>
    [RelayCommand] private async Task EnableSelectedForwardingAddress() { if (!await RequireTaskPermissionAsync(OrganizationPermission.GmailForwardingChange, "Gmail forwarding")) return; if (SelectedForwardingAddress is null) return; ForwardingAddress = SelectedForwardingAddress.Email; await SetEnabledAsync(true); }
    [RelayCommand] private async Task DisableSelectedForwardingAddress() { if (!await RequireTaskPermissionAsync(OrganizationPermission.GmailForwardingChange, "Gmail forwarding")) return; if (SelectedForwardingAddress is null) return; ForwardingAddress = SelectedForwardingAddress.Email; await SetEnabledAsync(false); }
    [RelayCommand] private async Task RemoveSelectedForwardingAddress()
    {
        if (!await RequireTaskPermissionAsync(OrganizationPermission.GmailForwardingChange, "Gmail forwarding")) return;
        if (SelectedForwardingAddress is null) return;
        ForwardingAddress = SelectedForwardingAddress.Email;
        // Only an active address needs this combined prompt, because it is disabled before
        // removal; a registered-only address goes straight to ChangeRegistrationAsync. Outside
        // demo mode that method asks its own Remove confirmation, so an active address gets two
        // prompts.
        if (!SelectedForwardingAddress.Delivery.Equals("Registered only", StringComparison.OrdinalIgnoreCase) && !await DialogService.ConfirmHighImpactAsync("Disable and Remove Forwarding?", OrganizationContextService.Instance.Current.ActiveOrganization?.DisplayName ?? "Current organization", ResolveUserEmail(), $"Disables active forwarding to {SelectedForwardingAddress.Email} and then removes the registered forwarding address.", "Disable + remove")) return;
        // In demo mode the disable call is skipped, since removing the entry from the demo list
        // drops its delivery too.
        if (!DemoIsolationGate.IsActive && !SelectedForwardingAddress.Delivery.Equals("Registered only", StringComparison.OrdinalIgnoreCase))
        {
            var organization = OrganizationContextService.Instance.Current.ActiveOrganization;
            if (organization is null) return;
            var disabled = await _forwarding.DisableAsync(organization, ResolveUserEmail(), SelectedForwardingAddress.Email);
            ForwardingTechnicalDetails = disabled.StandardError.Length > 0 ? disabled.StandardError : disabled.CommandPreview;
            // A failed disable returns before removal, leaving the address registered and still
            // active.
            if (!disabled.Success) { await DialogService.ShowAsync("Forwarding Failed", disabled.StandardError); return; }
        }
        await ChangeRegistrationAsync(false);
    }

    private async Task ReadAsync()
    {
        // The demo branch returns silently on a blank user rather than showing the User Required
        // dialog, and it does not restore the previous selection.
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            if (string.IsNullOrWhiteSpace(UserEmail)) return;
            ForwardingAddresses.Clear();
            foreach (var address in DemoWorkspaceFeatureState.ForwardingFor(ResolveUserEmail())) ForwardingAddresses.Add(address);
            ForwardingTechnicalDetails = "Demo Mode — forwarding loaded from isolated in-memory state.";
            UpdateSummary();
            // Awaiting a completed task keeps the branch in async form; nothing actually waits
            // here.
            await Task.CompletedTask; return;
        }
        var organization = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (organization is null || !IsSupported) { await DialogService.ShowAsync("Forwarding Unavailable", AvailabilityMessage); return; }
        if (string.IsNullOrWhiteSpace(UserEmail)) { await DialogService.ShowAsync("User Required", "Select or enter a user email address."); return; }
        var selectedEmail = SelectedForwardingAddress?.Email;
        var result = await _forwarding.ListAsync(organization, ResolveUserEmail());
        ForwardingTechnicalDetails = result.Result.StandardError.Length > 0 ? result.Result.StandardError : result.Result.CommandPreview;
        // The list and summary are rebuilt before Success is checked, so whatever a failed call
        // returned is still shown.
        ForwardingAddresses.Clear();
        foreach (var address in result.Addresses) ForwardingAddresses.Add(address);
        SelectedForwardingAddress = string.IsNullOrWhiteSpace(selectedEmail) ? null : ForwardingAddresses.FirstOrDefault(item => string.Equals(item.Email, selectedEmail, StringComparison.OrdinalIgnoreCase));
        UpdateSummary();
        if (!result.Result.Success)
            await DialogService.ShowAsync("Forwarding Failed", result.Result.StandardError);
        else
            NotificationService.ShowSuccess("Forwarding settings loaded", $"Found {ForwardingAddresses.Count} registered/active destination(s).");
    }

    private async Task AddAndEnableAsync()
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            var demoUser = ResolveUserEmail();
            var demoAddress = ForwardingAddress.Trim();
            if (demoUser.Length == 0 || demoAddress.Length == 0) return;
            // The write guard runs only after the blank-input checks, so empty input returns
            // without reaching it.
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var state = DemoWorkspaceFeatureState.ForwardingFor(demoUser);
            state.RemoveAll(x => x.Email.Equals(demoAddress, StringComparison.OrdinalIgnoreCase));
            state.Add(new GmailForwardingAddress(demoAddress, "accepted", "Automatic"));
            IsAddingForwardingAddress = false;
            await ReadAsync();
            return;
        }
        var organization = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (!ValidateInputs(organization, out var user, out var destination)) return;
        // The null-forgiving operator relies on ValidateInputs, which returns false whenever
        // organization is null.
        if (!await DialogService.ConfirmHighImpactAsync("Add and Enable Forwarding?", organization!.DisplayName, user, $"Registers {destination} as a Gmail forwarding address and, if Google reports it accepted, enables delivery to it. Gmail supports one automatic destination; additional destinations are enabled with forward-all filters.", "Add + enable")) return;
        var add = await _forwarding.AddAsync(organization, user, destination);
        ForwardingTechnicalDetails = add.StandardError.Length > 0 ? add.StandardError : add.CommandPreview;
        // If registration fails, enabling is never attempted.
        if (!add.Success) { await DialogService.ShowAsync("Forwarding Failed", add.StandardError); return; }
        var enable = await _forwarding.EnableAsync(organization, user, destination);
        ForwardingTechnicalDetails = enable.StandardError.Length > 0 ? enable.StandardError : enable.CommandPreview;
        IsAddingForwardingAddress = false;
        // A failed enable after a successful add is not treated as an error. The address stays
        // registered, the form closes and the list reloads, so the address can be enabled later
        // from the selection.
        if (!enable.Success)
        {
            NotificationService.ShowInformation("Forwarding address added", "The address was registered, but forwarding could not be activated yet. If verification is pending, select it below and use Enable once accepted.");
            await ReadAsync(); return;
        }
        NotificationService.ShowSuccess("Forwarding enabled", $"{destination} is now an active forwarding destination.");
        await ReadAsync();
    }

    /// <summary>
    /// Switches delivery for ForwardingAddress on or off. In demo mode an address that is not in
    /// the list (index -1) is ignored. An existing entry is rewritten with status "accepted", so
    /// disabling it also replaces any other status it had.
    /// </summary>
    private async Task SetEnabledAsync(bool enabled)
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            var demoUser = ResolveUserEmail(); var demoAddress = ForwardingAddress.Trim();
            if (demoUser.Length == 0 || demoAddress.Length == 0) return;
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var state = DemoWorkspaceFeatureState.ForwardingFor(demoUser); var index = state.FindIndex(x => x.Email.Equals(demoAddress, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) state[index] = new GmailForwardingAddress(demoAddress, "accepted", enabled ? "Automatic" : "Registered only");
            await ReadAsync(); return;
        }
        var organization = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (!ValidateInputs(organization, out var user, out var destination)) return;
        var title = enabled ? "Enable Forwarding?" : "Disable Forwarding?";
        var message = enabled ? $"Enables incoming-mail forwarding to {destination}. If another automatic destination is already active, WAT creates a forward-all Gmail filter for this destination." : $"Disables automatic forwarding and/or WAT-detected forward-all filters targeting {destination}. The registered forwarding address is kept.";
        if (!await DialogService.ConfirmHighImpactAsync(title, organization!.DisplayName, user, message, enabled ? "Enable" : "Disable")) return;
        // The same confirmation path serves both directions; only the service call, title and
        // wording differ.
        var result = enabled ? await _forwarding.EnableAsync(organization, user, destination) : await _forwarding.DisableAsync(organization, user, destination);
        ForwardingTechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview;
        if (!result.Success) { await DialogService.ShowAsync("Forwarding Failed", result.StandardError); return; }
        NotificationService.ShowSuccess(enabled ? "Forwarding enabled" : "Forwarding disabled", enabled ? $"{destination} is active." : $"Active forwarding to {destination} was disabled.");
        await ReadAsync();
    }
    /// <summary>
    /// Adds or removes a registration without changing delivery. In this class it is reached only
    /// from RemoveSelectedForwardingAddress with false. Its demo add keeps an existing entry
    /// instead of replacing it, unlike AddAndEnableAsync.
    /// </summary>
    private async Task ChangeRegistrationAsync(bool add)
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            var demoUser = ResolveUserEmail(); var demoAddress = ForwardingAddress.Trim();
            if (demoUser.Length == 0 || demoAddress.Length == 0) return;
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var state = DemoWorkspaceFeatureState.ForwardingFor(demoUser);
            if (add)
            {
                if (!state.Any(x => x.Email.Equals(demoAddress, StringComparison.OrdinalIgnoreCase))) state.Add(new GmailForwardingAddress(demoAddress, "accepted", "Registered only"));
            }
            else
            {
                state.RemoveAll(x => x.Email.Equals(demoAddress, StringComparison.OrdinalIgnoreCase));
            }
            await ReadAsync(); return;
        }
        var organization = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (!ValidateInputs(organization, out var user, out var destination)) return;
        var title = add ? "Add Forwarding Address?" : "Remove Forwarding Address?";
        var message = add ? $"Adds {destination} as a registered Gmail forwarding address." : $"Removes {destination} from the user's registered Gmail forwarding addresses.";
        if (!await DialogService.ConfirmHighImpactAsync(title, organization!.DisplayName, user, message, add ? "Add" : "Remove")) return;
        var result = add ? await _forwarding.AddAsync(organization, user, destination) : await _forwarding.RemoveAsync(organization, user, destination);
        ForwardingTechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview;
        if (!result.Success) { await DialogService.ShowAsync("Forwarding Failed", result.StandardError); return; }
        // The selection is cleared before ReadAsync, so the removed address is not looked up again
        // by its remembered email.
        SelectedForwardingAddress = null;
        NotificationService.ShowSuccess("Forwarding updated", add ? "The forwarding address was added." : "The forwarding address was removed.");
        await ReadAsync();
    }

    /// <summary>
    /// Both out values are assigned before any check, so callers always get the trimmed destination
    /// and resolved user. The dialogs are started but not awaited, so the caller returns while the
    /// message is still open.
    /// </summary>
    private bool ValidateInputs(OrganizationProfile? organization, out string user, out string destination)
    {
        user = ResolveUserEmail();
        destination = ForwardingAddress.Trim();
        if (organization is null || !IsSupported)
        {
            _ = DialogService.ShowAsync("Forwarding Unavailable", AvailabilityMessage);
            return false;
        }
        if (user.Length == 0 || destination.Length == 0)
        {
            _ = DialogService.ShowAsync("Email Required", "Enter both the user and forwarding email addresses.");
            return false;
        }
        return true;
    }

    private void UpdateSummary()
    {
        var active = ForwardingAddresses.Where(item => !item.Delivery.Equals("Registered only", StringComparison.OrdinalIgnoreCase)).Select(item => $"{item.Email} ({item.Delivery})").ToArray();
        ForwardingSummary = active.Length == 0 ? "Active forwarding: none" : "Active forwarding: " + string.Join("; ", active);
    }

    /// <summary>
    /// The Has and Can properties are computed, not backed by fields, so bindings refresh only
    /// because they are raised here whenever the selection changes.
    /// </summary>
    partial void OnSelectedForwardingAddressChanged(GmailForwardingAddress? value)
    {
        OnPropertyChanged(nameof(HasSelectedForwardingAddress));
        OnPropertyChanged(nameof(CanEnableSelectedForwarding));
        OnPropertyChanged(nameof(CanDisableSelectedForwarding));
        OnPropertyChanged(nameof(CanRemoveSelectedForwarding));
    }
}
