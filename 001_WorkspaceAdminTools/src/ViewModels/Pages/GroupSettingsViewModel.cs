/*
 * View model for a group-settings page that lists the active organization's group emails and
 * narrows that list as the user types into SelectedGroup. When the text matches a known group
 * exactly, it loads that group's join, post, view and external-member settings. ApplySettings
 * checks permission and asks for confirmation, writes the edited values, then reads them back so
 * the page shows what was saved. _allGroups is the full sorted list and Groups is the filtered
 * view bound to the UI. In demo mode every path reads and writes DemoWorkspaceFeatureState instead
 * of calling GroupAdminService.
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
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class GroupSettingsViewModel : ViewModelBase
{
    public Action? BackAction { get; set; }
    private readonly GroupAdminService _service = new();
    private readonly OrganizationContextService _context = OrganizationContextService.Instance;
    /// <summary>
    /// Master list of group emails, filled by LoadContextAsync. FilterGroups copies from it into
    /// Groups, and LoadSettings and OnSelectedGroupChanged use it to recognise a real group.
    /// </summary>
    private readonly List<string> _allGroups = [];
    public ObservableCollection<string> Groups { get; } = [];
    /// <summary>
    /// These option lists hold the fixed values the pickers offer. Settings loaded from the service
    /// are assigned as they come, even if a value is not in these lists.
    /// </summary>
    public ObservableCollection<string> JoinOptions { get; } = new(["INVITED_CAN_JOIN", "CAN_REQUEST_TO_JOIN", "ALL_IN_DOMAIN_CAN_JOIN", "ANYONE_CAN_JOIN"]);
    public ObservableCollection<string> PostOptions { get; } = new(["ALL_MEMBERS_CAN_POST", "ALL_MANAGERS_CAN_POST", "ALL_IN_DOMAIN_CAN_POST", "ANYONE_CAN_POST", "NONE_CAN_POST"]);
    public ObservableCollection<string> ViewOptions { get; } = new(["ALL_MEMBERS_CAN_VIEW", "ALL_MANAGERS_CAN_VIEW", "ALL_IN_DOMAIN_CAN_VIEW", "ANYONE_CAN_VIEW"]);
    [ObservableProperty] private string _selectedGroup = "";
    [ObservableProperty] private string _whoCanJoin = "INVITED_CAN_JOIN";
    [ObservableProperty] private string _whoCanPostMessage = "ALL_MEMBERS_CAN_POST";
    [ObservableProperty] private string _whoCanViewGroup = "ALL_MEMBERS_CAN_VIEW";
    [ObservableProperty] private string _whoCanViewMembership = "ALL_MEMBERS_CAN_VIEW";
    [ObservableProperty] private bool _allowExternalMembers;
    [ObservableProperty] private string _availabilityMessage = "";
    [ObservableProperty] private string _availabilityBackground = "#EFF6FF";
    [ObservableProperty] private string _availabilityBorder = "#B5D3F5";
    [ObservableProperty] private string _availabilityForeground = "#243044";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _technicalDetails = "";
    /// <summary>
    /// True only while the shown values belong to SelectedGroup as read from the service or demo
    /// state. It is cleared on every selection change and on a failed read-back.
    /// </summary>
    [ObservableProperty] private bool _hasLoadedSettings;

    public GroupSettingsViewModel()
    {
        // Each organization context change reloads the group list without awaiting it. The
        // constructor also starts the first load the same way.
        _context.ContextChanged += (_, _) => _ = LoadContextAsync();
        _ = LoadContextAsync();
    }
    /// <summary>
    /// Trims the query and keeps groups containing it, ignoring case. Case-only duplicates collapse
    /// to the first entry and at most 100 are shown. Example: " SALES " becomes "sales", matches
    /// "sales-team@x" and "Sales-EU@x", and an empty query shows the first 100 groups.
    /// </summary>
    private void FilterGroups(string query) { var search = query.Trim(); Groups.Clear(); foreach (var group in _allGroups.Where(group => search.Length == 0 || group.Contains(search, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).Take(100)) Groups.Add(group); }
    private async Task LoadContextAsync()
    {
        // Demo branch: the list comes from the demo runtime sorted by email, and the banner
        // switches to fixed warning colours.
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            Groups.Clear();
            _allGroups.Clear();
            foreach (var group in DemoModeRuntime.Current.Groups.OrderBy(x => x.Email, StringComparer.OrdinalIgnoreCase))
                _allGroups.Add(group.Email);
            FilterGroups("");
            AvailabilityMessage = "Demo Mode — group settings are simulated locally.";
            AvailabilityBackground = "#FFF3CD";
            AvailabilityBorder = "#FFE08A";
            AvailabilityForeground = "#6B4F00";
            // Awaits an already completed task so this branch returns from an async method without
            // doing real async work.
            await Task.CompletedTask;
            return;
        }
        // Both lists are emptied before the organization check, so with no organization the picker
        // stays empty.
        Groups.Clear();
        _allGroups.Clear();
        var organization = _context.Current.ActiveOrganization;
        // Returns with only the message changed, so the banner colours from the previous state
        // stay as they were.
        if (organization is null) { AvailabilityMessage = "Select an organization."; return; }
        var availability = new FeatureAvailabilityService().Get(organization, "directory", "Group settings", true);
        AvailabilityMessage = availability.Message;
        AvailabilityBackground = availability.BannerBackground;
        AvailabilityBorder = availability.BannerBorder;
        AvailabilityForeground = availability.BannerForeground;
        var result = await _service.ListGroupsAsync(organization);
        // Trims each email, drops null or blank ones, removes case-insensitive duplicates and
        // sorts ignoring case before storing.
        foreach (var group in result.Groups.Select(group => group.Email?.Trim()).Where(email => !string.IsNullOrWhiteSpace(email)).Select(email => email!).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(email => email, StringComparer.OrdinalIgnoreCase))
            _allGroups.Add(group);
        FilterGroups("");
    }
    [RelayCommand] private async Task LoadSettings()
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            // Demo mode only needs a non-blank selection, and SettingsFor is given whatever text
            // SelectedGroup holds.
            if (string.IsNullOrWhiteSpace(SelectedGroup)) return;
            var state = DemoWorkspaceFeatureState.SettingsFor(SelectedGroup);
            WhoCanJoin = state.WhoCanJoin;
            WhoCanPostMessage = state.WhoCanPostMessage;
            WhoCanViewGroup = state.WhoCanViewGroup;
            WhoCanViewMembership = state.WhoCanViewMembership;
            AllowExternalMembers = state.AllowExternalMembers;
            HasLoadedSettings = true;
            TechnicalDetails = "Demo Mode — group settings loaded locally.";
            await Task.CompletedTask;
            return;
        }
        var organization = _context.Current.ActiveOrganization;
        // Live mode loads only when SelectedGroup equals a listed group, ignoring case, so partial
        // search text does nothing.
        if (organization is null || !_allGroups.Any(group => group.Equals(SelectedGroup, StringComparison.OrdinalIgnoreCase))) return;
        // The group is captured before the await. If SelectedGroup changes during the fetch, the
        // result is dropped so it cannot overwrite the newer group's fields. TechnicalDetails
        // prefers stderr over the command preview. On failure HasLoadedSettings stays false, and
        // finally clears IsBusy even on the early returns.
        try { IsBusy = true; HasLoadedSettings = false; var groupEmail = SelectedGroup; var (settings, result) = await _service.GetSettingsAsync(organization, groupEmail); if (!string.Equals(groupEmail, SelectedGroup, StringComparison.Ordinal)) return; TechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview; if (!result.Success) { await DialogService.ShowAsync("Could not Load Group Settings", result.StandardError); return; } WhoCanJoin = settings.WhoCanJoin; WhoCanPostMessage = settings.WhoCanPostMessage; WhoCanViewGroup = settings.WhoCanViewGroup; WhoCanViewMembership = settings.WhoCanViewMembership; AllowExternalMembers = settings.AllowExternalMembers; HasLoadedSettings = true; }
        finally { IsBusy = false; }
    }
    [RelayCommand] private async Task ApplySettings()
    {
        // The permission check comes before the demo branch, so demo mode needs the permission
        // too.
        if (!await RequireTaskPermissionAsync(OrganizationPermission.GroupSettingsChange, "group settings")) return;
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            if (string.IsNullOrWhiteSpace(SelectedGroup)) return;
            // Called before the demo state is changed, so a disallowed write leaves the stored
            // settings untouched.
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var state = DemoWorkspaceFeatureState.SettingsFor(SelectedGroup);
            state.WhoCanJoin = WhoCanJoin;
            state.WhoCanPostMessage = WhoCanPostMessage;
            state.WhoCanViewGroup = WhoCanViewGroup;
            state.WhoCanViewMembership = WhoCanViewMembership;
            state.AllowExternalMembers = AllowExternalMembers;
            HasLoadedSettings = true;
            TechnicalDetails = "Demo Mode — group settings updated locally.";
            await Task.CompletedTask;
            return;
        }
        var organization = _context.Current.ActiveOrganization;
        if (organization is null || string.IsNullOrWhiteSpace(SelectedGroup)) return;
        var groupEmail = SelectedGroup;
        // The summary covers only external members, posting and joining, although all five values
        // are sent. Cancelling returns before IsBusy is set.
        if (!await DialogService.ConfirmHighImpactAsync(
            "Apply Group Settings?",
            organization.DisplayName,
            groupEmail,
            $"Updates group settings. External members: {(AllowExternalMembers ? "Allowed" : "Not allowed")}. Posting: {WhoCanPostMessage}. Joining: {WhoCanJoin}.",
            "Apply"))
            return;
        IsBusy = true;
        try
        {
            var result = await _service.UpdateSettingsAsync(organization, groupEmail, new WorkspaceGroupSettings { WhoCanJoin = WhoCanJoin, WhoCanPostMessage = WhoCanPostMessage, WhoCanViewGroup = WhoCanViewGroup, WhoCanViewMembership = WhoCanViewMembership, AllowExternalMembers = AllowExternalMembers });
            TechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview;
            if (!result.Success) { await DialogService.ShowAsync("Group Settings Update Failed", result.StandardError); return; }

            // Reads the group back after a successful update and loads the returned values into
            // the fields, so the page reflects what was stored rather than what was sent.
            var (verified, verifyResult) = await _service.GetSettingsAsync(organization, groupEmail);
            if (!verifyResult.Success)
            {
                // The update went through but the read-back failed, so the fields are flagged as
                // not loaded from the service.
                HasLoadedSettings = false;
                await DialogService.ShowAsync("Group Settings Verification Failed", "Google accepted the update request, but WAT could not reload and verify the saved settings.\n\n" + verifyResult.StandardError);
                return;
            }
            WhoCanJoin = verified.WhoCanJoin;
            WhoCanPostMessage = verified.WhoCanPostMessage;
            WhoCanViewGroup = verified.WhoCanViewGroup;
            WhoCanViewMembership = verified.WhoCanViewMembership;
            AllowExternalMembers = verified.AllowExternalMembers;
            HasLoadedSettings = true;
            NotificationService.ShowSuccess("Group settings updated and verified", SelectedGroup);
        }
        finally { IsBusy = false; }
    }
    [RelayCommand] private void Back() => BackAction?.Invoke();

    /// <summary>
    /// A typed value that exactly matches a known group, ignoring case and surrounding spaces,
    /// starts a settings load without awaiting it. Any other value is treated as search text, and
    /// Post runs that filter later on the UI thread rather than inside this change callback.
    /// </summary>
    partial void OnSelectedGroupChanged(string value)
    {
        HasLoadedSettings = false;
        if (_allGroups.Any(group => group.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase)))
            _ = LoadSettings();
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(() => FilterGroups(value));
    }
}
