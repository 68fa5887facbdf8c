/*
 * Runs one of four calendar admin pages, chosen by CalendarToolMode: calendar permissions, a
 * user's calendars, organization-wide resource calendars, or event administration. On construction
 * and on every organization context change, LoadContextAsync resets the page, checks the role
 * permission for the mode, shows the feature-availability banner and, except in Resources mode,
 * loads directory users for email suggestions. Typing a known email loads that user's calendars;
 * the selected calendar then drives loading of its ACL or events, and each change follows the
 * pattern permission check, confirmation dialog, service call and reload. Every operation opens an
 * organization view scope so work from an organization that is no longer current ends in a
 * swallowed StaleOrganizationViewException, and service calls go through Run, which uses IsBusy to
 * allow one at a time. When the demo isolation gate is active, most operations fill the lists with
 * synthetic local data instead of calling the services.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Navigation;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class CalendarAdminViewModel : ViewModelBase
{
    /// <summary>
    /// Issues the list, set and delete calls for calendars, ACLs, resources and events; each
    /// returns an AdministrativeOperationResult that SetDetails formats and Fail reports.
    /// </summary>
    private readonly CalendarAdminService _service = new();
    /// <summary>
    /// Used only to fetch directory users for the email suggestion list.
    /// </summary>
    private readonly IUserAdminService _users =
        new UserAdminService();
    /// <summary>
    /// Shared organization context; the constructor subscribes to its ContextChanged event and the
    /// command methods read its Current snapshot for the active organization.
    /// </summary>
    private readonly OrganizationContextService _context =
        OrganizationContextService.Instance;
    /// <summary>
    /// Directory users with a non-empty email for the current context. FilterUsers narrows it into
    /// UserSuggestions, and OnUserEmailChanged uses it to detect an exact email match.
    /// </summary>
    private readonly List<WorkspaceAdminTools.Core.Models.DirectoryUser> _allUsers = [];
    [ObservableProperty] private string _organizationName = "";
    [ObservableProperty] private string _availabilityMessage = "";
    [ObservableProperty] private bool _showOrganizationDetailsLink = true;
    /// <summary>
    /// Banner colours start at these values, are replaced by the availability service or demo mode,
    /// and are restored to the same values by ResetOrganizationViewState.
    /// </summary>
    [ObservableProperty] private string _availabilityBackground = "#EFF6FF";
    [ObservableProperty] private string _availabilityBorder = "#B5D3F5";
    [ObservableProperty] private string _availabilityForeground = "#243044";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _userEmail = "";
    [ObservableProperty] private WorkspaceCalendar? _selectedCalendar;
    [ObservableProperty] private WorkspaceCalendarAcl? _selectedPermission;
    /// <summary>
    /// Default role; ResetOrganizationViewState restores it to "reader".
    /// </summary>
    [ObservableProperty] private string _role = "reader";
    [ObservableProperty] private WorkspaceCalendarResource? _selectedResource;
    /// <summary>
    /// Editable resource form: filled from SelectedResource, blanked by NewResource, and read by
    /// SaveResource.
    /// </summary>
    [ObservableProperty] private string _resourceId = "", _resourceName = "", _resourceDescription = "", _buildingId = "";
    [ObservableProperty] private int _capacity;
    [ObservableProperty] private WorkspaceCalendarEvent? _selectedEvent;
    /// <summary>
    /// Default event window is today through 30 days ahead. LoadEvents passes ToDate plus one day
    /// as the end, so the last day is included in full.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? _fromDate = DateTimeOffset.Now.Date, _toDate = DateTimeOffset.Now.Date.AddDays(30);
    [ObservableProperty] private string _technicalDetails = "";
    /// <summary>
    /// Mode is fixed for the life of the view model and picks the title; any mode not listed falls
    /// through to "Event Administration". Both the initial load and each context-change reload are
    /// started without being awaited, so LoadContextAsync must catch its own stale-scope
    /// exceptions.
    /// </summary>
    public CalendarAdminViewModel(CalendarToolMode mode)
    {
        Mode = mode;
        Title = mode switch { CalendarToolMode.Permissions => "Calendar Permissions", CalendarToolMode.UserCalendars => "User Calendars", CalendarToolMode.Resources => "Resource Calendars", _ => "Event Administration" };
        _context.ContextChanged += (_, e) => _ = LoadContextAsync(e.Snapshot);
        _ = LoadContextAsync(_context.Current);
    }
    public CalendarToolMode Mode { get; }
    public string Title { get; }
    public Action? BackAction { get; set; }
    public Action? OrganizationsAction { get; set; }
    /// <summary>
    /// Mode flags for binding. NeedsUser is true in every mode except Resources, because those
    /// service calls need a user email while resource listing is organization-wide.
    /// </summary>
    public bool IsPermissions => Mode == CalendarToolMode.Permissions;
    public bool IsUserCalendars => Mode == CalendarToolMode.UserCalendars;
    public bool IsResources => Mode == CalendarToolMode.Resources;
    public bool IsEvents => Mode == CalendarToolMode.Events;
    public bool NeedsUser => !IsResources;
    public ObservableCollection<string> UserSuggestions { get; } = [];
    public ObservableCollection<WorkspaceCalendar> Calendars { get; } = [];
    public ObservableCollection<WorkspaceCalendarAcl> Permissions { get; } = [];
    public ObservableCollection<WorkspaceCalendarResource> Resources { get; } = [];
    public ObservableCollection<WorkspaceCalendarEvent> Events { get; } = [];
    /// <summary>
    /// Role choices offered for new ACL entries.
    /// </summary>
    public ObservableCollection<string> Roles { get; } = ["freeBusyReader", "reader", "writer"];
    /// <summary>
    /// Rebuilds page state for a context snapshot: it clears all lists, exits early with a message
    /// when there is no organization or the role lacks the mode's view permission, then shows the
    /// availability banner and loads user suggestions.
    /// </summary>
    private async Task LoadContextAsync(OrganizationContextSnapshot snapshot)
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            // Demo branch: clears the page, labels the organization "Demo 2" when the demo domain
            // contains "demo2" and "Demo Mode" otherwise, sets the demo banner, and loads demo
            // users with a non-blank email. It skips the permission and availability checks.
            if(Services.Demo.DemoIsolationGate.IsActive){Services.Demo.DemoWorkspaceFeatureState.EnsureRuntime();Clear();OrganizationName=Services.Demo.DemoModeRuntime.Current.Domain.Contains("demo2",StringComparison.OrdinalIgnoreCase)?"Demo 2":"Demo Mode";AvailabilityMessage="Demo Mode — Calendar operations are simulated locally.";ShowOrganizationDetailsLink=false;AvailabilityBackground="#FFF3CD";AvailabilityBorder="#FFE08A";AvailabilityForeground="#6B4F00";
var users=Services.Demo.DemoModeRuntime.Current.Users;foreach(var user in users){if(!string.IsNullOrWhiteSpace(user.Email))_allUsers.Add(user);}FilterUsers("");return;}
            OrganizationName = snapshot.ActiveOrganization?.DisplayName ?? "No organization selected";
            // Clear empties _allUsers before users are loaded again, so switching organizations
            // never mixes two organizations' users.
            Clear();
            if (snapshot.ActiveOrganization is null)
            {
                AvailabilityMessage = "Select an organization.";
                return;
            }
            // The view permission required for this mode. It gates the page here and is also
            // passed to GetUsersAsync for the user lookup.
            var required = Mode switch
            {
                CalendarToolMode.Permissions =>
                    OrganizationPermission.CalendarPermissionsView,
                CalendarToolMode.UserCalendars =>
                    OrganizationPermission.CalendarView,
                CalendarToolMode.Resources =>
                    OrganizationPermission.CalendarResourcesView,
                _ => OrganizationPermission.CalendarEventsView
            };
            // Without the permission the lists stay empty and only the message is shown.
            if (!OrganizationPermissionService.HasActivePermission(required))
            {
                AvailabilityMessage =
                    Title + " is not available for this role.";
                TechnicalDetails = "";
                return;
            }
            // Resource calendars are checked under the "directory" feature area and all other
            // modes under "calendar"; admin rights are required in both cases.
            var availability = new FeatureAvailabilityService().Get(
                snapshot.ActiveOrganization,
                IsResources ? "directory" : "calendar",
                Title,
                requireAdmin: true);
            AvailabilityMessage = availability.Message;
            ShowOrganizationDetailsLink =
                availability.ShowOrganizationDetailsLink;
            AvailabilityBackground = availability.BannerBackground;
            AvailabilityBorder = availability.BannerBorder;
            AvailabilityForeground = availability.BannerForeground;
            if (!IsResources)
            {
                try
                {
                    // A user-lookup failure does not block the page. The filter below lets
                    // StaleOrganizationViewException through to the outer catch, while any other
                    // error only appends a hint to enter the email manually.
                    var users = await scope.Await(
                        _users.GetUsersAsync(snapshot.ActiveOrganization, required));
                    foreach (var u in users)
                        if (u.Email.Length > 0) _allUsers.Add(u);
                    FilterUsers("");
                }
                catch (Exception ex) when (ex is not StaleOrganizationViewException)
                {
                    AvailabilityMessage +=
                        " User suggestions could not be loaded; enter an email manually.";
                }
            }
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Only Resources mode loads on activation; the other modes wait until a user email is entered.
    /// </summary>
    public Task ActivateAsync() => IsResources ? LoadResources() : Task.CompletedTask;
    /// <summary>
    /// Clear runs before UserEmail and SelectedCalendar are reset, so their change handlers find no
    /// matching user and no calendar and only refresh suggestions or clear dependent lists.
    /// </summary>
    private void Clear()
    {
        _allUsers.Clear();
        UserSuggestions.Clear();
        Calendars.Clear();
        Permissions.Clear();
        Resources.Clear();
        Events.Clear();
        UserEmail = "";
        SelectedCalendar = null;
    }
    /// <summary>
    /// Rebuilds the suggestions from _allUsers: the trimmed query matches email or display name
    /// ignoring case, an empty query keeps everyone, results are ordered by display name then
    /// email, duplicate emails are dropped ignoring case, and at most 100 are kept. Example: " ann
    /// " becomes "ann" and matches both "ann@x" and the display name "Joanne".
    /// </summary>
    private void FilterUsers(string query)
    {
        var q = query.Trim();
        UserSuggestions.Clear();
        foreach (var email in _allUsers
            .Where(x => q.Length == 0 ||
                        x.Email.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        x.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.DisplayName)
            .ThenBy(x => x.Email)
            .Select(x => x.Email)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(100))
            UserSuggestions.Add(email);
    }
    /// <summary>
    /// An exact match (trimmed, case-insensitive) against a loaded user loads that user's calendars
    /// at once. Any other text only refilters suggestions, posted to the UI thread through
    /// GuardOrganizationCallback.
    /// </summary>
    partial void OnUserEmailChanged(string value)
    {
        if (_allUsers.Any(x => x.Email.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase)))
            _ = LoadCalendars();
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(GuardOrganizationCallback(() => FilterUsers(value)));
    }
    /// <summary>
    /// Dependent lists are always cleared. Loading is skipped while IsBusy, which is the case when
    /// LoadCalendars sets the selection inside Run; LoadCalendars then starts the follow-up load
    /// itself once Run has cleared IsBusy.
    /// </summary>
    partial void OnSelectedCalendarChanged(WorkspaceCalendar? value)
    {
        Permissions.Clear();
        Events.Clear();
        if (value is null || IsBusy) return;
        if (IsPermissions) _ = LoadPermissions();
        else if (IsEvents) _ = LoadEvents();
    }
    /// <summary>
    /// A null selection, as set by NewResource, leaves the form alone so NewResource's blank values
    /// stay.
    /// </summary>
    partial void OnSelectedResourceChanged(WorkspaceCalendarResource? value)
    {
        if (value is null) return;
        ResourceId = value.Id; ResourceName = value.Name; ResourceDescription = value.Description;
        Capacity = value.Capacity; BuildingId = value.BuildingId;
    }
    [RelayCommand] private void Back() => BackAction?.Invoke();
    [RelayCommand] private void OpenOrganizations() => OrganizationsAction?.Invoke();
    /// <summary>
    /// Lists the calendars of the user in UserEmail, selects one, then loads its permissions or
    /// events depending on the mode.
    /// </summary>
    [RelayCommand] private async Task LoadCalendars()
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            // Demo branch: builds a primary "owner" calendar and a "Team Calendar" from the typed
            // email, selects the first, and loads permissions or events for it.
            if(Services.Demo.DemoIsolationGate.IsActive){if(string.IsNullOrWhiteSpace(UserEmail))return;Calendars.Clear();Permissions.Clear();Events.Clear();Calendars.Add(new(UserEmail.Trim(),$"{UserEmail.Trim()} — Primary","owner","America/New_York",true));Calendars.Add(new("team-"+UserEmail.Trim(),"Team Calendar","writer","America/New_York",false));SelectedCalendar=Calendars[0];TechnicalDetails="Demo Mode — calendars loaded from isolated synthetic data.";if(IsPermissions)await LoadPermissions(); else if(IsEvents)await LoadEvents();return;}
            var org = _context.Current.ActiveOrganization;
            // Needs an active organization and a non-blank email; otherwise it returns without
            // changing the lists.
            if (org is null || string.IsNullOrWhiteSpace(UserEmail)) return;
            await scope.Await(Run(async () =>
            {
                var result = await scope.Await(_service.ListCalendarsAsync(org, UserEmail.Trim()));
                SetDetails(result.Result);
                Calendars.Clear();
                foreach (var c in result.Calendars)
                    Calendars.Add(c);
                // Prefers the primary calendar and falls back to the first one. Because IsBusy is
                // true here, the selection handler does not start a load.
                SelectedCalendar = Calendars.FirstOrDefault(x => x.Primary) ?? Calendars.FirstOrDefault();
                // The list is replaced before a failure is reported, so a failed call leaves
                // whatever calendars were returned, possibly none.
                if (!result.Result.Success)
                    await scope.Await(Fail("Could not load calendars", result.Result));
            }));
            // The follow-up load is outside Run because LoadPermissions and LoadEvents also go
            // through Run, which returns immediately while IsBusy is still set.
            if (SelectedCalendar is not null)
            {
                if (IsPermissions)
                    await scope.Await(LoadPermissions());
                else if (IsEvents)
                    await scope.Await(LoadEvents());
            }
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Lists the ACL of the selected calendar, passing the typed user email as the account the call
    /// runs for.
    /// </summary>
    [RelayCommand] private async Task LoadPermissions()
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            // Demo branch: two synthetic ACL entries, the typed user as owner and a demo-domain
            // group as reader.
            if(Services.Demo.DemoIsolationGate.IsActive){if(SelectedCalendar is null)return;Permissions.Clear();Permissions.Add(new("DEMO-ACL-OWNER","user",UserEmail.Trim(),"owner"));Permissions.Add(new("DEMO-ACL-TEAM","group","calendar-users@"+Services.Demo.DemoModeRuntime.Current.Domain,"reader"));TechnicalDetails="Demo Mode — calendar permissions loaded locally.";await Task.CompletedTask;return;}
            var org = _context.Current.ActiveOrganization;
            if (org is null || SelectedCalendar is null) return;
            await scope.Await(Run(async () =>
            {
                var result = await scope.Await(
                    _service.ListAclAsync(org, UserEmail.Trim(), SelectedCalendar.Id));
                SetDetails(result.Result);
                Permissions.Clear();
                foreach (var p in result.Acl)
                    Permissions.Add(p);
                if (!result.Result.Success)
                    await scope.Await(Fail("Could not load calendar permissions", result.Result));
            }));
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Set by the view. AddPermission only invokes it and does nothing when it is unset.
    /// </summary>
    public Func<Task>? ShowAddPermissionDialogAsync { get; set; }
    [RelayCommand] private async Task AddPermission()
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            if (ShowAddPermissionDialogAsync != null) await scope.Await(ShowAddPermissionDialogAsync());
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Adds an ACL entry to the selected calendar. The type is trimmed and lowercased; the
    /// "default" scope ignores the value, and every other type needs a non-blank value. Example:
    /// type " User " with value " a@b " becomes "user" and "a@b".
    /// </summary>
    public async Task AddPermissionAsync(string type, string value, string role)
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            if (!await scope.Await(RequireTaskPermissionAsync(
                    OrganizationPermission.CalendarPermissionsChange,
                    "Calendar permissions"))) return;

            if (!await scope.Await(RequireTaskPermissionAsync(
                    OrganizationPermission.CalendarPermissionsChange,
                    "Calendar permissions"))) return;

            // Demo branch: asks the demo runtime to allow the write, applies the same type and
            // value rules, and adds an entry with an 8-character random id.
            if(Services.Demo.DemoIsolationGate.IsActive){if(SelectedCalendar is null)return;Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();var normalized=type.Trim().ToLowerInvariant();var demoValue=normalized=="default"?"":value.Trim();if(normalized!="default"&&demoValue.Length==0)return;Permissions.Add(new("DEMO-ACL-"+Guid.NewGuid().ToString("N")[..8],normalized,demoValue,role));TechnicalDetails="Demo Mode — permission added locally.";await Task.CompletedTask;return;}
            var org = _context.Current.ActiveOrganization;

            if (org is null || SelectedCalendar is null) return;
            var normalizedType = type.Trim().ToLowerInvariant();
            var normalizedValue = normalizedType == "default" ? "" : value.Trim();

            if (normalizedType != "default" && string.IsNullOrWhiteSpace(normalizedValue)) return;
            // The confirmation text differs for the default scope and for a named type:value
            // scope.
            if (!await scope.Await(WorkspaceAdminTools.Services.DialogService.ConfirmHighImpactAsync("Add Calendar Permission?", org.DisplayName, SelectedCalendar.Name + "\nCalendar ID: " + SelectedCalendar.Id, normalizedType == "default" ? "Grant " + role + " access to the default scope." : "Grant " + role + " access to " + normalizedType + ":" + normalizedValue + ".", "Add")))
                return;
            // The reload is only flagged inside Run and carried out after it, because
            // LoadPermissions would return immediately while Run still holds IsBusy.
            var reload = false;
            await scope.Await(Run(async () =>
            {
                var r = await scope.Await(_service.SetAclAsync(org, UserEmail.Trim(), SelectedCalendar.Id, normalizedType, normalizedValue, role, SelectedCalendar.Name));
                SetDetails(r);

                if (!r.Success)
                    await scope.Await(Fail("Could not add permission", r));
                else
                {
                    // The success toast is shown only on success; failures go to the Fail dialog.
                    NotificationService.ShowSuccess(
                        "Calendar permission added",
                        SelectedCalendar.Name);

                    reload = true;
                }
            }));
            if (reload) await scope.Await(LoadPermissions());
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Removes the selected ACL entry after confirmation, then reloads the list on success.
    /// </summary>
    [RelayCommand] private async Task DeletePermission()
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            if (!await scope.Await(RequireTaskPermissionAsync(
                    OrganizationPermission.CalendarPermissionsChange,
                    "Calendar permissions"))) return;

            if (!await scope.Await(RequireTaskPermissionAsync(
                    OrganizationPermission.CalendarPermissionsChange,
                    "Calendar permissions"))) return;

            // Demo branch: removes the entry from the local list only and clears the selection.
            if(Services.Demo.DemoIsolationGate.IsActive){if(SelectedPermission is null)return;Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();Permissions.Remove(SelectedPermission);SelectedPermission=null;TechnicalDetails="Demo Mode — permission removed locally.";await Task.CompletedTask;return;}
            var org = _context.Current.ActiveOrganization;

            // All three are required: organization, calendar and selected entry.
            if (org is null || SelectedCalendar is null || SelectedPermission is null) return;
            if (!await scope.Await(WorkspaceAdminTools.Services.DialogService.ConfirmHighImpactAsync("Remove Calendar Permission?", org.DisplayName, SelectedPermission.ScopeType + ":" + SelectedPermission.ScopeValue, "Remove " + SelectedPermission.Role + " access from calendar " + SelectedCalendar.Name + ".", "Remove")))
                return;
            var reload = false;
            await scope.Await(Run(async () =>
            {
                var r = await scope.Await(_service.DeleteAclAsync(org, UserEmail.Trim(), SelectedCalendar.Id, SelectedPermission, SelectedCalendar.Name));
                SetDetails(r);
                if (!r.Success) await scope.Await(Fail("Could not remove permission", r)); else reload = true;
            }));
            if (reload) await scope.Await(LoadPermissions());
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Lists the organization's resource calendars. This does not depend on a user, and it repeats
    /// the view-permission check because ActivateAsync and the command can call it without
    /// LoadContextAsync.
    /// </summary>
    [RelayCommand] private async Task LoadResources()
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            // Demo branch: two sample rooms whose emails use the demo domain.
            if(Services.Demo.DemoIsolationGate.IsActive){Resources.Clear();var domain=Services.Demo.DemoModeRuntime.Current.Domain;Resources.Add(new("conf-a","conf-a@"+domain,"Conference Room A","Main conference room",12,"HQ"));Resources.Add(new("focus-1","focus-1@"+domain,"Focus Room 1","Small focus room",2,"HQ"));TechnicalDetails="Demo Mode — calendar resources loaded locally.";await Task.CompletedTask;return;}
            var org = _context.Current.ActiveOrganization;
            if (org is null) return;
            if (!OrganizationPermissionService.HasActivePermission(
                    OrganizationPermission.CalendarResourcesView))
            {
                Resources.Clear();

                AvailabilityMessage =
                    "Resource Calendars are not available for this role.";

                TechnicalDetails = "";

                return;
            }
            await scope.Await(Run(async () =>
            {
                var result = await scope.Await(_service.ListResourcesAsync(org));
                SetDetails(result.Result);
                Resources.Clear();
                foreach (var r in result.Resources)
                    Resources.Add(r);
                if (!result.Result.Success)
                    await scope.Await(Fail("Could not load calendar resources", result.Result));
            }));
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Clears the selection first; the selection handler then returns early on null, so the blank
    /// form values stay.
    /// </summary>
    [RelayCommand] private void NewResource() { SelectedResource = null; ResourceId = ResourceName = ResourceDescription = BuildingId = ""; Capacity = 0; }
    [RelayCommand] private Task CreateResource() => SaveResource(true);
    [RelayCommand] private Task UpdateResource() => SaveResource(false);
    /// <summary>
    /// Creates (create true) or updates a resource from the trimmed form fields after a permission
    /// check and confirmation, then reloads the resource list on success.
    /// </summary>
    private async Task SaveResource(bool create)
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            if (!await scope.Await(RequireTaskPermissionAsync(
                    OrganizationPermission.CalendarResourcesChange,
                    "Calendar resources"))) return;

            if (!await scope.Await(RequireTaskPermissionAsync(
                    OrganizationPermission.CalendarResourcesChange,
                    "Calendar resources"))) return;

            var org = _context.Current.ActiveOrganization;

            // Fields are checked after trimming. For example, an ID of "   " counts as empty and
            // brings up the "Resource Information Required" dialog.
            if (org is null || ResourceId.Trim().Length == 0 || ResourceName.Trim().Length == 0)
            {
                await scope.Await(WorkspaceAdminTools.Services.DialogService.ShowAsync("Resource Information Required", "Enter a resource ID and name."));
                return;
            }
            if (!await scope.Await(WorkspaceAdminTools.Services.DialogService.ConfirmHighImpactAsync(create ? "Create Calendar Resource?" : "Update Calendar Resource?", org.DisplayName, ResourceName.Trim() + "\nResource ID: " + ResourceId.Trim(), create ? "Creates this Calendar resource with capacity " + Capacity + "." : "Updates this Calendar resource. Capacity: " + Capacity + ".", create ? "Create" : "Update")))
                return;
            var reload = false;
            await scope.Await(Run(async () =>
            {
                // The email is taken from the selected resource, so a create after NewResource
                // sends an empty email.
                var result = await scope.Await(_service.SaveResourceAsync(org, new WorkspaceCalendarResource(ResourceId.Trim(), SelectedResource?.Email ?? "", ResourceName.Trim(), ResourceDescription.Trim(), Capacity, BuildingId.Trim()), create));
                SetDetails(result);
                if (!result.Success) await scope.Await(Fail("Could not save resource", result)); else reload = true;
            }));
            if (reload) await scope.Await(LoadResources());
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Deletes the selected resource by Id after a permission check and a confirmation naming it,
    /// then reloads the list.
    /// </summary>
    [RelayCommand] private async Task DeleteResource()
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            if (!await scope.Await(RequireTaskPermissionAsync(
                    OrganizationPermission.CalendarResourcesChange,
                    "Calendar resources"))) return;

            if (!await scope.Await(RequireTaskPermissionAsync(
                    OrganizationPermission.CalendarResourcesChange,
                    "Calendar resources"))) return;

            var org = _context.Current.ActiveOrganization;

            if (org is null || SelectedResource is null) return;
            if (!await scope.Await(WorkspaceAdminTools.Services.DialogService.ConfirmHighImpactAsync("Delete Calendar Resource?", org.DisplayName, SelectedResource.Name, "Permanently deletes calendar resource " + SelectedResource.Id + ".", "Delete")))
                return;
            var reload = false;
            await scope.Await(Run(async () =>
            {
                var result = await scope.Await(_service.DeleteResourceAsync(org, SelectedResource.Id, SelectedResource.Name));
                SetDetails(result);
                if (!result.Success) await scope.Await(Fail("Could not delete resource", result)); else reload = true;
            }));
            if (reload) await scope.Await(LoadResources());
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Lists events of the selected calendar between FromDate and the day after ToDate. Example:
    /// with FromDate and ToDate on the same day, the window covers that whole day. Both dates must
    /// be set.
    /// </summary>
    [RelayCommand] private async Task LoadEvents()
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            // Demo branch: two confirmed events, tomorrow from 10:00 to 11:00 and the day after
            // from 14:00 to 15:00, organized by the typed user.
            if(Services.Demo.DemoIsolationGate.IsActive){if(SelectedCalendar is null)return;Events.Clear();Events.Add(new("DEMO-EVENT-1","Project Review",DateTimeOffset.Now.AddDays(1).Date.AddHours(10),DateTimeOffset.Now.AddDays(1).Date.AddHours(11),UserEmail.Trim(),"confirmed"));Events.Add(new("DEMO-EVENT-2","Team Sync",DateTimeOffset.Now.AddDays(2).Date.AddHours(14),DateTimeOffset.Now.AddDays(2).Date.AddHours(15),UserEmail.Trim(),"confirmed"));TechnicalDetails="Demo Mode — calendar events loaded locally.";await Task.CompletedTask;return;}
            var org = _context.Current.ActiveOrganization;
            if (org is null || SelectedCalendar is null || FromDate is null || ToDate is null) return;
            await scope.Await(Run(async () =>
            {
                var result = await scope.Await(_service.ListEventsAsync(org, UserEmail.Trim(), SelectedCalendar.Id, FromDate.Value, ToDate.Value.AddDays(1)));
                SetDetails(result.Result);
                Events.Clear();
                foreach (var e in result.Events)
                    Events.Add(e);
                if (!result.Result.Success)
                    await scope.Await(Fail("Could not load events", result.Result));
            }));
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Deletes the selected event after a permission check and confirmation. The confirmation shows
    /// the start in the short "g" format, or nothing when Start is null.
    /// </summary>
    [RelayCommand] private async Task DeleteEvent()
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            if (!await scope.Await(RequireTaskPermissionAsync(
                    OrganizationPermission.CalendarEventsDelete,
                    "Calendar event deletion"))) return;

            if (!await scope.Await(RequireTaskPermissionAsync(
                    OrganizationPermission.CalendarEventsDelete,
                    "Calendar event deletion"))) return;

            var org = _context.Current.ActiveOrganization;

            if (org is null || SelectedCalendar is null || SelectedEvent is null) return;
            if (!await scope.Await(WorkspaceAdminTools.Services.DialogService.ConfirmHighImpactAsync("Delete Calendar Event?", org.DisplayName, SelectedEvent.Summary, "Deletes the event from " + SelectedCalendar.Name + " at " + SelectedEvent.Start?.ToString("g") + ". Attendees will be notified.", "Delete")))
                return;
            var reload = false;
            // Same reload pattern as the other changes: flag it inside Run and reload after Run
            // has released IsBusy.
            await scope.Await(Run(async () =>{var r = await scope.Await(_service.DeleteEventAsync(org, UserEmail.Trim(), SelectedCalendar.Id, SelectedEvent.Id, SelectedCalendar.Name, SelectedEvent.Summary));SetDetails(r);if(!r.Success)await scope.Await(Fail("Could not delete event", r));else reload = true;}));
            if (reload) await scope.Await(LoadEvents());
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Runs one service operation at a time. A call made while another is running returns at once
    /// without being queued. Exceptions other than a stale scope are shown as a dialog, so callers
    /// see failure only through that dialog or the result's Success flag.
    /// </summary>
    private async Task Run(Func<Task> work)
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            if (IsBusy) return;
            try
            {
                IsBusy = true;
                await scope.Await(work());
            }
            catch (Exception ex) when (ex is not StaleOrganizationViewException)
            {
                await scope.Await(WorkspaceAdminTools.Services.DialogService.ShowAsync("Calendar Operation Failed", ex.Message));
            }
            finally { if (scope.IsCurrent) IsBusy = false; }
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Fills the details panel with the connector method, command preview, exit code, stderr and
    /// stdout of the last operation.
    /// </summary>
    private void SetDetails(AdministrativeOperationResult r) => TechnicalDetails = $"Connector: {r.ConnectorMethod}\nCommand: {r.CommandPreview}\nExit code: {r.ExitCode}\n\n{r.StandardError}\n{r.StandardOutput}";
    /// <summary>
    /// Shows the connector's stderr, or a generic message when stderr is blank.
    /// </summary>
    private static Task Fail(string title, AdministrativeOperationResult r) => WorkspaceAdminTools.Services.DialogService.ShowAsync(title, string.IsNullOrWhiteSpace(r.StandardError) ? "The connector did not return more information." : r.StandardError);

    /// <summary>
    /// Tells the base class this page follows the active organization, which enables the view-state
    /// reset hooks below.
    /// </summary>
    protected override bool UsesOrganizationScope => true;

    /// <summary>
    /// Returns every list, selection, form field and banner value to its field-initializer default,
    /// including the 30-day event window.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        _allUsers?.Clear();
        UserSuggestions?.Clear();
        Calendars?.Clear();
        Permissions?.Clear();
        Resources?.Clear();
        Events?.Clear();
        OrganizationName = ""; AvailabilityMessage = ""; ShowOrganizationDetailsLink = true;
        AvailabilityBackground = "#EFF6FF"; AvailabilityBorder = "#B5D3F5"; AvailabilityForeground = "#243044";
        IsBusy = false; UserEmail = ""; SelectedCalendar = null; SelectedPermission = null;
        Role = "reader"; SelectedResource = null; ResourceId = ResourceName = ResourceDescription = BuildingId = "";
        Capacity = 0; SelectedEvent = null; FromDate = DateTimeOffset.Now.Date; ToDate = DateTimeOffset.Now.Date.AddDays(30);
        TechnicalDetails = "";
    }

    /// <summary>
    /// Clears IsBusy so operations started after a busy-state reset are not rejected by Run's busy
    /// check.
    /// </summary>
    protected override void ResetOrganizationBusyState()
    {
        base.ResetOrganizationBusyState();
        IsBusy = false;
    }
}
