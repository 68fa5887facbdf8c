/*
 * Backs a page that maintains an organization's list of protected users and the organization-wide
 * policy naming which admin task areas are blocked for them. RefreshAsync loads a deduplicated
 * user directory for autocomplete, the protected list and the policy from one of three sources: a
 * standalone demo store, the in-app demo runtime, or the cloud API through
 * WorkspaceAuditApiClient. The add, remove and save-policy commands write to the matching source
 * and then call RefreshAsync to reload. Each async method opens an organization view scope and
 * routes its awaits through it, so results that arrive after an organization switch are dropped.
 * IsBusy and the derived Can* properties gate the commands, and the owner-only actions check the
 * role taken from the membership delegate or from the demo runtime.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class SensitiveUsersViewModel(
    GoogleIdentityService identity,
    Func<CloudSessionOrganization?> membership) : ViewModelBase
{
    /// <summary>
    /// The identity service is handed to each WorkspaceAuditApiClient created per call. The
    /// membership delegate is invoked on every read, so role and organization always reflect the
    /// current selection rather than one captured at construction.
    /// </summary>
    private readonly GoogleIdentityService _identity = identity;
    private readonly Func<CloudSessionOrganization?> _membership = membership;
    protected override bool UsesOrganizationScope => true;
    /// <summary>
    /// Clears everything loaded for one organization and restores the startup texts. The
    /// restriction ticks are not reset here; the next refresh that reads a policy overwrites them.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        DirectoryUsers?.Clear();
        EmailSuggestions?.Clear();
        DisplayNameSuggestions?.Clear();
        Users?.Clear();
        ProtectionEnabled = true;
        PolicyStatus = "Only Owners can change organization-wide restrictions.";
        DirectoryLookupStatus = "Start typing to search the organization directory.";
        SelectedUser = null;
        Email = "";
        DisplayName = "";
        IsEmailSuggestionOpen = false;
        IsDisplayNameSuggestionOpen = false;
        IsBusy = false;
    }
    /// <summary>
    /// Dropping IsBusy here re-enables the commands when the base class cancels in-flight work for
    /// a switched organization.
    /// </summary>
    protected override void ResetOrganizationBusyState()
    {
        base.ResetOrganizationBusyState();
        IsBusy = false;
    }
    /// <summary>
    /// Each view model gets its own UserAdminService, while the organization context comes from the
    /// shared Instance.
    /// </summary>
    private readonly IUserAdminService _userAdminService = new UserAdminService();
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;
    /// <summary>
    /// DirectoryUsers is the single source both suggestion lists filter from, and it is rebuilt on
    /// every refresh. Each suggestion list holds at most eight entries.
    /// </summary>
    public ObservableCollection<SensitiveUserDirectoryOption> DirectoryUsers { get; } = [];
    public ObservableCollection<SensitiveUserDirectoryOption> EmailSuggestions { get; } = [];
    public ObservableCollection<SensitiveUserDirectoryOption> DisplayNameSuggestions { get; } = [];
    public ObservableCollection<CloudSensitiveUser> Users { get; } = [];
    /// <summary>
    /// Holds the standalone demo edition's protected users and policy. The isolated-demo branch of
    /// RefreshAsync reads it, and SavePolicyAsync writes to it in any demo mode.
    /// </summary>
    private readonly WorkspaceAdminTools.Services.Demo.DemoSensitiveUsersService _demoSensitiveUsers = new();

    /// <summary>
    /// Each option carries a group heading, a key, a label and a description. The key is matched
    /// case-insensitively against the policy's RestrictedTasks on refresh, and the keys of ticked
    /// options are what SavePolicyAsync sends, so keys must match those the policy store uses. In
    /// the in-app demo branch no policy is read, and the count in PolicyStatus comes from whatever
    /// ticks are currently set.
    /// </summary>
    public ObservableCollection<SensitiveUserRestrictionOption> RestrictionOptions { get; } =
    [
        new("Users", "UsersSuspend", "Suspend or unsuspend",
            "Blocks suspension-status changes for a protected user.", true),
        new("Gmail", "GmailDelegationChange", "Change delegation",
            "Blocks adding or removing delegates from a protected mailbox.", true),
        new("Gmail", "GmailVacationChange", "Change vacation responder",
            "Blocks enabling, disabling, or editing auto-reply for a protected mailbox.", false),
        new("Gmail", "GmailForwardingChange", "Change forwarding addresses",
            "Blocks adding or removing forwarding addresses from a protected mailbox.", false),
        new("Gmail", "GmailSendAsChange", "Change Send-As aliases",
            "Blocks adding or removing Send-As identities from a protected mailbox.", false),
        new("Gmail", "GmailSignatureChange", "Change signatures",
            "Blocks updating or clearing signatures for a protected mailbox.", false),
        new("Gmail", "GmailFiltersChange", "Change filters",
            "Blocks creating or deleting filters in a protected mailbox.", false),
        new("Gmail", "GmailProtocolsChange", "Change POP or IMAP",
            "Blocks POP and IMAP setting changes for a protected mailbox.", false),
        new("Groups", "GroupMembershipChange", "Change group membership",
            "Blocks adding, removing, or changing the role of a protected group member.", true),
        new("Calendar", "CalendarPermissionsChange", "Change Calendar permissions",
            "Blocks adding, updating, or removing ACL entries for a protected user's calendar.", true),
        new("Calendar", "CalendarEventsDelete", "Delete Calendar events",
            "Blocks deleting events from a protected user's calendar.", false),
        new("Drive", "DriveFilesView", "View My Drive files",
            "Blocks browsing and searching a protected user's My Drive.", true),
        new("Drive", "DriveFilesChange", "Change My Drive files",
            "Blocks trash, restore, and other file changes in a protected user's My Drive.", false),
        new("Drive", "DrivePermissionsView", "View My Drive permissions",
            "Blocks reading file permissions in a protected user's My Drive.", false),
        new("Drive", "DrivePermissionsChange", "Change My Drive permissions",
            "Blocks adding, removing, updating, or transferring file permissions.", false),
        new("Drive", "DriveRestrictSharing", "Restrict My Drive sharing",
            "Blocks removal of public or domain sharing from protected-user files.", false),
        new("Drive", "DriveLimitedAccessView", "View Limited Access",
            "Blocks reading Limited Access state in a protected user's My Drive.", false),
        new("Drive", "DriveLimitedAccessChange", "Change Limited Access",
            "Blocks enabling or disabling Limited Access in a protected user's My Drive.", false),
        new("Shared Drives", "SharedDriveMembershipChange", "Change protected-user membership",
            "Blocks Shared Drive permission changes involving a protected user.", true)
    ];

    [ObservableProperty] private bool _protectionEnabled = true;
    /// <summary>
    /// Changing the selection re-raises CanRemove, so the remove button follows the list selection.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanRemove))]
    [ObservableProperty] private CloudSensitiveUser? _selectedUser;
    [ObservableProperty] private bool _isEmailSuggestionOpen;
    [ObservableProperty] private bool _isDisplayNameSuggestionOpen;
    /// <summary>
    /// Set while a picked suggestion writes Email and DisplayName, so the change handlers skip
    /// re-filtering and the dropdown the pick came from does not reopen.
    /// </summary>
    private bool _isApplyingSuggestion;
    [ObservableProperty] private string _policyStatus = "Only Owners can change organization-wide restrictions.";
    [ObservableProperty] private string _directoryLookupStatus = "Start typing to search the organization directory.";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _displayName = "";
    /// <summary>
    /// CanSavePolicy also depends on IsBusy but is not in this list, so the finally blocks that
    /// clear IsBusy raise it by hand.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanRefresh), nameof(CanAdd), nameof(CanRemove))]
    [ObservableProperty] private bool _isBusy;

    public bool CanRefresh => !IsBusy;
    public bool CanAdd => !IsBusy && !string.IsNullOrWhiteSpace(Email);
    /// <summary>
    /// In demo mode the role comes from the demo runtime; otherwise it comes from the current
    /// membership. The comparison ignores case, and a null membership or role yields false.
    /// </summary>
    public bool IsOwner => string.Equals(
        (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive ? WorkspaceAdminTools.Services.Demo.DemoModeRuntime.Role : _membership()?.Role),
        "Owner",
        StringComparison.OrdinalIgnoreCase);
    public bool IsPolicyEditorVisible => IsOwner;
    public bool CanSavePolicy => IsOwner && !IsBusy;
    public bool CanRemove => !IsBusy && IsOwner && SelectedUser is not null;
    /// <summary>
    /// Computed on each read from the membership delegate, so refreshes raise it explicitly.
    /// </summary>
    public string OrganizationName => _membership()?.DisplayName ?? "No organization selected";
    public string RemovalHelp => IsOwner
        ? "Owners can remove protection after explicit confirmation."
        : "Only an organization Owner can remove protection.";

    /// <summary>
    /// These properties are computed from the role and the membership, which the toolkit cannot
    /// track, so call this after either may have changed to make bindings re-read them.
    /// </summary>
    public void RefreshRoleState()
    {
        OnPropertyChanged(nameof(IsOwner));
        OnPropertyChanged(nameof(IsPolicyEditorVisible));
        OnPropertyChanged(nameof(CanSavePolicy));
        OnPropertyChanged(nameof(CanRemove));
        OnPropertyChanged(nameof(RemovalHelp));
    }

    /// <summary>
    /// CanAdd depends on Email, so it must be raised here because the generated property cannot
    /// know that.
    /// </summary>
    partial void OnEmailChanged(string value)
    {
        OnPropertyChanged(nameof(CanAdd));
        if (!_isApplyingSuggestion)
            RefreshEmailSuggestions(value);
    }

    partial void OnDisplayNameChanged(string value)
    {
        if (!_isApplyingSuggestion)
            RefreshDisplayNameSuggestions(value);
    }

    public void ApplyEmailSuggestion(SensitiveUserDirectoryOption value) => ApplySuggestionValue(value);

    public void ApplyDisplayNameSuggestion(SensitiveUserDirectoryOption value) => ApplySuggestionValue(value);

    /// <summary>
    /// The flag is reset in a finally block so an exception from a setter's handlers cannot leave
    /// it stuck true, which would stop all later suggestion filtering. Both popups then close and
    /// both lists clear, because the picked entry fills both fields.
    /// </summary>
    private void ApplySuggestionValue(SensitiveUserDirectoryOption value)
    {
        _isApplyingSuggestion = true;
        try
        {
            Email = value.Email;
            DisplayName = value.DisplayName;
        }
        finally
        {
            _isApplyingSuggestion = false;
        }

        IsEmailSuggestionOpen = false;
        IsDisplayNameSuggestionOpen = false;
        EmailSuggestions.Clear();
        DisplayNameSuggestions.Clear();
    }

    /// <summary>
    /// Trims the input and then matches it as a substring of the email or the display name,
    /// ignoring case. Fewer than two characters closes the popup without searching. For example,
    /// "a" shows nothing, while "an" lists up to the first eight matches in DirectoryUsers order,
    /// which refresh sorts by display name. The popup opens only when something matched.
    /// </summary>
    private void RefreshEmailSuggestions(string? value)
    {
        var query = (value ?? string.Empty).Trim();
        EmailSuggestions.Clear();
        if (query.Length < 2)
        {
            IsEmailSuggestionOpen = false;
            return;
        }

        foreach (var suggestion in DirectoryUsers.Where(item =>
                     item.Email.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                     item.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(8))
            EmailSuggestions.Add(suggestion);

        IsEmailSuggestionOpen = EmailSuggestions.Count > 0;
    }

    /// <summary>
    /// Uses the same filter as the email box with the two tests swapped. Since either match
    /// qualifies, the results and their order are identical and follow DirectoryUsers.
    /// </summary>
    private void RefreshDisplayNameSuggestions(string? value)
    {
        var query = (value ?? string.Empty).Trim();
        DisplayNameSuggestions.Clear();
        if (query.Length < 2)
        {
            IsDisplayNameSuggestionOpen = false;
            return;
        }

        foreach (var suggestion in DirectoryUsers.Where(item =>
                     item.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                     item.Email.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(8))
            DisplayNameSuggestions.Add(suggestion);

        IsDisplayNameSuggestionOpen = DisplayNameSuggestions.Count > 0;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Every awaited call in this method goes through orgScope.Await, which throws
        // StaleOrganizationViewException when the organization changed meanwhile. The outer catch
        // swallows it so a late result never writes into the view of a different organization.
        var orgScope = BeginOrganizationViewOperation();
try
    {
        orgScope.ThrowIfStale();
// Read once here for the live path; the demo branches below call the delegate directly instead.
var membership = _membership();
// The standalone Demo edition (isolation gate active) reads its session through the Demo
// Sensitive Users service, which checks the Demo role; the in-app demo mode reads the runtime.
if (DemoModeRuntime.IsActive && WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
{
    try
    {
        IsBusy = true;
        var demo = DemoModeRuntime.Current;
        DirectoryUsers.Clear();
        try
        {
            // A failed permission check or an unavailable demo operation only lands in the catch
            // below, which swaps the status text, so the protected list and policy still load.
            if (!OrganizationPermissionService.HasPermission(_membership(), OrganizationPermission.ViewSensitiveUsersDirectory))
                throw new UnauthorizedAccessException("Directory lookup is not authorized for this role.");
            DemoModeRuntime.EnsureOperationAvailable(false);
            // Skips blank emails, keeps the first entry for each trimmed email ignoring case, and
            // sorts by display name, falling back to the email when the name is blank. For
            // example, "Ann@x" and " ann@x " collapse into one entry.
            foreach (var value in demo.Users.Where(item => !string.IsNullOrWhiteSpace(item.Email))
                .GroupBy(item => item.Email.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(item => string.IsNullOrWhiteSpace(item.DisplayName) ? item.Email : item.DisplayName,
                    StringComparer.OrdinalIgnoreCase))
                DirectoryUsers.Add(new(value.Email.Trim(), value.DisplayName));
            DirectoryLookupStatus = "Start typing to search the organization directory.";
        }
        catch
        {
            DirectoryLookupStatus = "Directory suggestions are unavailable. Enter the user's full email address; display name is optional.";
        }
        // In this edition the protected list and the policy come from the demo service, not from
        // the demo runtime's own collections.
        Users.Clear();
        foreach (var value in _demoSensitiveUsers.GetUsers().OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
            Users.Add(value);
        var policy = _demoSensitiveUsers.GetPolicy();
        ProtectionEnabled = policy.Enabled;
        // An option is ticked only if its key appears in RestrictedTasks, ignoring case; every
        // other option is unticked.
        foreach (var option in RestrictionOptions)
            option.IsEnabled = policy.RestrictedTasks.Contains(option.Key, StringComparer.OrdinalIgnoreCase);
        PolicyStatus = $"Demo protection is on for {RestrictionOptions.Count(x => x.IsEnabled)} task area(s).";
        // The selection is cleared because the list it pointed into was just rebuilt.
        SelectedUser = null;
        RefreshRoleState();
        OnPropertyChanged(nameof(OrganizationName));
        OnPropertyChanged(nameof(RemovalHelp));
    }
    finally
    {
        // IsBusy is cleared only while this scope is still current; a stale operation must not
        // clear the busy flag set by the operation that replaced it. CanSavePolicy is raised once
        // the flag drops, as in the live branch.
        if (orgScope.IsCurrent)
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanSavePolicy));
        }
    }
    return;
}
// For the in-app demo, the directory and the protected list come straight from the runtime with no
// permission check and no deduplication. Protection is forced on and the ticks are left untouched.
if (DemoModeRuntime.IsActive)
{
    try
    {
        IsBusy = true;
        var demo = DemoModeRuntime.Current;
        DirectoryUsers.Clear();
        foreach (var user in demo.Users.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
            DirectoryUsers.Add(new SensitiveUserDirectoryOption(user.Email, user.DisplayName));
        Users.Clear();
        foreach (var sensitive in demo.SensitiveUsers.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
            Users.Add(sensitive);
        ProtectionEnabled = true;
        PolicyStatus = $"Demo protection is on for {RestrictionOptions.Count(x => x.IsEnabled)} task area(s).";
        SelectedUser = null;
        OnPropertyChanged(nameof(IsOwner));
        OnPropertyChanged(nameof(IsPolicyEditorVisible));
        OnPropertyChanged(nameof(CanSavePolicy));
        OnPropertyChanged(nameof(CanRemove));
        OnPropertyChanged(nameof(OrganizationName));
        OnPropertyChanged(nameof(RemovalHelp));
    }
    finally
    {
        // IsBusy is cleared only while this scope is still current; a stale operation must not
        // clear the busy flag set by the operation that replaced it. CanSavePolicy is raised once
        // the flag drops, as in the live branch.
        if (orgScope.IsCurrent)
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanSavePolicy));
        }
    }
    return;
}
// Without a membership, only the protected list and the selection are cleared, and the directory
// stays as it was. This return precedes the try, so IsBusy is never set or cleared on this path.
if (membership is null)
{
    Users.Clear();
    SelectedUser = null;
    return;
}
try
{
    IsBusy = true;
    DirectoryUsers.Clear();
    EmailSuggestions.Clear();
    DisplayNameSuggestions.Clear();
    IsEmailSuggestionOpen = false;
    IsDisplayNameSuggestionOpen = false;
    // The directory lookup uses the context service's active organization, separate from the
    // membership. When it is null, DirectoryUsers stays empty and the protected list still loads.
    var organization = _organizationContext.Current.ActiveOrganization;
    if (organization is not null)
    {
        try
        {
            // The lookup runs inside the disposable scope from
            // OrganizationExecutionAuthorizationGuard, which the using block disposes even when
            // the call throws.
            using (OrganizationExecutionAuthorizationGuard.BeginSensitiveUsersDirectoryLookup())
            {
                foreach (var directoryUser in (await orgScope.Await(_userAdminService.GetUsersAsync(
                             organization,
                             OrganizationPermission.ViewSensitiveUsersDirectory))).Where(item => !string.IsNullOrWhiteSpace(item.Email))
                             .GroupBy(item => item.Email.Trim(), StringComparer.OrdinalIgnoreCase)
                             .Select(group => group.First())
                             .OrderBy(item => string.IsNullOrWhiteSpace(item.DisplayName) ? item.Email : item.DisplayName, StringComparer.OrdinalIgnoreCase))
                {
                    DirectoryUsers.Add(new SensitiveUserDirectoryOption(directoryUser.Email, directoryUser.DisplayName));
                }
                DirectoryLookupStatus = "Start typing to search the organization directory.";
            }
        }
        catch (Exception exception) when (exception is not StaleOrganizationViewException)
        {
            DirectoryLookupStatus = "Directory suggestions are unavailable for this role. Enter the user's full email address; display name is optional.";
        }
    }
    // The list and the policy are requested concurrently. WhenAll is awaited first, so both calls
    // finish before either result is read, and the later awaits only unwrap completed tasks. If
    // either call faults, the catch below shows its message and Users keeps its previous contents.
    var api = new WorkspaceAuditApiClient(_identity);
    var usersTask = api.GetSensitiveUsersAsync(membership.OrganizationId);
    var policyTask = api.GetSensitiveUserPolicyAsync(membership.OrganizationId);
    await orgScope.Await(Task.WhenAll(usersTask, policyTask));
    var users = await orgScope.Await(usersTask);
    var policy = await orgScope.Await(policyTask);
    ProtectionEnabled = policy.Enabled;
    foreach (var option in RestrictionOptions)
        option.IsEnabled = policy.RestrictedTasks.Contains(option.Key, StringComparer.OrdinalIgnoreCase);
    PolicyStatus = policy.Enabled
        ? $"Protection is on for {RestrictionOptions.Count(option => option.IsEnabled)} task area(s)."
        : "Sensitive Users restrictions are turned off for this organization.";
    // The snapshot is recorded before Users is replaced. If recording throws, the list on screen
    // is not updated and the error dialog appears instead.
    var watchdog = SensitiveUserProtectionGuard.CreateConfigured();
    await orgScope.Await(watchdog.RecordSnapshotAsync(membership.OrganizationId, users, policy));
    Users.Clear();
    foreach (var user in users)
        Users.Add(user);
    SelectedUser = null;
    OnPropertyChanged(nameof(IsOwner));
    OnPropertyChanged(nameof(IsPolicyEditorVisible));
    OnPropertyChanged(nameof(CanSavePolicy));
    OnPropertyChanged(nameof(CanRemove));
    OnPropertyChanged(nameof(OrganizationName));
    OnPropertyChanged(nameof(RemovalHelp));
}
catch (Exception ex) when (ex is not StaleOrganizationViewException)
{
    // The dialog is awaited through the scope, so an organization switch while it is open raises
    // the stale exception into the outer catch.
    await orgScope.Await(DialogService.ShowAsync("Could not load Sensitive Users", ex.Message));
}
finally
{
    if (orgScope.IsCurrent)
    {
        IsBusy = false;
        OnPropertyChanged(nameof(CanSavePolicy));
    }
}
    }
    catch (StaleOrganizationViewException)
    {
        return;
    }
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        // Passes the current form fields; AddUserAsync is public so it can also be called with
        // explicit values.
        var orgScope = BeginOrganizationViewOperation();
try
    {
        orgScope.ThrowIfStale();
await orgScope.Await(AddUserAsync(Email, DisplayName));
    }
    catch (StaleOrganizationViewException)
    {
        return;
    }
    }

    public async Task AddUserAsync(string? email, string? displayName)
    {
        var orgScope = BeginOrganizationViewOperation();
try
    {
        orgScope.ThrowIfStale();
if (DemoModeRuntime.IsActive)
{
    // A blank or null email returns silently. Otherwise the trimmed email must match a demo
    // directory user, ignoring case.
    var normalized = (email ?? string.Empty).Trim();
    if (normalized.Length == 0) return;
    try
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        var demo = DemoModeRuntime.Current;
        var match = demo.Users.FirstOrDefault(x => string.Equals(x.Email, normalized, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            await orgScope.Await(DialogService.ShowAsync("Could not add Sensitive User", "Select a user from the demo directory."));
            return;
        }
        // A duplicate skips both the insert and the history entry, but still clears the form and
        // shows the added dialog.
        if (!demo.SensitiveUsers.Any(x => string.Equals(x.Email, normalized, StringComparison.OrdinalIgnoreCase)))
        {
            // The id is a fixed prefix plus the first eight hex digits of a new GUID, uppercased.
            // The stored email and name come from the directory match, not from the typed text.
            demo.SensitiveUsers.Add(new CloudSensitiveUser
            {
                WatId = "USR-DEMO-SENS-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
                Email = match.Email,
                DisplayName = match.DisplayName,
                AddedAt = DateTimeOffset.Now
            });
            // Inserting at index 0 keeps the demo history newest-first. The organization label
            // depends on whether the demo domain contains "demo2".
            demo.History.Insert(0, new AdministrativeHistoryRecord
            {
                EventId = "DEMO-HIST-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
                Timestamp = DateTimeOffset.Now,
                Organization = demo.Domain.Contains("demo2", StringComparison.OrdinalIgnoreCase) ? "Demo 2" : "Demo Mode",
                ActorDisplayName = "Demo " + DemoModeRuntime.Role,
                ActorEmail = "demo.admin@demo.invalid",
                Action = "Sensitive User added",
                Target = match.Email,
                Summary = "Added to Sensitive Users (simulated).",
                Connector = "Sensitive Users",
                Success = true
            });
        }
        // The fields are cleared with the suggestion flag off, so the handlers filter an empty
        // query, which closes both popups.
        Email = "";
        DisplayName = "";
        await orgScope.Await(DialogService.ShowAsync("Sensitive User added", normalized + " was added for this demo session only."));
        await orgScope.Await(RefreshAsync());
    }
    catch (Exception ex) when (ex is not StaleOrganizationViewException)
    {
        await orgScope.Await(DialogService.ShowAsync("Could not add Sensitive User", ex.Message));
    }
    return;
}
// Returns silently when there is no membership or the email is blank, before IsBusy is set. A null
// display name is sent as an empty string.
var membership = _membership();
var normalizedEmail = (email ?? string.Empty).Trim();
if (membership is null || string.IsNullOrWhiteSpace(normalizedEmail)) return;
try
{
    IsBusy = true;
    var api = new WorkspaceAuditApiClient(_identity);
    // The server add runs first and the local record second; the form is cleared only after both
    // succeed, so a failure keeps the typed values for a retry.
    await orgScope.Await(api.AddSensitiveUserAsync(membership.OrganizationId, normalizedEmail, (displayName ?? string.Empty).Trim()));
    var watchdog = SensitiveUserProtectionGuard.CreateConfigured();
    await orgScope.Await(watchdog.RecordAddedAsync(membership.OrganizationId, normalizedEmail));
    Email = "";
    DisplayName = "";
    // RefreshAsync sets IsBusy itself and clears it in its own finally.
    await orgScope.Await(RefreshAsync());
}
catch (Exception ex) when (ex is not StaleOrganizationViewException)
{
    await orgScope.Await(DialogService.ShowAsync("Could not add Sensitive User", ex.Message));
}
finally
{
    if (orgScope.IsCurrent)
    {
        IsBusy = false;
    }
}
    }
    catch (StaleOrganizationViewException)
    {
        return;
    }
    }

    [RelayCommand]
    private async Task RemoveAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
try
    {
        orgScope.ThrowIfStale();
if (DemoModeRuntime.IsActive)
{
    // The demo path needs a selection and the Owner role, but shows no confirmation dialog.
    var selectedDemo = SelectedUser;
    if (selectedDemo is null || !IsOwner) return;
    try
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        var demo = DemoModeRuntime.Current;
        // Removes by WatId, ignoring case. The history entry is written even if nothing matched.
        demo.SensitiveUsers.RemoveAll(x => string.Equals(x.WatId, selectedDemo.WatId, StringComparison.OrdinalIgnoreCase));
        demo.History.Insert(0, new AdministrativeHistoryRecord
        {
            EventId = "DEMO-HIST-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
            Timestamp = DateTimeOffset.Now,
            Organization = demo.Domain.Contains("demo2", StringComparison.OrdinalIgnoreCase) ? "Demo 2" : "Demo Mode",
            ActorDisplayName = "Demo " + DemoModeRuntime.Role,
            ActorEmail = "demo.admin@demo.invalid",
            Action = "Sensitive User removed",
            Target = selectedDemo.Email,
            Summary = "Removed from Sensitive Users (simulated).",
            Connector = "Sensitive Users",
            Success = true
        });
        await orgScope.Await(DialogService.ShowAsync("Sensitive User removed", selectedDemo.Email + " was removed for this demo session only."));
        await orgScope.Await(RefreshAsync());
    }
    catch (Exception ex) when (ex is not StaleOrganizationViewException)
    {
        await orgScope.Await(DialogService.ShowAsync("Could not remove Sensitive User", ex.Message));
    }
    return;
}
var membership = _membership();
// The selection is copied to a local before the confirmation is awaited, so changing SelectedUser
// while the dialog is open does not change the target.
var selected = SelectedUser;
if (membership is null || selected is null || !IsOwner) return;
// A blank email falls back to a generic label in the dialog. Declining returns before IsBusy is
// set, so no finally runs.
if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync(
    title: "Remove Sensitive User protection?",
    organization: membership.DisplayName,
    target: string.IsNullOrWhiteSpace(selected.Email) ? "Legacy Sensitive Users record" : selected.Email,
    effect: "This user will no longer be protected by the organization Sensitive Users list.",
    confirmText: "Remove protection",
    warning: "Only the WAT protection entry is removed. The Google Workspace user is not changed.")))
{
    return;
}
try
{
    IsBusy = true;
    var api = new WorkspaceAuditApiClient(_identity);
    // The server removal runs first and the local record second, keyed by the selected user's
    // email.
    await orgScope.Await(api.RemoveSensitiveUserAsync(membership.OrganizationId, selected));
    var watchdog = SensitiveUserProtectionGuard.CreateConfigured();
    await orgScope.Await(watchdog.RecordRemovedAsync(membership.OrganizationId, selected.Email));
    await orgScope.Await(RefreshAsync());
}
catch (CloudAccessDeniedException)
{
    await orgScope.Await(DialogService.ShowAsync("Owner access required", "Only an active organization Owner can remove Sensitive User protection."));
}
catch (Exception ex) when (ex is not StaleOrganizationViewException)
{
    await orgScope.Await(DialogService.ShowAsync("Could not remove Sensitive User", ex.Message));
}
finally
{
    if (orgScope.IsCurrent)
    {
        IsBusy = false;
    }
}
    }
    catch (StaleOrganizationViewException)
    {
        return;
    }
    }

    /// <summary>
    /// Saves the organization-wide restrictions shown on the page: the enabled switch and the keys
    /// of the ticked task areas. Only Owners can save.
    /// </summary>
    [RelayCommand]
    private async Task SavePolicyAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            // CanSavePolicy is rechecked here, so non-owners and calls made while busy return
            // without saving. The policy lists ticked keys in RestrictionOptions order.
            orgScope.ThrowIfStale();
            if (!CanSavePolicy) return;
            var policy = new CloudSensitiveUserPolicy
            {
                Enabled = ProtectionEnabled,
                RestrictedTasks = RestrictionOptions.Where(option => option.IsEnabled).Select(option => option.Key).ToList()
            };
            // Both demo modes write to the demo service, and errors are shown without touching
            // IsBusy.
            if (DemoModeRuntime.IsActive)
            {
                try
                {
                    _demoSensitiveUsers.UpdatePolicy(policy);
                    await orgScope.Await(RefreshAsync());
                }
                catch (Exception ex) when (ex is not StaleOrganizationViewException)
                {
                    await orgScope.Await(DialogService.ShowAsync("Could not save restrictions", ex.Message));
                }
                return;
            }
            var membership = _membership();
            if (membership is null) return;
            try
            {
                IsBusy = true;
                var api = new WorkspaceAuditApiClient(_identity);
                // After the update succeeds, the reload re-reads the server policy, so the ticks
                // on screen show what was actually stored.
                await orgScope.Await(api.UpdateSensitiveUserPolicyAsync(membership.OrganizationId, policy));
                await orgScope.Await(RefreshAsync());
            }
            catch (CloudAccessDeniedException)
            {
                await orgScope.Await(DialogService.ShowAsync("Owner access required", "Only an active organization Owner can change Sensitive Users restrictions."));
            }
            catch (Exception ex) when (ex is not StaleOrganizationViewException)
            {
                await orgScope.Await(DialogService.ShowAsync("Could not save restrictions", ex.Message));
            }
            finally
            {
                if (orgScope.IsCurrent)
                {
                    IsBusy = false;
                    OnPropertyChanged(nameof(CanSavePolicy));
                }
            }
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }
}
