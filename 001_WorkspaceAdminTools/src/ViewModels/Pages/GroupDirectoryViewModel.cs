/*
 * Lists, filters, creates, updates and deletes groups for the active organization, either through
 * a live service or against in-memory demo data. Each organization context change runs
 * ApplyContextAsync, which resets the editor, sets the availability banner and then calls Refresh.
 * Refresh fills _allGroups, and ApplyFilter copies the matches into the bound Groups collection.
 * The save and delete commands check the change permission, ask for a high-impact confirmation,
 * apply the change and reload through Refresh. A version counter shared by context changes and
 * live loads throws away the results of a load that a newer one has overtaken.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using System.Linq;
using System.Threading.Tasks;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Demo;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class GroupDirectoryViewModel : ViewModelBase
{
    /// <summary>
    /// One service instance per view model, used for the live list, create, update and delete
    /// calls.
    /// </summary>
    private readonly GroupAdminService _service = new();

    /// <summary>
    /// Filtered view bound to the page; ApplyFilter rebuilds it in place, so the collection
    /// instance never changes.
    /// </summary>
    public ObservableCollection<WorkspaceGroup> Groups { get; } = new System.Collections.ObjectModel.ObservableCollection<WorkspaceGroup>();

    [ObservableProperty]
    private string _organizationName = "";

    [ObservableProperty]
    private string _availabilityMessage = "";

    /// <summary>
    /// Default banner colours; the no-organization and role-denied branches set only the message,
    /// so those banners keep whatever colours were last applied.
    /// </summary>
    [ObservableProperty]
    private string _availabilityBackground = "#EFF6FF";

    [ObservableProperty]
    private string _availabilityBorder = "#B5D3F5";

    [ObservableProperty]
    private string _availabilityForeground = "#243044";

    [ObservableProperty]
    private string _email = "";

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private string _description = "";

    /// <summary>
    /// A non-null selection copies its fields into the editor; clearing it to null leaves the
    /// editor untouched.
    /// </summary>
    [ObservableProperty]
    private WorkspaceGroup _selectedGroup;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _technicalDetails = "";

    [ObservableProperty]
    private string _searchText = "";
    /// <summary>
    /// Invoked by the Back command; may be left unset.
    /// </summary>
    public Action BackAction { get; set; }
    private readonly OrganizationContextService _context = OrganizationContextService.Instance;
    /// <summary>
    /// Unfiltered result of the last load; ApplyFilter reads from it so searching never needs a
    /// reload.
    /// </summary>
    private readonly List<WorkspaceGroup> _allGroups = [];

    /// <summary>
    /// Bumped on every context change and every live load; a load whose number is no longer
    /// current is discarded.
    /// </summary>
    private int _loadVersion;

    public GroupDirectoryViewModel()
    {
        // Each context change starts a new apply without awaiting it; overlapping runs are
        // reconciled through _loadVersion.
        _context.ContextChanged += (_, e) => _ = ApplyContextAsync(e.Snapshot);
        // Initialise from the snapshot current at construction.
        _ = ApplyContextAsync(_context.Current);
    }

    private async Task ApplyContextAsync(OrganizationContextSnapshot snapshot)
    {
        // Invalidates any live load already in flight: a load that captured version 3 sees 4 after
        // this bump when it returns, and drops its results.
        _loadVersion++;

        if (DemoModeRuntime.IsActive)
        {
            var demo = DemoModeRuntime.Current;
            // A demo domain containing "demo2" in any casing shows "Demo 2"; every other demo
            // domain shows "Demo Mode".
            OrganizationName = demo.Domain.Contains("demo2", StringComparison.OrdinalIgnoreCase)
                ? "Demo 2"
                : "Demo Mode";

            Groups.Clear();
            _allGroups.Clear();

            Email = string.Empty;
            Name = string.Empty;
            Description = string.Empty;

            AvailabilityMessage = "Demo Mode — Groups changes are simulated locally.";
            AvailabilityBackground = "#FFF3CD";
            AvailabilityBorder = "#FFE08A";
            AvailabilityForeground = "#6B4F00";

            // Demo mode skips the permission and availability checks and goes straight to loading
            // the demo groups.
            await Refresh();
            return;
        }

        OrganizationName = snapshot.ActiveOrganization?.DisplayName ?? "No organization selected";

        Groups.Clear();
        _allGroups.Clear();

        Email = string.Empty;
        Name = string.Empty;
        Description = string.Empty;

        // With no organization the lists stay empty and Refresh is not called.
        if (snapshot.ActiveOrganization is null)
        {
            AvailabilityMessage = "Add or select an organization.";
            return;
        }

        // Permission is checked before the availability lookup; on denial the cleared lists stay
        // empty.
        if (!OrganizationPermissionService.HasActivePermission(
                OrganizationPermission.GroupsView))
        {
            AvailabilityMessage =
                "Groups are not available for this role.";

            TechnicalDetails = "";
            return;
        }

        // Banner text and colours come from the availability result for the "directory" area.
        var availability = new FeatureAvailabilityService().Get(
            snapshot.ActiveOrganization,
            "directory",
            "Groups",
            supportsLicenseCount: true);

        AvailabilityMessage = availability.Message;
        AvailabilityBackground = availability.BannerBackground;
        AvailabilityBorder = availability.BannerBorder;
        AvailabilityForeground = availability.BannerForeground;

        await Refresh();
    }

    [RelayCommand]
    public async Task Refresh()
    {
        // The demo load is synchronous, so it needs no version check against overlapping loads.
        if (DemoModeRuntime.IsActive)
        {
            try
            {
                IsBusy = true;

                var demo = DemoModeRuntime.Current;

                _allGroups.Clear();
                _allGroups.AddRange(demo.Groups);
                ApplyFilter();

                TechnicalDetails =
                    "Demo Mode — no Google Groups API or GAM command was executed.";
            }
            finally
            {
                IsBusy = false;
            }

            return;
        }
        // Reads the organization from the live context rather than a snapshot, because Refresh
        // also runs on its own as a command.
        var org = _context.Current.ActiveOrganization;

        // With no organization the lists are left as they are.
        if (org is null)
            return;

        // Rechecked here because the command can run without ApplyContextAsync first checking the
        // role.
        if (!OrganizationPermissionService.HasActivePermission(
                OrganizationPermission.GroupsView))
        {
            _allGroups.Clear();
            Groups.Clear();

            AvailabilityMessage =
                "Groups are not available for this role.";

            TechnicalDetails = "";

            return;
        }

        try
        {
            IsBusy = true;

            // Pre-increment and capture, so any later context change or refresh makes this load
            // stale.
            var version = ++_loadVersion;

            var (groups, operation) =
                await _service.ListGroupsAsync(org);

            // A newer load or context change has happened; its results win, and this one's are
            // dropped.
            if (version != _loadVersion)
                return;

            // Prefers the error output when there is any, otherwise shows the command preview.
            TechnicalDetails =
                operation.StandardError.Length > 0
                    ? operation.StandardError
                    : operation.CommandPreview;

            // The returned groups are applied even when the operation failed; the error dialog
            // follows once the list is updated.
            _allGroups.Clear();
            _allGroups.AddRange(groups);

            ApplyFilter();

            if (!operation.Success)
            {
                await DialogService.ShowAsync(
                            "Could not Load Groups",
                    operation.StandardError);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyFilter()
    {
        // Trimmed so whitespace-only input counts as empty and shows every group.
        var search =
            SearchText.Trim();

        Groups.Clear();

        // Case-insensitive substring match on Email or Name only; for example "sales" matches a
        // group named "Sales Team". Description is not searched.
        foreach (var group in _allGroups.Where(group =>
                     search.Length == 0
                         || group.Email.Contains(search, StringComparison.OrdinalIgnoreCase)
                         || group.Name.Contains(search, StringComparison.OrdinalIgnoreCase)))
        {
            Groups.Add(group);
        }
    }

    /// <summary>
    /// Re-filters the already loaded groups on each change without calling the service.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter();
    }

    partial void OnSelectedGroupChanged(WorkspaceGroup value)
    {
        // Ignoring null keeps the editor text when the selection is cleared, for example when the
        // list is rebuilt.
        if (value is null)
            return;

        Email = value.Email;
        Name = value.Name;
        Description = value.Description;
    }

    [RelayCommand]
    private void NewGroup()
    {
        // The null selection does not clear the editor through OnSelectedGroupChanged, so the
        // fields are reset explicitly below.
        SelectedGroup = null;

        Email = "";
        Name = "";
        Description = "";
    }

    [RelayCommand]
    private Task CreateGroup() =>
        SaveAsync(create: true);

    [RelayCommand]
    private Task UpdateGroup() =>
        SaveAsync(create: false);

    /// <summary>
    /// Shared by the create and update commands and by ApplyPopupAsync; the permission check runs
    /// first, so demo mode enforces it too.
    /// </summary>
    private async Task SaveAsync(bool create)
    {
        if (!await RequireTaskPermissionAsync(
                OrganizationPermission.GroupsChange,
                "Groups"))
        {
            return;
        }
        if (DemoModeRuntime.IsActive)
        {
            if (string.IsNullOrWhiteSpace(Email) ||
                string.IsNullOrWhiteSpace(Name))
            {
                await DialogService.ShowAsync(
                    "Group Information Required",
                    "Enter a group email and name.");

                return;
            }

            try
            {
                // Any exception from this call, the confirmation or the demo data changes is
                // caught below and shown in a dialog.
                DemoModeRuntime.EnsureOrganizationWriteAllowed();

                var email = Email.Trim();

                if (!await DialogService.ConfirmHighImpactAsync(
                        create
                            ? "Create Group?"
                            : "Update Group?",
                        OrganizationName,
                        email,
                        create
                            ? $"Simulates creating a Google Group named {Name.Trim()}."
                            : $"Simulates updating this Google Group. Name: {Name.Trim()}.",
                        create
                            ? "Create"
                            : "Update",
                        "Demo Mode — no Google Groups API or GAM command will be executed."))
                {
                    return;
                }

                var demo = DemoModeRuntime.Current;

                // The existing group is found by case-insensitive email match.
                var existing = demo.Groups.FirstOrDefault(
                    x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));

                // A create whose email already exists falls through to the update branch and
                // overwrites that group; an update whose email is not found changes no group, yet
                // the history entry and the success notice are still written.
                if (create && existing is null)
                {
                    demo.Groups.Add(new WorkspaceGroup(
                        Email: email,
                        Name: Name.Trim(),
                        Description: Description.Trim(),
                        DirectMembersCount: 0,
                        Id: $"DEMO-GRP-{Guid.NewGuid().ToString("N")[..8].ToUpperInvariant()}"));

                    // Each new demo group starts with an empty member list keyed by its trimmed
                    // email.
                    demo.GroupMembers[email] =
                        new List<WorkspaceGroupMember>();
                }
                else if (existing is not null)
                {
                    var index = demo.Groups.IndexOf(existing);

                    // Replaced at the same index with a record copy, so fields not edited here,
                    // such as Id and DirectMembersCount, are kept.
                    demo.Groups[index] =
                        existing with
                        {
                            Email = email,
                            Name = Name.Trim(),
                            Description = Description.Trim()
                        };
                }

                // Inserted at index 0 so the history stays newest first.
                demo.History.Insert(
                    0,
                    new()
                    {
                        EventId = $"DEMO-HIST-{Guid.NewGuid().ToString("N")[..8].ToUpperInvariant()}",
                        Timestamp = DateTimeOffset.Now,
                        Organization = OrganizationName,
                        ActorDisplayName = $"Demo {DemoModeRuntime.Role}",
                        ActorEmail = "demo.admin@demo.invalid",
                        Action = create
                            ? "Group created"
                            : "Group updated",
                        Target = email,
                        Summary = "Group change simulated.",
                        Connector = "Groups",
                        Success = true
                    });

                TechnicalDetails =
                    "Demo Mode — simulated successfully.";

                NotificationService.ShowSuccess(
    create
        ? "Group created"
        : "Group updated",
    email + " (simulated)");

                // Reloads from the demo data so the list shows the simulated change.
                await Refresh();
            }
            catch (Exception ex)
            {
                await DialogService.ShowAsync(
                    "Group Demo",
                    ex.Message);
            }

            return;
        }
        var org = _context.Current.ActiveOrganization;

        // A missing organization produces the same prompt as missing email or name.
        if (org is null ||
            string.IsNullOrWhiteSpace(Email) ||
            string.IsNullOrWhiteSpace(Name))
        {
            await DialogService.ShowAsync(
                "Group Information Required",
                "Enter a group email and name.");

            return;
        }

        // The last argument is null, so the live confirmation shows no extra warning line.
        if (!await DialogService.ConfirmHighImpactAsync(
                create ? "Create Group?" : "Update Group?",
                org.DisplayName,
                Email.Trim(),
                create
                    ? $"Creates a Google Group named {Name.Trim()}."
                    : $"Updates this Google Group. Name: {Name.Trim()}.",
                create ? "Create" : "Update",
                null))
        {
            return;
        }

        var result = create
            ? await _service.CreateGroupAsync(
                org,
                Email.Trim(),
                Name.Trim(),
                Description.Trim())
            : await _service.UpdateGroupAsync(
                org,
                Email.Trim(),
                Name.Trim(),
                Description.Trim());

        TechnicalDetails =
            result.StandardError.Length > 0
                ? result.StandardError
                : result.CommandPreview;

        // On failure the editor keeps the entered values and the list is not reloaded.
        if (!result.Success)
        {
            await DialogService.ShowAsync(
                "Group Update Failed",
                result.StandardError);

            return;
        }
        NotificationService.ShowSuccess(
            create ? "Group created" : "Group updated",
            Email.Trim());
        await Refresh();
    }

    [RelayCommand]
    private async Task DeleteGroup()
    {
        // Delete needs the same change permission as save, checked before the demo branch.
        if (!await RequireTaskPermissionAsync(
                OrganizationPermission.GroupsChange,
                "Groups"))
        {
            return;
        }
        if (DemoModeRuntime.IsActive)
        {
            if (string.IsNullOrWhiteSpace(Email))
            {
                await DialogService.ShowAsync(
                    "Group Required",
                    "Select a group first.");

                return;
            }

            try
            {
                DemoModeRuntime.EnsureOrganizationWriteAllowed();

                var email = Email.Trim();

                if (!await DialogService.ConfirmHighImpactAsync(
                        "Delete Group?",
                        OrganizationName,
                        email,
                        "Simulates permanently deleting this Google Group.",
                        "Delete",
                        "Demo Mode — no Google Groups API or GAM command will be executed."))
                {
                    return;
                }

                var demo = DemoModeRuntime.Current;

                // Removes every demo group whose email matches without regard to case, then drops
                // the member list keyed by the trimmed email.
                demo.Groups.RemoveAll(
                    x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));

                demo.GroupMembers.Remove(email);

                demo.History.Insert(
                    0,
                    new()
                    {
                        EventId = $"DEMO-HIST-{Guid.NewGuid().ToString("N")[..8].ToUpperInvariant()}",
                        Timestamp = DateTimeOffset.Now,
                        Organization = OrganizationName,
                        ActorDisplayName = $"Demo {DemoModeRuntime.Role}",
                        ActorEmail = "demo.admin@demo.invalid",
                        Action = "Group deleted",
                        Target = email,
                        Summary = "Group deletion simulated.",
                        Connector = "Groups",
                        Success = true
                    });

                NotificationService.ShowSuccess(
    "Group deleted",
    email + " (simulated)");

                // Clears the selection and the editor before reloading so the deleted group's
                // values do not linger.
                NewGroup();
                await Refresh();
            }
            catch (Exception ex)
            {
                await DialogService.ShowAsync(
                    "Group Demo",
                    ex.Message);
            }

            return;
        }
        var org = _context.Current.ActiveOrganization;

        if (org is null ||
            string.IsNullOrWhiteSpace(Email))
        {
            await DialogService.ShowAsync(
                "Group Required",
                "Select a group first.");

            return;
        }

        if (!await DialogService.ConfirmHighImpactAsync(
                "Delete Group?",
                org.DisplayName,
                Email.Trim(),
                "Permanently deletes this Google Group and its membership/configuration from Google Workspace.",
                "Delete",
                "This operation is destructive and should only be performed after confirming the organization and group address."))
        {
            return;
        }

        // Unlike save, the delete result does not update TechnicalDetails.
        var result = await _service.DeleteGroupAsync(org, Email.Trim());

        if (!result.Success)
        {
            await DialogService.ShowAsync(
                "Delete Group Failed",
                result.StandardError);

            return;
        }
        NotificationService.ShowSuccess(
    "Group deleted",
    Email.Trim());
        NewGroup();
        await Refresh();
    }
    [RelayCommand]
    private void Back()
    {
        // Does nothing when no back handler has been assigned.
        BackAction?.Invoke();
    }
    /// <summary>
    /// Loads values from a popup into the editor, then runs the normal save path with its
    /// permission check and confirmation; the fields stay set even if the save is cancelled or
    /// fails.
    /// </summary>
    public async Task ApplyPopupAsync(
    string email,
    string name,
    string description,
    bool create)
    {
        Email = email;
        Name = name;
        Description = description;

        await SaveAsync(create);
    }
}
