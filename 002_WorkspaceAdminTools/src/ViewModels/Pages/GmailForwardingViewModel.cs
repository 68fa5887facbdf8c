/*
 * Lists, adds, enables, disables and removes the Gmail forwarding destinations of one user in the
 * active organization, through ForwardingService, or against an in-memory per-user list when Demo
 * mode is active. Each relay command opens an organization view operation, checks it is not stale
 * and, for changes, checks the change permission before it hands off to a private worker. The
 * workers take their target from ForwardingAddress, confirm with a high-impact dialog, run the
 * service call, show its stderr or command preview in ForwardingTechnicalDetails, and end by
 * calling ReadAsync. ReadAsync rebuilds ForwardingAddresses, restores the selection by email and
 * recomputes ForwardingSummary. A StaleOrganizationViewException is caught and ignored, so results
 * that arrive after the organization view has moved on are dropped.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using System.Collections.ObjectModel;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class GmailForwardingViewModel : GmailViewModel
{
    /// <summary>
    /// One service instance per view model; every real (non-demo) list, add, enable, disable and
    /// remove call goes through it.
    /// </summary>
    private readonly ForwardingService _forwarding = new();

    /// <summary>
    /// Holds the address typed into the add form, and also the target address for enable, disable
    /// and remove, which copy the selected email here first. ValidateInputs trims it before use.
    /// </summary>
    [ObservableProperty] private string _forwardingAddress = "";
    /// <summary>
    /// Shows the stderr of the latest service call if it has any, otherwise that call's command
    /// preview.
    /// </summary>
    [ObservableProperty] private string _forwardingTechnicalDetails = "";
    [ObservableProperty] private string _forwardingSummary = "Select a user and load forwarding settings.";
    /// <summary>
    /// Set by BeginAddForwardingAddress. Cleared by cancel, by a demo add, and in the real path
    /// once the enable step has run, whether that step succeeded or not.
    /// </summary>
    [ObservableProperty] private bool _isAddingForwardingAddress;
    /// <summary>
    /// Changing this raises the derived Can... properties through
    /// OnSelectedForwardingAddressChanged.
    /// </summary>
    [ObservableProperty] private GmailForwardingAddress? _selectedForwardingAddress;

    /// <summary>
    /// Rebuilt in place with Clear and Add, so bound views keep the same collection instance.
    /// </summary>
    public ObservableCollection<GmailForwardingAddress> ForwardingAddresses { get; } =
        new();

    protected override string FeatureName => "Gmail forwarding";

    protected override OrganizationPermission UserSuggestionPermission =>
        OrganizationPermission.GmailForwardingView;

    public bool HasSelectedForwardingAddress => SelectedForwardingAddress is not null;

    /// <summary>
    /// True only for an address that is registered but not delivering, and whose status is
    /// "accepted" or "See GAM output". All comparisons ignore case. For example, Delivery
    /// "Registered only" with Status "pending" gives false, and with Status "Accepted" gives true.
    /// </summary>
    public bool CanEnableSelectedForwarding =>
        SelectedForwardingAddress is not null &&
        SelectedForwardingAddress.Delivery.Equals(
            "Registered only",
            StringComparison.OrdinalIgnoreCase) &&
        (SelectedForwardingAddress.Status.Equals(
                "accepted",
                StringComparison.OrdinalIgnoreCase) ||
         SelectedForwardingAddress.Status.Equals(
                "See GAM output",
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True for any delivery value other than "Registered only", such as "Automatic".
    /// </summary>
    public bool CanDisableSelectedForwarding =>
        SelectedForwardingAddress is not null &&
        !SelectedForwardingAddress.Delivery.Equals(
            "Registered only",
            StringComparison.OrdinalIgnoreCase);

    public bool CanRemoveSelectedForwarding => SelectedForwardingAddress is not null;

    /// <summary>
    /// The Can... properties are computed and raise no change events of their own. Without these
    /// raises, bound buttons would keep the enabled state they had for the previous selection.
    /// </summary>
    partial void OnSelectedForwardingAddressChanged(GmailForwardingAddress? value)
    {
        OnPropertyChanged(nameof(HasSelectedForwardingAddress));
        OnPropertyChanged(nameof(CanEnableSelectedForwarding));
        OnPropertyChanged(nameof(CanDisableSelectedForwarding));
        OnPropertyChanged(nameof(CanRemoveSelectedForwarding));
    }

    [RelayCommand]
    private async Task ViewForwardingAddresses()
    {
        // ThrowIfStale and scope.Await throw StaleOrganizationViewException if the organization
        // view changed after this scope began. The empty catch below swallows it.
        OrganizationViewOperation scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            // ReadAsync opens its own nested scope and reports its own dialogs.
            await scope.Await(ReadAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    [RelayCommand]
    private void BeginAddForwardingAddress()
    {
        ForwardingAddress = "";
        IsAddingForwardingAddress = true;
        // Clearing the selection turns off the per-address actions while the add form is open.
        SelectedForwardingAddress = null;
    }

    [RelayCommand]
    private void CancelAddForwardingAddress()
    {
        ForwardingAddress = "";
        IsAddingForwardingAddress = false;
    }

    [RelayCommand]
    private async Task AddForwardingAddress()
    {
        OrganizationViewOperation scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            // A false result stops the command before any change is made.
            if (!await scope.Await(RequireTaskPermissionAsync(
                OrganizationPermission.GmailForwardingChange,
                "Gmail forwarding")))
            {
                return;
            }
            await scope.Await(AddAndEnableAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    [RelayCommand]
    private async Task EnableSelectedForwardingAddress()
    {
        OrganizationViewOperation scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            if (!await scope.Await(RequireTaskPermissionAsync(
                OrganizationPermission.GmailForwardingChange,
                "Gmail forwarding")))
            {
                return;
            }
            // Checked after the permission await, because the selection can change while that
            // await is pending.
            if (SelectedForwardingAddress is null)
            {
                return;
            }
            // The workers read ForwardingAddress rather than the selection, so the selected email
            // must be copied there before the call.
            ForwardingAddress = SelectedForwardingAddress.Email;
            await scope.Await(SetEnabledAsync(true));
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    [RelayCommand]
    private async Task DisableSelectedForwardingAddress()
    {
        OrganizationViewOperation scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            if (!await scope.Await(RequireTaskPermissionAsync(
                OrganizationPermission.GmailForwardingChange,
                "Gmail forwarding")))
            {
                return;
            }
            if (SelectedForwardingAddress is null)
            {
                return;
            }
            ForwardingAddress = SelectedForwardingAddress.Email;
            await scope.Await(SetEnabledAsync(false));
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    [RelayCommand]
    private async Task RemoveSelectedForwardingAddress()
    {
        OrganizationViewOperation scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            if (!await scope.Await(RequireTaskPermissionAsync(
                OrganizationPermission.GmailForwardingChange,
                "Gmail forwarding")))
            {
                return;
            }
            if (SelectedForwardingAddress is null)
            {
                return;
            }
            ForwardingAddress = SelectedForwardingAddress.Email;

            // Only a delivering address gets this extra confirmation. A "Registered only" address
            // goes straight to ChangeRegistrationAsync, which asks its own confirmation. A
            // delivering address is therefore confirmed twice: once for disable and remove, then
            // once for the removal itself.
            if (!SelectedForwardingAddress.Delivery.Equals(
                "Registered only",
                StringComparison.OrdinalIgnoreCase))
            {
                if (!await scope.Await(DialogService.ConfirmHighImpactAsync(
                    "Disable and Remove Forwarding?",
                    OrganizationContextService.Instance.Current.ActiveOrganization?.DisplayName ?? "Current organization",
                    ResolveUserEmail(),
                    $"Disables active forwarding to {SelectedForwardingAddress.Email} and then removes the registered forwarding address.",
                    "Disable + remove")))
                {
                    return;
                }
            }
            // In Demo mode the disable step is skipped, because the demo removal below deletes the
            // entry whatever its delivery.
            if (!DemoIsolationGate.IsActive && !SelectedForwardingAddress.Delivery.Equals("Registered only", StringComparison.OrdinalIgnoreCase))
            {
                OrganizationProfile? organization = OrganizationContextService.Instance.Current.ActiveOrganization;
                if (organization is null)
                {
                    // With no active organization this returns without a dialog.
                    return;
                }
                AdministrativeOperationResult disable = await scope.Await(_forwarding.DisableAsync(
                    organization,
                    ResolveUserEmail(),
                    SelectedForwardingAddress.Email));
                ForwardingTechnicalDetails = disable.StandardError.Length > 0
                    ? disable.StandardError
                    : disable.CommandPreview;
                if (!disable.Success)
                {
                    await scope.Await(DialogService.ShowAsync(
                        "Forwarding Failed",
                        disable.StandardError));
                    return;
                }
            }

            // Reached only when the address was not delivering, or after the disable succeeded, so
            // a failed disable never leads to removal.
            await scope.Await(ChangeRegistrationAsync(false));
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    private async Task ReadAsync()
    {
        // Demo branch: it fills the list from in-memory state with no dialogs or notifications. A
        // blank user returns without clearing the current list.
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            if (string.IsNullOrWhiteSpace(UserEmail)) return;
            ForwardingAddresses.Clear();
            foreach (var address in DemoWorkspaceFeatureState.ForwardingFor(ResolveUserEmail())) ForwardingAddresses.Add(address);
            ForwardingTechnicalDetails = "Demo Mode — forwarding loaded from isolated in-memory state.";
            UpdateSummary();
            await Task.CompletedTask; return;
        }
        // This nested scope lets ReadAsync be called directly by the workers and still stop once
        // the view goes stale.
        OrganizationViewOperation scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            OrganizationProfile? organization = OrganizationContextService.Instance.Current.ActiveOrganization;
            if (organization is null || !IsSupported)
            {
                await scope.Await(DialogService.ShowAsync("Forwarding Unavailable", AvailabilityMessage));
                return;
            }
            if (string.IsNullOrWhiteSpace(UserEmail))
            {
                await scope.Await(DialogService.ShowAsync("User Required", "Select or enter a user email address."));
                return;
            }

            // The email is captured before the list is cleared, because the old selection object
            // will not be in the rebuilt list. It is matched again case-insensitively below, and
            // becomes null if no rebuilt entry matches.
            string? selectedEmail = SelectedForwardingAddress?.Email;
            var result = await scope.Await(
                _forwarding.ListAsync(organization, ResolveUserEmail()));
            // Addresses holds the parsed addresses and Result the raw command result. The list is
            // filled from Addresses even when Result reports a failure.
            ForwardingTechnicalDetails = result.Result.StandardError.Length > 0
                ? result.Result.StandardError
                : result.Result.CommandPreview;
            ForwardingAddresses.Clear();
            foreach (GmailForwardingAddress address in result.Addresses)
            {
                ForwardingAddresses.Add(address);
            }
            SelectedForwardingAddress = string.IsNullOrWhiteSpace(selectedEmail)
                ? null
                : ForwardingAddresses.FirstOrDefault(item =>
                    string.Equals(item.Email, selectedEmail, StringComparison.OrdinalIgnoreCase));
            UpdateSummary();
            // The failure dialog appears after the list and summary are updated, so any addresses
            // the service still returned stay visible.
            if (!result.Result.Success)
            {
                await scope.Await(DialogService.ShowAsync("Forwarding Failed", result.Result.StandardError));
                return;
            }

            // The count covers every listed entry, whether registered-only or active.
            NotificationService.ShowSuccess(
                "Forwarding settings loaded",
                $"Found {ForwardingAddresses.Count} registered/active destination(s).");
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Registers ForwardingAddress and then tries to enable it. In the real path a failed add stops
    /// here, while a failed enable is reported as information, because the address is already
    /// registered. In Demo mode any entry with the same email is replaced in one step by an
    /// "accepted", "Automatic" entry.
    /// </summary>
    private async Task AddAndEnableAsync()
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            var demoUser = ResolveUserEmail();
            var demoAddress = ForwardingAddress.Trim();
            if (demoUser.Length == 0 || demoAddress.Length == 0) return;
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var state = DemoWorkspaceFeatureState.ForwardingFor(demoUser);
            state.RemoveAll(x => x.Email.Equals(demoAddress, StringComparison.OrdinalIgnoreCase));
            state.Add(new GmailForwardingAddress(demoAddress, "accepted", "Automatic"));
            IsAddingForwardingAddress = false;
            // Refreshes the list and summary from the updated demo state.
            await ReadAsync();
            return;
        }
        OrganizationViewOperation scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            OrganizationProfile? organization = OrganizationContextService.Instance.Current.ActiveOrganization;
            // ValidateInputs shows its own dialog on failure, so this only returns.
            if (!ValidateInputs(organization, out string user, out string destination))
            {
                return;
            }
            if (!await scope.Await(DialogService.ConfirmHighImpactAsync(
                "Add and Enable Forwarding?",
                organization!.DisplayName,
                user,
                $"Registers {destination} as a Gmail forwarding address and, if Google reports it accepted, enables delivery to it. " +
                "Gmail supports one automatic destination; additional destinations are enabled with forward-all filters.",
                "Add + enable")))
            {
                return;
            }

            AdministrativeOperationResult add = await scope.Await(_forwarding.AddAsync(organization, user, destination));
            ForwardingTechnicalDetails = add.StandardError.Length > 0 ? add.StandardError : add.CommandPreview;
            if (!add.Success)
            {
                await scope.Await(DialogService.ShowAsync("Forwarding Failed", add.StandardError));
                return;
            }

            // Runs only after the registration succeeded. The technical details are overwritten
            // with this step's output.
            AdministrativeOperationResult enable = await scope.Await(_forwarding.EnableAsync(organization, user, destination));
            ForwardingTechnicalDetails = enable.StandardError.Length > 0 ? enable.StandardError : enable.CommandPreview;
            // The form closes as soon as the enable was attempted, even when it failed.
            IsAddingForwardingAddress = false;
            if (!enable.Success)
            {
                NotificationService.ShowInformation(
                    "Forwarding address added",
                    "The address was registered, but forwarding could not be activated yet. If verification is pending, select it below and use Enable once accepted.");
                // Reloaded so that the newly registered address can be selected and enabled later.
                await scope.Await(ReadAsync());
                return;
            }

            NotificationService.ShowSuccess(
                "Forwarding enabled",
                $"{destination} is now an active forwarding destination.");
            await scope.Await(ReadAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// When add is true it registers the address only and leaves it not delivering; when add is
    /// false it removes the registration. In Demo mode an add inserts an "accepted", "Registered
    /// only" entry only if no entry has the same email, and a remove deletes every entry whose
    /// email matches, ignoring case.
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
        OrganizationViewOperation scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            OrganizationProfile? organization = OrganizationContextService.Instance.Current.ActiveOrganization;
            if (!ValidateInputs(organization, out string user, out string destination))
            {
                return;
            }
            if (!await scope.Await(DialogService.ConfirmHighImpactAsync(
                add ? "Add Forwarding Address?" : "Remove Forwarding Address?",
                organization!.DisplayName,
                user,
                add
                    ? $"Adds {destination} as a registered Gmail forwarding address."
                    : $"Removes {destination} from the user's registered Gmail forwarding addresses.",
                add ? "Add" : "Remove")))
            {
                return;
            }

            // The add flag chooses between AddAsync and RemoveAsync. Both return the same result
            // type, so the handling below is shared.
            AdministrativeOperationResult result = add
                ? await scope.Await(_forwarding.AddAsync(organization, user, destination))
                : await scope.Await(_forwarding.RemoveAsync(organization, user, destination));
            ForwardingTechnicalDetails = result.StandardError.Length > 0
                ? result.StandardError
                : result.CommandPreview;
            if (!result.Success)
            {
                await scope.Await(DialogService.ShowAsync("Forwarding Failed", result.StandardError));
                return;
            }

            // The selection is cleared before the reload, because a removed address would
            // otherwise fail to match and the add path should not keep the old selection.
            SelectedForwardingAddress = null;
            NotificationService.ShowSuccess(
                "Forwarding updated",
                add ? "The forwarding address was added." : "The forwarding address was removed.");
            await scope.Await(ReadAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Turns delivery to ForwardingAddress on or off and keeps the registration. In Demo mode it
    /// replaces the first matching entry with one whose Status is "accepted" and whose Delivery is
    /// "Automatic" or "Registered only". When nothing matches, the demo state is unchanged but the
    /// list is still reloaded.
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
        OrganizationViewOperation scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            OrganizationProfile? organization = OrganizationContextService.Instance.Current.ActiveOrganization;
            if (!ValidateInputs(organization, out string user, out string destination))
            {
                return;
            }
            if (!await scope.Await(DialogService.ConfirmHighImpactAsync(
                enabled ? "Enable Forwarding?" : "Disable Forwarding?",
                organization!.DisplayName,
                user,
                enabled
                    ? $"Enables incoming-mail forwarding to {destination}. If another automatic destination is already " +
                      "active, WAT creates a forward-all Gmail filter for this destination."
                    : $"Disables automatic forwarding and/or WAT-detected forward-all filters targeting {destination}. " +
                      "The registered forwarding address is kept.",
                enabled ? "Enable" : "Disable")))
            {
                return;
            }

            // The enabled flag chooses between EnableAsync and DisableAsync. The result is then
            // handled the same way as in ChangeRegistrationAsync.
            AdministrativeOperationResult result = enabled
                ? await scope.Await(_forwarding.EnableAsync(organization, user, destination))
                : await scope.Await(_forwarding.DisableAsync(organization, user, destination));
            ForwardingTechnicalDetails = result.StandardError.Length > 0
                ? result.StandardError
                : result.CommandPreview;
            if (!result.Success)
            {
                await scope.Await(DialogService.ShowAsync("Forwarding Failed", result.StandardError));
                return;
            }

            NotificationService.ShowSuccess(
                enabled ? "Forwarding enabled" : "Forwarding disabled",
                enabled
                    ? $"{destination} is active."
                    : $"Active forwarding to {destination} was disabled.");
            await scope.Await(ReadAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// The out values are assigned before any check, so they are set even when the method returns
    /// false. It checks the organization and support first, then the emails. Its dialogs are not
    /// awaited, so it returns at once and callers only need the bool. An address that is only
    /// whitespace counts as empty after Trim.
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
            _ = DialogService.ShowAsync(
                "Email Required",
                "Enter both the user and forwarding email addresses.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Lists every entry whose delivery is not "Registered only". For example, a@x with "Automatic"
    /// and b@x with "Registered only" give "Active forwarding: a@x (Automatic)"; if no entry is
    /// delivering, the text is "Active forwarding: none".
    /// </summary>
    private void UpdateSummary()
    {
        string[] active = ForwardingAddresses
            .Where(item => !item.Delivery.Equals(
                "Registered only",
                StringComparison.OrdinalIgnoreCase))
            .Select(item => $"{item.Email} ({item.Delivery})")
            .ToArray();
        ForwardingSummary = active.Length == 0
            ? "Active forwarding: none"
            : "Active forwarding: " + string.Join("; ", active);
    }

    protected override bool UsesOrganizationScope => true;

    /// <summary>
    /// Calls the base reset first, then puts every forwarding field back to its initial value,
    /// including the default summary text, so nothing from the previous organization stays on
    /// screen.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        ForwardingAddresses?.Clear();
        ForwardingAddress = "";
        ForwardingTechnicalDetails = "";
        ForwardingSummary = "Select a user and load forwarding settings.";
        IsAddingForwardingAddress = false;
        SelectedForwardingAddress = null;
    }

    /// <summary>
    /// Adds nothing to the base busy-state reset.
    /// </summary>
    protected override void ResetOrganizationBusyState()
    {
        base.ResetOrganizationBusyState();
    }
}
