/*
 * Backs the lockout page shown when an organization has more active Owner and Administrator
 * accounts than licensed seats. Configure supplies the organization and its counts. For an owner
 * it then loads those members into CountedMembers, while other users only get a message. An owner
 * can deactivate a selected member, after which the entitlement is reloaded. Once the organization
 * is within its seats the session-refresh callback runs; otherwise the list reloads. Each async
 * operation runs in an organization view scope, so work for an outdated organization ends quietly.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;
namespace WorkspaceAdminTools.ViewModels.Pages;
public sealed partial class OverSeatLicenseViewModel : ViewModelBase
{
    private readonly GoogleIdentityService _identity;
    /// <summary>
    /// Invoked only after a deactivation leaves the organization within its seat limit.
    /// </summary>
    private readonly Func<Task> _refreshSession;
    [ObservableProperty] private string _organizationId = "";
    [ObservableProperty] private string _organizationName = "";
    [ObservableProperty] private string _organizationDomain = "";
    /// <summary>
    /// Changing either count also notifies OverBy and SeatSummary, which are computed from them.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(OverBy))][NotifyPropertyChangedFor(nameof(SeatSummary))] private int _seatLimit;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(OverBy))][NotifyPropertyChangedFor(nameof(SeatSummary))] private int _usedSeats;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(AccessMessage))][NotifyPropertyChangedFor(nameof(CanDeactivateSelected))] private bool _isOwner;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanDeactivateSelected))] private bool _isBusy;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanDeactivateSelected))] private CloudMember? _selectedMember;
    [ObservableProperty] private string _statusText = "";
    protected override bool UsesOrganizationScope => true;

    /// <summary>
    /// Returns every field and the member list to the empty state of an unconfigured page.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        CountedMembers?.Clear();
        OrganizationId = "";
        OrganizationName = "";
        OrganizationDomain = "";
        SeatLimit = 0;
        UsedSeats = 0;
        IsOwner = false;
        IsBusy = false;
        SelectedMember = null;
        StatusText = "";
    }

    protected override void ResetOrganizationBusyState()
    {
        base.ResetOrganizationBusyState();
        IsBusy = false;
    }
    public ObservableCollection<CloudMember> CountedMembers { get; } = [];
    public OverSeatLicenseViewModel(GoogleIdentityService identity, Func<Task> refreshSession)
    {
        _identity = identity;
        _refreshSession = refreshSession;
    }
    /// <summary>
    /// Clamped at zero. For example, 7 used and 5 licensed gives 2, while 4 used and 5 licensed
    /// gives 0 rather than -1.
    /// </summary>
    public int OverBy => Math.Max(0, UsedSeats - SeatLimit);
    public string GateTitle => "License Seat Limit Exceeded - " + OrganizationName;
    public string SeatSummary => $"{UsedSeats:N0} active Owner/Administrator account(s) | {SeatLimit:N0} licensed seat(s) | Over by {OverBy:N0}";
    public string AccessMessage => IsOwner
        ? "Normal organization tools are locked until the active Owner/Administrator count is within the licensed seat limit. Auditors do not consume seats."
        : "This organization is over its licensed administrator seat limit. Contact an organization Owner to restore access.";
    /// <summary>
    /// Only an owner, with no operation running and an active member selected, may deactivate.
    /// </summary>
    public bool CanDeactivateSelected => IsOwner && !IsBusy && SelectedMember?.IsActive == true;
    public void Configure(string organizationId, string organizationName, string organizationDomain, int seatLimit, int usedSeats, bool isOwner)
    {
        OrganizationId = organizationId;
        OrganizationName = organizationName;
        OrganizationDomain = organizationDomain;
        SeatLimit = seatLimit;
        UsedSeats = usedSeats;
        IsOwner = isOwner;
        // GateTitle depends on OrganizationName, which has no NotifyPropertyChangedFor, so it must
        // be raised by hand.
        OnPropertyChanged(nameof(GateTitle));
        OnPropertyChanged(nameof(SeatSummary));
        OnPropertyChanged(nameof(AccessMessage));
        if (IsOwner)
        {
            // Not awaited; RefreshMembersAsync catches its own errors and reports them through
            // StatusText.
            _ = RefreshMembersAsync();
        }
        else
        {
            CountedMembers.Clear();
            StatusText = "Contact an organization Owner.";
        }
    }
    [RelayCommand]
    public async Task RefreshMembersAsync()
    {
        // A stale-view exception skips the inner handlers and is swallowed by the outer catch, so
        // results meant for an earlier organization are dropped without a message.
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            if (!IsOwner || string.IsNullOrWhiteSpace(OrganizationId))
            {
                return;
            }

            try
            {
                IsBusy = true;
                var client = new WorkspaceAuditApiClient(_identity);
                var members = await scope.Await(client.GetMembersAsync(OrganizationId));
                CountedMembers.Clear();
                // Only active accounts whose role is Owner or Administrator, ignoring case, count
                // toward seats. The list is sorted by role and then email, so Administrator rows
                // come before Owner rows.
                foreach (var member in members
                    .Where(member => member.IsActive && (string.Equals(member.Role, "Owner", StringComparison.OrdinalIgnoreCase) || string.Equals(member.Role, "Administrator", StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(member => member.Role)
                    .ThenBy(member => member.Email))
                {
                    CountedMembers.Add(member);
                }
                // Replaces the count passed to Configure with the number actually loaded.
                UsedSeats = CountedMembers.Count;
                StatusText = "Deactivate an Owner or Administrator until the organization is within its licensed seat count.";
            }
            catch (CloudAccessDeniedException)
            {
                StatusText = "Owner access changed. Refresh the organization session.";
            }
            catch (Exception ex) when (ex is not StaleOrganizationViewException)
            {
                StatusText = "Licensed-seat members could not be loaded: " + ex.Message;
            }
            finally
            {
                // Only the current operation clears the busy flag, so a stale one cannot unlock a
                // newer operation.
                if (scope.IsCurrent)
                {
                    IsBusy = false;
                }
            }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }
    [RelayCommand]
    private async Task DeactivateSelected()
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            // A snapshot is taken so the member confirmed is the one removed, even if the
            // selection changes during the dialog.
            var selected = SelectedMember;
            if (!CanDeactivateSelected || selected is null)
            {
                return;
            }

            // If the user declines, nothing has changed yet and the method simply returns.
            if (!await scope.Await(DialogService.ConfirmAsync(
                "Deactivate organization access?",
                "Deactivate " + selected.Email + "? This immediately removes this account from the licensed Owner/Administrator seat count.",
                "Continue")))
            {
                return;
            }

            try
            {
                IsBusy = true;
                var client = new WorkspaceAuditApiClient(_identity);
                await scope.Await(client.RemoveMemberAsync(OrganizationId, selected.UserId));
                // Reloads the seat count and usage from the entitlement instead of assuming the
                // removal freed exactly one seat.
                var entitlement = await scope.Await(client.GetOrganizationEntitlementAsync(OrganizationId));
                SeatLimit = entitlement.SeatCount;
                UsedSeats = entitlement.UsedSeats;
                // Once within the limit, the session refresh runs and the member list is not
                // reloaded.
                if (!entitlement.IsOverSeat)
                {
                    StatusText = "Seat count is compliant. Restoring organization access...";
                    await scope.Await(_refreshSession());
                    return;
                }
                // Still over the limit, so the remaining Owner/Administrator list is reloaded for
                // the next deactivation.
                await scope.Await(RefreshMembersAsync());
            }
            catch (Exception ex) when (ex is not StaleOrganizationViewException)
            {
                StatusText = "The account could not be deactivated: " + ex.Message;
            }
            finally
            {
                if (scope.IsCurrent)
                {
                    IsBusy = false;
                }
            }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }
}
