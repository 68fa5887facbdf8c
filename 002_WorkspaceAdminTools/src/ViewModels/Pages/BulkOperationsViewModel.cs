/*
 * Backs a page that applies one chosen administrative operation to many directory users of the
 * active organization. Load fetches the users and, when a licensing client exists, tags each one
 * with a license type and management group, matched by trimmed email. It keeps them in _all and
 * shows a search-filtered copy in Users. Run checks the selection and target, asks for a
 * high-impact confirmation, then calls Execute for each selected user in turn and adds one
 * BulkAdminResult row per user. Load and Run both open an organization view scope, and if it goes
 * stale they stop without reporting anything.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Threading.Tasks; using CommunityToolkit.Mvvm.ComponentModel; using CommunityToolkit.Mvvm.Input; using WorkspaceAdminTools.Models.Admin; using WorkspaceAdminTools.Services; using WorkspaceAdminTools.Services.Admin; using System.Linq;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
namespace WorkspaceAdminTools.ViewModels.Pages;
public sealed partial class BulkOperationsViewModel : ViewModelBase
{ private readonly IUserAdminService _users; private readonly BulkAdminService _bulk; private readonly IDelegationService _delegates; private readonly IVacationResponderService _vacation; private readonly CalendarAdminService _calendar; private readonly WorkspaceAdminTools.Services.Organizations.OrganizationContextService _context; private readonly WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient? _organizationLicensingClient; public BulkOperationsViewModel() { _users = new UserAdminService(); _bulk = new BulkAdminService(); _delegates = new DelegationService(); _vacation = new VacationResponderService(); _calendar = new CalendarAdminService(); _context = WorkspaceAdminTools.Services.Organizations.OrganizationContextService.Instance; Initialize(); }
    /// <summary>
    /// Only this constructor creates the licensing client. With the parameterless constructor it
    /// stays null, Load skips the lookups, and every user is labelled "Employee".
    /// </summary>
    public BulkOperationsViewModel(GoogleIdentityService identity) : this() => _organizationLicensingClient = new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(identity);
    /// <summary>
    /// _all holds every loaded user and Users is only the filtered view. Selection lives on the
    /// shared BulkChoice objects, so Run reads _all and still includes selected users that the
    /// current search hides.
    /// </summary>
    private readonly List<BulkChoice> _all = new(); public System.Action? BackAction { get; set; }
    public ObservableCollection<BulkChoice> Users { get; } = new(); public ObservableCollection<BulkAdminResult> Results { get; } = new();
    /// <summary>
    /// IsVacation and Execute's switch match these strings exactly. An entry that Execute does not
    /// list falls through to its Calendar ACL arm.
    /// </summary>
    public ObservableCollection<string> Operations { get; } = new(["Add Gmail delegate", "Remove Gmail delegate", "Enable vacation responder", "Disable vacation responder", "Suspend users", "Unsuspend users", "Add Calendar permission"]);
    public ObservableCollection<string> CalendarRoles { get; } = new(["freeBusyReader", "reader", "writer"]);
    [ObservableProperty] private string userSearch = ""; [ObservableProperty, NotifyPropertyChangedFor(nameof(NeedsTarget)), NotifyPropertyChangedFor(nameof(IsVacation)), NotifyPropertyChangedFor(nameof(IsCalendar))] private string selectedOperation = "Add Gmail delegate";
    [ObservableProperty] private string target = ""; [ObservableProperty] private string vacationSubject = "Out of office"; [ObservableProperty] private string vacationMessage = "I am currently out of the office."; [ObservableProperty] private string calendarRole = "freeBusyReader"; [ObservableProperty] private bool isBusy; [ObservableProperty] private string status = "Select users and an operation.";
    /// <summary>
    /// The substring tests are case-insensitive, so this is true for both delegate operations and
    /// for "Add Calendar permission".
    /// </summary>
    public bool NeedsTarget => SelectedOperation.Contains("delegate", System.StringComparison.OrdinalIgnoreCase) || SelectedOperation.Contains("Calendar", System.StringComparison.OrdinalIgnoreCase);
    public bool IsVacation => SelectedOperation == "Enable vacation responder"; public bool IsCalendar => SelectedOperation.Contains("Calendar", System.StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Every context change starts a fresh Load without awaiting it. Load handles its own
    /// exceptions, so nothing escapes the discarded task.
    /// </summary>
    private void Initialize() { _context.ContextChanged += (_, _) => _ = Load(); _ = Load(); }
    private async Task Load()
    {
        // The scope is taken before anything is cleared, so a Load started by a later context
        // change makes this one stale and stops it at its next ThrowIfStale or Await.
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
        _all.Clear(); Users.Clear();
        var organization = _context.Current.ActiveOrganization;
        // With no active organization, or without the BulkExecute permission, both lists stay
        // empty and Status is left unchanged.
        if (organization is null || !OrganizationPermissionService.HasActivePermission(OrganizationPermission.BulkExecute)) return;
        try
        {
            var directoryUsers = await orgScope.Await(_users.GetUsersAsync(organization, OrganizationPermission.BulkExecute));

            var genericByEmail = new Dictionary<string, CloudGenericIdGovernance>(System.StringComparer.OrdinalIgnoreCase);
            var freelancerByEmail = new Dictionary<string, CloudFreelancerGovernance>(System.StringComparer.OrdinalIgnoreCase);
            if (_organizationLicensingClient is not null)
                try
                {
                    var cloudOrganizations = await orgScope.Await(_organizationLicensingClient.GetOrganizationsAsync());
                    // Both domains have whitespace and a leading '@' removed and are compared
                    // case-insensitively, so "@Example.com " matches "example.com".
                    var cloudOrganization = cloudOrganizations.FirstOrDefault(item =>
                        string.Equals(item.PrimaryDomain.Trim().TrimStart('@'), organization.Domain.Trim().TrimStart('@'),
                            System.StringComparison.OrdinalIgnoreCase));
                    if (cloudOrganization is not null && !string.IsNullOrWhiteSpace(cloudOrganization.OrganizationId))
                    {
                        // Keys are trimmed emails in a case-insensitive dictionary, so a later
                        // entry with the same address replaces an earlier one.
                        foreach (var generic in await orgScope.Await(_organizationLicensingClient.GetGenericIdsAsync(cloudOrganization.OrganizationId)))
                            if (!string.IsNullOrWhiteSpace(generic.Email)) genericByEmail[generic.Email.Trim()] = generic;
                        foreach (var freelancer in await orgScope.Await(_organizationLicensingClient.GetFreelancersAsync(cloudOrganization.OrganizationId)))
                            if (!string.IsNullOrWhiteSpace(freelancer.Email)) freelancerByEmail[freelancer.Email.Trim()] = freelancer;
                    }
                }
                catch (Exception exception) when (exception is not WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException)
                {
                    // Keep user/group operations usable when the optional licensing metadata is unavailable.
                }

            // Emails are trimmed here too so they line up with the dictionary keys.
            foreach (var user in directoryUsers)
            {
                var email = user.Email.Trim();
                var licenseType = "Employee";
                var managementGroup = user.OrganizationalUnit ?? "";

                // A user found in both lookups is labelled "Generic ID" because that lookup runs
                // first. A blank governance group keeps the organizational unit as the management
                // group.
                if (genericByEmail.TryGetValue(email, out var generic))
                {
                    licenseType = "Generic ID";
                    if (!string.IsNullOrWhiteSpace(generic.ManagementGroupId)) managementGroup = generic.ManagementGroupId;
                }
                else if (freelancerByEmail.TryGetValue(email, out var freelancer))
                {
                    licenseType = "Freelancer";
                    if (!string.IsNullOrWhiteSpace(freelancer.ManagementGroupId)) managementGroup = freelancer.ManagementGroupId;
                }

                _all.Add(new BulkChoice(email, user.DisplayName, managementGroup, licenseType, user.LastLogin));
            }
            Filter();
        }
        catch (Exception exception) when (exception is not WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException) { Status = exception.Message; }
        }
        catch (WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Users is rebuilt from _all on every search change, and the query is trimmed before matching.
    /// </summary>
    private void Filter() { var q = UserSearch.Trim(); Users.Clear(); foreach (var user in _all.Where(x => x.Matches(q))) Users.Add(user); }
    partial void OnUserSearchChanged(string value) => Filter();
    /// <summary>
    /// SelectVisible marks only the filtered users, while ClearSelections clears every loaded user,
    /// including hidden ones.
    /// </summary>
    [RelayCommand] private void SelectVisible() { foreach (var user in Users) user.IsSelected = true; } [RelayCommand] private void ClearSelections() { foreach (var user in _all) user.IsSelected = false; }
    [RelayCommand] private void Back() => BackAction?.Invoke();
    [RelayCommand]
    private async Task Run()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
        // The selected users are captured once here, so selection changes made during the run do
        // not change who is processed.
        var organization = _context.Current.ActiveOrganization; var users = _all.Where(x => x.IsSelected).ToArray();
        if (organization is null || users.Length == 0) { await orgScope.Await(DialogService.ShowAsync("Users Required", "Select at least one user.")); return; }
        // Only the trimmed target must be non-empty. The confirmation and the result rows show
        // Target as typed.
        if (NeedsTarget && Target.Trim().Length == 0) { await orgScope.Await(DialogService.ShowAsync("Target Required", IsCalendar ? "Enter the user, group, or domain receiving Calendar access." : "Enter the delegate email address.")); return; }
        // If the dialog is declined, the method returns before Results is cleared, so the previous
        // run's rows stay visible.
        if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync("Run Bulk Operation?", organization.DisplayName, $"{users.Length:N0} selected user(s)", SelectedOperation + ". Target: " + (NeedsTarget ? Target : "—") + ". Each resulting command will be separately audited.", "Run", "Bulk operations may change multiple Google Workspace accounts. Verify the organization, user count, operation, and target before continuing."))) return;
        // IsBusy is reset in the finally only while the scope is still current. When the scope is
        // stale, ResetOrganizationBusyState clears it instead.
        Results.Clear(); IsBusy = true; var passed = 0;
        try
        {
            // Users run one at a time in selection order. A failed result, or a call that throws, is
            // recorded and counted, and the loop carries on with the next user.
            for (var i = 0; i < users.Length; i++)
            {
                // Progress shows a 1-based position, for example "(3 of 10)".
                var user = users[i]; Status = $"Running {SelectedOperation} for {user.Value} ({i + 1} of {users.Length})…";
                AdministrativeOperationResult result;
                // A thrown exception becomes a failed result with code -1 and its message as the
                // error text. A stale-scope exception is not caught here, so it reaches the outer
                // catch and skips every remaining user.
                try { result = await orgScope.Await(Execute(organization, user.Value)); }
                catch (Exception exception) when (exception is not WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException)
                { result = new AdministrativeOperationResult(false, -1, "", exception.Message, SelectedOperation, ""); }
                Results.Add(new BulkAdminResult(user.Value, SelectedOperation, NeedsTarget ? Target : "", result.Success ? "Passed" : "Failed", result.StandardError)); if (result.Success) passed++;
            }
            // For example, with 5 users and 3 successes this reads "Completed: 3 passed, 2
            // failed."
            Status = $"Completed: {passed:N0} passed, {users.Length - passed:N0} failed.";
        }
        finally { if (orgScope.IsCurrent) IsBusy = false; }
        }
        catch (WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException) { }
    }
    private Task<AdministrativeOperationResult> Execute(WorkspaceAdminTools.Models.Organizations.OrganizationProfile o, string user) => SelectedOperation switch
    {
        "Add Gmail delegate" => _delegates.AddDelegateAsync(o, user, Target.Trim()), "Remove Gmail delegate" => _delegates.RemoveDelegateAsync(o, user, Target.Trim()),
        "Enable vacation responder" => _vacation.ApplyAsync(o, user, new VacationResponderSettings { Enabled = true, Subject = VacationSubject, Message = VacationMessage }), "Disable vacation responder" => _vacation.DisableAsync(o, user),
        "Suspend users" => _bulk.SetSuspendedAsync(o, user, true), "Unsuspend users" => _bulk.SetSuspendedAsync(o, user, false),
        _ => _calendar.SetAclAsync(o, user, user, Target.Contains('@') ? "user" : "domain", Target.Trim(), CalendarRole)
    };


    /// <summary>
    /// Opts this page into the base class's organization scoping, which the
    /// BeginOrganizationViewOperation calls in Load and Run rely on.
    /// </summary>
    protected override bool UsesOrganizationScope => true;

    /// <summary>
    /// Clears all loaded data and restores every input to the same defaults as the field
    /// initializers.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();

        // The null-conditional calls allow this reset to run even when the collections have not
        // been assigned yet.
        _all?.Clear();
        Users?.Clear();
        Results?.Clear();

        UserSearch = "";
        SelectedOperation = "Add Gmail delegate";
        Target = "";
        VacationSubject = "Out of office";
        VacationMessage = "I am currently out of the office.";
        CalendarRole = "freeBusyReader";
        IsBusy = false;
        Status = "Select users and an operation.";
    }

    /// <summary>
    /// Clears the busy flag that Run leaves set when its scope goes stale, since Run's finally
    /// block skips the reset in that case.
    /// </summary>
    protected override void ResetOrganizationBusyState()
    {
        base.ResetOrganizationBusyState();
        IsBusy = false;
    }
}
