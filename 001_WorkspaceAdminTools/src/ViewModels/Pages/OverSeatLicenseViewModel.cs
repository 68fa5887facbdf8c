/*
 * Runs the gate page shown while an organization's active Owner/Administrator count is above its
 * licensed seat count. Configure loads the organization facts and, for an owner, starts a member
 * load that lists active Owners and Administrators and recounts UsedSeats from that list. An owner
 * picks one listed member and deactivates it. The seat numbers are then read back from the server,
 * and the list is reloaded if the organization is still over. Otherwise the injected
 * session-refresh callback runs to restore normal access. IsOwner, IsBusy and SelectedMember
 * together decide whether deactivation is allowed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OverSeatLicenseViewModel : ViewModelBase
{
    private readonly GoogleIdentityService _identity;
    /// <summary>
    /// Called only after a deactivation leaves the organization within its seat limit; what
    /// restoring access means is left to the caller.
    /// </summary>
    private readonly Func<Task> _refreshSession;

    [ObservableProperty] private string _organizationId = "";
    [ObservableProperty] private string _organizationName = "";
    [ObservableProperty] private string _organizationDomain = "";
    /// <summary>
    /// Either count changing re-raises OverBy and SeatSummary, which are computed from both.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OverBy))]
    [NotifyPropertyChangedFor(nameof(SeatSummary))]
    private int _seatLimit;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OverBy))]
    [NotifyPropertyChangedFor(nameof(SeatSummary))]
    private int _usedSeats;
    /// <summary>
    /// Ownership switches the AccessMessage text and is one of the three conditions for
    /// deactivation.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessMessage))]
    [NotifyPropertyChangedFor(nameof(CanDeactivateSelected))]
    private bool _isOwner;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDeactivateSelected))]
    private bool _isBusy;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDeactivateSelected))]
    private CloudMember? _selectedMember;
    [ObservableProperty] private string _statusText = "";

    /// <summary>
    /// Filled only by RefreshMembersAsync; after a successful load its count becomes UsedSeats.
    /// </summary>
    public ObservableCollection<CloudMember> CountedMembers { get; } = new();
    public OverSeatLicenseViewModel(
        GoogleIdentityService identity,
        Func<Task> refreshSession)
    {
        _identity = identity;
        _refreshSession = refreshSession;
    }
    /// <summary>
    /// Clamped at zero: 7 used against 5 seats gives 2, while 4 used against 5 gives 0 rather than
    /// -1.
    /// </summary>
    public int OverBy => Math.Max(0, UsedSeats - SeatLimit);
    public string GateTitle => $"License Seat Limit Exceeded - {OrganizationName}";
    public string SeatSummary =>
        $"{UsedSeats:N0} active Owner/Administrator account(s) | {SeatLimit:N0} licensed seat(s) | Over by {OverBy:N0}";
    public string AccessMessage => IsOwner
        ? "Normal organization tools are locked until the active Owner/Administrator count is within the licensed seat limit. Auditors do not consume seats."
        : "This organization is over its licensed administrator seat limit. Contact an organization Owner to restore access.";
    /// <summary>
    /// The property pattern also rejects a null selection, so no separate null check is needed
    /// here.
    /// </summary>
    public bool CanDeactivateSelected => IsOwner && !IsBusy && SelectedMember is { IsActive: true };

    public void Configure(
        string organizationId,
        string organizationName,
        string organizationDomain,
        int seatLimit,
        int usedSeats,
        bool isOwner)
    {
        OrganizationId = organizationId;
        OrganizationName = organizationName;
        OrganizationDomain = organizationDomain;
        SeatLimit = seatLimit;
        UsedSeats = usedSeats;
        IsOwner = isOwner;
        // GateTitle is computed from OrganizationName but carries no dependency attribute, so its
        // change is raised by hand.
        OnPropertyChanged(nameof(GateTitle));
        OnPropertyChanged(nameof(SeatSummary));
        OnPropertyChanged(nameof(AccessMessage));
        // The owner's load is not awaited; its own try/catch reports failures through StatusText.
        // Non-owners get the list cleared so an earlier owner's rows are not left showing.
        if (IsOwner)
            _ = RefreshMembersAsync();
        else
        {
            CountedMembers.Clear();
            StatusText = "Contact an organization Owner.";
        }
    }

    [RelayCommand]
    public async Task RefreshMembersAsync()
    {
        // Returns without a message for non-owners or before an organization id has been set.
        if (!IsOwner || string.IsNullOrWhiteSpace(OrganizationId)) return;
        try
        {
            IsBusy = true;
            var client = new WorkspaceAuditApiClient(_identity);
            // Keeps only active members whose role equals Owner or Administrator, ignoring case,
            // sorted by role then email. ConfigureAwait(true) resumes on the captured context
            // before the bound collection is changed.
            var members = (await client.GetMembersAsync(OrganizationId)
                .ConfigureAwait(true))
                .Where(member =>
                    member.IsActive
                    && (string.Equals(member.Role, "Owner", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(member.Role, "Administrator", StringComparison.OrdinalIgnoreCase)))
                .OrderBy(member => member.Role)
                .ThenBy(member => member.Email);
            CountedMembers.Clear();
            foreach (var member in members)
                CountedMembers.Add(member);
            // Replaces the count passed to Configure with the number of rows actually loaded.
            UsedSeats = CountedMembers.Count;
            StatusText = "Deactivate an Owner or Administrator until the organization is within its licensed seat count.";
        }
        catch (CloudAccessDeniedException)
        {
            StatusText = "Owner access changed. Refresh the organization session.";
        }
        catch (Exception ex)
        {
            StatusText = "Licensed-seat members could not be loaded: " + ex.Message;
        }
        finally { IsBusy = false; }
    }
    [RelayCommand]
    private async Task DeactivateSelected()
    {
        var selected = SelectedMember;
        // The selection is copied first so a change during the awaits below cannot change which
        // account is removed.
        if (!CanDeactivateSelected || selected is null) return;
        if (!await DialogService.ConfirmAsync("Deactivate organization access?",
            $"Deactivate {selected.Email}? This immediately removes this account from the licensed Owner/Administrator seat count.",
            "Continue")) return;
        try
        {
            IsBusy = true;
            var client = new WorkspaceAuditApiClient(_identity);
            await client.RemoveMemberAsync(OrganizationId, selected.UserId).ConfigureAwait(true);
            // Seat numbers are read back from the entitlement instead of decrementing UsedSeats
            // locally.
            var entitlement = await client.GetOrganizationEntitlementAsync(OrganizationId).ConfigureAwait(true);
            SeatLimit = entitlement.SeatCount;
            UsedSeats = entitlement.UsedSeats;
            if (entitlement.IsOverSeat)
            {
                // Still over: the reload rebuilds the list and replaces UsedSeats with its row
                // count.
                await RefreshMembersAsync().ConfigureAwait(true);
                return;
            }
            StatusText = "Seat count is compliant. Restoring organization access...";
            // Errors from removal, the entitlement read or this callback all land in the catch
            // below.
            await _refreshSession().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusText = "The account could not be deactivated: " + ex.Message;
        }
        finally { IsBusy = false; }
    }
}
