/*
 * Runs a page where an administrator views, adds and removes Gmail delegates for one mailbox,
 * edits that mailbox's vacation auto-reply, and tracks server-side expiry and review policies for
 * delegations. A change in organization context goes through ApplyContextAsync, which resets the
 * page, sets the availability banner and can load directory users. Those users feed the typeahead
 * suggestion lists, the name-to-address resolution in ResolveUserEmail and account classification.
 * Each command opens an organization view operation and awaits its work through it, so a result
 * that arrives after the organization or the selected mailbox has changed raises
 * StaleOrganizationViewException and is dropped. In demo mode, reads and writes go to
 * DemoModeRuntime's in-memory state instead of the delegation and vacation services.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Notifications;

namespace WorkspaceAdminTools.ViewModels.Pages;

public partial class GmailViewModel : ViewModelBase
{
    /// <summary>
    /// Shared context instance; its ContextChanged event is what drives ApplyContextAsync, and
    /// every command reads the active organization from it when it runs.
    /// </summary>
    private readonly OrganizationContextService _context = OrganizationContextService.Instance;
    private readonly IDelegationService _delegation = new DelegationService();
    private readonly IUserAdminService _users = new UserAdminService();
    private readonly IVacationResponderService _vacation = new VacationResponderService();
    /// <summary>
    /// Cached directory users with a non-empty email. They are filled from demo state or
    /// EnsureDirectorySuggestionsAsync and read by suggestion filtering, name resolution, account
    /// classification and the existing-access scan.
    /// </summary>
    private readonly List<DirectoryUser> _directoryUsers = [];
    private readonly FeatureAvailabilityService _availability = new();
    /// <summary>
    /// Bumped on every UserEmail change in OnUserEmailChanged. Operations started through the
    /// override below capture it, so work started for one mailbox goes stale once the mailbox text
    /// changes.
    /// </summary>
    private long _mailboxSelectionVersion;
    /// <summary>
    /// Stays null until ConfigureDelegationGovernance is called; while it is null, every expiry and
    /// review feature is skipped or reports that sign-in is needed.
    /// </summary>
    private WorkspaceAuditApiClient? _delegationGovernanceClient;
    /// <summary>
    /// Generation counter for directory loads, so that only the most recently started load may
    /// write its results or its error banner.
    /// </summary>
    private long _directorySuggestionLoad;
    /// <summary>
    /// When set, ApplyContextAsync also loads directory suggestions after applying a new context.
    /// </summary>
    internal bool IsDirectoryLookupActive { get; set; }
    /// <summary>
    /// Derived pages can return false so that mailbox changes no longer invalidate their
    /// operations.
    /// </summary>
    protected virtual bool UsesMailboxSelectionScope => true;

    /// <summary>
    /// Adds a mailbox check on top of the base organization check. The selection version is
    /// captured now, and the operation stays current only while it is unchanged. Example: a read
    /// starts at version 3, the user types one character, the version becomes 4, and the next Await
    /// through this scope treats the work as stale.
    /// </summary>
    private protected override OrganizationViewOperation BeginOrganizationViewOperation()
    {
        var selection = _mailboxSelectionVersion;
        return base.BeginOrganizationViewOperation().RequireSelection(() => !UsesMailboxSelectionScope || selection == _mailboxSelectionVersion);
    }

    public System.Action? BackAction { get; set; }
    public System.Action? OrganizationsAction { get; set; }
    /// <summary>
    /// Key and display name passed to the availability service to pick the banner text and colors
    /// for this feature.
    /// </summary>
    protected virtual string DiagnosticKey => "gmail-delegation";
    protected virtual string FeatureName => "Gmail delegation";

    /// <summary>
    /// Permission needed before directory users are loaded and before the page counts as enabled;
    /// derived pages can substitute their own.
    /// </summary>
    protected virtual OrganizationPermission UserSuggestionPermission => OrganizationPermission.GmailDelegationView;
    public ObservableCollection<string> UserSuggestions { get; } = [];
    public ObservableCollection<string> DelegateSuggestions { get; } = [];
    public ObservableCollection<GmailDelegate> Delegates { get; } = [];
    /// <summary>
    /// Banner text and colors are bound by the view; ApplyContextAsync sets them from the
    /// availability result, and ResetOrganizationViewState restores these defaults.
    /// </summary>
    [ObservableProperty] private string organizationName = "No organization selected";
    [ObservableProperty] private string userEmail = "";
    [ObservableProperty] private string delegateEmail = "";
    [ObservableProperty] private GmailDelegate? selectedDelegate;
    [ObservableProperty] private bool isAddDelegateEditorVisible;
    [ObservableProperty] private string availabilityMessage = "Select a GAM organization.";
    [ObservableProperty] private string technicalDetails = "";
    [ObservableProperty] private bool isSupported;
    [ObservableProperty] private bool showOrganizationDetailsLink = true;
    [ObservableProperty] private string availabilityBackground = "#EFF6FF";
    [ObservableProperty] private string availabilityBorder = "#B5D3F5";
    [ObservableProperty] private string availabilityForeground = "#243044";
    [ObservableProperty] private bool isBusy;

    public GmailViewModel()
    {
        // The returned task is discarded because ApplyContextAsync catches its own staleness and
        // leaves the page in a consistent state.
        _context.ContextChanged += (_, e) => _ = ApplyContextAsync(e.Snapshot);
        // Applies the context that already exists when the page is created, since ContextChanged
        // only reports later changes.
        _ = ApplyContextAsync(_context.Current); }

    /// <summary>
    /// Computed property; OnIsSupportedChanged and OnIsBusyChanged raise its change notification
    /// because it has no backing field.
    /// </summary>
    public bool CanStartAddDelegate => IsSupported && !IsBusy;
    /// <summary>
    /// Also raised from OnSelectedDelegateChanged, since it depends on the selection as well.
    /// </summary>
    public bool CanRemoveSelectedDelegate => IsSupported && !IsBusy && SelectedDelegate is not null;

    // Vacation responder
    [ObservableProperty] private bool autoReplyEnabled;
    /// <summary>
    /// Start defaults to today and end to tomorrow. ResetVacationEditor clears both to null, while
    /// ResetOrganizationViewState restores these values.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? startDate = DateTimeOffset.Now.Date;
    [ObservableProperty] private DateTimeOffset? endDate = DateTimeOffset.Now.Date.AddDays(1);
    [ObservableProperty] private string vacationSubject = "";
    [ObservableProperty] private string vacationMessage = "";
    [ObservableProperty] private bool contactsOnly;
    [ObservableProperty] private bool domainOnly;
    [ObservableProperty] private string vacationTechnicalDetails = "";
    [ObservableProperty] private string vacationLoadStatus = "Select a user to load current settings.";

    /// <summary>
    /// Hook called at the end of OnUserEmailChanged, after the delegate list has been cleared and
    /// suggestion filtering queued.
    /// </summary>
    protected virtual void OnUserChanged(string value) { }
    protected string ResolveUserEmail() => ResolveUserEmail(UserEmail);
    protected string ResolveDelegateEmail() => ResolveUserEmail(DelegateEmail);
    /// <summary>
    /// True only when the text, after resolution, matches the address pattern, so an ambiguous
    /// display name counts as unresolved.
    /// </summary>
    protected bool HasResolvedUserEmail => LooksLikeEmailAddress(ResolveUserEmail());

    protected string ResolveUserEmail(string value)
    {
        // Null and whitespace-only input both give an empty result, which callers treat as "no
        // user entered".
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        // The last '|' is used, matching the "Display | email" suggestion format. A trailing '|'
        // with nothing after it leaves the text as it is.
        var optionSeparator = normalized.LastIndexOf('|');
        if (optionSeparator >= 0 && optionSeparator + 1 < normalized.Length)
        {
            normalized = normalized[(optionSeparator + 1)..].Trim();
        }

        var angleAddressMatch = Regex.Match(normalized, @"<([^<>\s@]+@[^<>\s@]+\.[^<>\s@]+)>");
        if (angleAddressMatch.Success)
        {
            normalized = angleAddressMatch.Groups[1].Value.Trim();
        }

        if (LooksLikeEmailAddress(normalized))
        {
            return normalized;
        }

        // Exact, case-insensitive match on display name, primary email or any alias; a partial
        // match does not count.
        var matches = _directoryUsers
            .Where(user => user.DisplayName.Equals(normalized, StringComparison.OrdinalIgnoreCase)
                           || user.Email.Equals(normalized, StringComparison.OrdinalIgnoreCase)
                           || user.Aliases.Any(alias => alias.Equals(normalized, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        // More than one match means the name is ambiguous, so no user is chosen.
        if (matches.Length == 1)
        {
            // The primary address is returned even when the match was on an alias.
            return matches[0].Email;
        }

        return normalized;
    }

    protected static bool LooksLikeEmailAddress(string value)
        => Regex.IsMatch(value.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    /// <summary>
    /// Resets the page for a new organization snapshot, then decides whether the feature is usable
    /// and sets the banner. Demo mode takes its own path with simulated users and a fixed demo
    /// banner.
    /// </summary>
    private async Task ApplyContextAsync(OrganizationContextSnapshot snapshot)
    {
        // Uses the base operation rather than the override, because clearing UserEmail below bumps
        // the mailbox version, and that would otherwise make this scope stale immediately.
        var orgScope = base.BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            // Demo runtime state is prepared before DemoModeRuntime.IsActive is checked, so the
            // check below sees it.
            if (DemoIsolationGate.IsActive) DemoWorkspaceFeatureState.EnsureRuntime();
            if (DemoModeRuntime.IsActive)
            {
                var demoState = DemoModeRuntime.Current;
                // The demo label depends on whether the demo domain contains "demo2".
                OrganizationName = demoState.Domain.Contains("demo2", StringComparison.OrdinalIgnoreCase) ? "Demo 2" : "Demo Mode";
                // Clears everything from the previous organization. Setting UserEmail also runs
                // OnUserEmailChanged, which queues a suggestion filter.
                Delegates.Clear(); SelectedDelegate = null; IsAddDelegateEditorVisible = false; _directoryUsers.Clear(); UserSuggestions.Clear(); DelegateSuggestions.Clear(); UserEmail = ""; DelegateEmail = ""; ResetVacationEditor();
                foreach (var user in demoState.Users.Where(user => !string.IsNullOrWhiteSpace(user.Email))) _directoryUsers.Add(user);
                // An empty query matches every loaded user, so both lists show up to 100 demo
                // users right away.
                FilterSuggestions(string.Empty, UserSuggestions); FilterSuggestions(string.Empty, DelegateSuggestions);
                IsSupported = true; ShowOrganizationDetailsLink = false; AvailabilityMessage = "Demo Mode — Gmail changes are simulated locally."; AvailabilityBackground = "#FFF3CD"; AvailabilityBorder = "#FFE08A"; AvailabilityForeground = "#6B4F00"; await orgScope.Await(Task.CompletedTask); return;
            }

            // Everything below repeats the demo branch's reset for a real organization before the
            // support checks, so stale delegates or suggestions never stay on screen.
            var organization = snapshot.ActiveOrganization; OrganizationName = organization?.DisplayName ?? "No organization selected";
            Delegates.Clear(); SelectedDelegate = null; IsAddDelegateEditorVisible = false; _directoryUsers.Clear();
            UserSuggestions.Clear(); DelegateSuggestions.Clear(); UserEmail = ""; DelegateEmail = "";
            ResetVacationEditor();
            // With no organization or no view permission the page becomes unsupported and the
            // commands are disabled through CanStartAddDelegate and CanRemoveSelectedDelegate.
            if (organization is null)
            {
                IsSupported = false; AvailabilityMessage = "Add or select an organization."; return;
            }
            if (!OrganizationPermissionService.HasActivePermission(UserSuggestionPermission))
            {
                IsSupported = false; AvailabilityMessage = "This task is not available for this role."; return;
            }

            // The delegation service decides first whether the organization's connector supports
            // this; its message is used only when it says no.
            IsSupported = _delegation.IsSupported(organization, out var message);
            if (IsSupported)
            {
                // Even when the connector supports it, the availability result can still disable
                // the feature, and it supplies the banner text, colors and whether the
                // organization details link is shown.
                var permission = _availability.Get(organization, DiagnosticKey, FeatureName, true);
                IsSupported = permission.CanUse;
                AvailabilityMessage = permission.Message;
                ShowOrganizationDetailsLink = permission.ShowOrganizationDetailsLink;
                AvailabilityBackground = permission.BannerBackground; AvailabilityBorder = permission.BannerBorder; AvailabilityForeground = permission.BannerForeground;
            }
            else
            {
                // Unsupported connector: its message is shown with a fixed banner palette and the
                // link to organization details.
                AvailabilityMessage = message; ShowOrganizationDetailsLink = true;
                AvailabilityBackground = "#FEF3F2"; AvailabilityBorder = "#FDA29B"; AvailabilityForeground = "#B42318";
            }

            // Directory users load only while lookup is active. Failures inside are reported on
            // the banner, and only staleness escapes.
            if (IsDirectoryLookupActive)
            {
                await orgScope.Await(EnsureDirectorySuggestionsAsync());
            }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Loads directory users for suggestions and name resolution. It returns at once in demo mode
    /// (ApplyContextAsync already loaded demo users), with no active organization, or without the
    /// suggestion permission.
    /// </summary>
    public async Task EnsureDirectorySuggestionsAsync()
    {
        // Base operation, so typing in the user box while the directory loads does not discard the
        // results.
        var operation = base.BeginOrganizationViewOperation();
        var organization = _context.Current.ActiveOrganization;
        if (DemoModeRuntime.IsActive || organization is null || !OrganizationPermissionService.HasActivePermission(UserSuggestionPermission))
        {
            return;
        }

        // Incremented before the await; a later call bumps the counter again, and this load then
        // drops its results at the check below.
        var load = ++_directorySuggestionLoad;

        try
        {
            var users = await operation.Await(_users.GetUsersAsync(organization, UserSuggestionPermission));
            if (load != _directorySuggestionLoad)
            {
                return;
            }

            // Keeps users that have an email, sorted by display name and then email, so the
            // suggestion order stays stable between loads.
            _directoryUsers.Clear();
            _directoryUsers.AddRange(users.Where(user => !string.IsNullOrWhiteSpace(user.Email))
                .OrderBy(user => user.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(user => user.Email, StringComparer.OrdinalIgnoreCase));
            // Re-applies whatever the user has already typed in either box to the newly loaded
            // users.
            FilterSuggestions(UserEmail, UserSuggestions);
            FilterSuggestions(DelegateEmail, DelegateSuggestions);
        }
        catch (StaleOrganizationViewException)
        {
        }
        catch (Exception)
        {
            // The error banner is written only by the latest load of the still-current
            // organization, so an outdated failure cannot overwrite a newer state.
            if (operation.IsCurrent && load == _directorySuggestionLoad)
            {
                AvailabilityMessage = "User suggestions could not be loaded. Reopen this tool to retry, or enter an email address.";
            }
        }
    }

    /// <summary>
    /// Returns first, last and full name for an address. It prefers the directory entry and
    /// otherwise splits the local part on '.', '_' and '-'. Example: local part "first.middle-last"
    /// gives ("first", "last", "first middle last"), a single part gives an empty last name, and an
    /// empty local part gives ("Employee", "", "").
    /// </summary>
    protected (string FirstName, string LastName, string FullName) ResolveArchiveEmployeeName(string email)
    {
        var directoryUser = _directoryUsers.FirstOrDefault(u =>
            u.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
        if (directoryUser is not null)
            return (directoryUser.FirstName, directoryUser.LastName, directoryUser.DisplayName);

        var parts = email.Split('@')[0].Split(['.', '_', '-'], StringSplitOptions.RemoveEmptyEntries);
        return (parts.FirstOrDefault() ?? "Employee",
                parts.Length > 1 ? parts[^1] : "",
                string.Join(" ", parts));
    }

    /// <summary>
    /// Protected wrappers so derived pages can drive the private suggestion logic for their own
    /// inputs.
    /// </summary>
    protected void FilterUserSuggestions(string query, ObservableCollection<string> target) =>
        FilterSuggestions(query, target);

    protected void QueueUserSuggestionFilter(string value, ObservableCollection<string> target, Func<string> currentValue) =>
        QueueSuggestionFilter(value, target, currentValue);

    /// <summary>
    /// Rebuilds the target list as up to 100 distinct "Display | email" entries matching the query
    /// by email, name parts or alias. An empty query matches every user. The existing collection is
    /// edited in place by removals, inserts and moves instead of being cleared and refilled.
    /// </summary>
    private void FilterSuggestions(string query, ObservableCollection<string> target)
    {
        var search = query?.Trim() ?? string.Empty;
        var matches = _directoryUsers
            .Where(user => search.Length == 0
                || FormatUserSuggestion(user).Equals(search, StringComparison.OrdinalIgnoreCase)
                || user.Email.Contains(search, StringComparison.OrdinalIgnoreCase)
                || user.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || user.FirstName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || user.LastName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || user.Aliases.Any(alias => alias.Contains(search, StringComparison.OrdinalIgnoreCase)))
            .Select(FormatUserSuggestion)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(100)
            .ToArray();

        // Obsolete entries are copied to an array first, because removing items while enumerating
        // the same collection would throw.
        foreach (var obsolete in target.Where(item => !matches.Contains(item, StringComparer.OrdinalIgnoreCase)).ToArray())
        {
            target.Remove(obsolete);
        }

        // Puts each match at its index. Example: target [B, C] and matches [A, B]: C was removed
        // above, giving [B]; A is missing and inserted at 0, giving [A, B]; B is already at 1, so
        // it is not moved.
        for (var index = 0; index < matches.Length; index++)
        {
            var currentIndex = target.IndexOf(matches[index]);
            if (currentIndex < 0)
            {
                target.Insert(index, matches[index]);
            }
            else if (currentIndex != index)
            {
                target.Move(currentIndex, index);
            }
        }
    }

    /// <summary>
    /// Gives "Display | email", or just the email when the display name is blank or equals the
    /// email; ResolveUserEmail splits this form on the last '|'.
    /// </summary>
    private static string FormatUserSuggestion(DirectoryUser user)
    {
        var email = user.Email.Trim();
        var displayName = user.DisplayName.Trim();
        return !string.IsNullOrWhiteSpace(displayName)
            && !displayName.Equals(email, StringComparison.OrdinalIgnoreCase)
            ? $"{displayName} | {email}"
            : email;
    }

    /// <summary>
    /// Defers filtering to the UI thread and skips it when the text exactly matches a known email
    /// or suggestion, so picking an entry does not shrink the list to that single item.
    /// </summary>
    private void QueueSuggestionFilter(string value, ObservableCollection<string> target, Func<string> currentValue)
    {
        var typed = (value ?? string.Empty).Trim();
        if (_directoryUsers.Any(user => user.Email.Equals(typed, StringComparison.OrdinalIgnoreCase)
            || FormatUserSuggestion(user).Equals(typed, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        Dispatcher.UIThread.Post(GuardOrganizationCallback(() =>
        {
            // Runs only if the property still holds this exact text, so during fast typing only
            // the latest value filters the list.
            if (string.Equals(value, currentValue(), StringComparison.Ordinal))
            {
                FilterSuggestions(value, target);
            }
        }));
    }

    /// <summary>
    /// Each command below starts its own scope, checks it, and awaits the worker through it;
    /// staleness ends the command silently.
    /// </summary>
    [RelayCommand]
    private async Task ViewDelegates()
    {
        var orgScope = BeginOrganizationViewOperation();
        try { orgScope.ThrowIfStale(); await orgScope.Await(ExecuteReadAsync()); } catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// The host supplies these navigation callbacks; while they are unset, the commands do nothing.
    /// </summary>
    [RelayCommand] private void Back() => BackAction?.Invoke();
    [RelayCommand] private void OpenOrganizations() => OrganizationsAction?.Invoke();

    [RelayCommand]
    private async Task AddDelegate()
    {
        var orgScope = BeginOrganizationViewOperation();
        try { orgScope.ThrowIfStale(); await orgScope.Await(ExecuteChangeAsync(true)); } catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Opens the add form with a clean lifecycle editor (90-day review, no expiry). The explicit
    /// load covers the case where nothing was selected, because then setting SelectedDelegate to
    /// null raises no change callback.
    /// </summary>
    [RelayCommand]
    private void ShowAddDelegateEditor()
    {
        SelectedDelegate = null;
        LoadDelegateLifecycleEditor(null);
        DelegateEmail = string.Empty;
        IsAddDelegateEditorVisible = true;
    }

    [RelayCommand]
    private void CancelAddDelegate()
    {
        // Only the typed address and the form visibility are reset; lifecycle fields keep their
        // values until the editor opens again.
        DelegateEmail = string.Empty;
        IsAddDelegateEditorVisible = false;
    }

    [RelayCommand]
    private async Task RemoveSelectedDelegate()
    {
        var orgScope = BeginOrganizationViewOperation();
        // The selected delegate is read before awaiting, so the email removed is the one selected
        // when the command ran.
        try { orgScope.ThrowIfStale(); if (SelectedDelegate is null) return;
            await orgScope.Await(ExecuteChangeAsync(false, SelectedDelegate.Email)); } catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Manual load, which shows a success notification; AutoLoadVacationSettingsAsync uses the same
    /// reader without one.
    /// </summary>
    [RelayCommand]
    private async Task ViewVacationSettings()
    {
        var orgScope = BeginOrganizationViewOperation();
        try { orgScope.ThrowIfStale(); await orgScope.Await(ExecuteVacationReadAsync(true)); } catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    private async Task ApplyVacation()
    {
        var orgScope = BeginOrganizationViewOperation();
        try { orgScope.ThrowIfStale(); await orgScope.Await(ExecuteVacationChangeAsync(false)); } catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    private async Task DisableVacation()
    {
        var orgScope = BeginOrganizationViewOperation();
        try { orgScope.ThrowIfStale(); await orgScope.Await(ExecuteVacationChangeAsync(true)); } catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Loads delegates for the resolved mailbox, writes the connector details, then on success
    /// attaches server lifecycle data. Demo mode instead reads the simulated delegate map.
    /// </summary>
    private async Task ExecuteReadAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (DemoIsolationGate.IsActive) DemoWorkspaceFeatureState.EnsureRuntime();
            if (DemoModeRuntime.IsActive)
            {
                var demoUser = ResolveUserEmail();
                // Demo mode checks only for non-empty text; the address-shape check in Validate is
                // skipped.
                if (demoUser.Length == 0) { await orgScope.Await(DialogService.ShowAsync("Email Required", "Enter a user email address.")); return; }
                try
                {
                    IsBusy = true;
                    var demoState = DemoModeRuntime.Current;
                    SelectedDelegate = null;
                    Delegates.Clear();
                    // A mailbox missing from the simulated map simply shows an empty list.
                    if (demoState.GmailDelegates.TryGetValue(demoUser, out var simulatedDelegates))
                    {
                        foreach (var item in simulatedDelegates) Delegates.Add(item);
                    }
                    TechnicalDetails = "Demo Mode — no Gmail API or GAM command was executed.";
                    NotificationService.ShowSuccess("Delegates loaded", $"Found {Delegates.Count} simulated delegate(s) for {demoUser}.");
                }
                finally { if (orgScope.IsCurrent) IsBusy = false; }
                return;
            }

            var organization = _context.Current.ActiveOrganization;
            // Validate shows its own dialog when it fails.
            if (!Validate(organization, false)) return;

            try
            {
                var user = ResolveUserEmail();
                // Writing the resolved address back can change UserEmail, which bumps the mailbox
                // version and clears the list. The scope is therefore restarted on the next line;
                // the old one could already be stale.
                UserEmail = user;
                orgScope = BeginOrganizationViewOperation();
                // Set after the write-back, because OnUserEmailChanged clears IsBusy.
                IsBusy = true;
                var (delegates, response) = await orgScope.Await(_delegation.GetDelegatesAsync(organization!, user));
                // Connector details are shown even when the call failed, so the stderr text stays
                // visible.
                TechnicalDetails = FormatDetails(response);
                SelectedDelegate = null;

                // The returned delegates are listed before success is checked, so whatever the
                // service returned on failure is still displayed.
                Delegates.Clear();
                foreach (var item in delegates) Delegates.Add(item);
                // The lifecycle refresh runs only after a successful read; it handles its own
                // non-stale errors by writing the lifecycle status.
                if (response.Success)
                    await orgScope.Await(RefreshDelegationLifecycleAsync(user));
                if (!response.Success)
                {
                    await orgScope.Await(ShowFailureAsync("Could not view delegates.", response));
                    return;
                }

                NotificationService.ShowSuccess("Delegates loaded", $"Found {Delegates.Count} delegate(s) for {user}.");
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                await orgScope.Await(DialogService.ShowAsync("Could not View Delegates", exception.Message));
            }
            finally { if (orgScope.IsCurrent) IsBusy = false; }
        }
        catch (StaleOrganizationViewException) { return; }
    }

    /// <summary>
    /// Adds or removes one delegate after a permission check and a high-impact confirmation. On an
    /// add it saves the captured expiry and review policy to the server; on a removal it marks the
    /// existing policy "Removed". It then reloads the list.
    /// </summary>
    private async Task ExecuteChangeAsync(bool add, string? selectedDelegateEmail = null)
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            // The change permission is required before either the demo or the real path can
            // continue.
            if (!await orgScope.Await(ViewModelBase.RequireTaskPermissionAsync(OrganizationPermission.GmailDelegationChange, "Gmail delegation")))
            {
                return;
            }
            if (DemoIsolationGate.IsActive) DemoWorkspaceFeatureState.EnsureRuntime();
            if (DemoModeRuntime.IsActive)
            {
                var demoUser = ResolveUserEmail();
                // Adding uses the typed delegate address; removing uses the email passed in from
                // the selection.
                var demoDelegateEmail = (add ? ResolveDelegateEmail() : selectedDelegateEmail)?.Trim() ?? string.Empty;
                if (demoUser.Length == 0 || demoDelegateEmail.Length == 0)
                {
                    await orgScope.Await(DialogService.ShowAsync("Email Required", "Enter a user and delegate email address.")); return;
                }

                try
                {
                    // Any exception here, such as a demo role that may not write, ends in the demo
                    // error dialog below.
                    DemoModeRuntime.EnsureOrganizationWriteAllowed();
                    var demoAction = add ? "Add Gmail Delegate" : "Remove Gmail Delegate";
                    if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync(demoAction, OrganizationName, demoUser, add ? $"Simulates granting {demoDelegateEmail} delegated access." : $"Simulates removing {demoDelegateEmail}'s delegated access.", add ? "Add Delegate" : "Remove Delegate", "Demo Mode — no Gmail API or GAM command will be executed.")))
                    {
                        return;
                    }

                    var demoState = DemoModeRuntime.Current;
                    // Creates the simulated list the first time a mailbox is written to.
                    if (!demoState.GmailDelegates.TryGetValue(demoUser, out var simulatedDelegates))
                    {
                        simulatedDelegates = [];
                        demoState.GmailDelegates[demoUser] = simulatedDelegates;
                    }

                    if (add)
                    {
                        // A case-insensitive duplicate is ignored; new simulated delegates are
                        // stored as "accepted".
                        if (!simulatedDelegates.Any(item => item.Email.Equals(demoDelegateEmail, StringComparison.OrdinalIgnoreCase)))
                        {
                            simulatedDelegates.Add(new GmailDelegate(demoDelegateEmail, "accepted"));
                        }
                        DelegateEmail = string.Empty;
                        IsAddDelegateEditorVisible = false;
                    }
                    else
                    {
                        // Removes every case-insensitive match for the address.
                        simulatedDelegates.RemoveAll(item => item.Email.Equals(demoDelegateEmail, StringComparison.OrdinalIgnoreCase));
                        SelectedDelegate = null;
                    }

                    // Inserted at index 0, so demo history lists the newest event first; the event
                    // id uses 8 uppercase hex characters from a new GUID.
                    demoState.History.Insert(0, new Models.History.AdministrativeHistoryRecord
                    {
                        EventId = $"DEMO-HIST-{Guid.NewGuid().ToString("N")[..8].ToUpperInvariant()}",
                        Timestamp = DateTimeOffset.Now, Organization = OrganizationName,
                        ActorDisplayName = $"Demo {DemoModeRuntime.Role}", ActorEmail = "demo.admin@demo.invalid",
                        Action = add ? "Gmail delegate added" : "Gmail delegate removed",
                        Target = demoUser, SecondaryTarget = demoDelegateEmail,
                        Summary = $"{demoDelegateEmail} was {(add ? "added" : "removed")} (simulated).",
                        Connector = "Gmail", Success = true
                    });
                    TechnicalDetails = "Demo Mode — simulated successfully; no connector call occurred.";
                    NotificationService.ShowSuccess(demoAction, $"{demoDelegateEmail} was {(add ? "added" : "removed")} (simulated).");
                    // Reloads so the list reflects the simulated change.
                    await orgScope.Await(ExecuteReadAsync());
                }
                catch (Exception exception) when (exception is not StaleOrganizationViewException) { await orgScope.Await(DialogService.ShowAsync("Gmail Delegation Demo", exception.Message)); }
                return;
            }

            var organization = _context.Current.ActiveOrganization;
            if (!Validate(organization, false)) return;
            var userEmail = ResolveUserEmail();
            var delegateEmail = (add ? ResolveDelegateEmail() : selectedDelegateEmail)?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(delegateEmail))
            {
                await orgScope.Await(DialogService.ShowAsync(add ? "Delegate Required" : "Select a Delegate", add ? "Enter the delegate email address." : "Select a delegate in the results before removing it.")); return;
            }
            // Lifecycle values are captured before the dialog, so the policy saved later matches
            // the review interval and expiry shown in the confirmation.
            var lifecycleDraft = CaptureLifecycle(userEmail, delegateEmail);
            // For a removal, takes the delegate's current policy from the loaded list; if there is
            // none, the server is not updated after the removal.
            var removedPolicyDraft = Delegates.FirstOrDefault(d=>d.Email.Equals(delegateEmail,StringComparison.OrdinalIgnoreCase))?.Governance;
            // The 1 to 365 day rule applies only when adding; a removal ignores the review
            // interval.
            if(add && (DelegateReviewFrequencyDays<1 || DelegateReviewFrequencyDays>365)) { await DialogService.ShowAsync("Review frequency required","Choose a review interval between 1 and 365 days."); return; }
            var action = add ? "Add Gmail Delegate" : "Remove Gmail Delegate";
            // The Google API connector gets a REST-style preview, for example "DELETE Gmail API
            // users/u/settings/delegates/d"; other connectors ask the delegation service for
            // theirs.
            var preview = organization!.ConnectorType != WorkspaceAdminTools.Core.Connectors.ConnectorType.GoogleApi
                ? (add ? _delegation.GetAddPreview(userEmail, delegateEmail) : _delegation.GetRemovePreview(userEmail, delegateEmail))
                : $"{(add ? "POST" : "DELETE")} Gmail API users/{userEmail}/settings/delegates/{(add ? "" : delegateEmail)}";

            if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync(action, organization.DisplayName, userEmail, add ? $"Grants {delegateEmail} delegated Gmail access to this mailbox. Review every {lifecycleDraft.ReviewFrequencyDays} days. Expiry: {lifecycleDraft.ExpiresUtc?.ToLocalTime().ToString("g") ?? "None"}. Expiry flags access for admin review and removal." : $"Removes {delegateEmail}'s delegated Gmail access from this mailbox.", add ? "Add Delegate" : "Remove Delegate", $"Connector: {organization.ConnectorDisplayName}. Operation preview: {preview}"))) return;

            try
            {
                IsBusy = true;
                AdministrativeOperationResult result;
                if (add)
                    result = await orgScope.Await(_delegation.AddDelegateAsync(organization, userEmail, delegateEmail));
                else
                    result = await orgScope.Await(_delegation.RemoveDelegateAsync(organization, userEmail, delegateEmail));

                TechnicalDetails = FormatDetails(result);
                // On failure the command stops before any policy is saved or the form is cleared.
                if (!result.Success) { await orgScope.Await(ShowFailureAsync($"Could not {(add ? "add" : "remove")} delegate.", result)); return; }
                string? policyWarning = null;
                // The Gmail grant has already happened, so a failed policy save is kept as a
                // warning and not treated as a failed add.
                if(add && _delegationGovernanceClient is not null) try { await orgScope.Await(_delegationGovernanceClient.SaveDelegationPolicyAsync(LifecycleOrg(),lifecycleDraft)); } catch(Exception warning) when(warning is not StaleOrganizationViewException) { policyWarning = $"Gmail delegation was granted, but expiry and review tracking could not be saved: {warning.Message}"; }
                // After removal the existing policy is saved with state "Removed"; a failure is
                // only reported in the lifecycle status.
                if(!add && _delegationGovernanceClient is not null && removedPolicyDraft is not null) { var removed=removedPolicyDraft; try { await orgScope.Await(_delegationGovernanceClient.SaveDelegationPolicyAsync(LifecycleOrg(),removed,"Removed")); } catch(Exception removalWarning) when(removalWarning is not StaleOrganizationViewException) { DelegationLifecycleStatus=$"Gmail access was removed, but server tracking could not be updated: {removalWarning.Message}"; } }
                NotificationService.ShowSuccess(action, $"{delegateEmail} was {(add ? "added to" : "removed from")} {userEmail}.");
                if (add) { DelegateEmail = ""; IsAddDelegateEditorVisible = false; } else { SelectedDelegate = null; }
                // The reload rewrites the lifecycle status, so the policy warning is applied
                // afterwards to stay visible.
                await orgScope.Await(ExecuteReadAsync());
                if(policyWarning is not null) { DelegationLifecycleStatus=policyWarning; await orgScope.Await(DialogService.ShowAsync("Delegation granted — tracking needs attention",policyWarning)); }
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException) { await orgScope.Await(DialogService.ShowAsync($"{action} Failed", exception.Message)); }
            finally { if (orgScope.IsCurrent) IsBusy = false; }
        }
        catch (StaleOrganizationViewException) { return; }
    }

    /// <summary>
    /// Checks that an organization exists and the feature is supported, then that the user resolves
    /// to an address. With needsDelegate false only the user is checked. Each failure shows a
    /// dialog without waiting and returns false.
    /// </summary>
    private bool Validate(OrganizationProfile? organization, bool needsDelegate)
    {
        if (organization is null || !IsSupported)
        {
            _ = DialogService.ShowAsync("Delegation Unavailable", AvailabilityMessage);
            return false;
        }

        var user = ResolveUserEmail();
        var delegateUser = ResolveDelegateEmail();
        if (string.IsNullOrWhiteSpace(user) || needsDelegate && string.IsNullOrWhiteSpace(delegateUser))
        {
            _ = DialogService.ShowAsync("Email Required", needsDelegate ? "Enter both a user and delegate email address." : "Enter a user email address.");
            return false;
        }
        // Display names that did not resolve to a single directory user fail here.
        if (!LooksLikeEmailAddress(user))
        {
            _ = DialogService.ShowAsync("Valid User Required", "Choose a user from the list, or enter the full email address for a user in the selected organization.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Multi-line text for the technical details panel: connector method, command, exit code,
    /// stdout and stderr.
    /// </summary>
    private static string FormatDetails(AdministrativeOperationResult result) => $"Connector: {result.ConnectorMethod}\nCommand: {result.CommandPreview}\nExit code: {result.ExitCode}\n\nstdout:\n{result.StandardOutput}\n\nstderr:\n{result.StandardError}";

    /// <summary>
    /// Shows stderr when there is any, otherwise a fixed fallback sentence.
    /// </summary>
    private static Task ShowFailureAsync(string message, AdministrativeOperationResult result) =>
        DialogService.ShowAsync("Gmail Delegation Failed", $"{message}\n\n{(string.IsNullOrWhiteSpace(result.StandardError) ? "GAM did not return additional details." : result.StandardError.Trim())}");

    /// <summary>
    /// Loads without a success notification, so derived pages can call it automatically.
    /// </summary>
    protected Task AutoLoadVacationSettingsAsync() => ExecuteVacationReadAsync(false);

    /// <summary>
    /// Clears the editor to blank values with null dates, so no stale settings from another mailbox
    /// stay shown.
    /// </summary>
    protected void ResetVacationEditor()
    {
        AutoReplyEnabled = false;
        StartDate = null;
        EndDate = null;
        VacationSubject = string.Empty;
        VacationMessage = string.Empty;
        ContactsOnly = false;
        DomainOnly = false;
        VacationTechnicalDetails = string.Empty;
        VacationLoadStatus = "Select a user to load current settings.";
    }

    /// <summary>
    /// Loads auto-reply settings into the editor, from the simulated map in demo mode or from the
    /// vacation service otherwise; the flag controls the success notification.
    /// </summary>
    private async Task ExecuteVacationReadAsync(bool showSuccessNotification)
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (DemoIsolationGate.IsActive) DemoWorkspaceFeatureState.EnsureRuntime();
            if (DemoModeRuntime.IsActive)
            {
                var demoUser = ResolveUserEmail();
                if (demoUser.Length == 0) { await orgScope.Await(DialogService.ShowAsync("Email Required", "Enter a user email address.")); return; }
                try
                {
                    IsBusy = true;
                    VacationLoadStatus = "Loading simulated settings…";
                    // A mailbox with no simulated settings gets a cleared editor instead of
                    // keeping the previous mailbox's values.
                    if (DemoModeRuntime.Current.VacationSettings.TryGetValue(demoUser, out var s))
                    {
                        AutoReplyEnabled = s.Enabled; StartDate = s.StartDate; EndDate = s.EndDate; VacationSubject = s.Subject; VacationMessage = s.Message; ContactsOnly = s.ContactsOnly; DomainOnly = s.DomainOnly;
                    }
                    else ResetVacationEditor();
                    VacationTechnicalDetails = "Demo Mode — no Gmail API or GAM command was executed.";
                    VacationLoadStatus = AutoReplyEnabled ? "Current demo status: Enabled" : "Current demo status: Disabled";
                    if (showSuccessNotification) NotificationService.ShowSuccess("Vacation settings loaded", $"Loaded simulated settings for {demoUser}.");
                }
                finally { if (orgScope.IsCurrent) IsBusy = false; }
                return;
            }

            var organization = _context.Current.ActiveOrganization;
            if (!Validate(organization, false)) return;
            try
            {
                var user = ResolveUserEmail();
                // Same write-back and scope restart as in the delegate read, because the write can
                // bump the mailbox version.
                UserEmail = user;
                orgScope = BeginOrganizationViewOperation();
                IsBusy = true;
                VacationLoadStatus = "Loading current auto-reply settings…";
                var (settings, response) = await orgScope.Await(_vacation.GetAsync(organization!, user));
                VacationTechnicalDetails = FormatDetails(response);
                // On failure the editor keeps its previous contents and only the status and dialog
                // change.
                if (!response.Success)
                {
                    VacationLoadStatus = "Current settings could not be loaded.";
                    await orgScope.Await(ShowVacationFailureAsync("Could not view vacation settings.", response));
                    return;
                }

                AutoReplyEnabled = settings.Enabled;
                StartDate = settings.StartDate;
                EndDate = settings.EndDate;
                VacationSubject = settings.Subject;
                VacationMessage = settings.Message;
                ContactsOnly = settings.ContactsOnly;
                DomainOnly = settings.DomainOnly;
                VacationLoadStatus = AutoReplyEnabled ? "Current status: Enabled" : "Current status: Disabled";
                if (showSuccessNotification)
                    NotificationService.ShowSuccess("Vacation settings loaded", $"Loaded current settings for {user}.");
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                VacationLoadStatus = "Current settings could not be loaded.";
                await orgScope.Await(DialogService.ShowAsync("Could not View Vacation Settings", exception.Message));
            }
            finally { if (orgScope.IsCurrent) IsBusy = false; }
        }
        catch (StaleOrganizationViewException) { return; }
    }

    /// <summary>
    /// Applies the editor's settings or turns the responder off, after the vacation permission
    /// check and a confirmation, then reloads the settings.
    /// </summary>
    private async Task ExecuteVacationChangeAsync(bool disable)
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (!await orgScope.Await(ViewModelBase.RequireTaskPermissionAsync(OrganizationPermission.GmailVacationChange, "Gmail vacation responders"))) return;
            if (DemoIsolationGate.IsActive) DemoWorkspaceFeatureState.EnsureRuntime();
            if (DemoModeRuntime.IsActive)
            {
                var demoUser = ResolveUserEmail();
                if (demoUser.Length == 0) { await orgScope.Await(DialogService.ShowAsync("Email Required", "Enter a user email address.")); return; }
                try
                {
                    DemoModeRuntime.EnsureOrganizationWriteAllowed();
                    var demoAction = disable ? "Disable Auto Reply" : "Apply Auto Reply";
                    if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync(demoAction, OrganizationName, demoUser, disable ? "Simulates disabling the vacation responder." : "Simulates applying the configured vacation responder.", disable ? "Disable" : "Apply", "Demo Mode — no Gmail API or GAM command will be executed."))) return;
                    var state = DemoModeRuntime.Current;
                    // Replaces the whole simulated entry. Disabling stores Enabled as false
                    // whatever the checkbox says, but still keeps the dates and text.
                    state.VacationSettings[demoUser] = new Models.Admin.VacationResponderSettings
                    {
                        Enabled = !disable && AutoReplyEnabled,
                        StartDate = StartDate, EndDate = EndDate, Subject = VacationSubject, Message = VacationMessage,
                        ContactsOnly = ContactsOnly, DomainOnly = DomainOnly
                    };
                    state.History.Insert(0, new Models.History.AdministrativeHistoryRecord { EventId = $"DEMO-HIST-{Guid.NewGuid().ToString("N")[..8].ToUpperInvariant()}", Timestamp = DateTimeOffset.Now, Organization = OrganizationName, ActorDisplayName = $"Demo {DemoModeRuntime.Role}", ActorEmail = "demo.admin@demo.invalid", Action = demoAction, Target = demoUser, Summary = "Vacation responder updated (simulated).", Connector = "Gmail", Success = true });
                    VacationTechnicalDetails = "Demo Mode — simulated successfully; no connector call occurred.";
                    NotificationService.ShowSuccess(demoAction, $"{demoUser} updated (simulated).");
                    // Re-reading makes the editor show exactly what was stored.
                    await orgScope.Await(ExecuteVacationReadAsync(false));
                }
                catch (Exception exception) when (exception is not StaleOrganizationViewException) { await orgScope.Await(DialogService.ShowAsync("Vacation Responder Demo", exception.Message)); }
                return;
            }
            var organization = _context.Current.ActiveOrganization;
            if (!Validate(organization, false)) return;
            var action = disable ? "Disable Auto Reply" : "Apply Auto Reply";
            if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync(action, organization!.DisplayName, ResolveUserEmail(), disable ? "Disables the Gmail vacation auto-reply for this mailbox." : $"Applies the configured Gmail vacation auto-reply. Enabled: {(AutoReplyEnabled ? "Yes" : "No")}. Subject: {VacationSubject}.", disable ? "Disable" : "Apply"))) return;

            try
            {
                IsBusy = true;
                // Apply sends every editor field, including Enabled; disable sends only the
                // organization and the mailbox.
                var result = disable
                    ? await orgScope.Await(_vacation.DisableAsync(organization!, ResolveUserEmail()))
                    : await orgScope.Await(_vacation.ApplyAsync(organization!, ResolveUserEmail(), new()
                    {
                        Enabled = AutoReplyEnabled, StartDate = StartDate, EndDate = EndDate,
                        Subject = VacationSubject, Message = VacationMessage, ContactsOnly = ContactsOnly, DomainOnly = DomainOnly
                    }));

                VacationTechnicalDetails = FormatDetails(result);
                if (!result.Success) { await orgScope.Await(ShowVacationFailureAsync($"Could not {action.ToLowerInvariant()}.", result)); return; }
                NotificationService.ShowSuccess(action, $"Vacation responder settings were updated for {ResolveUserEmail()}.");
                // Reloads so the editor and status show the server's state after the change.
                await orgScope.Await(ExecuteVacationReadAsync(false));
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException) { await orgScope.Await(DialogService.ShowAsync($"{action} Failed", exception.Message)); }
            finally { if (orgScope.IsCurrent) IsBusy = false; }
        }
        catch (StaleOrganizationViewException) { return; }
    }

    private static Task ShowVacationFailureAsync(string message, AdministrativeOperationResult result) =>
        DialogService.ShowAsync("Vacation Responder Failed", $"{message}\n\n{(string.IsNullOrWhiteSpace(result.StandardError) ? "GAM did not return additional details." : result.StandardError.Trim())}");
    /// <summary>
    /// Enables the server-backed expiry and review features; until it is called, lifecycle methods
    /// return early.
    /// </summary>
    public void ConfigureDelegationGovernance(WorkspaceAuditApiClient client)=>_delegationGovernanceClient=client;

    /// <summary>
    /// The fields below form the lifecycle editor bound to the selected delegate;
    /// LoadDelegateLifecycleEditor fills them and CaptureLifecycle reads them back.
    /// </summary>
    [ObservableProperty] private string mailboxAccountType="Unclassified";
    [ObservableProperty] private DateTimeOffset? delegateExpiry;
    [ObservableProperty] private int delegateReviewFrequencyDays=90;
    [ObservableProperty] private string delegatePurpose="";
    [ObservableProperty] private string delegateReviewNotes="";
    [ObservableProperty] private string delegateLastReviewNotes="";
    [ObservableProperty] private string delegationLifecycleStatus="Expiry and reviews are saved to the organization server. Expired access requires an administrator to remove it.";
    /// <summary>
    /// Copies the selected delegate's policy into the editor, converting expiry from UTC to local
    /// time. With no delegate or no policy it falls back to a 90-day review and no expiry, and the
    /// new review notes always start empty.
    /// </summary>
    private void LoadDelegateLifecycleEditor(GmailDelegate? value) { DelegateReviewNotes=""; DelegateLastReviewNotes=value?.Governance?.LastReviewNotes??""; DelegateExpiry=value?.Governance?.ExpiresUtc?.ToLocalTime(); DelegateReviewFrequencyDays=value?.Governance?.ReviewFrequencyDays??90; DelegatePurpose=value?.Governance?.Purpose??""; }
    /// <summary>
    /// Maps the active organization to its cloud id. It throws InvalidOperationException with a
    /// readable message when there is no organization or no mapping, and callers show that message
    /// in the lifecycle status.
    /// </summary>
    private string LifecycleOrg()=> _context.ResolveCloudOrganizationId(_context.Current.ActiveOrganization??throw new InvalidOperationException("Select an organization."))??throw new InvalidOperationException("Organization cloud mapping is unavailable.");
    /// <summary>
    /// The reverse of LoadDelegateLifecycleEditor: expiry is converted to UTC and the purpose and
    /// notes are trimmed.
    /// </summary>
    private WorkspaceAdminTools.Services.Cloud.CloudDelegationPolicy CaptureLifecycle(string mailbox,string target)=>new(){MailboxEmail=mailbox,DelegateEmail=target,ExpiresUtc=DelegateExpiry?.ToUniversalTime(),ReviewFrequencyDays=DelegateReviewFrequencyDays,Purpose=DelegatePurpose.Trim(),ReviewNotes=DelegateReviewNotes.Trim()};
    /// <summary>
    /// Attaches server policies and account types to the loaded delegates. With change permission,
    /// it first registers every listed delegate that has no active policy as existing access with a
    /// 90-day review, then refetches the policies.
    /// </summary>
    private async Task RefreshDelegationLifecycleAsync(string mailbox)
    {
        if(_delegationGovernanceClient is null) return;
        var operation=BeginOrganizationViewOperation();
        try
        {
            var orgId=LifecycleOrg();
            var policies=await operation.Await(_delegationGovernanceClient.GetDelegationPoliciesAsync(orgId,mailbox));
            if(OrganizationPermissionService.HasActivePermission(OrganizationPermission.GmailDelegationChange))
            {
                var changed=false;
                // Iterates over a copy of the list because items are awaited one by one and the
                // collection may change meanwhile.
                foreach(var item in Delegates.ToArray()) if(!policies.Any(p=>p.DelegateEmail.Equals(item.Email,StringComparison.OrdinalIgnoreCase)&&p.State!="Removed"))
                    {await operation.Await(_delegationGovernanceClient.SaveDelegationPolicyAsync(orgId,new(){MailboxEmail=mailbox,DelegateEmail=item.Email,ExistingAccess=true,ReviewFrequencyDays=90}));changed=true;}
                if(changed) policies=await operation.Await(_delegationGovernanceClient.GetDelegationPoliciesAsync(orgId,mailbox));
            }
            IReadOnlyList<WorkspaceAdminTools.Services.Cloud.CloudGenericIdGovernance>? generic=null;
            IReadOnlyList<WorkspaceAdminTools.Services.Cloud.CloudFreelancerGovernance>? freelancers=null;
            // If either list fails to load, classification falls back to "Unclassified" for anyone
            // not found in a list that did load; staleness is still rethrown.
            try { generic=await operation.Await(_delegationGovernanceClient.GetGenericIdsAsync(orgId));freelancers=await operation.Await(_delegationGovernanceClient.GetFreelancersAsync(orgId)); }catch(StaleOrganizationViewException){throw;}catch(Exception){}
            // Checked in order: generic list, then freelancer list, then "Unclassified" if either
            // list is missing or the email is not in the directory, otherwise "Employee". Example:
            // a directory user in neither loaded list is classified "Employee".
            string ClassifyAccount(string email)=> generic?.Any(x=>x.Email.Equals(email,StringComparison.OrdinalIgnoreCase))==true?"Generic ID":freelancers?.Any(x=>x.Email.Equals(email,StringComparison.OrdinalIgnoreCase))==true?"Freelancer":generic is null||freelancers is null||!_directoryUsers.Any(u=>u.Email.Equals(email,StringComparison.OrdinalIgnoreCase))?"Unclassified":"Employee";
            MailboxAccountType=ClassifyAccount(mailbox);
            // Each entry is replaced by a copy carrying its active policy and account type, so
            // earlier references such as SelectedDelegate point to the old objects.
            for(var index=0;index<Delegates.Count;index++) { var item=Delegates[index]; var policy=policies.FirstOrDefault(p=>p.DelegateEmail.Equals(item.Email,StringComparison.OrdinalIgnoreCase)&&p.State!="Removed"); Delegates[index]=item with {Governance=policy,AccountType=ClassifyAccount(item.Email)}; }
            // Counts active policies whose lifecycle status is not "Active", formatted with group
            // separators, for example 1,204.
            DelegationLifecycleStatus=$"{policies.Count(p=>p.State!="Removed"&&p.LifecycleStatus!="Active"):N0} delegation(s) need review or removal for this mailbox.";
        }
        catch(StaleOrganizationViewException){}catch(Exception exception){ if(operation.IsCurrent) DelegationLifecycleStatus=$"Delegates loaded. Server expiry/review information could not be loaded: {exception.Message}"; }
    }
    /// <summary>
    /// Scans every cached directory mailbox and registers each delegate that has no active policy,
    /// for review with a 90-day frequency. Gmail access is only read, never changed. A failure on
    /// one mailbox is counted and skipped, while staleness aborts the whole scan.
    /// </summary>
    [RelayCommand] private async Task FindExistingDelegationReviews()
    {
        // Returns silently while another operation runs or when no governance client is
        // configured.
        if(IsBusy||_delegationGovernanceClient is null) return;
        if(!await ViewModelBase.RequireTaskPermissionAsync(OrganizationPermission.GmailDelegationChange,"Register existing delegation reviews")) return;
        var operation=BeginOrganizationViewOperation();
        var org=_context.Current.ActiveOrganization; if(org is null) return;
        // Works on a copy of the directory, so a reload during the scan does not change what is
        // iterated; an empty directory gives an instruction instead.
        var users=_directoryUsers.ToArray(); if(users.Length==0) { DelegationLifecycleStatus="Wait for the organization directory to load, then try again."; return; }
        IsBusy=true; var discovered=0;var failed=0;var checkedMailboxes=0;
        try
        {
            // Requests policies with no mailbox filter and keys the active ones as
            // "mailbox\ndelegate" in lowercase, so lookups ignore case.
            var orgId=LifecycleOrg(); var existing=await operation.Await(_delegationGovernanceClient.GetDelegationPoliciesAsync(orgId,null));
            var keys=existing.Where(p=>p.State!="Removed").Select(p=>$"{p.MailboxEmail.ToLowerInvariant()}\n{p.DelegateEmail.ToLowerInvariant()}").ToHashSet();
            foreach(var user in users)
            {
                // Checked once per mailbox, so a context change stops the scan between mailboxes;
                // progress reads like "3 of 120 mailboxes".
                operation.ThrowIfStale(); DelegationLifecycleStatus=$"Finding existing access: {++checkedMailboxes:N0} of {users.Length:N0} mailboxes…";
                try
                {
                    var (foundDelegates, response)=await operation.Await(_delegation.GetDelegatesAsync(org,user.Email));
                    if(!response.Success) { failed++; continue; }
                    foreach(var delegateItem in foundDelegates)
                    {
                        // Adding the key right after saving stops the same pair from being
                        // registered twice in this scan.
                        var key=$"{user.Email.ToLowerInvariant()}\n{delegateItem.Email.ToLowerInvariant()}"; if(keys.Contains(key)) continue;
                        await operation.Await(_delegationGovernanceClient.SaveDelegationPolicyAsync(orgId,new(){MailboxEmail=user.Email,DelegateEmail=delegateItem.Email,ExistingAccess=true,ReviewFrequencyDays=90}));
                        keys.Add(key);discovered++;
                    }
                }
                catch(StaleOrganizationViewException){throw;}catch(Exception){failed++;}
            }
            // Refreshes the currently shown mailbox so newly registered policies appear in its
            // list.
            if(!string.IsNullOrWhiteSpace(ResolveUserEmail())) await operation.Await(RefreshDelegationLifecycleAsync(ResolveUserEmail()));
            DelegationLifecycleStatus=$"{discovered:N0} existing access record(s) registered for review by January 10, 2027. {failed:N0} mailbox(es) could not be fully checked. Gmail access was unchanged.";
        }
        catch(StaleOrganizationViewException){return;}catch(Exception exception) { if(operation.IsCurrent) DelegationLifecycleStatus=$"Existing-access discovery stopped: {exception.Message}"; }
        finally { if(operation.IsCurrent) IsBusy=false; }
    }
    /// <summary>
    /// Both commands share one updater; "Review" also records a review after saving the policy.
    /// </summary>
    [RelayCommand] private async Task SaveDelegateLifecycle() => await UpdateDelegateLifecycleAsync("Save");
    [RelayCommand] private async Task MarkDelegateReviewed() => await UpdateDelegateLifecycleAsync("Review");
    /// <summary>
    /// Saves the editor's policy for the selected delegate, marking it as existing access when it
    /// had no policy yet. It refreshes lifecycle data and selects the same delegate again by email,
    /// because the refresh replaced the list items.
    /// </summary>
    private async Task UpdateDelegateLifecycleAsync(string action)
    {
        var selected=SelectedDelegate; if(selected is null||IsBusy) return;
        if(_delegationGovernanceClient is null) { DelegationLifecycleStatus="Sign in to configure server-backed expiry and reviews."; return; }
        if(!await ViewModelBase.RequireTaskPermissionAsync(OrganizationPermission.GmailDelegationChange,"Delegate lifecycle")) return;
        var operation=BeginOrganizationViewOperation(); var mailbox=ResolveUserEmail(); var policy=CaptureLifecycle(mailbox,selected.Email);
        policy.ExistingAccess=selected.Governance is null;
        // Marking access reviewed requires notes; this and the range check return before IsBusy is
        // set, so nothing is left locked.
        if(action=="Review"&&string.IsNullOrWhiteSpace(policy.ReviewNotes)) { DelegationLifecycleStatus="Add review notes before marking access reviewed."; return; }
        if(DelegateReviewFrequencyDays<1||DelegateReviewFrequencyDays>365) { DelegationLifecycleStatus="Review frequency must be between 1 and 365 days."; return; }
        IsBusy=true;
        try
        {
            await operation.Await(_delegationGovernanceClient.SaveDelegationPolicyAsync(LifecycleOrg(),policy));
            // The review is a second save with action "Review", made after the policy itself has
            // been stored.
            if(action=="Review") await operation.Await(_delegationGovernanceClient.SaveDelegationPolicyAsync(LifecycleOrg(),policy,"Review"));
            await operation.Await(RefreshDelegationLifecycleAsync(mailbox)); SelectedDelegate=Delegates.FirstOrDefault(x=>x.Email.Equals(selected.Email,StringComparison.OrdinalIgnoreCase));
            DelegationLifecycleStatus=action=="Review" ? "Access reviewed. The next review date has been updated. Expiry is unchanged unless you edited it." : "Expiry and review policy saved to the organization server.";
        }
        catch(StaleOrganizationViewException){return;} catch(Exception exception) { if(operation.IsCurrent) DelegationLifecycleStatus=$"Policy was not saved: {exception.Message}"; }
        finally { if(operation.IsCurrent) IsBusy=false; }
    }
    /// <summary>
    /// Opts this page into the base class's organization scoping, which calls the two reset
    /// overrides below.
    /// </summary>
    protected override bool UsesOrganizationScope => true;

    /// <summary>
    /// Restores every bound field to its starting value and clears all cached lists. Vacation dates
    /// go back to today and tomorrow rather than the nulls that ResetVacationEditor sets.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        _directoryUsers?.Clear(); UserSuggestions?.Clear(); DelegateSuggestions?.Clear(); Delegates?.Clear();
        OrganizationName = "No organization selected"; UserEmail = string.Empty; DelegateEmail = string.Empty;
        DelegateReviewNotes=""; DelegateLastReviewNotes=""; MailboxAccountType="Unclassified"; DelegateExpiry=null; DelegateReviewFrequencyDays=90; DelegatePurpose=""; DelegationLifecycleStatus="Select a mailbox to load delegate reviews.";
        SelectedDelegate = null; IsAddDelegateEditorVisible = false;
        AvailabilityMessage = "Select a GAM organization."; TechnicalDetails = string.Empty;
        IsSupported = false; ShowOrganizationDetailsLink = true;
        AvailabilityBackground = "#EFF6FF"; AvailabilityBorder = "#B5D3F5"; AvailabilityForeground = "#243044";
        IsBusy = false;
        AutoReplyEnabled = false;
        StartDate = DateTimeOffset.Now.Date;
        EndDate = DateTimeOffset.Now.Date.AddDays(1);
        VacationSubject = string.Empty;
        VacationMessage = string.Empty;
        ContactsOnly = false;
        DomainOnly = false;
        VacationTechnicalDetails = string.Empty;
        VacationLoadStatus = "Select a user to load current settings.";
    }

    /// <summary>
    /// Clears the page's own busy flag together with the base busy state.
    /// </summary>
    protected override void ResetOrganizationBusyState()
    {
        base.ResetOrganizationBusyState();
        IsBusy = false;
    }

    /// <summary>
    /// A new mailbox invalidates pending work on the old one through the version bump, empties the
    /// delegate list and busy state, queues suggestion filtering, and then notifies derived pages.
    /// </summary>
    partial void OnUserEmailChanged(string value) { _mailboxSelectionVersion++; IsBusy = false; SelectedDelegate = null; Delegates.Clear(); QueueSuggestionFilter(value, UserSuggestions, () => UserEmail); OnUserChanged(value); }
    partial void OnDelegateEmailChanged(string value) => QueueSuggestionFilter(value, DelegateSuggestions, () => DelegateEmail);
    /// <summary>
    /// Keeps the remove command's enabled state and the lifecycle editor in sync with the
    /// selection.
    /// </summary>
    partial void OnSelectedDelegateChanged(GmailDelegate? value) { OnPropertyChanged(nameof(CanRemoveSelectedDelegate)); LoadDelegateLifecycleEditor(value); }
    /// <summary>
    /// Both computed command flags depend on IsSupported and IsBusy, so each of them is notified
    /// when either property changes.
    /// </summary>
    partial void OnIsSupportedChanged(bool value) { OnPropertyChanged(nameof(CanStartAddDelegate)); OnPropertyChanged(nameof(CanRemoveSelectedDelegate)); }
    partial void OnIsBusyChanged(bool value) { OnPropertyChanged(nameof(CanStartAddDelegate)); OnPropertyChanged(nameof(CanRemoveSelectedDelegate)); }
}
