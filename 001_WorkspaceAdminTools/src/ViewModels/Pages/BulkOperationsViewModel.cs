/*
 * Lets an administrator pick directory users of the active organization and run one chosen
 * Workspace operation on each of them in turn, plus a small hub model that forwards two navigation
 * commands. Load fills a master list from the user service and, when a signed-in identity was
 * supplied, labels each user as Employee, Generic ID or Freelancer from organization-wide cloud
 * data. Filter copies matching entries from that master list into the bound Users collection. Run
 * checks the selection and target, asks for confirmation, then calls Execute once per selected
 * user and records one result per user.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class BulkOperationsViewModel : ViewModelBase
{
    private readonly IUserAdminService _users;
    private readonly BulkAdminService _bulk;
    private readonly IDelegationService _delegates;
    private readonly IVacationResponderService _vacation;
    private readonly CalendarAdminService _calendar;
    private readonly OrganizationContextService _context;
    /// <summary>
    /// Only the identity-taking constructor sets this, so with the parameterless constructor every
    /// user stays labelled Employee.
    /// </summary>
    private readonly WorkspaceAuditApiClient? _organizationLicensingClient;
    /// <summary>
    /// Master list of all loaded users; Users holds only the filtered view of these same objects,
    /// so selections survive changes to the search.
    /// </summary>
    private readonly List<BulkChoice> _all = new();
    /// <summary>
    /// Incremented by each Load so that a slower, older load can see it has been overtaken and drop
    /// its results.
    /// </summary>
    private int _loadVersion;

    [ObservableProperty] private string userSearch = "";
    [ObservableProperty] private string selectedOperation = "Add Gmail delegate";
    [ObservableProperty] private string target = "";
    [ObservableProperty] private string vacationSubject = "Out of office";
    [ObservableProperty] private string vacationMessage = "I am currently out of the office.";
    [ObservableProperty] private string calendarRole = "freeBusyReader";
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string status = "Select users and an operation.";

    /// <summary>
    /// Invoked by the Back command.
    /// </summary>
    public Action? BackAction { get; set; }

    public ObservableCollection<BulkChoice> Users { get; } = new();
    public ObservableCollection<BulkAdminResult> Results { get; } = new();
    public ObservableCollection<string> Operations { get; } = new() { "Add Gmail delegate", "Remove Gmail delegate", "Enable vacation responder", "Disable vacation responder", "Suspend users", "Unsuspend users", "Add Calendar permission" };
    public ObservableCollection<string> CalendarRoles { get; } = new() { "freeBusyReader", "reader", "writer" };

    /// <summary>
    /// True for both delegate operations and for the calendar operation; the vacation and suspend
    /// operations need no target.
    /// </summary>
    public bool NeedsTarget => SelectedOperation.Contains("delegate", StringComparison.OrdinalIgnoreCase) || SelectedOperation.Contains("Calendar", StringComparison.OrdinalIgnoreCase);
    public bool IsVacation => SelectedOperation == "Enable vacation responder";
    public bool IsCalendar => SelectedOperation.Contains("Calendar", StringComparison.OrdinalIgnoreCase);

    /// <remarks>
    /// Without a signed-in <see cref="GoogleIdentityService"/> no organization-wide Generic ID and
    /// Freelancer information is loaded.
    /// </remarks>
    public BulkOperationsViewModel()
    {
        _users = new UserAdminService(); _bulk = new BulkAdminService(); _delegates = new DelegationService(); _vacation = new VacationResponderService(); _calendar = new CalendarAdminService();
        _context = OrganizationContextService.Instance;
        Initialize();
    }

    public BulkOperationsViewModel(GoogleIdentityService identity)
    {
        _users = new UserAdminService(); _bulk = new BulkAdminService(); _delegates = new DelegationService(); _vacation = new VacationResponderService(); _calendar = new CalendarAdminService();
        _context = OrganizationContextService.Instance;
        _organizationLicensingClient = new WorkspaceAuditApiClient(identity);
        Initialize();
    }

    private void Initialize()
    {
        // Any change of organization context starts a fresh load, fire-and-forget.
        _context.ContextChanged += (_, _) => _ = Load();
        _ = Load();
    }

    private async Task Load()
    {
        var version = ++_loadVersion;
        // Both lists are cleared before the organization check, so switching to no active
        // organization leaves an empty list.
        _all.Clear();
        Users.Clear();
        var org = _context.Current.ActiveOrganization;
        if (org is null) return;
        try
        {
            var directoryUsers = await _users.GetUsersAsync(org, OrganizationPermission.BulkExecute);

            // Freelancers and Generic IDs are organization-wide. Load them once for the
            // organization and classify each looked-up user by which set their email belongs to.
            var genericByEmail = new Dictionary<string, CloudGenericIdGovernance>(StringComparer.OrdinalIgnoreCase);
            var freelancerByEmail = new Dictionary<string, CloudFreelancerGovernance>(StringComparer.OrdinalIgnoreCase);
            if (_organizationLicensingClient is not null)
            {
                try
                {
                    var cloudOrgs = await _organizationLicensingClient.GetOrganizationsAsync();
                    // Domains are compared after trimming spaces and a leading '@', ignoring case,
                    // so "@Example.com " matches "example.com".
                    var cloudOrg = cloudOrgs.FirstOrDefault(item =>
                        string.Equals(item.PrimaryDomain.Trim().TrimStart('@'), org.Domain.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase));
                    if (cloudOrg is not null && !string.IsNullOrWhiteSpace(cloudOrg.OrganizationId))
                    {
                        foreach (var account in await _organizationLicensingClient.GetGenericIdsAsync(cloudOrg.OrganizationId))
                            if (!string.IsNullOrWhiteSpace(account.Email)) genericByEmail[account.Email.Trim()] = account;
                        foreach (var account in await _organizationLicensingClient.GetFreelancersAsync(cloudOrg.OrganizationId))
                            if (!string.IsNullOrWhiteSpace(account.Email)) freelancerByEmail[account.Email.Trim()] = account;
                    }
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[BulkOperations] Could not load organization generic-ID/freelancer info: {ex.Message}"); }
            }

            // A newer load has started; its results replace this one.
            if (version != _loadVersion) return;

            // On a cloud lookup failure the dictionaries stay empty and each user is simply
            // labelled Employee.
            foreach (DirectoryUser user in directoryUsers)
            {
                var email = user.Email.Trim();
                var employeeGroup = "Employee";
                // Organization-context fallback default; superseded by the governance management
                // group whenever this user is in the organization-wide generic-ID/freelancer set.
                var groupName = user.OrganizationalUnit ?? "";
                // Generic ID is checked first, so an email present in both sets is treated as a
                // Generic ID.
                if (genericByEmail.TryGetValue(email, out var generic))
                {
                    employeeGroup = "Generic ID";
                    if (!string.IsNullOrWhiteSpace(generic.ManagementGroupId)) groupName = generic.ManagementGroupId;
                }
                else if (freelancerByEmail.TryGetValue(email, out var freelancer))
                {
                    employeeGroup = "Freelancer";
                    if (!string.IsNullOrWhiteSpace(freelancer.ManagementGroupId)) groupName = freelancer.ManagementGroupId;
                }

                _all.Add(new BulkChoice(email, user.DisplayName, groupName, employeeGroup, user.LastLogin));
            }

            // Reapplies the current search text so the visible list matches what the user has
            // typed.
            Filter();
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    private void Filter()
    {
        var query = UserSearch.Trim();
        Users.Clear();
        foreach (var user in _all.Where(x => x.Matches(query))) Users.Add(user);
    }

    /// <summary>
    /// Each keystroke rebuilds the visible list from the master list.
    /// </summary>
    partial void OnUserSearchChanged(string value) => Filter();
    partial void OnSelectedOperationChanged(string value)
    {
        // These computed properties depend on the operation, so the view must be told to re-read
        // them when it changes.
        OnPropertyChanged(nameof(NeedsTarget));
        OnPropertyChanged(nameof(IsVacation));
        OnPropertyChanged(nameof(IsCalendar));
    }

    /// <summary>
    /// Selects only the users currently shown by the search.
    /// </summary>
    [RelayCommand] private void SelectVisible() { foreach (var user in Users) user.IsSelected = true; }
    /// <summary>
    /// Clears selections on every loaded user, including those hidden by the search.
    /// </summary>
    [RelayCommand] private void ClearSelections() { foreach (var user in _all) user.IsSelected = false; }
    [RelayCommand] private void Back() => BackAction?.Invoke();

    [RelayCommand]
    private async Task Run()
    {
        var org = _context.Current.ActiveOrganization;
        // Taken from the master list, so users selected earlier but now filtered out are still
        // included.
        var users = _all.Where(x => x.IsSelected).ToArray();
        if (org is null || users.Length == 0) { await DialogService.ShowAsync("Users Required", "Select at least one user."); return; }
        // A target containing only spaces counts as empty.
        if (NeedsTarget && Target.Trim().Length == 0) { await DialogService.ShowAsync("Target Required", IsCalendar ? "Enter the user, group, or domain receiving Calendar access." : "Enter the delegate email address."); return; }

        // Nothing runs unless the confirmation dialog returns true.
        if (!await DialogService.ConfirmHighImpactAsync("Run Bulk Operation?", org.DisplayName, $"{users.Length:N0} selected user(s)", $"{SelectedOperation}. Target: {(NeedsTarget ? Target : "—")}. Each resulting command will be separately audited.", "Run", "Bulk operations may change multiple Google Workspace accounts. Verify the organization, user count, operation, and target before continuing."))
            return;

        Results.Clear(); IsBusy = true; var passed = 0;
        try
        {
            // Users are processed one after another; a failed result is recorded and the loop
            // continues, while an exception from Execute ends the run and the finally block still
            // clears IsBusy.
            for (var index = 0; index < users.Length; index++)
            {
                var user = users[index];
                Status = $"Running {SelectedOperation} for {user.Value} ({index + 1} of {users.Length})…";
                var result = await Execute(org, user.Value);
                // The target column is left empty for operations that take no target.
                Results.Add(new BulkAdminResult(user.Value, SelectedOperation, NeedsTarget ? Target : "", result.Success ? "Passed" : "Failed", result.StandardError));
                if (result.Success) passed++;
            }
            // For example, 5 selected users with 3 successes gives "Completed: 3 passed, 2
            // failed."
            Status = $"Completed: {passed:N0} passed, {users.Length - passed:N0} failed.";
        }
        finally { IsBusy = false; }
    }

    private Task<AdministrativeOperationResult> Execute(Models.Organizations.OrganizationProfile o, string user) => SelectedOperation switch
    {
        "Add Gmail delegate" => _delegates.AddDelegateAsync(o, user, Target.Trim()),
        "Remove Gmail delegate" => _delegates.RemoveDelegateAsync(o, user, Target.Trim()),
        "Enable vacation responder" => _vacation.ApplyAsync(o, user, new VacationResponderSettings { Enabled = true, Subject = VacationSubject, Message = VacationMessage }),
        "Disable vacation responder" => _vacation.DisableAsync(o, user),
        "Suspend users" => _bulk.SetSuspendedAsync(o, user, true),
        "Unsuspend users" => _bulk.SetSuspendedAsync(o, user, false),
        _ => _calendar.SetAclAsync(o, user, user, Target.Contains('@') ? "user" : "domain", Target.Trim(), CalendarRole)
    };
}

public partial class BulkToolsHubViewModel : ViewModelBase
{
    /// <summary>Invoked by the OpenGeneral command.</summary>
    public Action? OpenGeneralAction { get; set; }

    /// <summary>Invoked by the OpenGroups command.</summary>
    public Action? OpenGroupsAction { get; set; }

    /// <summary>
    /// Each command does nothing when its action has not been assigned.
    /// </summary>
    [RelayCommand] private void OpenGeneral() => OpenGeneralAction?.Invoke();

    [RelayCommand] private void OpenGroups() => OpenGroupsAction?.Invoke();
}
