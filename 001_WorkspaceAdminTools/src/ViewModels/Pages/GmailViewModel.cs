/*
 * View model for a page that lists, adds and removes Gmail delegates and reads or changes the
 * vacation auto-reply for one user in the active organization. Each organization context change
 * resets every editor field, works out whether the feature can be used, and then loads directory
 * users in the background to fill two suggestion lists; a version counter throws away loads that
 * finish after a newer context. Typed user and delegate text is turned into an email address
 * through the suggestion format, an angle-bracket address, or a single directory match. When demo
 * isolation is active, each command changes in-memory demo state and history instead of calling
 * the services. Otherwise it validates, asks for confirmation, calls the service, shows the raw
 * result details and then reloads the data.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public partial class GmailViewModel : ViewModelBase
{
    /// <summary>
    /// Shared context; the constructor subscribes to its ContextChanged event, so this page follows
    /// organization switches made anywhere.
    /// </summary>
    private readonly OrganizationContextService _context = OrganizationContextService.Instance;
    private readonly IDelegationService _delegation = new DelegationService();
    /// <summary>
    /// Used only to fetch directory users for the suggestion lists and name resolution.
    /// </summary>
    private readonly IUserAdminService _users = new UserAdminService(null, null);
    private readonly IVacationResponderService _vacation = new VacationResponderService();
    /// <summary>
    /// Directory users for the current context, holding only entries with a non-blank email.
    /// Cleared at the start of every context application and used by the suggestion filter,
    /// suggestion-echo detection and ResolveUserEmail.
    /// </summary>
    private readonly List<Core.Models.DirectoryUser> _directoryUsers = [];
    private readonly FeatureAvailabilityService _availability = new();
    /// <summary>
    /// Incremented at the start of each ApplyContextAsync call. After its await, a call compares
    /// its captured value with this field and stops if a newer context has been applied since.
    /// </summary>
    private int _contextVersion;

    /// <summary>
    /// Navigation callbacks set by the host; when one is null, the matching command does nothing.
    /// </summary>
    public Action? BackAction { get; set; }
    public Action? OrganizationsAction { get; set; }
    /// <summary>
    /// Rebuilt by FilterSuggestions with at most 100 entries, each either "Display Name | email" or
    /// a bare email.
    /// </summary>
    public ObservableCollection<string> UserSuggestions { get; } = [];
    public ObservableCollection<string> DelegateSuggestions { get; } = [];
    /// <summary>
    /// Cleared whenever UserEmail changes, so rows loaded for one user never stay on screen under
    /// another.
    /// </summary>
    public ObservableCollection<GmailDelegate> Delegates { get; } = [];
    [ObservableProperty] private string _organizationName = "No organization selected";
    [ObservableProperty] private string _userEmail = "";
    [ObservableProperty] private string _delegateEmail = "";
    [ObservableProperty] private GmailDelegate? _selectedDelegate;
    [ObservableProperty] private bool _isAddDelegateEditorVisible;
    /// <summary>
    /// Gates the two Can* properties and the first check in Validate; set per context from the
    /// delegation check and the availability service.
    /// </summary>
    [ObservableProperty] private bool _isSupported;
    [ObservableProperty] private string _availabilityMessage = "Select a GAM organization.";
    [ObservableProperty]
    private string _technicalDetails = "";

    /// <summary>
    /// The three banner colour strings below are hex values that ApplyContextAsync replaces for
    /// demo, error and service-provided states.
    /// </summary>
    [ObservableProperty] private bool _showOrganizationDetailsLink = true;
    [ObservableProperty] private string _availabilityBackground = "#EFF6FF";
    [ObservableProperty] private string _availabilityBorder = "#B5D3F5";
    [ObservableProperty] private string _availabilityForeground = "#243044";

    /// <summary>
    /// Virtual so a derived page can reuse this flow; these values are passed to the availability
    /// lookup and to the directory user fetch.
    /// </summary>
    protected virtual string DiagnosticKey => "gmail-delegation";
    protected virtual string FeatureName => "Gmail delegation";
    protected virtual Services.Authorization.OrganizationPermission UserSuggestionPermission => Services.Authorization.OrganizationPermission.GmailDelegationView;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _autoReplyEnabled;
    [ObservableProperty] private DateTimeOffset? _startDate = DateTimeOffset.Now.Date == DateTime.Today ? new DateTimeOffset(DateTime.Today) : new DateTimeOffset(DateTime.Today);
    /// <summary>
    /// These initial dates last only until the constructor's first ApplyContextAsync, which calls
    /// ResetVacationEditor before its first await and sets both dates to null.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? _endDate = new DateTimeOffset(DateTime.Today.AddDays(1));
    [ObservableProperty] private string _vacationSubject = "";
    [ObservableProperty] private string _vacationMessage = "";
    [ObservableProperty] private bool _contactsOnly;
    [ObservableProperty] private bool _domainOnly;
    [ObservableProperty] private string _vacationTechnicalDetails = "";
    [ObservableProperty] private string _vacationLoadStatus = "Select a user to load current settings.";

    public GmailViewModel()
    {
        // The returned task is not awaited, so applications can overlap; _contextVersion keeps an
        // older one from adding users after a newer one starts.
        _context.ContextChanged += (_, e) => _ = ApplyContextAsync(e.Snapshot);
        // Applies the snapshot active at construction, so the page is filled without waiting for a
        // change event.
        _ = ApplyContextAsync(_context.Current);
    }

    /// <summary>
    /// Computed properties without backing fields; the partial change hooks below raise their
    /// notifications when IsSupported, IsBusy or SelectedDelegate changes.
    /// </summary>
    public bool CanStartAddDelegate => IsSupported && !IsBusy;
    public bool CanRemoveSelectedDelegate => IsSupported && !IsBusy && SelectedDelegate is not null;

    /// <summary>
    /// Extension hook for derived pages, called after the delegate list has been cleared and a
    /// suggestion filter has been queued for the new text.
    /// </summary>
    protected virtual void OnUserChanged(string value)
    {
    }

    partial void OnUserEmailChanged(string value)
    {
        // The list is cleared on every keystroke, so delegates shown always belong to the address
        // that was last read.
        SelectedDelegate = null;
        Delegates.Clear();
        QueueSuggestionFilter(value, UserSuggestions, () => UserEmail);
        OnUserChanged(value);
    }

    partial void OnDelegateEmailChanged(string value)
    {
        QueueSuggestionFilter(value, DelegateSuggestions, () => DelegateEmail);
    }

    partial void OnSelectedDelegateChanged(GmailDelegate? value) => OnPropertyChanged(nameof(CanRemoveSelectedDelegate));

    partial void OnIsSupportedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartAddDelegate));
        OnPropertyChanged(nameof(CanRemoveSelectedDelegate));
    }

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartAddDelegate));
        OnPropertyChanged(nameof(CanRemoveSelectedDelegate));
    }

    /// <summary>
    /// Both fields go through the same resolution, so a delegate can be picked from a suggestion or
    /// by display name just like the user.
    /// </summary>
    protected string ResolveUserEmail() => ResolveUserEmail(UserEmail);
    protected string ResolveDelegateEmail() => ResolveUserEmail(DelegateEmail);
    protected bool HasResolvedUserEmail => LooksLikeEmailAddress(ResolveUserEmail());

    protected string ResolveUserEmail(string value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
            return string.Empty;

        // Accept the formatted suggestions too: "Display Name | user@example.com".
        var separator = text.LastIndexOf('|');
        // The second test leaves text alone when '|' is its last character, for example "Ann |",
        // so the split never yields an empty string.
        if (separator >= 0 && separator + 1 < text.Length)
            text = text[(separator + 1)..].Trim();

        var match = System.Text.RegularExpressions.Regex.Match(text, @"<([^<>\s@]+@[^<>\s@]+\.[^<>\s@]+)>");
        if (match.Success)
            text = match.Groups[1].Value.Trim();

        // Anything already shaped like an address is returned without a directory check, so
        // addresses outside the loaded user list are accepted.
        if (LooksLikeEmailAddress(text))
            return text;

        // Compares case-insensitively with the display name, the primary email and every alias.
        var matches = _directoryUsers.Where(user =>
            user.DisplayName.Equals(text, StringComparison.OrdinalIgnoreCase) ||
            user.Email.Equals(text, StringComparison.OrdinalIgnoreCase) ||
            user.Aliases.Any(alias => alias.Equals(text, StringComparison.OrdinalIgnoreCase))).ToArray();

        // Only a unique match is replaced by its primary email. With two or no matches the trimmed
        // text comes back unchanged, and Validate then rejects it unless it is shaped like an
        // address.
        return matches.Length == 1 ? matches[0].Email : text;
    }

    protected static bool LooksLikeEmailAddress(string value)
        => System.Text.RegularExpressions.Regex.IsMatch(value.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    private async Task ApplyContextAsync(OrganizationContextSnapshot snapshot)
    {
        // Taken before any await; see _contextVersion.
        var version = ++_contextVersion;
        // The demo branch loads demo users synchronously and marks the feature usable without the
        // delegation or availability checks.
        if (Services.Demo.DemoIsolationGate.IsActive)
        {
            Services.Demo.DemoWorkspaceFeatureState.EnsureRuntime();
            var demoState = Services.Demo.DemoModeRuntime.Current;
            // The label depends only on whether the demo domain contains "demo2".
            OrganizationName = demoState.Domain.Contains("demo2", StringComparison.OrdinalIgnoreCase) ? "Demo 2" : "Demo Mode";
            Delegates.Clear(); SelectedDelegate = null; IsAddDelegateEditorVisible = false;
            _directoryUsers.Clear(); UserSuggestions.Clear(); DelegateSuggestions.Clear();
            UserEmail = ""; DelegateEmail = ""; ResetVacationEditor();
            foreach (var user in demoState.Users)
                if (!string.IsNullOrWhiteSpace(user.Email)) _directoryUsers.Add(user);
            FilterSuggestions(string.Empty, UserSuggestions); FilterSuggestions(string.Empty, DelegateSuggestions);
            IsSupported = true; ShowOrganizationDetailsLink = false;
            AvailabilityMessage = "Demo Mode — Gmail changes are simulated locally.";
            AvailabilityBackground = "#FFF3CD"; AvailabilityBorder = "#FFE08A"; AvailabilityForeground = "#6B4F00";
            // Returns before the directory fetch, so no version check is needed on this path.
            await Task.CompletedTask; return;
        }
        var organization = snapshot.ActiveOrganization;
        // Every field is reset before the branches below, so each outcome starts from an empty
        // page.
        OrganizationName = organization?.DisplayName ?? "No organization selected";
        Delegates.Clear();
        SelectedDelegate = null;
        IsAddDelegateEditorVisible = false;
        _directoryUsers.Clear();
        UserSuggestions.Clear();
        DelegateSuggestions.Clear();
        UserEmail = "";
        DelegateEmail = "";
        ResetVacationEditor();
        // With no organization, no users are loaded and the banner colours keep their previous
        // values; only the message changes.
        if (organization is null)
        {
            IsSupported = false; AvailabilityMessage = "Add or select an organization."; return;
        }

        // The delegation service is asked first. If it refuses, its reason is shown with error
        // colours; if it accepts, the availability service can still set IsSupported back to
        // false.
        IsSupported = _delegation.IsSupported(organization, out var reason);
        if (IsSupported)
        {
            var availability = _availability.Get(organization, DiagnosticKey, FeatureName, requiresGam: true);
            IsSupported = availability.CanUse;
            AvailabilityMessage = availability.Message;
            ShowOrganizationDetailsLink = availability.ShowOrganizationDetailsLink;
            AvailabilityBackground = availability.BannerBackground;
            AvailabilityBorder = availability.BannerBorder;
            AvailabilityForeground = availability.BannerForeground;
        }
        else
        {
            AvailabilityMessage = reason; ShowOrganizationDetailsLink = true;
            AvailabilityBackground = "#FEF3F2"; AvailabilityBorder = "#FDA29B"; AvailabilityForeground = "#B42318";
        }
        // Users are fetched even when the feature is unavailable, so the suggestion lists are
        // still filled.
        try
        {
            var directoryUsers = await _users.GetUsersAsync(organization, UserSuggestionPermission);
            // A newer context was applied during the await; its own call owns the lists now.
            if (version != _contextVersion)
                return;
            foreach (var user in directoryUsers)
            {
                if (!string.IsNullOrWhiteSpace(user.Email))
                    _directoryUsers.Add(user);
            }
            // An empty query fills both lists with the first 100 users in sorted order.
            FilterSuggestions(string.Empty, UserSuggestions);
            FilterSuggestions(string.Empty, DelegateSuggestions);
        }
        catch
        {
            // Failure only adds a hint to the banner; IsSupported is left as it was, so manual
            // entry still works.
            if (version == _contextVersion)
                AvailabilityMessage += " User suggestions could not be loaded; enter email addresses manually.";
        }
    }

    /// <summary>
    /// An empty or null query matches every user; otherwise it is a case-insensitive substring test
    /// on email, display name, first name and last name, so "ann" also matches "Joanne". Results
    /// are sorted by display name then email, formatted, de-duplicated ignoring case and capped at
    /// 100.
    /// </summary>
    private void FilterSuggestions(string query, ObservableCollection<string> target)
    {
        var search = query?.Trim() ?? string.Empty;
        var matches = _directoryUsers
            .Where(user => search.Length == 0 ||
                user.Email.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                user.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                user.FirstName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                user.LastName.Contains(search, StringComparison.OrdinalIgnoreCase))
            .OrderBy(user => user.DisplayName)
            .ThenBy(user => user.Email)
            .Select(FormatUserSuggestion)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(100)
            .ToArray();

        // Refilled in place so bound controls keep the same collection instance.
        target.Clear();
        foreach (var suggestion in matches)
            target.Add(suggestion);
    }

    private static string FormatUserSuggestion(Core.Models.DirectoryUser user)
    {
        var email = user.Email.Trim();
        var displayName = user.DisplayName.Trim();

        return !string.IsNullOrWhiteSpace(displayName) && !displayName.Equals(email, StringComparison.OrdinalIgnoreCase)
            ? $"{displayName} | {email}"
            : email;
    }

    private void QueueSuggestionFilter(string value, ObservableCollection<string> target, Func<string> currentValue)
    {
        // Selecting a suggestion intentionally fills the email address. Do not reopen
        // the suggestions immediately for that exact value or they cover the buttons.
        var current = (value ?? string.Empty).Trim();
        // Matches both a bare email and the full formatted suggestion text, since either can be
        // what a selection writes into the field.
        if (_directoryUsers.Any(user => user.Email.Equals(current, StringComparison.OrdinalIgnoreCase) ||
                                        FormatUserSuggestion(user).Equals(current, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Skip stale callbacks: only filter when the field still holds this value.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Compares the untrimmed text with the field's value when the posted work runs, so
            // only the latest keystroke rebuilds the list.
            if (string.Equals(value, currentValue(), StringComparison.Ordinal))
                FilterSuggestions(value, target);
        });
    }

    /// <summary>
    /// ViewDelegates and AddDelegate wrap the shared read and change paths; Back and
    /// OpenOrganizations only call the host callbacks.
    /// </summary>
    [RelayCommand] private async Task ViewDelegates() => await ExecuteReadAsync();
    [RelayCommand] private void Back() => BackAction?.Invoke();
    [RelayCommand] private void OpenOrganizations() => OrganizationsAction?.Invoke();
    [RelayCommand] private async Task AddDelegate() => await ExecuteChangeAsync(add: true);

    /// <summary>
    /// The field is cleared first so the editor opens empty; if it held text, that change queues a
    /// filter for the empty string and shows the full list.
    /// </summary>
    [RelayCommand]
    private void ShowAddDelegateEditor()
    {
        DelegateEmail = string.Empty;
        IsAddDelegateEditorVisible = true;
    }

    [RelayCommand]
    private void CancelAddDelegate()
    {
        DelegateEmail = string.Empty;
        IsAddDelegateEditorVisible = false;
    }

    /// <summary>
    /// Removal passes the selected row's email, not the DelegateEmail field.
    /// </summary>
    [RelayCommand]
    private async Task RemoveSelectedDelegate()
    {
        if (SelectedDelegate is null)
            return;

        await ExecuteChangeAsync(add: false, SelectedDelegate.Email);
    }

    [RelayCommand] private async Task ViewVacationSettings() => await ExecuteVacationReadAsync(showSuccessNotification: true);
    [RelayCommand] private async Task ApplyVacation() => await ExecuteVacationChangeAsync(disable: false);
    [RelayCommand] private async Task DisableVacation() => await ExecuteVacationChangeAsync(disable: true);

    /// <summary>
    /// The same read as the command, but without the success toast, for callers that load settings
    /// without a user request.
    /// </summary>
    protected Task AutoLoadVacationSettingsAsync() => ExecuteVacationReadAsync(showSuccessNotification: false);

    /// <summary>
    /// Dates become null here rather than today and tomorrow, so a user with no stored settings
    /// shows empty dates.
    /// </summary>
    protected void ResetVacationEditor()
    {
        AutoReplyEnabled = false; StartDate = null; EndDate = null; VacationSubject = ""; VacationMessage = ""; ContactsOnly = false; DomainOnly = false;
        VacationTechnicalDetails = ""; VacationLoadStatus = "Select a user to load current settings.";
    }

    /// <summary>
    /// Shared by the view command, the auto-load and the refresh after a change;
    /// showSuccessNotification separates a user request from a silent reload.
    /// </summary>
    private async Task ExecuteVacationReadAsync(bool showSuccessNotification)
    {
        if (Services.Demo.DemoIsolationGate.IsActive)
        {
            Services.Demo.DemoWorkspaceFeatureState.EnsureRuntime();
            var demoUser = ResolveUserEmail();
            if (demoUser.Length == 0) { await DialogService.ShowAsync("Email Required", "Enter a user email address."); return; }
            try
            {
                IsBusy = true; VacationLoadStatus = "Loading simulated settings…";
                // When no simulated entry exists, ResetVacationEditor clears the fields and
                // AutoReplyEnabled becomes false, so the status below reads Disabled.
                if (Services.Demo.DemoModeRuntime.Current.VacationSettings.TryGetValue(demoUser, out var settings))
                {
                    AutoReplyEnabled = settings.Enabled; StartDate = settings.StartDate; EndDate = settings.EndDate;
                    VacationSubject = settings.Subject; VacationMessage = settings.Message;
                    ContactsOnly = settings.ContactsOnly; DomainOnly = settings.DomainOnly;
                }
                else ResetVacationEditor();
                VacationTechnicalDetails = "Demo Mode — no Gmail API or GAM command was executed.";
                VacationLoadStatus = AutoReplyEnabled ? "Current demo status: Enabled" : "Current demo status: Disabled";
                if (showSuccessNotification) NotificationService.ShowSuccess("Vacation settings loaded", $"Loaded simulated settings for {demoUser}.");
            }
            finally { IsBusy = false; }
            return;
        }
        var organization = _context.Current.ActiveOrganization;
        // Only the user address is needed for a read.
        if (!Validate(organization, needsDelegate: false))
            return;

        try
        {
            IsBusy = true;
            VacationLoadStatus = "Loading current auto-reply settings…";
            var user = ResolveUserEmail();
            // Writing the resolved address back raises OnUserEmailChanged when it differs, which
            // clears the delegate list and calls OnUserChanged.
            UserEmail = user;
            var result = await _vacation.GetAsync(organization!, user);
            // Details are written before the success check so failed output can still be
            // inspected.
            VacationTechnicalDetails = FormatDetails(result.Result);
            if (!result.Result.Success)
            {
                VacationLoadStatus = "Current settings could not be loaded.";
                await ShowVacationFailureAsync("Could not view vacation settings.", result.Result);
                return;
            }

            // The editor is filled only on success; on failure it keeps whatever it held before.
            AutoReplyEnabled = result.Settings.Enabled;
            StartDate = result.Settings.StartDate;
            EndDate = result.Settings.EndDate;
            VacationSubject = result.Settings.Subject;
            VacationMessage = result.Settings.Message;
            ContactsOnly = result.Settings.ContactsOnly;
            DomainOnly = result.Settings.DomainOnly;
            VacationLoadStatus = AutoReplyEnabled
                ? "Current status: Enabled"
                : "Current status: Disabled";
            if (showSuccessNotification)
                NotificationService.ShowSuccess("Vacation settings loaded", $"Loaded current settings for {user}.");
        }
        catch (Exception ex)
        {
            VacationLoadStatus = "Current settings could not be loaded.";
            await DialogService.ShowAsync("Could not View Vacation Settings", ex.Message);
        }
        finally { IsBusy = false; }
    }

    private async Task ExecuteVacationChangeAsync(bool disable)
    {
        // The permission check comes before the demo branch, so demo mode enforces the same
        // permission.
        if (!await RequireTaskPermissionAsync(Services.Authorization.OrganizationPermission.GmailVacationChange, "Gmail vacation responders"))
            return;

        if (Services.Demo.DemoIsolationGate.IsActive)
        {
            Services.Demo.DemoWorkspaceFeatureState.EnsureRuntime();
            var demoUser = ResolveUserEmail();
            if (demoUser.Length == 0) { await DialogService.ShowAsync("Email Required", "Enter a user email address."); return; }
            try
            {
                // Inside the try so a refusal is shown in the demo dialog instead of escaping.
                Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
                var demoAction = disable ? "Disable Auto Reply" : "Apply Auto Reply";
                if (!await DialogService.ConfirmHighImpactAsync(demoAction, OrganizationName, demoUser, disable ? "Simulates disabling the vacation responder." : "Simulates applying the configured vacation responder.", disable ? "Disable" : "Apply", "Demo Mode — no Gmail API or GAM command will be executed.")) return;
                var state = Services.Demo.DemoModeRuntime.Current;
                // A disable stores Enabled as false but keeps the other edited fields for that
                // user.
                state.VacationSettings[demoUser] = new VacationResponderSettings
                {
                    Enabled = !disable && AutoReplyEnabled, StartDate = StartDate, EndDate = EndDate,
                    Subject = VacationSubject, Message = VacationMessage, ContactsOnly = ContactsOnly, DomainOnly = DomainOnly
                };
                // History is kept newest first; the event id takes the first eight hex characters
                // of a new GUID in upper case.
                state.History.Insert(0, new Models.History.AdministrativeHistoryRecord
                {
                    EventId = "DEMO-HIST-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(), Timestamp = DateTimeOffset.Now,
                    Organization = OrganizationName, ActorDisplayName = "Demo " + Services.Demo.DemoModeRuntime.Role, ActorEmail = "demo.admin@demo.invalid",
                    Action = demoAction, Target = demoUser, Summary = "Vacation responder updated (simulated).",
                    Connector = "Gmail", Success = true
                });
                VacationTechnicalDetails = "Demo Mode — simulated successfully; no connector call occurred.";
                NotificationService.ShowSuccess(demoAction, $"{demoUser} updated (simulated).");
                // Rereads the stored simulation so the editor and status match what was saved.
                await ExecuteVacationReadAsync(showSuccessNotification: false);
            }
            catch (Exception ex) { await DialogService.ShowAsync("Vacation Responder Demo", ex.Message); }
            return;
        }

        var organization = _context.Current.ActiveOrganization;
        if (!Validate(organization, needsDelegate: false))
            return;

        var action = disable ? "Disable Auto Reply" : "Apply Auto Reply";
        // Confirmation comes before IsBusy is set, so cancelling leaves the page unchanged.
        if (!await DialogService.ConfirmHighImpactAsync(
                action,
                organization!.DisplayName,
                ResolveUserEmail(),
                disable
                    ? "Disables the Gmail vacation auto-reply for this mailbox."
                    : $"Applies the configured Gmail vacation auto-reply. Enabled: {(AutoReplyEnabled ? "Yes" : "No")}. Subject: {VacationSubject}.",
                confirmText: disable ? "Disable" : "Apply"))
        {
            return;
        }

        try
        {
            IsBusy = true;
            // A disable sends no settings; an apply sends a snapshot of every editor field,
            // including an Enabled value that may be false.
            var result = disable
                ? await _vacation.DisableAsync(organization!, ResolveUserEmail())
                : await _vacation.ApplyAsync(organization!, ResolveUserEmail(), new VacationResponderSettings
                {
                    Enabled = AutoReplyEnabled,
                    StartDate = StartDate,
                    EndDate = EndDate,
                    Subject = VacationSubject,
                    Message = VacationMessage,
                    ContactsOnly = ContactsOnly,
                    DomainOnly = DomainOnly
                });
            VacationTechnicalDetails = FormatDetails(result);
            // The editor keeps the edited values on failure so they can be retried.
            if (!result.Success)
            {
                await ShowVacationFailureAsync($"Could not {action.ToLowerInvariant()}.", result);
                return;
            }

            NotificationService.ShowSuccess(action, $"Vacation responder settings were updated for {ResolveUserEmail()}.");
            // Reloads from the service so the editor shows the settings now stored, not just the
            // values that were sent.
            await ExecuteVacationReadAsync(showSuccessNotification: false);
        }
        catch (Exception ex) { await DialogService.ShowAsync(action + " Failed", ex.Message); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Falls back to a fixed message when standard error is blank; otherwise shows the trimmed
    /// error text.
    /// </summary>
    private static Task ShowVacationFailureAsync(string message, AdministrativeOperationResult result)
        => DialogService.ShowAsync("Vacation Responder Failed", $"{message}\n\n{(string.IsNullOrWhiteSpace(result.StandardError) ? "GAM did not return additional details." : result.StandardError.Trim())}");

    private async Task ExecuteReadAsync()
    {
        // The demo read shows the simulated delegate rows for the resolved user, or an empty list
        // when none are stored.
        if (Services.Demo.DemoIsolationGate.IsActive)
        {
            Services.Demo.DemoWorkspaceFeatureState.EnsureRuntime();
            var demoUser = ResolveUserEmail();
            if (demoUser.Length == 0) { await DialogService.ShowAsync("Email Required", "Enter a user email address."); return; }
            try { IsBusy = true;
                var state = Services.Demo.DemoModeRuntime.Current; SelectedDelegate = null; Delegates.Clear();
                if (state.GmailDelegates.TryGetValue(demoUser, out var rows)) foreach (var row in rows) Delegates.Add(row);
                TechnicalDetails = "Demo Mode — no Gmail API or GAM command was executed.";
                NotificationService.ShowSuccess("Delegates loaded", $"Found {Delegates.Count} simulated delegate(s) for {demoUser}.");
            } finally { IsBusy = false; }
            return;
        }
        var organization = _context.Current.ActiveOrganization;
        // Only the user address is checked; delegates are read for that user.
        if (!Validate(organization))
            return;

        try
        {
            IsBusy = true;
            var user = ResolveUserEmail();
            // The write-back can clear Delegates through the change hook, which is why the list is
            // cleared and refilled only after the call returns.
            UserEmail = user;
            var result = await _delegation.GetDelegatesAsync(organization!, user);
            TechnicalDetails = FormatDetails(result.Result);
            SelectedDelegate = null;
            Delegates.Clear();
            // The rows are shown even when the result reports failure, before the failure dialog
            // appears.
            foreach (var row in result.Delegates) Delegates.Add(row);
            if (!result.Result.Success)
            {
                await ShowFailureAsync("Could not view delegates.", result.Result);
                return;
            }

            NotificationService.ShowSuccess("Delegates loaded", $"Found {Delegates.Count} delegate(s) for {user}.");
        }
        catch (Exception ex) { await DialogService.ShowAsync("Could not View Delegates", ex.Message); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Shared by add and remove. For add the delegate comes from the editor field; for remove it
    /// comes from selectedDelegateEmail. Both refresh the list afterwards through ExecuteReadAsync.
    /// </summary>
    private async Task ExecuteChangeAsync(bool add, string? selectedDelegateEmail = null)
    {
        if (!await RequireTaskPermissionAsync(Services.Authorization.OrganizationPermission.GmailDelegationChange, "Gmail delegation"))
            return;

        if (Services.Demo.DemoIsolationGate.IsActive)
        {
            Services.Demo.DemoWorkspaceFeatureState.EnsureRuntime();
            var user = ResolveUserEmail();
            // The demo branch skips Validate, so it checks only that both values are non-empty.
            var demoDelegateEmail = add ? ResolveDelegateEmail() : (selectedDelegateEmail ?? string.Empty).Trim();
            if (user.Length == 0 || demoDelegateEmail.Length == 0) { await DialogService.ShowAsync("Email Required", "Enter a user and delegate email address."); return; }
            try
            {
                Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
                var demoDelegateAction = add ? "Add Gmail Delegate" : "Remove Gmail Delegate";
                if (!await DialogService.ConfirmHighImpactAsync(demoDelegateAction, OrganizationName, user, add ? $"Simulates granting {demoDelegateEmail} delegated access." : $"Simulates removing {demoDelegateEmail}'s delegated access.", add ? "Add Delegate" : "Remove Delegate", "Demo Mode — no Gmail API or GAM command will be executed.")) return;
                var state = Services.Demo.DemoModeRuntime.Current;
                // The per-user list is created on the first simulated change for that user.
                if (!state.GmailDelegates.TryGetValue(user, out var rows)) { rows = []; state.GmailDelegates[user] = rows; }
                if (add)
                {
                    // Adding a delegate that is already listed leaves the list unchanged, but
                    // history and the success toast are still written.
                    if (!rows.Any(x => x.Email.Equals(demoDelegateEmail, StringComparison.OrdinalIgnoreCase))) rows.Add(new GmailDelegate(demoDelegateEmail, "accepted"));
                    DelegateEmail = string.Empty;
                    IsAddDelegateEditorVisible = false;
                }
                else
                {
                    rows.RemoveAll(x => x.Email.Equals(demoDelegateEmail, StringComparison.OrdinalIgnoreCase));
                    SelectedDelegate = null;
                }
                state.History.Insert(0, new Models.History.AdministrativeHistoryRecord
                {
                    EventId = "DEMO-HIST-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(), Timestamp = DateTimeOffset.Now,
                    Organization = OrganizationName, ActorDisplayName = "Demo " + Services.Demo.DemoModeRuntime.Role, ActorEmail = "demo.admin@demo.invalid",
                    Action = add ? "Gmail delegate added" : "Gmail delegate removed", Target = user, SecondaryTarget = demoDelegateEmail,
                    Summary = $"{demoDelegateEmail} was {(add ? "added" : "removed")} (simulated).", Connector = "Gmail", Success = true
                });
                TechnicalDetails = "Demo Mode — simulated successfully; no connector call occurred.";
                NotificationService.ShowSuccess(demoDelegateAction, $"{demoDelegateEmail} was {(add ? "added" : "removed")} (simulated).");
                // Reloads the simulated list so the grid shows the result of the change.
                await ExecuteReadAsync();
            }
            catch (Exception ex) { await DialogService.ShowAsync("Gmail Delegation Demo", ex.Message); }
            return;
        }
        var organization = _context.Current.ActiveOrganization;
        if (!Validate(organization))
            return;

        var userEmail = ResolveUserEmail();
        // Writing back can clear the delegate list through OnUserEmailChanged; the refresh at the
        // end fills it again.
        UserEmail = userEmail;
        var delegateEmail = add ? ResolveDelegateEmail() : (selectedDelegateEmail ?? string.Empty).Trim();
        // For remove this fires when no row was selected, so the message asks for a selection
        // instead of an address.
        if (string.IsNullOrWhiteSpace(delegateEmail))
        {
            await DialogService.ShowAsync(
                add ? "Delegate Required" : "Select a Delegate",
                add
                    ? "Enter the delegate email address."
                    : "Select a delegate in the results before removing it.");
            return;
        }
        var action = add ? "Add Gmail Delegate" : "Remove Gmail Delegate";
        // Other connectors take their preview text from the delegation service. The Google API
        // connector builds a request line, where an add ends at "delegates/" with no address.
        var preview = organization!.ConnectorType != Models.Workspace.GoogleConnectorType.GoogleApi
            ? (add ? _delegation.GetAddPreview(userEmail, delegateEmail) : _delegation.GetRemovePreview(userEmail, delegateEmail))
            : $"{(add ? "POST" : "DELETE")} Gmail API users/{userEmail}/settings/delegates/{(add ? "" : delegateEmail)}";
        // The confirmation shows the connector name and the preview before anything is sent.
        if (!await DialogService.ConfirmHighImpactAsync(
                action,
                organization!.DisplayName,
                userEmail,
                add ? $"Grants {delegateEmail} delegated Gmail access to this mailbox." : $"Removes {delegateEmail}'s delegated Gmail access from this mailbox.",
                add ? "Add Delegate" : "Remove Delegate",
                $"Connector: {organization.ConnectorDisplayName}. Operation preview: {preview}"))
        {
            return;
        }

        try
        {
            IsBusy = true;
            var result = add
                ? await _delegation.AddDelegateAsync(organization!, userEmail, delegateEmail)
                : await _delegation.RemoveDelegateAsync(organization!, userEmail, delegateEmail);
            TechnicalDetails = FormatDetails(result);
            if (!result.Success)
            {
                await ShowFailureAsync($"Could not {(add ? "add" : "remove")} delegate.", result);
                return;
            }

            NotificationService.ShowSuccess(action, $"{delegateEmail} was {(add ? "added to" : "removed from")} {userEmail}.");
            // The add editor closes only on success; on failure it stays open with the typed
            // address so the add can be retried.
            if (add)
            {
                DelegateEmail = string.Empty;
                IsAddDelegateEditorVisible = false;
            }
            else
            {
                SelectedDelegate = null;
            }
            // Reloads from the service so the list shows the state after the change.
            await ExecuteReadAsync();
        }
        catch (Exception ex) { await DialogService.ShowAsync(action + " Failed", ex.Message); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Dialog tasks are discarded, so this returns at once while the message is still shown. Checks
    /// run in order: organization and support, a non-empty user, then address shape. Every call in
    /// this class leaves needsDelegate false, so only the user address is checked.
    /// </summary>
    private bool Validate(OrganizationProfile? organization, bool needsDelegate = false)
    {
        if (organization is null || !IsSupported)
        {
            _ = DialogService.ShowAsync("Delegation Unavailable", AvailabilityMessage);
            return false;
        }
        var user = ResolveUserEmail();
        var delegateEmail = ResolveDelegateEmail();
        if (string.IsNullOrWhiteSpace(user) || (needsDelegate && string.IsNullOrWhiteSpace(delegateEmail)))
        {
            _ = DialogService.ShowAsync("Email Required", needsDelegate ? "Enter both a user and delegate email address." : "Enter a user email address.");
            return false;
        }

        if (!LooksLikeEmailAddress(user))
        {
            _ = DialogService.ShowAsync("Valid User Required", "Choose a user from the list, or enter the full email address for a user in the selected organization.");
            return false;
        }

        return true;
    }
    /// <summary>
    /// Builds the text shown in the technical-details panes: connector method, command preview and
    /// exit code, then the captured stdout and stderr under labels.
    /// </summary>
    private static string FormatDetails(AdministrativeOperationResult result)
        => $"Connector: {result.ConnectorMethod}\nCommand: {result.CommandPreview}\nExit code: {result.ExitCode}\n\nstdout:\n{result.StandardOutput}\n\nstderr:\n{result.StandardError}";
    /// <summary>
    /// Uses the same fallback as ShowVacationFailureAsync, with a title for delegation.
    /// </summary>
    private static Task ShowFailureAsync(string message, AdministrativeOperationResult result)
        => DialogService.ShowAsync("Gmail Delegation Failed", $"{message}\n\n{(string.IsNullOrWhiteSpace(result.StandardError) ? "GAM did not return additional details." : result.StandardError.Trim())}");
}
