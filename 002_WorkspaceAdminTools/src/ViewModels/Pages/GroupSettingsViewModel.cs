/*
 * Backs a page that lists an organization's groups and shows or changes each group's join, post,
 * view and external-member settings, with a local simulation used instead when demo isolation is
 * active. LoadContextAsync fills the master group list when the page is built and whenever the
 * organization context changes, and FilterGroups turns that list into the visible Groups
 * collection. Changing SelectedGroup either loads that group's settings or, for partial text,
 * refilters the list. Every async step runs inside an organization view operation, and a stale
 * operation ends silently through the StaleOrganizationViewException handlers. ApplySettings
 * writes the settings, then reads them back and shows the read-back values.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class GroupSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// The service and the context singleton are shared by all loads; the context's ContextChanged
    /// event triggers a full reload from the constructor.
    /// </summary>
    private readonly GroupAdminService _service = new();
    private readonly OrganizationContextService _context = OrganizationContextService.Instance;
    /// <summary>
    /// Holds every known group email, trimmed, de-duplicated case-insensitively and sorted; Groups
    /// holds only the filtered subset shown to the user.
    /// </summary>
    private readonly List<string> _allGroups = [];
    /// <summary>
    /// Incremented on every selection change, so operations that captured an older value can tell
    /// they were overtaken.
    /// </summary>
    private long _groupSelectionVersion;
    public Action? BackAction { get; set; }
    public ObservableCollection<string> Groups { get; } = [];
    /// <summary>
    /// These option lists supply the values offered for each setting, and the defaults below are
    /// drawn from them.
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
    /// <summary>
    /// These banner colours are the neutral defaults; ResetOrganizationViewState restores the same
    /// values.
    /// </summary>
    [ObservableProperty] private string _availabilityBackground = "#EFF6FF";
    [ObservableProperty] private string _availabilityBorder = "#B5D3F5";
    [ObservableProperty] private string _availabilityForeground = "#243044";
    [ObservableProperty] private string _technicalDetails = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _hasLoadedSettings;

    public GroupSettingsViewModel()
    {
        // Both loads are fire-and-forget, so any error other than a stale-operation exception is
        // not observed here.
        _context.ContextChanged += (_, _) => _ = LoadContextAsync();
        _ = LoadContextAsync();
    }

    private protected override OrganizationViewOperation BeginOrganizationViewOperation()
    {
        // The version is captured now, and the added check compares it with the live counter, so
        // the check fails once a different group is selected.
        var selection = _groupSelectionVersion;
        return base.BeginOrganizationViewOperation()
            .RequireSelection(() => selection == _groupSelectionVersion);
    }
    partial void OnSelectedGroupChanged(string value)
    {
        // Bumping the version first makes any load or apply still running for the previous group
        // stale.
        _groupSelectionVersion++;
        IsBusy = false;
        HasLoadedSettings = false;
        // An exact case-insensitive match on the trimmed value is treated as a real choice and
        // loads settings; anything else is treated as search text.
        if (_allGroups.Any(group => group.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase)))
        { _ = LoadSettings(); return; }
        // Filtering is posted to the UI thread and skipped if the selection has changed again by
        // then; for example, typing "ma" then "mar" quickly filters only for "mar".
        Dispatcher.UIThread.Post(GuardOrganizationCallback(() =>
        { if (SelectedGroup == value) FilterGroups(value); }));
    }

    private void FilterGroups(string query)
    {
        var search = query.Trim();
        // When the query exactly names a group that is already shown, the list is left alone so
        // that picking an item does not collapse it to one entry.
        if (_allGroups.Any(group => group.Equals(search, StringComparison.OrdinalIgnoreCase))
            && Groups.Contains(search)) return;
        // An empty query matches every group, and at most 100 matches are kept. For example, with
        // groups "ops@x", "sales@x" and "sec@x", the query "s" keeps all three, while "se" keeps
        // "sec@x" only.
        var matches = _allGroups
            .Where(group => search.Length == 0
                || group.Contains(search, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(100)
            .ToArray();
        // Groups is updated in place by removing non-matches and then appending missing matches,
        // rather than being cleared and refilled.
        foreach (var value in Groups.Where(group =>
                         !matches.Contains(group, StringComparer.OrdinalIgnoreCase)).ToArray())
            Groups.Remove(value);
        foreach (var value in matches)
            if (!Groups.Contains(value)) Groups.Add(value);
    }

    private async Task LoadContextAsync()
    {
        // The base operation is used here, not this class's override, so loading the list is not
        // tied to the current group selection.
        var scope = base.BeginOrganizationViewOperation();
        try
        {
        scope.ThrowIfStale();
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            Groups.Clear();
            _allGroups.Clear();
            // Demo groups are sorted the same way as the real list, so FilterGroups("") shows them
            // in the same order.
            foreach (var group in DemoModeRuntime.Current.Groups.OrderBy(x => x.Email, StringComparer.OrdinalIgnoreCase))
                _allGroups.Add(group.Email);
            FilterGroups("");
            AvailabilityMessage = "Demo Mode — group settings are simulated locally.";
            AvailabilityBackground = "#FFF3CD";
            AvailabilityBorder = "#FFE08A";
            AvailabilityForeground = "#6B4F00";
            await Task.CompletedTask;
            return;
        }
        // The lists are cleared before the checks below, so a missing organization or a missing
        // permission leaves the page empty with only a banner message.
        Groups.Clear();
        _allGroups.Clear();
        var current = _context.Current.ActiveOrganization;
        if (current is null) { AvailabilityMessage = "Select an organization."; return; }
        if (!OrganizationPermissionService.HasActivePermission(OrganizationPermission.GroupSettingsView))
        { AvailabilityMessage = "Group settings are not available for this role."; return; }
        var availability = new FeatureAvailabilityService().Get(current, "directory", "Group settings");
        AvailabilityMessage = availability.Message;
        AvailabilityBackground = availability.BannerBackground;
        AvailabilityBorder = availability.BannerBorder;
        AvailabilityForeground = availability.BannerForeground;
        var (groups, _) = await scope.Await(_service.ListGroupsAsync(current, OrganizationPermission.GroupSettingsView));
        // Emails are trimmed, blank ones dropped, case-insensitive duplicates removed, and the
        // rest sorted; for example, " A@x", "a@x" and "" become the single entry "A@x".
        var emails = groups
            .Select(group => group.Email?.Trim())
            .Where(email => !string.IsNullOrWhiteSpace(email))
            .Select(email => email!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(email => email, StringComparer.OrdinalIgnoreCase);
        foreach (var value in emails) _allGroups.Add(value);
        FilterGroups("");
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    [RelayCommand]
    private async Task LoadSettings()
    {
        // This operation carries the selection check, so a load for a group the user has already
        // left is discarded.
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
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
        var org = _context.Current.ActiveOrganization;
        // Settings are fetched only for a group present in the loaded list, so partial search text
        // never reaches the service.
        if (org is null || !_allGroups.Any(group => group.Equals(SelectedGroup, StringComparison.OrdinalIgnoreCase))) return;
        // TechnicalDetails shows standard error when there is any and otherwise the command
        // preview. On failure, the previous field values stay as they were and HasLoadedSettings
        // remains false.
        try { IsBusy = true; HasLoadedSettings = false; var (settings, result) = await orgScope.Await(_service.GetSettingsAsync(org, SelectedGroup)); TechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview; if (!result.Success) { await orgScope.Await(DialogService.ShowAsync("Could not Load Group Settings", result.StandardError)); return; } WhoCanJoin = settings.WhoCanJoin; WhoCanPostMessage = settings.WhoCanPostMessage; WhoCanViewGroup = settings.WhoCanViewGroup; WhoCanViewMembership = settings.WhoCanViewMembership; AllowExternalMembers = settings.AllowExternalMembers; HasLoadedSettings = true; }
        finally { if (orgScope.IsCurrent) IsBusy = false; }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    [RelayCommand]
    private async Task ApplySettings()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        // The change permission is checked before the demo branch, so demo mode enforces the same
        // role rules.
        if (!await orgScope.Await(RequireTaskPermissionAsync(OrganizationPermission.GroupSettingsChange, "group settings"))) return;
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            if (string.IsNullOrWhiteSpace(SelectedGroup)) return;
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            // The demo state object is changed in place, so a later LoadSettings for this group
            // reads back these values.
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
        var org = _context.Current.ActiveOrganization;
        if (org is null || string.IsNullOrWhiteSpace(SelectedGroup)) return;
        // The group is copied once so that the confirmation, update and verification all target
        // the same group.
        var selectedGroup = SelectedGroup;
        if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync(
                "Apply Group Settings?",
                org.DisplayName,
                selectedGroup,
                $"Updates group settings. External members: {(AllowExternalMembers ? "Allowed" : "Not allowed")}. Posting: {WhoCanPostMessage}. Joining: {WhoCanJoin}.",
                "Apply"))) return;
        // IsBusy is set only after confirmation, so cancelling the dialog never shows the page as
        // busy.
        IsBusy = true;
        try
        {
        var settings = new WorkspaceGroupSettings { WhoCanJoin = WhoCanJoin, WhoCanPostMessage = WhoCanPostMessage, WhoCanViewGroup = WhoCanViewGroup, WhoCanViewMembership = WhoCanViewMembership, AllowExternalMembers = AllowExternalMembers };
        var result = await orgScope.Await(_service.UpdateSettingsAsync(org, selectedGroup, settings));
        TechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview;
        if (!result.Success) { await orgScope.Await(DialogService.ShowAsync("Group Settings Update Failed", result.StandardError)); return; }
        // After a successful update, the settings are read back and those values, not the
        // submitted ones, are shown.
        var (verifiedSettings, verification) = await orgScope.Await(_service.GetSettingsAsync(org, selectedGroup));
        if (!verification.Success)
        {
            // When the read-back fails, HasLoadedSettings is set to false, so the page no longer
            // treats the shown values as loaded settings.
            HasLoadedSettings = false;
            await orgScope.Await(DialogService.ShowAsync("Group Settings Verification Failed", "Google accepted the update request, but WAT could not reload and verify the saved settings.\n\n" + verification.StandardError));
            return;
        }
        WhoCanJoin = verifiedSettings.WhoCanJoin;
        WhoCanPostMessage = verifiedSettings.WhoCanPostMessage;
        WhoCanViewGroup = verifiedSettings.WhoCanViewGroup;
        WhoCanViewMembership = verifiedSettings.WhoCanViewMembership;
        AllowExternalMembers = verifiedSettings.AllowExternalMembers;
        HasLoadedSettings = true;
        NotificationService.ShowSuccess("Group settings updated and verified", SelectedGroup);
        }
        finally { if (orgScope.IsCurrent) IsBusy = false; }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }
    [RelayCommand]
    private void Back() => BackAction?.Invoke();

    /// <summary>
    /// Returns true so the base class treats this page as organization-scoped.
    /// </summary>
    protected override bool UsesOrganizationScope => true;

    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        // Setting SelectedGroup to "" below also runs OnSelectedGroupChanged: with the lists
        // already empty, "" matches nothing, so a filter is posted that leaves Groups empty.
        _allGroups?.Clear();
        Groups?.Clear();
        SelectedGroup = "";
        // These defaults match the field initializers, so the page looks the same as when it was
        // first built.
        WhoCanJoin = "INVITED_CAN_JOIN";
        WhoCanPostMessage = "ALL_MEMBERS_CAN_POST";
        WhoCanViewGroup = "ALL_MEMBERS_CAN_VIEW";
        WhoCanViewMembership = "ALL_MEMBERS_CAN_VIEW";
        AllowExternalMembers = false;
        AvailabilityMessage = "";
        AvailabilityBackground = "#EFF6FF";
        AvailabilityBorder = "#B5D3F5";
        AvailabilityForeground = "#243044";
        TechnicalDetails = "";
        IsBusy = false;
        HasLoadedSettings = false;
    }

    protected override void ResetOrganizationBusyState()
    {
        // Besides the base reset, only the busy flag is cleared; loaded values and lists are kept.
        base.ResetOrganizationBusyState();
        IsBusy = false;
    }

}
