/*
 * Drives one of four calendar admin pages (permissions, user calendars, resources or events),
 * chosen by a mode fixed at construction. On each organization context change it clears every
 * list, checks the mode's view permission and feature availability, and, outside resources mode,
 * loads user suggestions. Typing a known user's email loads that user's calendars, and selecting a
 * calendar then loads its permissions or events, depending on the mode. Writes check a task
 * permission, ask for confirmation, run through one busy-guarded runner, record connector details
 * and reload the affected list on success. While demo isolation is active, most loads and edits
 * build synthetic data locally instead of calling the service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Organizations;
namespace WorkspaceAdminTools.ViewModels.Pages;
public sealed partial class CalendarAdminViewModel:ViewModelBase
{
private readonly CalendarAdminService _service=new();
private readonly IUserAdminService _users=new WorkspaceAdminTools.Services.Admin.UserAdminService();
private readonly OrganizationContextService _context=OrganizationContextService.Instance;
/// <summary>
/// Users with a non-empty email, refilled on each context load. It feeds the suggestion list and
/// decides whether a typed email counts as a known user.
/// </summary>
private readonly List<WorkspaceAdminTools.Core.Models.DirectoryUser> _allUsers=[];
public CalendarToolMode Mode{get;}
public string Title{get;}
public Action? BackAction{get;set;}
public Action? OrganizationsAction{get;set;}
public bool IsPermissions=>Mode==CalendarToolMode.Permissions;
public bool IsUserCalendars=>Mode==CalendarToolMode.UserCalendars;
public bool IsResources=>Mode==CalendarToolMode.Resources;
public bool IsEvents=>Mode==CalendarToolMode.Events;
/// <summary>
/// Every mode except Resources works against one user's calendars, so it needs a user email first.
/// </summary>
public bool NeedsUser=>!IsResources;
public ObservableCollection<string> UserSuggestions{get;}=[];
public ObservableCollection<WorkspaceCalendar> Calendars{get;}=[];
public ObservableCollection<WorkspaceCalendarAcl> Permissions{get;}=[];
public ObservableCollection<WorkspaceCalendarResource> Resources{get;}=[];
public ObservableCollection<WorkspaceCalendarEvent> Events{get;}=[];
public ObservableCollection<string> Roles{get;}=new(["freeBusyReader","reader","writer"]);
[ObservableProperty] private string _organizationName="";
[ObservableProperty] private string _availabilityMessage="";
[ObservableProperty] private bool _showOrganizationDetailsLink=true;
[ObservableProperty] private string _availabilityBackground="#EFF6FF";
[ObservableProperty] private string _availabilityBorder="#B5D3F5";
[ObservableProperty] private string _availabilityForeground="#243044";
[ObservableProperty] private bool _isBusy;
[ObservableProperty] private string _userEmail="";
[ObservableProperty] private WorkspaceCalendar? _selectedCalendar;
[ObservableProperty] private WorkspaceCalendarAcl? _selectedPermission;
[ObservableProperty] private string _role="reader";
[ObservableProperty] private WorkspaceCalendarResource? _selectedResource;
[ObservableProperty] private string _resourceId="";
[ObservableProperty] private string _resourceName="";
[ObservableProperty] private string _resourceDescription="";
[ObservableProperty] private int _capacity;
[ObservableProperty] private string _buildingId="";
[ObservableProperty] private WorkspaceCalendarEvent? _selectedEvent;
/// <summary>
/// The event range defaults to today through 30 days later. LoadEvents adds one day to the end so
/// the last chosen day is included.
/// </summary>
[ObservableProperty] private DateTimeOffset? _fromDate=DateTimeOffset.Now.Date;
[ObservableProperty] private DateTimeOffset? _toDate=DateTimeOffset.Now.Date.AddDays(30);
[ObservableProperty] private string _technicalDetails="";
public CalendarAdminViewModel(CalendarToolMode mode)
{Mode=mode;Title=mode switch{CalendarToolMode.Permissions=>"Calendar Permissions",CalendarToolMode.UserCalendars=>"User Calendars",CalendarToolMode.Resources=>"Resource Calendars",_=>"Event Administration"};
// Every context change reloads the page. The handler is async void in effect, so it is not awaited
// by whoever raises the event.
_context.ContextChanged+=async(_,e)=>await LoadContextAsync(e.Snapshot);
// The first load is started and not awaited, so the constructor returns before users or
// availability are known.
_=LoadContextAsync(_context.Current);}
private async Task LoadContextAsync(OrganizationContextSnapshot snapshot)
{if(Services.Demo.DemoIsolationGate.IsActive){Services.Demo.DemoWorkspaceFeatureState.EnsureRuntime();Clear();OrganizationName=Services.Demo.DemoModeRuntime.Current.Domain.Contains("demo2",StringComparison.OrdinalIgnoreCase)?"Demo 2":"Demo Mode";AvailabilityMessage="Demo Mode — Calendar operations are simulated locally.";ShowOrganizationDetailsLink=false;AvailabilityBackground="#FFF3CD";AvailabilityBorder="#FFE08A";AvailabilityForeground="#6B4F00";
// Demo users with a blank email are skipped. This keeps the same non-empty email rule as the live
// path.
var users=Services.Demo.DemoModeRuntime.Current.Users;foreach(var user in users){if(!string.IsNullOrWhiteSpace(user.Email))_allUsers.Add(user);}FilterUsers("");return;}
// Clearing happens before the checks, so data from the previous organization never survives a
// switch, even when access is then denied.
OrganizationName=snapshot.ActiveOrganization?.DisplayName??"No organization selected";Clear();
if(snapshot.ActiveOrganization is null){AvailabilityMessage="Select an organization.";return;}
// Each mode maps to its own view permission. The same permission is also passed to GetUsersAsync
// below.
var permission=Mode switch{CalendarToolMode.Permissions=>OrganizationPermission.CalendarPermissionsView,CalendarToolMode.UserCalendars=>OrganizationPermission.CalendarView,CalendarToolMode.Resources=>OrganizationPermission.CalendarResourcesView,_=>OrganizationPermission.CalendarEventsView};
if(!OrganizationPermissionService.HasActivePermission(permission)){AvailabilityMessage=$"{Title} is not available for this role.";TechnicalDetails="";return;}
// Resources mode asks for the "directory" feature's availability, and the other modes ask for
// "calendar". The returned banner text and colours replace the defaults.
var availability=new FeatureAvailabilityService().Get(snapshot.ActiveOrganization,IsResources?"directory":"calendar",Title,true);AvailabilityMessage=availability.Message;ShowOrganizationDetailsLink=availability.ShowOrganizationDetailsLink;AvailabilityBackground=availability.BannerBackground;AvailabilityBorder=availability.BannerBorder;AvailabilityForeground=availability.BannerForeground;
// Resources mode has no user picker. Its data loads through ActivateAsync or the LoadResources
// command instead.
if(IsResources)return;
// A failed user lookup is swallowed, and only a note is appended to the banner. The page stays
// usable because calendars can still be loaded for a typed email.
try{foreach(var user in await _users.GetUsersAsync(snapshot.ActiveOrganization,permission)){if(user.Email.Length>0)_allUsers.Add(user);}FilterUsers("");}
catch{AvailabilityMessage+=" User suggestions could not be loaded; enter an email manually.";}}
/// <summary>
/// Only resources mode loads anything on activation. The other modes wait for a user email.
/// </summary>
public Task ActivateAsync()=>IsResources?LoadResources():Task.CompletedTask;
private void Clear(){_allUsers.Clear();UserSuggestions.Clear();Calendars.Clear();Permissions.Clear();Resources.Clear();Events.Clear();UserEmail=string.Empty;SelectedCalendar=null;}
/// <summary>
/// Matching uses the trimmed query against email or display name, case-insensitively, and an empty
/// query matches all. Results are sorted by display name, de-duplicated by email ignoring case and
/// capped at 100. For example, " ann " becomes "ann" and matches both ann@… and a user displayed as
/// "Joanne".
/// </summary>
private void FilterUsers(string query){var q=query.Trim();UserSuggestions.Clear();foreach(var user in _allUsers.Where(x=>q.Length==0||x.Email.Contains(q,StringComparison.OrdinalIgnoreCase)||x.DisplayName.Contains(q,StringComparison.OrdinalIgnoreCase)).OrderBy(x=>x.DisplayName).Select(x=>x.Email).Distinct(StringComparer.OrdinalIgnoreCase).Take(100))UserSuggestions.Add(user);}
/// <summary>
/// An exact, case-insensitive match of the trimmed text to a known email starts LoadCalendars
/// without awaiting it. Any other text only refilters suggestions, posted to the UI thread. An
/// unknown email therefore needs the LoadCalendars command to be run explicitly.
/// </summary>
partial void OnUserEmailChanged(string value){if(_allUsers.Any(x=>x.Email.Equals(value.Trim(),StringComparison.OrdinalIgnoreCase)))_ = LoadCalendars();else Avalonia.Threading.Dispatcher.UIThread.Post(()=>FilterUsers(value));}
/// <summary>
/// Dependent lists are cleared on every change. Loading is skipped while busy, because
/// LoadCalendars selects a calendar inside Run and loads the dependent list itself after Run ends;
/// starting it here would be dropped by Run's busy guard.
/// </summary>
partial void OnSelectedCalendarChanged(WorkspaceCalendar? value){Permissions.Clear();Events.Clear();if(value is null||IsBusy)return;if(IsPermissions)_=LoadPermissions();else if(IsEvents)_=LoadEvents();}
[RelayCommand] private void Back()=>BackAction?.Invoke();
[RelayCommand] private void OpenOrganizations()=>OrganizationsAction?.Invoke();
/// <summary>
/// Demo branch: it creates a primary and a team calendar whose ids derive from the trimmed email,
/// selects the primary one, then loads permissions or events for the mode.
/// </summary>
[RelayCommand] private async Task LoadCalendars()
{if(Services.Demo.DemoIsolationGate.IsActive){if(string.IsNullOrWhiteSpace(UserEmail))return;Calendars.Clear();Permissions.Clear();Events.Clear();Calendars.Add(new(UserEmail.Trim(),$"{UserEmail.Trim()} — Primary","owner","America/New_York",true));Calendars.Add(new("team-"+UserEmail.Trim(),"Team Calendar","writer","America/New_York",false));SelectedCalendar=Calendars[0];TechnicalDetails="Demo Mode — calendars loaded from isolated synthetic data.";if(IsPermissions)await LoadPermissions(); else if(IsEvents)await LoadEvents();return;}
// The primary calendar is preferred, falling back to the first one. The dependent load runs after
// Run so IsBusy is already false, otherwise Run would ignore it.
var org=_context.Current.ActiveOrganization;if(org is null||string.IsNullOrWhiteSpace(UserEmail))return;await Run(async()=>{var result=await _service.ListCalendarsAsync(org,UserEmail.Trim());SetDetails(result.Result);Calendars.Clear();foreach(var calendar in result.Calendars)Calendars.Add(calendar);SelectedCalendar=Calendars.FirstOrDefault(x=>x.Primary)??Calendars.FirstOrDefault();if(!result.Result.Success)await Fail("Could not load calendars",result.Result);});if(SelectedCalendar is null)return;if(IsPermissions)await LoadPermissions();else if(IsEvents)await LoadEvents();}
/// <summary>
/// Demo branch: it adds an owner entry for the current user and a reader entry for a group address
/// on the demo domain.
/// </summary>
[RelayCommand] private async Task LoadPermissions()
{if(Services.Demo.DemoIsolationGate.IsActive){if(SelectedCalendar is null)return;Permissions.Clear();Permissions.Add(new("DEMO-ACL-OWNER","user",UserEmail.Trim(),"owner"));Permissions.Add(new("DEMO-ACL-TEAM","group","calendar-users@"+Services.Demo.DemoModeRuntime.Current.Domain,"reader"));TechnicalDetails="Demo Mode — calendar permissions loaded locally.";await Task.CompletedTask;return;}
// The ACL list is requested with the user email as well as the calendar id, so it depends on
// UserEmail still matching the loaded calendars.
var org=_context.Current.ActiveOrganization;if(org is null||SelectedCalendar is null)return;await Run(async()=>{var result=await _service.ListAclAsync(org,UserEmail.Trim(),SelectedCalendar.Id);SetDetails(result.Result);Permissions.Clear();foreach(var acl in result.Acl)Permissions.Add(acl);if(!result.Result.Success)await Fail("Could not load calendar permissions",result.Result);});}
/// <summary>
/// The view supplies this callback. When it is unset, the AddPermission command does nothing.
/// </summary>
public Func<Task>? ShowAddPermissionDialogAsync{get;set;}
[RelayCommand] private async Task AddPermission()
{
  if(ShowAddPermissionDialogAsync is not null)
  {
    await ShowAddPermissionDialogAsync();
  }
}

public async Task AddPermissionAsync(string type,string value,string role)
{
  // The change permission must pass before any demo or live work; a false result ends the call.
  if(!await RequireTaskPermissionAsync(OrganizationPermission.CalendarPermissionsChange,"Calendar permissions"))return;
  if(!await RequireTaskPermissionAsync(OrganizationPermission.CalendarPermissionsChange,"Calendar permissions"))return;

  // Demo branch: it checks that demo writes are allowed, then adds an entry locally whose id ends
  // with the first 8 hex characters of a new GUID. Empty-value rules match the live path.
  if(Services.Demo.DemoIsolationGate.IsActive){if(SelectedCalendar is null)return;Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();var normalized=type.Trim().ToLowerInvariant();var demoValue=normalized=="default"?"":value.Trim();if(normalized!="default"&&demoValue.Length==0)return;Permissions.Add(new("DEMO-ACL-"+Guid.NewGuid().ToString("N")[..8],normalized,demoValue,role));TechnicalDetails="Demo Mode — permission added locally.";await Task.CompletedTask;return;}
  var org=_context.Current.ActiveOrganization;if(org is null||SelectedCalendar is null)return;
  var normalizedType=type.Trim().ToLowerInvariant();
  var normalizedValue=normalizedType=="default"?"":value.Trim();
  if(normalizedType!="default"&&string.IsNullOrWhiteSpace(normalizedValue))return;
  if(!await WorkspaceAdminTools.Services.DialogService.ConfirmHighImpactAsync("Add Calendar Permission?",org.DisplayName,SelectedCalendar.Name+"\nCalendar ID: "+SelectedCalendar.Id,normalizedType=="default"?$"Grant {role} access to the default scope.":$"Grant {role} access to {normalizedType}:{normalizedValue}.","Add")) return;
  // The done flag is set only on success inside Run. The reload runs after Run returns, because a
  // LoadPermissions call inside it would be dropped by the busy guard.
  var done=false;await Run(async()=>{var result=await _service.SetAclAsync(org,UserEmail.Trim(),SelectedCalendar.Id,normalizedType,normalizedValue,role,SelectedCalendar.Name);SetDetails(result);if(!result.Success){await Fail("Could not add permission",result);return;}Services.Notifications.NotificationService.ShowSuccess("Calendar permission added",SelectedCalendar.Name);done=true;});if(done)await LoadPermissions();}
[RelayCommand] private async Task DeletePermission()
{
  // Removal needs the same change permission as adding.
  if(!await RequireTaskPermissionAsync(OrganizationPermission.CalendarPermissionsChange,"Calendar permissions"))return;
  if(!await RequireTaskPermissionAsync(OrganizationPermission.CalendarPermissionsChange,"Calendar permissions"))return;

  // Demo removal only touches the local list and clears the selection.
  if(Services.Demo.DemoIsolationGate.IsActive){if(SelectedPermission is null)return;Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();Permissions.Remove(SelectedPermission);SelectedPermission=null;TechnicalDetails="Demo Mode — permission removed locally.";await Task.CompletedTask;return;}
  var org=_context.Current.ActiveOrganization;if(org is null||SelectedCalendar is null||SelectedPermission is null)return;
  if(!await WorkspaceAdminTools.Services.DialogService.ConfirmHighImpactAsync("Remove Calendar Permission?",org.DisplayName,SelectedPermission.ScopeType+":"+SelectedPermission.ScopeValue,$"Remove {SelectedPermission.Role} access from calendar {SelectedCalendar.Name}.","Remove")) return;
  // The whole selected ACL entry is passed, not just its id. On success the list is reloaded after
  // Run so the busy guard does not block it.
  var done=false;await Run(async()=>{var result=await _service.DeleteAclAsync(org,UserEmail.Trim(),SelectedCalendar.Id,SelectedPermission,SelectedCalendar.Name);SetDetails(result);if(!result.Success){await Fail("Could not remove permission",result);return;}done=true;});if(done)await LoadPermissions();}
/// <summary>
/// In demo mode, two synthetic rooms are built on the demo domain, and the permission check below
/// is never reached.
/// </summary>
[RelayCommand] private async Task LoadResources()
{if(Services.Demo.DemoIsolationGate.IsActive){Resources.Clear();var domain=Services.Demo.DemoModeRuntime.Current.Domain;Resources.Add(new("conf-a","conf-a@"+domain,"Conference Room A","Main conference room",12,"HQ"));Resources.Add(new("focus-1","focus-1@"+domain,"Focus Room 1","Small focus room",2,"HQ"));TechnicalDetails="Demo Mode — calendar resources loaded locally.";await Task.CompletedTask;return;}
var org=_context.Current.ActiveOrganization;if(org is null)return;
// The view permission is rechecked here because this command can run through ActivateAsync or
// directly, independently of the context load.
if(!OrganizationPermissionService.HasActivePermission(OrganizationPermission.CalendarResourcesView)){Resources.Clear();AvailabilityMessage="Resource Calendars are not available for this role.";TechnicalDetails="";return;}
await Run(async()=>{var result=await _service.ListResourcesAsync(org);SetDetails(result.Result);Resources.Clear();foreach(var resource in result.Resources)Resources.Add(resource);if(!result.Result.Success)await Fail("Could not load calendar resources",result.Result);});}
/// <summary>
/// Selecting a resource copies its fields into the editable form. A null selection leaves the form
/// alone, so NewResource blanks it itself.
/// </summary>
partial void OnSelectedResourceChanged(WorkspaceCalendarResource? value){if(value is null)return;ResourceId=value.Id;ResourceName=value.Name;ResourceDescription=value.Description;Capacity=value.Capacity;BuildingId=value.BuildingId;}
/// <summary>
/// Clearing the selection first means the follow-up field resets are not overwritten by
/// OnSelectedResourceChanged.
/// </summary>
[RelayCommand] private void NewResource(){SelectedResource=null;ResourceId=ResourceName=ResourceDescription=BuildingId="";Capacity=0;}
[RelayCommand] private Task CreateResource()=>SaveResource(true);
[RelayCommand] private Task UpdateResource()=>SaveResource(false);
/// <summary>
/// Shared by create and update, and the flag only changes the confirmation wording and the service
/// mode. A blank trimmed id or name shows an information dialog instead of saving.
/// </summary>
private async Task SaveResource(bool create)
{
  if(!await RequireTaskPermissionAsync(OrganizationPermission.CalendarResourcesChange,"Calendar resources"))return;
  if(!await RequireTaskPermissionAsync(OrganizationPermission.CalendarResourcesChange,"Calendar resources"))return;

  var org=_context.Current.ActiveOrganization;if(org is null||ResourceId.Trim().Length==0||ResourceName.Trim().Length==0){await WorkspaceAdminTools.Services.DialogService.ShowAsync("Resource Information Required","Enter a resource ID and name.");return;}
  if(!await WorkspaceAdminTools.Services.DialogService.ConfirmHighImpactAsync(create?"Create Calendar Resource?":"Update Calendar Resource?",org.DisplayName,ResourceName.Trim()+"\nResource ID: "+ResourceId.Trim(),create?$"Creates this Calendar resource with capacity {Capacity}.":$"Updates this Calendar resource. Capacity: {Capacity}.",create?"Create":"Update")) return;
  // The email comes from the selected resource, or is empty after NewResource. Text fields are
  // trimmed, and capacity is sent as entered.
  var done=false;await Run(async()=>{var result=await _service.SaveResourceAsync(org,new(ResourceId.Trim(),SelectedResource?.Email??"",ResourceName.Trim(),ResourceDescription.Trim(),Capacity,BuildingId.Trim()),create);SetDetails(result);if(!result.Success){await Fail("Could not save resource",result);return;}done=true;});if(done)await LoadResources();}

[RelayCommand] private async Task DeleteResource()
{
  if(!await RequireTaskPermissionAsync(OrganizationPermission.CalendarResourcesChange,"Calendar resources"))return;
  if(!await RequireTaskPermissionAsync(OrganizationPermission.CalendarResourcesChange,"Calendar resources"))return;

  var org=_context.Current.ActiveOrganization;if(org is null||SelectedResource is null)return;
  // Deletion goes by resource id, and the name is passed along for the service's own use.
  if(!await WorkspaceAdminTools.Services.DialogService.ConfirmHighImpactAsync("Delete Calendar Resource?",org.DisplayName,SelectedResource.Name,$"Permanently deletes calendar resource {SelectedResource.Id}.","Delete")) return;
  var done=false;await Run(async()=>{var result=await _service.DeleteResourceAsync(org,SelectedResource.Id,SelectedResource.Name);SetDetails(result);if(!result.Success){await Fail("Could not delete resource",result);return;}done=true;});if(done)await LoadResources();}
/// <summary>
/// The demo events are built for tomorrow 10–11 and the day after 14–15, with the organizer set to
/// the typed email.
/// </summary>
[RelayCommand] private async Task LoadEvents()
{if(Services.Demo.DemoIsolationGate.IsActive){if(SelectedCalendar is null)return;Events.Clear();Events.Add(new("DEMO-EVENT-1","Project Review",DateTimeOffset.Now.AddDays(1).Date.AddHours(10),DateTimeOffset.Now.AddDays(1).Date.AddHours(11),UserEmail.Trim(),"confirmed"));Events.Add(new("DEMO-EVENT-2","Team Sync",DateTimeOffset.Now.AddDays(2).Date.AddHours(14),DateTimeOffset.Now.AddDays(2).Date.AddHours(15),UserEmail.Trim(),"confirmed"));TechnicalDetails="Demo Mode — calendar events loaded locally.";await Task.CompletedTask;return;}
// Both dates must be set. The end is pushed one day forward, so a range from today to today+30
// ends at the start of today+31 and includes events on the last chosen day.
var org=_context.Current.ActiveOrganization;if(org is null||SelectedCalendar is null||FromDate is null||ToDate is null)return;await Run(async()=>{var result=await _service.ListEventsAsync(org,UserEmail.Trim(),SelectedCalendar.Id,FromDate.Value,ToDate.Value.AddDays(1));SetDetails(result.Result);Events.Clear();foreach(var item in result.Events)Events.Add(item);if(!result.Result.Success)await Fail("Could not load events",result.Result);});}
[RelayCommand] private async Task DeleteEvent()
{
  if(!await RequireTaskPermissionAsync(OrganizationPermission.CalendarEventsDelete,"Calendar event deletion"))return;
  if(!await RequireTaskPermissionAsync(OrganizationPermission.CalendarEventsDelete,"Calendar event deletion"))return;

  var org=_context.Current.ActiveOrganization;if(org is null||SelectedCalendar is null||SelectedEvent is null)return;
  // The confirmation states that attendees will be notified, and shows the event start in the
  // general short format.
  if(!await WorkspaceAdminTools.Services.DialogService.ConfirmHighImpactAsync("Delete Calendar Event?",org.DisplayName,SelectedEvent.Summary,$"Deletes the event from {SelectedCalendar.Name} at {SelectedEvent.Start:g}. Attendees will be notified.","Delete")) return;
  // As with the other writes, the list reloads only on success and only after Run has cleared
  // IsBusy.
  var done=false;await Run(async()=>{var result=await _service.DeleteEventAsync(org,UserEmail.Trim(),SelectedCalendar.Id,SelectedEvent.Id,SelectedCalendar.Name,SelectedEvent.Summary);SetDetails(result);if(!result.Success){await Fail("Could not delete event",result);return;}done=true;});if(done)await LoadEvents();}
/// <summary>
/// A call made while another is running returns at once without doing anything. Exceptions become
/// an error dialog instead of propagating, and IsBusy is always reset in finally.
/// </summary>
private async Task Run(Func<Task> work){if(IsBusy)return;try{IsBusy=true;await work();}catch(Exception ex){await WorkspaceAdminTools.Services.DialogService.ShowAsync("Calendar Operation Failed",ex.Message);}finally{IsBusy=false;}}
/// <summary>
/// TechnicalDetails shows the connector method, command preview and exit code, followed by stderr
/// and then stdout.
/// </summary>
private void SetDetails(AdministrativeOperationResult r)=>TechnicalDetails=$"Connector: {r.ConnectorMethod}\nCommand: {r.CommandPreview}\nExit code: {r.ExitCode}\n\n{r.StandardError}\n{r.StandardOutput}";
/// <summary>
/// When stderr is blank, the dialog falls back to a generic message.
/// </summary>
private static Task Fail(string title,AdministrativeOperationResult r)=>WorkspaceAdminTools.Services.DialogService.ShowAsync(title,string.IsNullOrWhiteSpace(r.StandardError)?"The connector did not return more information.":r.StandardError);
}
