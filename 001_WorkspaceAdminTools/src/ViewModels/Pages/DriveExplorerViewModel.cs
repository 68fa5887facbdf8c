/*
 * View model for a Drive administration page: it picks a browse source (a user's My Drive or
 * Shared Drives) allowed by the active organization's permissions, lists folder contents with
 * breadcrumb navigation, runs a cancellable descendant search, and edits permissions, restricted
 * sharing, Limited Access, trash state and Shared Drives through DriveAdminService. The
 * organization context singleton drives reloads: each context change refreshes the
 * permission-dependent flags and, when the organization differs, clears the cached users and the
 * browser state. Most service calls go through Run, which serialises work behind IsBusy while
 * letting nested calls, such as a reload after a change, run inline. Search uses its own
 * IsSearchRunning flag and cancellation source instead. Most commands check the matching
 * OrganizationPermission first and show a dialog when it is absent. Permission and Limited Access
 * changes also ask for high-impact confirmation before calling the service.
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
using WorkspaceAdminTools.Services.Organizations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WorkspaceAdminTools.ViewModels.Pages;

/// <summary>
/// Exercises typed native Google/GAM Drive, permission, Shared Drive, and trash operations.
/// </summary>
public sealed partial class DriveExplorerViewModel : ViewModelBase
{
    /// <summary>
    /// Single service instance used for every Drive call on this page; each call receives the
    /// organization profile and an operation user rather than relying on stored state.
    /// </summary>
    private readonly DriveAdminService _service = new();
    private readonly IUserAdminService _users = new UserAdminService();
    /// <summary>
    /// Shared singleton, so this page follows the organization chosen elsewhere and reacts to its
    /// ContextChanged event.
    /// </summary>
    private readonly OrganizationContextService _context = OrganizationContextService.Instance;
    /// <summary>
    /// Directory users for the loaded organization, de-duplicated by email; FilterUsers searches
    /// this list to build suggestions.
    /// </summary>
    private readonly List<Core.Models.DirectoryUser> _allUsers = [];
    /// <summary>
    /// Full multi-selection from the browser; Limited Access commands read folders from here, while
    /// single-item commands use SelectedItem.
    /// </summary>
    private readonly List<WorkspaceDriveBrowserItem> _selectedItems = [];
    /// <summary>
    /// Unfiltered listing of the current folder, kept so a search can replace Items and
    /// ClearItemSearch can restore the listing without another service call.
    /// </summary>
    private readonly List<WorkspaceDriveBrowserItem> _allFolderItems = [];
    /// <summary>
    /// Id of the organization whose users were last loaded; LoadContext compares against it to skip
    /// reloads and to drop results that arrive after the organization changed.
    /// </summary>
    private string _loadedContextKey = "";
    /// <summary>
    /// Token source of the running search, exposed here only so CancelSearch can reach it;
    /// SearchItems sets it back to null when the search ends.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// Set while code assigns CurrentBreadcrumb itself, so the change handler does not treat that
    /// assignment as a user navigation.
    /// </summary>
    private bool _updatingCurrentBreadcrumb;
    /// <summary>
    /// Per-async-flow flag marking code that runs inside Run, letting a nested Run call go ahead
    /// while IsBusy is already true.
    /// </summary>
    private readonly AsyncLocal<bool> _insideRun = new();

    /// <summary>Filtered email suggestions for the focused user selector before any Drive data is loaded.</summary>
    public ObservableCollection<DriveUserSuggestion> UserSuggestions { get; } = [];
    [ObservableProperty] private bool _isUserSuggestionOpen;
    /// <summary>Organization displayed in page chrome so searching/browsing always shows the selected customer.</summary>
    [ObservableProperty] private string _organizationName = "";
    [ObservableProperty] private string _connectorName = "";
    /// <summary>Shared Drives the administrator may open; permission filters all content.</summary>
    public ObservableCollection<WorkspaceSharedDrive> SharedDrives { get; } = [];
    /// <summary>Current files/folders.</summary>
    public ObservableCollection<WorkspaceDriveBrowserItem> Items { get; } = [];
    /// <summary>Permissions for the selected item.</summary>
    public ObservableCollection<WorkspaceDrivePermission> Permissions { get; } = [];
    /// <summary>Folders traversed to reach the current location.</summary>
    public ObservableCollection<DriveBreadcrumb> Breadcrumbs { get; } = [];
    /// <summary>
    /// Permission types offered to AddPermission; "anyone" needs no value, and "domain" must be a
    /// bare domain rather than an email.
    /// </summary>
    public ObservableCollection<string> PermissionTypes { get; } = ["user", "group", "domain", "anyone"];
    /// <summary>
    /// Roles for adding or updating a permission; ownership transfer passes "owner" separately and
    /// does not use this list.
    /// </summary>
    public ObservableCollection<string> Roles { get; } =
        ["reader", "commenter", "writer", "fileOrganizer", "organizer"];
    /// <summary>
    /// Callback supplied by the view; EditSelected awaits it only after the permission load
    /// succeeds, and nothing is shown while it is null.
    /// </summary>
    public Func<System.Threading.Tasks.Task>? ShowPermissionsDialogAsync { get; set; }
    /// <summary>My Drive or Shared Drive scope.</summary>
    public ObservableCollection<string> Sources { get; } = [];
    /// <summary>
    /// Starting value only; RefreshPermissions in the constructor replaces it with the first source
    /// the user is allowed to view.
    /// </summary>
    [ObservableProperty] private string _source = "User Drive";
    public DriveExplorerViewModel()
    {
        // The returned task is discarded, so LoadContext runs fire-and-forget on each context
        // change and reports problems through StatusText.
        _context.ContextChanged += (_, e) => _ = LoadContext(e.Snapshot);
        // Builds Sources before the first context load; LoadContext calls it again after updating
        // the organization display.
        RefreshPermissions();
        _ = LoadContext(_context.Current);
    }

    /// <summary>Recomputes authorized browser sources after credentials or permissions are configured.</summary>
    public void RefreshPermissions()
    {
        // Keeps the user's current source when it is still allowed. For example, "Shared Drive"
        // with only SharedDrivesView stays selected, but with only DriveFilesView it becomes "User
        // Drive", and with neither it becomes "".
        string previousSource = Source;
        Sources.Clear();
        if (CanViewUserDrive) Sources.Add("User Drive");
        if (CanViewSharedDrives) Sources.Add("Shared Drive");
        Source = Sources.Contains(previousSource) ? previousSource : Sources.FirstOrDefault() ?? "";
        // The Can and Show properties are computed on every read from the permission service and
        // have no change events of their own, so each one is announced here for the bindings to
        // re-read.
        OnPropertyChanged(nameof(CanViewUserDrive));
        OnPropertyChanged(nameof(CanChangeFiles));
        OnPropertyChanged(nameof(CanViewPermissions));
        OnPropertyChanged(nameof(CanChangePermissions));
        OnPropertyChanged(nameof(CanRestrictSharing));
        OnPropertyChanged(nameof(CanViewLimitedAccess));
        OnPropertyChanged(nameof(CanChangeLimitedAccess));
        OnPropertyChanged(nameof(CanViewSharedDrives));
        OnPropertyChanged(nameof(HasBrowsableDriveSource));
        OnPropertyChanged(nameof(CanChangeSharedDrives));
        OnPropertyChanged(nameof(ShowUserDriveSource));
        OnPropertyChanged(nameof(ShowSharedDriveSource));
        OnPropertyChanged(nameof(CanInspectSelected));
        OnPropertyChanged(nameof(ShowLimitedAccessControls));
        OnPropertyChanged(nameof(ShowRestrictedSharingControls));
        OnPropertyChanged(nameof(ShowAnySharingControls));
        OnPropertyChanged(nameof(CanApplyRestricted));
        OnPropertyChanged(nameof(CanTransferOwnership));
        OnPropertyChanged(nameof(CanEnableLimitedAccess));
        OnPropertyChanged(nameof(CanDisableLimitedAccess));
    }

    /// <summary>
    /// Switching between user and Shared Drive browsing drops folder listings, breadcrumbs and
    /// selections, because folder ids from one source mean nothing in the other.
    /// </summary>
    partial void OnSourceChanged(string value)
    {
        OnPropertyChanged(nameof(IsUserDrive));
        OnPropertyChanged(nameof(IsSharedDrive));
        OnPropertyChanged(nameof(ShowUserDriveSource));
        OnPropertyChanged(nameof(ShowSharedDriveSource));
        OnPropertyChanged(nameof(CanTransferOwnership));
        // Search results belong to the Shared Drive source, so they are hidden on any switch;
        // LoadSource sets the flag again after a successful Shared Drive search.
        IsShowingSharedDriveSearchResults = false;
        ResetBrowser();
    }

    /// <summary>True when browsing a user's Drive.</summary>
    public bool IsUserDrive => Source == "User Drive";
    /// <summary>True when browsing Shared Drives.</summary>
    public bool IsSharedDrive => Source == "Shared Drive";
    [ObservableProperty] private string _userEmail = "";
    [ObservableProperty] private string _sharedDriveSearch = "";
    [ObservableProperty] private string _itemNameFilter = "";

    /// <summary>
    /// Each edit of the email field rebuilds the suggestion list, including edits made in code such
    /// as ApplyUserSuggestion and the demo auto-selection.
    /// </summary>
    partial void OnUserEmailChanged(string value) => FilterUsers(value);

    /// <summary>True when the active organization uses the Google API connector.</summary>
    public bool IsGoogleApiOrganization => _context.Current.ActiveOrganization?.ConnectorType == WorkspaceAdminTools.Core.Connectors.ConnectorType.GoogleApi;
    /// <summary>Shows typed GAM controls only when that backend is active.</summary>
    public bool IsGamOrganization => _context.Current.ActiveOrganization?.ConnectorType == WorkspaceAdminTools.Core.Connectors.ConnectorType.Gam;
    /// <summary>
    /// Source and permission must agree, so a source kept in Source after permissions shrink still
    /// hides its controls.
    /// </summary>
    public bool ShowUserDriveSource => IsUserDrive && CanViewUserDrive;
    public bool ShowSharedDriveSource => IsSharedDrive && CanViewSharedDrives;

    /// <summary>
    /// Each Has call asks OrganizationPermissionService afresh; nothing is cached in this class,
    /// which is why RefreshPermissions raises a notification for every dependent property.
    /// </summary>
    public bool CanViewUserDrive => Has(OrganizationPermission.DriveFilesView);
    public bool CanViewSharedDrives => Has(OrganizationPermission.SharedDrivesView);
    public bool HasBrowsableDriveSource => CanViewUserDrive || CanViewSharedDrives;
    /// <summary>
    /// File changes also need the view permission for user drives, so a user who can only change
    /// files cannot act without the browser.
    /// </summary>
    public bool CanChangeFiles => CanViewUserDrive && Has(OrganizationPermission.DriveFilesChange);
    public bool CanViewPermissions => HasBrowsableDriveSource && Has(OrganizationPermission.DrivePermissionsView);
    public bool CanChangePermissions => HasBrowsableDriveSource && Has(OrganizationPermission.DrivePermissionsChange);
    public bool CanRestrictSharing => HasBrowsableDriveSource && Has(OrganizationPermission.DriveRestrictSharing);
    public bool CanViewLimitedAccess => HasBrowsableDriveSource && Has(OrganizationPermission.DriveLimitedAccessView);
    public bool CanChangeLimitedAccess => HasBrowsableDriveSource && Has(OrganizationPermission.DriveLimitedAccessChange);
    public bool CanChangeSharedDrives => Has(OrganizationPermission.SharedDrivesChange);
    /// <summary>
    /// Inspection needs one selected item and either the permission list or Limited Access
    /// visibility; EditSelected shows a dialog when both are absent.
    /// </summary>
    public bool CanInspectSelected => SelectedItem != null && (CanViewPermissions || CanViewLimitedAccess);
    public bool ShowLimitedAccessControls => IsGoogleApiOrganization && CanViewLimitedAccess;
    public bool ShowRestrictedSharingControls => CanRestrictSharing;
    public bool ShowAnySharingControls => CanViewPermissions || ShowRestrictedSharingControls || ShowLimitedAccessControls;
    /// <summary>
    /// Ownership transfer is offered only in user drives, and TransferOwnership checks
    /// IsSharedDrive again before calling the service.
    /// </summary>
    public bool CanTransferOwnership => CanChangePermissions && IsUserDrive && SelectedItem != null;
    public bool HasSelectedPermission => SelectedPermission != null;

    /// <summary>
    /// Static check against whichever organization permissions are currently active; used by every
    /// Can property and by RequireAsync.
    /// </summary>
    private static bool Has(OrganizationPermission permission)
        => OrganizationPermissionService.HasActivePermission(permission);

    [ObservableProperty] private WorkspaceSharedDrive? _selectedSharedDrive;
    [ObservableProperty] private DriveBreadcrumb? _currentBreadcrumb;

    partial void OnSelectedSharedDriveChanged(WorkspaceSharedDrive? value)
    {
        // Null comes from DeleteSharedDrive and list clears; the name field keeps its text in that
        // case instead of being blanked.
        if (value == null) return;
        // Copies the drive name into the editable field so RenameSharedDrive starts from the
        // current name.
        SharedDriveName = value.Name;
        StatusText = IsGoogleApiOrganization
            ? "Shared Drive selected. Open it directly, or optionally choose a user filter first."
            : "Shared Drive selected. GAM can search Shared Drives without a user; choose a user filter before browsing its contents.";
    }

    partial void OnCurrentBreadcrumbChanged(DriveBreadcrumb? value)
    {
        // Ignores the flagged assignments made by SetCurrentBreadcrumb and any crumb that already
        // points at the loaded folder, so only a real choice by the user starts
        // NavigateBreadcrumb.
        if (_updatingCurrentBreadcrumb || value == null || string.Equals(value.Id, _currentFolderId, StringComparison.Ordinal)) return;
        _ = NavigateBreadcrumb(value);
    }

    private void SetCurrentBreadcrumb(DriveBreadcrumb? value)
    {
        // The flag stays set only for the duration of this synchronous assignment, which is when
        // the generated change handler runs.
        _updatingCurrentBreadcrumb = true;
        CurrentBreadcrumb = value;
        _updatingCurrentBreadcrumb = false;
    }
    [ObservableProperty] private WorkspaceDriveBrowserItem? _selectedItem;

    partial void OnSelectedItemChanged(WorkspaceDriveBrowserItem? value)
    {
        // Permission data belongs to the previous item, so it is cleared on every selection
        // change, including a change to null.
        Permissions.Clear();
        SelectedPermission = null;
        SelectedAccessState = null;
        OnPropertyChanged(nameof(CanTransferOwnership));
        OnPropertyChanged(nameof(CanInspectSelected));
        SharingStateDisplay = value == null ? "Select an item to inspect sharing." : "Click Edit selected or double-click a file to inspect sharing.";
        // Limited Access applies only to folders; for a folder the state stays unknown until
        // LoadPermissionsAndAccessState fetches it.
        LimitedAccessDisplay = value == null ? "Not loaded."
            : value.IsFolder ? "Open the permission editor to load current state." : "Not applicable to files.";
        // Restricting is re-enabled only after UpdateSharingState finds anyone or domain access on
        // the new item.
        CanSetRestricted = false;
        OnPropertyChanged(nameof(CanApplyRestricted));
    }

    /// <summary>Records the items currently selected in the browser.</summary>
    public void SetSelectedItems(IEnumerable<WorkspaceDriveBrowserItem> items)
    {
        // Replaces the whole selection each time the browser reports it, so the list never keeps
        // items from an older selection.
        _selectedItems.Clear();
        _selectedItems.AddRange(items);
        // SelectedItem follows only single selections; with several items it keeps its previous
        // value, and the Limited Access commands use the full list instead.
        if (_selectedItems.Count == 1) SelectedItem = _selectedItems[0];
        OnPropertyChanged(nameof(CanEnableLimitedAccess));
        OnPropertyChanged(nameof(CanDisableLimitedAccess));
    }
    [ObservableProperty] private WorkspaceDrivePermission? _selectedPermission;

    partial void OnSelectedPermissionChanged(WorkspaceDrivePermission? value)
    {
        // Loads the chosen permission's role into the role editor so UpdatePermission starts from
        // the current role; clearing the selection leaves the editor untouched.
        if (value != null) PermissionRole = value.Role;
        OnPropertyChanged(nameof(HasSelectedPermission));
    }

    [ObservableProperty] private bool _includeTrashed;
    /// <summary>
    /// Set and cleared by Run; NavigateBreadcrumb and SearchItems refuse to start while it is true.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Separate from IsBusy because a search does not go through Run and can be cancelled while it
    /// runs.
    /// </summary>
    [ObservableProperty] private bool _isSearchRunning;
    [ObservableProperty] private string _searchProgressText = "";
    [ObservableProperty] private string _statusText = "Choose a user or Shared Drive to browse.";
    [ObservableProperty] private string _technicalDetails = "";
    [ObservableProperty] private string _permissionType = "user";
    [ObservableProperty] private string _permissionEmail = "";
    [ObservableProperty] private string _permissionRole = "reader";
    [ObservableProperty] private string _sharedDriveName = "";
    /// <summary>
    /// Fetched only for folders in Google API organizations; it stays null otherwise, which the
    /// displays show as "Unknown" or "Unavailable".
    /// </summary>
    [ObservableProperty] private DriveItemAccessState? _selectedAccessState;
    [ObservableProperty] private string _sharingStateDisplay = "Select an item to inspect sharing.";
    [ObservableProperty] private string _limitedAccessDisplay = "Not loaded.";
    /// <summary>
    /// True only when UpdateSharingState finds anyone or domain permissions; it feeds
    /// CanApplyRestricted.
    /// </summary>
    [ObservableProperty] private bool _canSetRestricted;
    /// <summary>
    /// Changing this flag also announces IsShowingDriveItems, because the two properties always
    /// hold opposite values.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsShowingDriveItems))]
    private bool _isShowingSharedDriveSearchResults;
    [ObservableProperty] private string _resultCountText = "0 items";
    /// <summary>
    /// Id passed to folder listing and search: "root" for the My Drive root, the drive id for a
    /// Shared Drive root, otherwise the id of the opened folder.
    /// </summary>
    private string _currentFolderId = "root";

    public bool IsShowingDriveItems => !IsShowingSharedDriveSearchResults;

    /// <summary>
    /// Runs on construction and on every context change. The display fields and permission flags
    /// are always refreshed, but users and browser state are reset only when the organization id
    /// changes.
    /// </summary>
    private async System.Threading.Tasks.Task LoadContext(OrganizationContextSnapshot snapshot)
    {
        OrganizationProfile? org = snapshot.ActiveOrganization;
        // The "D" format gives the hyphenated Guid text, which is compared with the stored key
        // using ordinal equality.
        string key = org?.Id.ToString("D") ?? "";
        OrganizationName = org?.DisplayName ?? "No organization selected";
        ConnectorName = org?.ConnectorDisplayName ?? "";
        OnPropertyChanged(nameof(IsGoogleApiOrganization));
        OnPropertyChanged(nameof(IsGamOrganization));
        RefreshPermissions();
        // Only the display and permissions needed refreshing for the same organization, so cached
        // users and the open folder stay in place.
        if (string.Equals(key, _loadedContextKey, StringComparison.Ordinal)) return;
        _loadedContextKey = key;
        _allUsers.Clear();
        UserSuggestions.Clear();
        SharedDrives.Clear();
        IsShowingSharedDriveSearchResults = false;
        ResetBrowser();
        if (org == null) return;
        try
        {
            var loadedUsers = await _users.GetUsersAsync(org, OrganizationPermission.DriveFilesView);
            // Another context change may have run during the await; if the key moved on, these
            // users belong to the old organization and are dropped.
            if (!string.Equals(key, _loadedContextKey, StringComparison.Ordinal)) return;
            _allUsers.AddRange(loadedUsers);
            var distinctUsers = _allUsers.Where(x => !string.IsNullOrWhiteSpace(x.Email))
                .GroupBy(x => x.Email.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()).ToList();
            _allUsers.Clear(); _allUsers.AddRange(distinctUsers);
            UserSuggestions.Clear(); IsUserSuggestionOpen = false;
            // In demo mode the first user is picked and their drive is opened automatically;
            // otherwise the user must choose one.
            if (Services.Demo.DemoIsolationGate.IsActive && _allUsers.Count > 0)
            {
                UserEmail = _allUsers[0].Email;
                await LoadSource();
            }
        }
        catch { StatusText = "User suggestions could not be loaded. Enter an email manually."; }
    }

    /// <summary>
    /// Matches on email or display name, ignoring case, after trimming. Queries shorter than two
    /// characters close the list, and at most twelve results are shown, ordered by display name and
    /// then email.
    /// </summary>
    private void FilterUsers(string? query)
    {
        string normalized = (query ?? string.Empty).Trim();
        UserSuggestions.Clear();
        if (normalized.Length < 2) { IsUserSuggestionOpen = false; return; }
        foreach (Core.Models.DirectoryUser user in _allUsers.Where(x => x.Email.Contains(normalized, StringComparison.OrdinalIgnoreCase) || x.DisplayName.Contains(normalized, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Email, StringComparer.OrdinalIgnoreCase).Take(12))
            UserSuggestions.Add(new DriveUserSuggestion(user.Email.Trim(), user.DisplayName?.Trim() ?? string.Empty));
        IsUserSuggestionOpen = UserSuggestions.Count > 0;
    }

    /// <summary>Applies the selected user into the shared email field.</summary>
    public void ApplyUserSuggestion(DriveUserSuggestion suggestion)
    {
        // Setting the email runs FilterUsers, which may reopen the list with this same match, so
        // the list is closed on the next line after that.
        UserEmail = suggestion.Email;
        IsUserSuggestionOpen = false;
    }

    /// <summary>
    /// Returns the browser to its empty starting state without touching users or Shared Drive
    /// results; SetCurrentBreadcrumb is used so clearing the crumb does not start a navigation.
    /// </summary>
    private void ResetBrowser()
    {
        _allFolderItems.Clear();
        Items.Clear(); Permissions.Clear();
        SetCurrentBreadcrumb(null);
        Breadcrumbs.Clear();
        _selectedItems.Clear();
        SelectedItem = null; SelectedPermission = null; SelectedAccessState = null;
        SharingStateDisplay = "Select an item to inspect sharing.";
        LimitedAccessDisplay = "Not loaded.";
        CanSetRestricted = false;
        _currentFolderId = "root"; ResultCountText = "0 items"; ItemNameFilter = "";
        StatusText = "Choose a user or Shared Drive to browse.";
    }

    // ---------------------------------------------- Drive navigation

    /// <summary>Opens the user's My Drive or the Shared Drives visible to the typed connector.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task LoadSource()
    {
        // The permission check follows the current source, so the same command needs
        // DriveFilesView for user drives and SharedDrivesView for Shared Drives.
        OrganizationProfile? org = _context.Current.ActiveOrganization; if (org == null) return;
        if (!await RequireAsync(IsUserDrive
                ? OrganizationPermission.DriveFilesView
                : OrganizationPermission.SharedDrivesView,
            IsUserDrive ? "Drive files" : "Shared Drives")) return;
        if (IsUserDrive)
        {
            // A user drive cannot be listed without the owner's email, so nothing is cleared or
            // requested when it is blank.
            if (string.IsNullOrWhiteSpace(UserEmail)) { StatusText = "Select or enter a user before opening User Drive."; return; }
            IsShowingSharedDriveSearchResults = false;
            _currentFolderId = "root"; Breadcrumbs.Clear();
            // Starts the breadcrumb trail at a single My Drive root and selects it quietly, before
            // the folder load uses _currentFolderId "root".
            Breadcrumbs.Add(new DriveBreadcrumb("root", "My Drive")); SetCurrentBreadcrumb(Breadcrumbs[^1]);
            await LoadCurrentFolder();
            return;
        }
        // The Shared Drive branch lists drives with the typed user, which may be empty, and the
        // search text; the results replace the whole SharedDrives collection.
        await Run(async () =>
        {
            var result = await _service.ListSharedDrivesAsync(
                org, UserEmail.Trim(), SharedDriveSearch);
            Details(result.Result);
            SharedDrives.Clear(); foreach (var drive in result.Drives) SharedDrives.Add(drive);
            // The result list is shown only on success; on failure the collection may be empty,
            // and the count text reads zero either way.
            IsShowingSharedDriveSearchResults = result.Result.Success;
            ResultCountText = result.Result.Success ? $"{result.Drives.Count:N0} Shared Drive(s)" : "0 Shared Drives";
            StatusText = result.Result.Success
                ? "Search results are shown below. Double-click a Shared Drive or select it and choose Open."
                : "Shared Drives could not be loaded.";
        });
    }

    /// <summary>Restores the most recent Shared Drive search after browsing into a selected drive.</summary>
    [RelayCommand]
    private void ShowSharedDriveResults()
    {
        // SharedDrives keeps the last search even after opening a drive, so this only switches the
        // view back and needs no new service call.
        if (SharedDrives.Count == 0)
        {
            StatusText = "There are no saved Shared Drive search results to return to.";
            return;
        }

        IsShowingSharedDriveSearchResults = true;
        ResultCountText = $"{SharedDrives.Count:N0} Shared Drive(s)";
        StatusText = "Returned to the previous Shared Drive search results.";
    }

    /// <summary>Opens the selected Shared Drive root.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task OpenSharedDrive()
    {
        OrganizationProfile? org = _context.Current.ActiveOrganization;
        if (org == null || SelectedSharedDrive == null) { StatusText = "Select a Shared Drive first."; return; }
        if (!await RequireAsync(OrganizationPermission.SharedDrivesView, "Shared Drives")) return;
        // GAM organizations resolve to an empty operation user when no email was typed, while
        // Google API organizations fall back to the administrator email.
        if (string.IsNullOrWhiteSpace(ResolveOperationUser(org))) { StatusText = "GAM requires a user identity to browse Shared Drive contents. Search can be performed without one; choose a user filter before opening the drive."; return; }
        IsShowingSharedDriveSearchResults = false;
        // The Shared Drive root is addressed by the drive id itself, and the trail restarts with
        // that drive as its only crumb.
        _currentFolderId = SelectedSharedDrive.Id;
        Breadcrumbs.Clear();
        Breadcrumbs.Add(new DriveBreadcrumb(SelectedSharedDrive.Id, SelectedSharedDrive.Name));
        SetCurrentBreadcrumb(Breadcrumbs[^1]);
        await LoadCurrentFolder();
    }

    /// <summary>Enters the selected folder.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task OpenSelected()
    {
        // Files cannot be entered; the command silently does nothing unless the single selected
        // item is a folder.
        WorkspaceDriveBrowserItem? item = SelectedItem; if (item == null || !item.IsFolder) return;
        ItemNameFilter = "";
        _currentFolderId = item.Id;
        // Appends a crumb so that NavigateBreadcrumb can return here; the trail grows by one for
        // each folder entered.
        Breadcrumbs.Add(new DriveBreadcrumb(item.Id, item.Name));
        SetCurrentBreadcrumb(Breadcrumbs[^1]);
        await LoadCurrentFolder();
    }

    /// <summary>Restores the browser to the folder represented by an existing breadcrumb.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task NavigateBreadcrumb(DriveBreadcrumb? breadcrumb)
    {
        // Navigation is refused during any operation or search so the listing and the trail are
        // not changed underneath it.
        if (breadcrumb == null || IsBusy || IsSearchRunning) return;
        // Only crumbs still in the trail can be used; for example, with trail [My Drive, A, B],
        // choosing A gives index 1.
        int index = Breadcrumbs.IndexOf(breadcrumb);
        if (index < 0) return;
        ItemNameFilter = "";
        _currentFolderId = breadcrumb.Id;
        // After the load, crumbs deeper than the chosen one are removed; in the [My Drive, A, B]
        // example B is dropped, leaving A as the last crumb.
        await LoadCurrentFolder();
        while (Breadcrumbs.Count > index + 1) Breadcrumbs.RemoveAt(Breadcrumbs.Count - 1);
        // Quiet assignment so OnCurrentBreadcrumbChanged does not start a second navigation to the
        // same folder.
        SetCurrentBreadcrumb(breadcrumb);
    }

    /// <summary>Refreshes the current folder.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task RefreshFolder()
    {
        await LoadCurrentFolder();
    }

    private async System.Threading.Tasks.Task LoadCurrentFolder()
    {
        // Shared by OpenSharedDrive, OpenSelected, NavigateBreadcrumb, RefreshFolder and SetTrash;
        // each sets _currentFolderId before calling it.
        OrganizationProfile? org = _context.Current.ActiveOrganization;
        if (org == null) return;
        if (!await RequireAsync(IsUserDrive
                ? OrganizationPermission.DriveFilesView
                : OrganizationPermission.SharedDrivesView,
            IsUserDrive ? "Drive files" : "Shared Drives")) return;
        ItemNameFilter = "";
        // Resolved before any clearing so that a missing GAM identity can stop the load with a
        // message.
        string operationUser = ResolveOperationUser(org);
        // User drives clear the listing up front; Shared Drives keep the old listing until a new
        // result arrives or the identity check stops the load.
        if (IsUserDrive) { Items.Clear(); Permissions.Clear(); SelectedItem = null; SelectedPermission = null; SelectedAccessState = null; ResultCountText = "0 items"; }
        // Only a Shared Drive under GAM can get here with no identity in practice; a user drive
        // with a blank email also stops here.
        if (string.IsNullOrWhiteSpace(operationUser)) { StatusText = "Choose a user identity before browsing this Shared Drive with GAM."; return; }
        await Run(async () =>
        {
            // Shared Drive listings pass the drive id alongside the folder id; user drives pass
            // null.
            string? sharedDriveId = IsSharedDrive ? SelectedSharedDrive?.Id : null;
            var result = await _service.ListFolderChildrenAsync(
                org, operationUser, _currentFolderId, sharedDriveId, IncludeTrashed, IsUserDrive);
            Details(result.Result);
            // The result replaces the cached listing even when the call failed, so a failed load
            // shows an empty folder.
            _allFolderItems.Clear();
            _allFolderItems.AddRange(result.Items);
            ShowCurrentFolderItems();
            _selectedItems.Clear();
            SelectedItem = null;
            StatusText = result.Result.Success ? $"{result.Items.Count:N0} item(s) in this folder." : "Folder contents could not be loaded.";
        });
    }

    /// <summary>Searches every item in the current folder tree.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task SearchItems()
    {
        OrganizationProfile? org = _context.Current.ActiveOrganization;
        // The name filter doubles as the search text and is trimmed before checking its length.
        string query = (ItemNameFilter ?? string.Empty).Trim();
        if (org == null) return;
        if (!await RequireAsync(IsUserDrive
                ? OrganizationPermission.DriveFilesView
                : OrganizationPermission.SharedDrivesView,
            IsUserDrive ? "Drive files" : "Shared Drives")) return;
        // Two characters are the minimum; a one-letter query returns with a hint and no service
        // call.
        if (query.Length < 2)
        {
            StatusText = "Enter at least two characters to search this folder and its lower levels.";
            return;
        }

        string operationUser = ResolveOperationUser(org);
        if (string.IsNullOrWhiteSpace(operationUser))
        {
            StatusText = "Choose a user identity before searching this Shared Drive with GAM.";
            return;
        }

        // Checked after validation so that the hints above still show; a search never starts while
        // another search or a Run operation is in progress.
        if (IsBusy || IsSearchRunning) return;
        // Disposed when the method ends; the field below lets CancelSearch reach it in the
        // meantime.
        using var cancellation = new CancellationTokenSource();
        _searchCancellation = cancellation;
        try
        {
            IsSearchRunning = true;
            // The live results replace the folder listing, while _allFolderItems keeps the listing
            // for ClearItemSearch.
            Items.Clear();
            _selectedItems.Clear();
            SelectedItem = null;
            ResultCountText = "0 matching items";
            SearchProgressText = "Searching for ‘" + query + "’...";
            StatusText = "Search started. Matches will appear as they are found.";

            string? sharedDriveId = IsSharedDrive ? SelectedSharedDrive?.Id : null;
            // Matches are streamed through ReportSearchProgressAsync, so Items fills while the
            // search runs, and the token lets CancelSearch stop it.
            var result = await _service.SearchDescendantsAsync(
                org, operationUser, _currentFolderId, sharedDriveId, query, IncludeTrashed, IsUserDrive,
                ReportSearchProgressAsync, cancellation.Token);
            Details(result.Result);
            // The final count comes from the service result rather than from the streamed Items.
            ResultCountText = $"{result.Items.Count:N0} matching item(s)";
            StatusText = result.LimitReached
                ? $"Found {result.Items.Count:N0} matches below the current folder. Search limits were reached; narrow the name."
                : $"Found {result.Items.Count:N0} matches in the current folder and lower levels.";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Reached only when this search's own token was cancelled; matches already streamed
            // into Items stay visible.
            StatusText = $"Search canceled. {Items.Count:N0} partial result(s) were retained.";
        }
        catch (Exception exception)
        {
            // Any other failure, including a cancellation that did not come from this token, is
            // reported as a failed search.
            StatusText = "Drive search failed: " + exception.Message;
        }
        finally
        {
            // Runs on every exit path, so CancelSearch becomes a no-op and a new search may start.
            _searchCancellation = null;
            IsSearchRunning = false;
            SearchProgressText = "";
        }
    }


    private async Task ReportSearchProgressAsync(DriveAdminService.DriveSearchProgress progress, CancellationToken cancellation)
    {
        // Throwing here propagates back into the service, which is how a cancel stops the search
        // between progress reports.
        cancellation.ThrowIfCancellationRequested();
        // Collection and text changes are posted to the Avalonia UI thread, whatever thread the
        // service reports from, and the search waits for each batch to be applied.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (WorkspaceDriveBrowserItem item in progress.NewMatches) Items.Add(item);
            ResultCountText = $"{Items.Count:N0} matching item(s)";
            SearchProgressText = $"Searching... {progress.FoldersScanned:N0} folder(s) checked, {Items.Count:N0} match(es) found";
        });
    }

    /// <summary>Stops the active search while retaining any matches already returned.</summary>
    [RelayCommand]
    private void CancelSearch()
    {
        // Does nothing when no search is running or a cancel is already pending.
        if (_searchCancellation is null || _searchCancellation.IsCancellationRequested) return;
        SearchProgressText = "Canceling search...";
        _searchCancellation.Cancel();
    }

    /// <summary>Returns to the unfiltered listing for the current folder.</summary>
    [RelayCommand]
    private void ClearItemSearch()
    {
        // Refused during a search because the streamed matches would mix with the restored
        // listing.
        if (IsSearchRunning) return;
        ItemNameFilter = "";
        // Restores the cached listing without a service call; it shows whatever the last folder
        // load returned.
        ShowCurrentFolderItems();
        StatusText = $"{_allFolderItems.Count:N0} item(s) in the current folder.";
    }

    /// <summary>
    /// Copies the cache into Items and clears the selection, since a previously selected search
    /// match may not be in this folder.
    /// </summary>
    private void ShowCurrentFolderItems()
    {
        Items.Clear();
        foreach (WorkspaceDriveBrowserItem item in _allFolderItems) Items.Add(item);
        SelectedItem = null;
        ResultCountText = $"{_allFolderItems.Count:N0} item(s)";
    }

    // ---------------------------------------------- Permissions and Limited Access

    /// <summary>Loads the selected item's permission list.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task LoadPermissions()
    {
        await LoadPermissionsAndAccessState();
    }

    /// <summary>Shortcut from the item browser to the dedicated permissions/Limited Access interface.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task EditSelected()
    {
        if (SelectedItem == null) return;
        if (!CanViewPermissions && !CanViewLimitedAccess)
        {
            await DialogService.ShowAsync("Permission Required",
                "You do not have permission to inspect Drive permissions or Limited Access."); return;
        }
        // The dialog opens only after a fully successful load; a failed, refused or busy-dropped
        // load leaves it closed.
        if (await LoadPermissionsAndAccessState()
            && ShowPermissionsDialogAsync != null)
            await ShowPermissionsDialogAsync();
    }

    /// <summary>
    /// Returns true only when the load ran to the end. It returns false for no organization or
    /// selection, a missing identity, a call dropped by Run while busy, an exception, or a failed
    /// permission list.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> LoadPermissionsAndAccessState()
    {
        OrganizationProfile? org = _context.Current.ActiveOrganization;
        // Called inline from inside Run after permission changes; in that case the nested Run
        // executes instead of being dropped.
        if (org == null || SelectedItem == null) return false;
        string operationUser = ResolveOperationUser(org);
        if (string.IsNullOrWhiteSpace(operationUser))
        { StatusText = "Choose a user identity before loading permissions for this GAM Shared Drive."; return false; }
        // Set inside the action because Run swallows exceptions and drops busy calls, which leaves
        // no other way to learn the outcome.
        bool succeeded = false;
        await Run(async () =>
        {
            Permissions.Clear();
            // Users without the view permission skip the list entirely, but may still get the
            // Limited Access state below.
            if (CanViewPermissions)
            {
                var result = await _service.ListPermissionsAsync(org,
                    operationUser, SelectedItem.Id, IsUserDrive);
                Details(result.Result);
                foreach (var permission in result.Permissions) Permissions.Add(permission);
                // Stops before touching the Limited Access state, so a failed list reports failure
                // and the method returns false.
                if (!result.Result.Success) { SharingStateDisplay = "Unable to determine current sharing."; StatusText = "Permissions could not be loaded."; return; }
            }
            else SharingStateDisplay = "Permission list is hidden for this role.";
            SelectedAccessState = null;
            // Limited Access state is read only for folders in Google API organizations; it stays
            // null otherwise, which the displays treat as unknown or unavailable.
            if (CanViewLimitedAccess && IsGoogleApiOrganization && SelectedItem.IsFolder)
            {
                var access = await _service.GetItemAccessStateAsync(org,
                    operationUser, SelectedItem.Id, IsUserDrive);
                SelectedAccessState = access;
            }
            // With the list loaded, UpdateSharingState derives both displays; without it, only the
            // Limited Access display is set and restricting stays off.
            if (CanViewPermissions) UpdateSharingState(org);
            else
            {
                CanSetRestricted = false;
                LimitedAccessDisplay = !SelectedItem.IsFolder ? "Not applicable to files"
                    : !IsGoogleApiOrganization ? "Unavailable through GAM" : SelectedAccessState == null
                    ? "Unknown" : SelectedAccessState.InheritedPermissionsDisabled ? "On" : "Off";
            }
            // Flagged before the status message; reaching this line means every requested part
            // loaded.
            succeeded = true;
            StatusText = "Permissions loaded for " + SelectedItem.Name + ".";
        });
        return succeeded;
    }

    /// <summary>
    /// Summarises broad sharing from the loaded list and must run after SelectedAccessState is set,
    /// because it also builds the Limited Access text from that state.
    /// </summary>
    private void UpdateSharingState(OrganizationProfile org)
    {
        // "anyone" entries give link-style access to everyone; type names are compared ignoring
        // case.
        bool anyone = Permissions.Any(permission => string.Equals(
            permission.Type, "anyone", StringComparison.OrdinalIgnoreCase));
        // Domain permissions carry the domain in the Email field; blank values are dropped and
        // duplicates merged ignoring case.
        string[] domains = Permissions.Where(permission => string.Equals(permission.Type, "domain",
                StringComparison.OrdinalIgnoreCase)).Select(permission => permission.Email.Trim())
            .Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // For example, an anyone entry plus domain example.com reads "Anyone + domain access",
        // while an anyone entry alone reads "Anyone".
        if (anyone) SharingStateDisplay = domains.Length == 0
            ? "Anyone" : "Anyone + domain access";
        else if (domains.Length > 0)
        {
            bool isPrimary = domains.Any(domain => string.Equals(
                domain, org.Domain, StringComparison.OrdinalIgnoreCase));
            SharingStateDisplay = isPrimary ? $"{org.DisplayName} ({org.Domain})"
                : "Domain access: " + string.Join(", ", domains);
        }
        else SharingStateDisplay = "Restricted";
        // Restricting is offered whenever anyone or domain access exists, matching what
        // SetRestricted removes.
        CanSetRestricted = anyone || domains.Length > 0; OnPropertyChanged(nameof(CanApplyRestricted));
        // The null-forgiving operator relies on the caller having checked SelectedItem before
        // calling. Folders read "On" when inherited permissions are disabled and "Off" otherwise.
        LimitedAccessDisplay = !SelectedItem!.IsFolder ? "Not applicable to files"
            : !IsGoogleApiOrganization ? "Unavailable through GAM" : SelectedAccessState == null
            ? "Unknown" : SelectedAccessState.InheritedPermissionsDisabled ? "On" : "Off";
    }

    /// <summary>
    /// User drives use the typed owner email, even if it is blank. Shared Drives prefer a typed
    /// email, then the Google API administrator email, and GAM organizations with no typed email
    /// get an empty string, which callers treat as missing.
    /// </summary>
    private string ResolveOperationUser(OrganizationProfile org)
    {
        if (IsUserDrive) return UserEmail.Trim();
        if (!string.IsNullOrWhiteSpace(UserEmail)) return UserEmail.Trim();
        return org.ConnectorType == WorkspaceAdminTools.Core.Connectors.ConnectorType.GoogleApi
            ? org.GoogleApi.AdministratorEmail.Trim() : "";
    }

    /// <summary>Adds the direct permission provided by the permission inputs.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task AddPermission()
    {
        // Two checks: the selected source must be viewable, then the change permission must be
        // held; either failure shows a dialog and stops.
        if (!await RequireSelectedDriveSourceAsync()
            || !await RequireAsync(OrganizationPermission.DrivePermissionsChange, "Drive permission changes")) return;
        OrganizationProfile? org = _context.Current.ActiveOrganization;
        // "anyone" permissions need no value, so an empty email field is accepted only for that
        // type.
        string permissionValue = PermissionEmail.Trim(); bool isAnyone = string.Equals(PermissionType, "anyone", StringComparison.OrdinalIgnoreCase);
        // Returns without a message when the item or a required value is absent.
        if (org == null || SelectedItem == null || (!isAnyone && permissionValue.Length == 0)) return;
        // An "@" marks an email typed where a domain is expected, so the user is asked for the
        // bare domain instead.
        if (string.Equals(PermissionType, "domain", StringComparison.OrdinalIgnoreCase) && permissionValue.Contains('@'))
        { await DialogService.ShowAsync("Enter a domain", "Use a bare domain such as example.com, not an email address."); return; }
        // Confirmation text shows "anyone" instead of an empty value for that type.
        string displayValue = isAnyone ? "anyone" : permissionValue;
        if (!await DialogService.ConfirmHighImpactAsync("Add Drive Permission?",
            org.DisplayName, SelectedItem.Name, $"Grant {PermissionRole} access to {displayValue}.", "Add"))
            return;
        await Run(async () =>
        {
            // The operation user is resolved again at call time rather than reusing an earlier
            // value.
            var result = await _service.AddPermissionAsync(org, ResolveOperationUser(org),
                SelectedItem.Id, PermissionType, permissionValue,
                PermissionRole, false, IsUserDrive, SelectedItem.Name);
            Details(result);
            StatusText = PermissionResultMessage(result, "Permission added.");
            if (!result.Success)
            {
                await DialogService.ShowAsync("Could not add Drive permission", StatusText);
                return;
            }
            if (result.Success)
            {
                // On success the value field is cleared and the list reloaded; the reload writes
                // its own "Permissions loaded" status, so the next line writes the success message
                // again.
                PermissionEmail = "";
                await LoadPermissionsAndAccessState();
                StatusText = "Permission added.";
            }
        });
    }

    /// <summary>Changes the role of the selected permission.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task UpdatePermission()
    {
        // Same two-step permission check as AddPermission.
        if (!await RequireSelectedDriveSourceAsync()
            || !await RequireAsync(OrganizationPermission.DrivePermissionsChange, "Drive permission changes")) return;
        OrganizationProfile? org = _context.Current.ActiveOrganization;
        // An update needs a permission selected in the list; its current role is shown in the
        // confirmation text next to the new one.
        if (org == null || SelectedItem == null || SelectedPermission == null) return;
        if (!await DialogService.ConfirmHighImpactAsync("Update Drive Permission?",
            org.DisplayName, SelectedPermission.Email,
            $"Change permission from {SelectedPermission.Role} to {PermissionRole}.", "Update"))
            return;
        await Run(async () =>
        {
            // The whole selected permission object is passed, not just its id, together with the
            // new role.
            var result = await _service.UpdatePermissionAsync(org, ResolveOperationUser(org),
                SelectedItem.Id, SelectedPermission, PermissionRole, IsUserDrive, SelectedItem.Name);
            Details(result);
            StatusText = PermissionResultMessage(result, "Permission updated.");
            if (!result.Success)
            {
                await DialogService.ShowAsync("Could not update Drive permission", StatusText);
                return;
            }
            if (result.Success)
            {
                await LoadPermissionsAndAccessState();
                // Reapplied after the reload, because LoadPermissionsAndAccessState replaces the
                // status text.
                StatusText = "Permission updated.";
            }
        });
    }

    /// <summary>Removes the selected permission.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task RemovePermission()
    {
        if (!await RequireSelectedDriveSourceAsync()
            || !await RequireAsync(OrganizationPermission.DrivePermissionsChange, "Drive permission changes")) return;
        OrganizationProfile? org = _context.Current.ActiveOrganization;
        // Removal acts on the permission selected in the list and returns without a message when
        // none is selected.
        if (org == null || SelectedItem == null || SelectedPermission == null) return;
        if (!await DialogService.ConfirmHighImpactAsync("Remove Drive Permission?",
            org.DisplayName, SelectedPermission.Email,
            $"Remove the {SelectedPermission.Role} permission from {SelectedItem.Name}.", "Remove"))
            return;
        await Run(async () =>
        {
            // After success the list is reloaded inline, because that reload's Run call is nested
            // inside this one.
            var result = await _service.RemovePermissionAsync(org, ResolveOperationUser(org),
                SelectedItem.Id, SelectedPermission, IsUserDrive, SelectedItem.Name);
            Details(result);
            StatusText = PermissionResultMessage(result, "Permission removed.");
            if (!result.Success)
            {
                await DialogService.ShowAsync("Could not remove Drive permission", StatusText);
                return;
            }
            if (result.Success)
            {
                await LoadPermissionsAndAccessState();
                StatusText = "Permission removed.";
            }
        });
    }

    /// <summary>Transfers user-drive file ownership to the value supplied.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task TransferOwnership()
    {
        // Transfers are gated by the permission-change right, with their own wording in the
        // refusal dialog.
        if (!await RequireSelectedDriveSourceAsync()
            || !await RequireAsync(OrganizationPermission.DrivePermissionsChange, "Drive ownership transfers")) return;
        OrganizationProfile? org = _context.Current.ActiveOrganization;
        // Shared Drive items are refused here as well as through CanTransferOwnership, since the
        // command can be invoked regardless of that flag.
        if (org == null || SelectedItem == null || PermissionEmail.Trim().Length == 0
            || IsSharedDrive)
            return;
        if (!await DialogService.ConfirmHighImpactAsync("Transfer File Ownership?", org.DisplayName,
            SelectedItem.Name, "Transfer ownership to " + PermissionEmail.Trim() + ".", "Transfer",
            "Ownership transfer can change the current owner's access and cannot be silently reversed."))
            return;
        await Run(async () =>
        {
            // Uses the add-permission call with type "user", role "owner" and the flag argument
            // true, where ordinary adds pass false.
            var result = await _service.AddPermissionAsync(org, ResolveOperationUser(org),
                SelectedItem.Id, "user", PermissionEmail.Trim(), "owner", true, IsUserDrive, SelectedItem.Name);
            Details(result);
            StatusText = PermissionResultMessage(result, "Ownership transferred.");
            if (!result.Success)
            {
                await DialogService.ShowAsync("Could not transfer Drive ownership", StatusText);
                return;
            }
            if (result.Success)
            {
                await LoadPermissionsAndAccessState();
                StatusText = "Ownership transferred.";
            }
        });
    }

    // ---------------------------------------------- Restricted sharing

    public bool CanApplyRestricted => CanRestrictSharing && CanSetRestricted;

    /// <summary>Removes broad domain/anyone access while retaining direct permissions.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task SetRestricted()
    {
        // Needs the restrict-sharing right, separate from general permission changes.
        if (!await RequireSelectedDriveSourceAsync()
            || !await RequireAsync(OrganizationPermission.DriveRestrictSharing, "Restricted sharing")) return;
        OrganizationProfile? org = _context.Current.ActiveOrganization;
        if (org == null || SelectedItem == null) return;
        if (!await DialogService.ConfirmHighImpactAsync("Set Sharing to Restricted?",
            org.DisplayName, SelectedItem.Name,
            "Removes domain and anyone permissions. Direct user/group permissions remain.", "Set Restricted"))
            return;
        await Run(async () =>
        {
            // On failure only the technical details change; no dialog or status message is shown.
            var result = await _service.SetRestrictedAsync(org, ResolveOperationUser(org),
                SelectedItem.Id, IsUserDrive, SelectedItem.Name);
            Details(result);
            // On success a notification is shown and the list reloaded, which recomputes
            // CanSetRestricted for the item.
            if (result.Success)
            {
                NotificationService.ShowSuccess("Restricted sharing applied", SelectedItem.Name);
                await LoadPermissionsAndAccessState();
            }
        });
    }

    // ---------------------------------------------- Limited Access

    public bool CanEnableLimitedAccess => CanChangeLimitedAccess && IsGoogleApiOrganization
        && _selectedItems.Any(item => item.IsFolder);

    /// <summary>
    /// Same condition as enabling: at least one folder must be in the multi-selection; selected
    /// files never count.
    /// </summary>
    public bool CanDisableLimitedAccess => CanChangeLimitedAccess && IsGoogleApiOrganization
        && _selectedItems.Any(item => item.IsFolder);

    /// <summary>Compatibility action: enables only the selected folder, not descendants.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task SetLimitedAccessSelected()
    {
        if (!await RequireSelectedDriveSourceAsync()
            || !await RequireAsync(OrganizationPermission.DriveLimitedAccessChange, "Limited Access changes")) return;
        OrganizationProfile? org = _context.Current.ActiveOrganization;
        // Files in the selection are skipped; only folder ids go to the service.
        WorkspaceDriveBrowserItem[] folders = _selectedItems.Where(item => item.IsFolder).ToArray();
        // The Google API check is repeated here because the command can run even when the flag
        // that hides it is false.
        if (org == null || !IsGoogleApiOrganization || folders.Length == 0) return;
        if (!await DialogService.ConfirmHighImpactAsync("Enable Limited Access?",
            org.DisplayName, $"{folders.Length:N0} selected folder(s)",
            "Enables Limited Access on the selected folders only. Descendants are not changed.", "Enable Limited Access"))
            return;
        await Run(async () =>
        {
            // Applies only to the selected folders, with the final argument true to enable; the
            // result message becomes the status, with no technical details.
            var result = await _service.SetLimitedAccessForSelectedFoldersAsync(org,
                ResolveOperationUser(org), folders.Select(item => item.Id), true);
            StatusText = result.Message;
            if (result.Success) NotificationService.ShowSuccess("Limited Access enabled", result.Message);
        });
    }

    /// <summary>Restores inherited permissions on the selected folders and all folder descendants.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task RemoveLimitedAccessRecursive()
    {
        if (!await RequireSelectedDriveSourceAsync()
            || !await RequireAsync(OrganizationPermission.DriveLimitedAccessChange, "Limited Access changes")) return;
        OrganizationProfile? org = _context.Current.ActiveOrganization;
        // Each selected folder is treated as a root whose descendant folders the service also
        // changes.
        WorkspaceDriveBrowserItem[] folders = _selectedItems.Where(item => item.IsFolder).ToArray();
        if (org == null || !IsGoogleApiOrganization || folders.Length == 0) return;
        if (!await DialogService.ConfirmHighImpactAsync("Remove Limited Access Recursively?",
            org.DisplayName, $"{folders.Length:N0} selected root folder(s)",
            "Re-enables inherited permissions on each selected folder and every descendant folder.",
            "Remove Limited Access", "This can broaden access to many folders."))
            return;
        await Run(async () =>
        {
            // Unlike the enable command, this call takes no on/off flag; removal is the only
            // direction it supports.
            var result = await _service.RemoveLimitedAccessRecursivelyAsync(org,
                ResolveOperationUser(org), folders.Select(item => item.Id));
            StatusText = result.Message;
            if (result.Success) NotificationService.ShowSuccess("Limited Access removed", result.Message);
        });
    }

    // ---------------------------------------------- Lifecycle

    /// <summary>Moves the selected item to trash.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task TrashSelected()
    {
        await SetTrash(true);
    }

    /// <summary>Restores the selected item from trash.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task RestoreSelected()
    {
        await SetTrash(false);
    }

    /// <summary>
    /// Shared body for trash and restore; it needs only the file-change right and asks for no
    /// confirmation.
    /// </summary>
    private async System.Threading.Tasks.Task SetTrash(bool trashed)
    {
        if (!await RequireAsync(OrganizationPermission.DriveFilesChange, "Drive file changes")) return;
        OrganizationProfile? org = _context.Current.ActiveOrganization;
        if (org == null || SelectedItem == null) return;
        await Run(async () =>
        {
            var result = await _service.SetTrashedAsync(org, ResolveOperationUser(org),
                SelectedItem.Id, trashed, IsUserDrive);
            Details(result);
            // A successful change reloads the folder inline through a nested Run; the reload uses
            // the current source's permission and identity checks.
            if (result.Success) await LoadCurrentFolder();
        });
    }

    // ---------------------------------------------- Shared Drives

    /// <summary>Creates a Shared Drive with the entered name.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task CreateSharedDrive()
    {
        // Shared Drive creation, rename and delete need only SharedDrivesChange and ask for no
        // confirmation.
        if (!await RequireAsync(OrganizationPermission.SharedDrivesChange, "Shared Drive changes")) return;
        OrganizationProfile? org = _context.Current.ActiveOrganization;
        // The name comes from SharedDriveName, which selecting a drive also fills in.
        if (org == null || SharedDriveName.Trim().Length == 0) return;
        await Run(async () =>
        {
            var result = await _service.CreateSharedDriveAsync(org,
                ResolveOperationUser(org), SharedDriveName.Trim());
            Details(result);
            // LoadSource lists again according to the current Source; when User Drive is selected,
            // it reopens the user's root rather than the drive list.
            if (result.Success) await LoadSource();
        });
    }

    /// <summary>Changes the Shared Drive name.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task RenameSharedDrive()
    {
        if (!await RequireAsync(OrganizationPermission.SharedDrivesChange, "Shared Drive changes")) return;
        OrganizationProfile? org = _context.Current.ActiveOrganization;
        // Rename needs a selected drive and a non-blank new name; the old name is passed to the
        // service as well.
        if (org == null || SelectedSharedDrive == null || SharedDriveName.Trim().Length == 0) return;
        await Run(async () =>
        {
            var result = await _service.RenameSharedDriveAsync(org,
                ResolveOperationUser(org), SelectedSharedDrive.Id, SharedDriveName.Trim(), SelectedSharedDrive.Name);
            Details(result);
            // Refreshes the list after success so the new name appears in the results.
            if (result.Success) await LoadSource();
        });
    }

    /// <summary>Deletes the selected Shared Drive.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task DeleteSharedDrive()
    {
        if (!await RequireAsync(OrganizationPermission.SharedDrivesChange, "Shared Drive changes")) return;
        OrganizationProfile? org = _context.Current.ActiveOrganization;
        // Deletion needs a selected drive and nothing else; the operation user may be empty for
        // GAM without a typed email.
        if (org == null || SelectedSharedDrive == null) return;
        await Run(async () =>
        {
            var result = await _service.DeleteSharedDriveAsync(org,
                ResolveOperationUser(org), SelectedSharedDrive.Id, SelectedSharedDrive.Name);
            Details(result);
            if (result.Success)
            {
                // The selection is cleared before the reload so it does not point at a removed
                // drive; the handler ignores null, so the name field keeps its text.
                SelectedSharedDrive = null;
                await LoadSource();
            }
        });
    }

    // ---------------------------------------------- Shared helpers

    private async System.Threading.Tasks.Task Run(Func<System.Threading.Tasks.Task> action)
    {
        // Only one operation runs at a time; a second call while busy is dropped silently rather
        // than queued. A call made from inside the running operation runs inline.
        bool nested = _insideRun.Value;
        if (IsBusy && !nested) return;
        // The AsyncLocal value set here flows into calls awaited by action, but because Run is
        // async it does not flow back to the caller afterwards. Only the outermost call clears
        // IsBusy, and an exception in any call becomes the status message.
        try { IsBusy = true; _insideRun.Value = true; await action(); }
        catch (Exception exception) { StatusText = "Drive operation failed: " + exception.Message; }
        finally { if (!nested) IsBusy = false; }
    }

    /// <summary>
    /// Copies the connector method, command preview, exit code and both output streams into the
    /// details panel, replacing the previous operation's details.
    /// </summary>
    private void Details(Models.Admin.AdministrativeOperationResult result)
        => TechnicalDetails = $"Connector: {result.ConnectorMethod}\nCommand: {result.CommandPreview}\nExit code: {result.ExitCode}\n\n{result.StandardError}\n{result.StandardOutput}";

    /// <summary>
    /// Picks the view right of the current source: SharedDrivesView for Shared Drives,
    /// DriveFilesView otherwise.
    /// </summary>
    private System.Threading.Tasks.Task<bool> RequireSelectedDriveSourceAsync()
        => RequireAsync(IsSharedDrive
                ? OrganizationPermission.SharedDrivesView
                : OrganizationPermission.DriveFilesView,
            IsSharedDrive ? "Shared Drives" : "Drive files");

    private async System.Threading.Tasks.Task<bool> RequireAsync(OrganizationPermission permission, string taskName)
    {
        // Reads the current permissions at call time, so a right removed after the page loaded is
        // still enforced.
        if (Has(permission)) return true;
        await DialogService.ShowAsync("Permission Required",
            $"You do not have permission to use {taskName} for this organization.");
        return false;
    }

    /// <summary>Avoids presenting Google Drive's sometimes-raw validation text verbatim.</summary>
    private static string PermissionResultMessage(Models.Admin.AdministrativeOperationResult result, string success)
    {
        // Success returns the given text unchanged; everything below formats a failure.
        if (result.Success) return success;
        // Only the error stream is examined; an empty stream falls through to the fallback text
        // below.
        string details = result.StandardError.Trim();
        // Captures the first JSON "message" string value in the error text, allowing escaped
        // characters inside it.
        var match = System.Text.RegularExpressions.Regex.Match(details,
            "\\\"message\\\"\\s*:\\s*\\\"(?<message>(?:\\\\.|[^\\\"])*)\\\"",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Unescapes only \n and \". For example, the error {"message":"Bad \"x\""} yields Bad "x".
        // Without a match, the first non-empty line is used.
        if (match.Success) details = match.Groups["message"].Value.Replace("\\n", " ").Replace("\\\"", "\"");
        else details = details.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "The connector rejected the request.";
        // Messages that mention sharing together with "outside" or "policy" are reported as
        // blocked by external-sharing policy, with the extracted text appended.
        if (details.Contains("sharing", StringComparison.OrdinalIgnoreCase)
            && (details.Contains("outside", StringComparison.OrdinalIgnoreCase) || details.Contains("policy", StringComparison.OrdinalIgnoreCase)))
            return "Permission not added: this organization's external-sharing policy blocked the target. " + details;
        // All other failures get a generic prefix in front of the extracted detail.
        return "Permission change failed: " + details;
    }
}
