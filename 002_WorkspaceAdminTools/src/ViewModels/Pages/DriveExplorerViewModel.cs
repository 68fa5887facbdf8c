using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages
{
    public sealed partial class DriveExplorerViewModel : ViewModelBase
    {
        /// <summary>
        /// All Drive reads and changes go through _service; _users is used only to load the
        /// directory users behind the email suggestions.
        /// </summary>
        private readonly DriveAdminService _service;
        private readonly IUserAdminService _users;
        private readonly OrganizationContextService _context;
        /// <summary>
        /// Directory users of the loaded organization, with blank emails dropped and duplicates
        /// removed by trimmed email ignoring case; FilterUsers searches only this list.
        /// </summary>
        private readonly List<DirectoryUser> _allUsers;
        /// <summary>
        /// The view's current multi-selection, replaced as a whole by SetSelectedItems;
        /// SelectedItem mirrors it only when exactly one item is selected.
        /// </summary>
        private readonly List<WorkspaceDriveBrowserItem> _selectedItems;
        /// <summary>
        /// The full listing of the current folder, kept apart from Items so a descendant search can
        /// replace Items and ShowCurrentFolderItems can restore the folder without calling the
        /// service again.
        /// </summary>
        private readonly List<WorkspaceDriveBrowserItem> _allFolderItems;
        /// <summary>
        /// Organization Id ("D" format) whose users and drives are loaded, or empty when none is;
        /// LoadContext compares against it to skip reloading when the same organization is reported
        /// again.
        /// </summary>
        private string _loadedContextKey;
        /// <summary>
        /// Token source of the running descendant search; CancelSearch and
        /// ResetOrganizationViewState cancel through it, and SearchItems releases it when its
        /// search ends.
        /// </summary>
        private CancellationTokenSource _searchCancellation;
        /// <summary>
        /// True only while SetCurrentBreadcrumb assigns CurrentBreadcrumb, so the change handler
        /// can tell code-driven updates from the user's picks.
        /// </summary>
        private bool _updatingCurrentBreadcrumb;

        /// <summary>
        /// The constructor assigns these generated-property backing fields directly, so handlers
        /// such as OnSourceChanged and OnUserEmailChanged do not run during construction.
        /// </summary>
        [ObservableProperty] private bool _isUserSuggestionOpen;
        [ObservableProperty] private string _organizationName;
        [ObservableProperty] private string _connectorName;
        [ObservableProperty] private string _source;
        [ObservableProperty] private string _userEmail;
        [ObservableProperty] private string _sharedDriveSearch;
        [ObservableProperty] private string _itemNameFilter;
        [ObservableProperty] private string _quickFileId;
        [ObservableProperty] private string _quickOwnerEmail;
        [ObservableProperty] private string _quickFileName;
        [ObservableProperty] private WorkspaceSharedDrive _selectedSharedDrive;
        [ObservableProperty] private DriveBreadcrumb _currentBreadcrumb;
        [ObservableProperty] private WorkspaceDriveBrowserItem _selectedItem;
        [ObservableProperty] private WorkspaceDrivePermission _selectedPermission;
        [ObservableProperty] private bool _includeTrashed;
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private bool _isSearchRunning;
        [ObservableProperty] private string _searchProgressText;
        [ObservableProperty] private string _statusText;
        [ObservableProperty] private string _technicalDetails;
        [ObservableProperty] private string _permissionType;
        [ObservableProperty] private string _permissionEmail;
        [ObservableProperty] private string _permissionRole;
        [ObservableProperty] private string _sharedDriveName;
        [ObservableProperty] private DriveItemAccessState _selectedAccessState;
        [ObservableProperty] private string _sharingStateDisplay;
        [ObservableProperty] private string _limitedAccessDisplay;
        [ObservableProperty] private bool _canSetRestricted;
        /// <summary>
        /// Both this flag and HasDriveLocation raise IsShowingDriveItems, which is computed from
        /// them.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsShowingDriveItems))] private bool _isShowingSharedDriveSearchResults;
        [ObservableProperty] private string _resultCountText;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsShowingDriveItems))] private bool _hasDriveLocation;
        /// <summary>
        /// Id of the folder being listed: "root" for the top of My Drive, the drive's own Id at the
        /// top of a Shared Drive, or a folder Id after opening one; it is passed to both the folder
        /// listing and the descendant search.
        /// </summary>
        private string _currentFolderId;

        public ObservableCollection<DriveUserSuggestion> UserSuggestions { get; } = new();
        public ObservableCollection<WorkspaceSharedDrive> SharedDrives { get; } = new();
        public ObservableCollection<WorkspaceDriveBrowserItem> Items { get; } = new();
        public ObservableCollection<WorkspaceDrivePermission> Permissions { get; } = new();
        public ObservableCollection<DriveBreadcrumb> Breadcrumbs { get; } = new();
        /// <summary>
        /// The values chosen in these two lists are passed as they stand to the permission calls of
        /// DriveAdminService.
        /// </summary>
        public ObservableCollection<string> PermissionTypes { get; } = new() { "user", "group", "domain", "anyone" };
        public ObservableCollection<string> Roles { get; } = new() { "reader", "commenter", "writer", "fileOrganizer", "organizer" };
        /// <summary>
        /// Set by the view; EditSelected calls it only after permissions load successfully, and
        /// when it is null no dialog is shown.
        /// </summary>
        public Func<Task> ShowPermissionsDialogAsync { get; set; }
        /// <summary>
        /// Holds only the sources the active role may view; RefreshPermissions rebuilds it, and it
        /// can be empty.
        /// </summary>
        public ObservableCollection<string> Sources { get; } = new();

        /// <summary>
        /// True when a folder listing, not the Shared Drive result list, should be shown.
        /// </summary>
        public bool IsShowingDriveItems => HasDriveLocation && !IsShowingSharedDriveSearchResults;

        /// <summary>
        /// Creates its own services and subscribes to organization changes; each context change
        /// starts LoadContext and discards the returned task, so a reload's outcome is reported
        /// only through StatusText and the page state.
        /// </summary>
        public DriveExplorerViewModel()
        {
            _service = new DriveAdminService();
            _users = new UserAdminService();
            _context = OrganizationContextService.Instance;
            _allUsers = new List<DirectoryUser>();
            _selectedItems = new List<WorkspaceDriveBrowserItem>();
            _allFolderItems = new List<WorkspaceDriveBrowserItem>();
            _loadedContextKey = string.Empty;
            _organizationName = string.Empty;
            _connectorName = string.Empty;
            _source = "User Drive";
            _userEmail = string.Empty;
            _sharedDriveSearch = string.Empty;
            _itemNameFilter = string.Empty;
            _quickFileId = string.Empty;
            _quickOwnerEmail = string.Empty;
            _quickFileName = string.Empty;
            _searchProgressText = string.Empty;
            _statusText = "Choose a user or Shared Drive to browse.";
            _technicalDetails = string.Empty;
            _permissionType = "user";
            _permissionEmail = string.Empty;
            _permissionRole = "reader";
            _sharedDriveName = string.Empty;
            _sharingStateDisplay = "Select an item to inspect sharing.";
            _limitedAccessDisplay = "Not loaded.";
            _resultCountText = "0 items";
            // "root" is the identifier LoadSource also uses for the top of a user's My Drive.
            _currentFolderId = "root";
            _context.ContextChanged += (_, e) => _ = LoadContext(e.Snapshot);
            // RefreshPermissions runs before the first LoadContext so that Sources already holds
            // the allowed entries when the initial context is applied.
            RefreshPermissions();
            _ = LoadContext(_context.Current);
        }

        /// <summary>
        /// Rebuilds Sources in place: entries the role no longer allows are removed, missing
        /// allowed entries are appended, and surviving entries keep their order. Source is then
        /// kept if still allowed, otherwise set to the first entry, or to empty when none is
        /// allowed, which makes IsUserDrive and IsSharedDrive both false. For example, with only
        /// SharedDrivesView and a previous Source of "User Drive", Sources becomes ["Shared Drive"]
        /// and Source switches, which runs OnSourceChanged and resets the browser. All computed
        /// permission properties are re-raised at the end because none of them notify on their own.
        /// </summary>
        public void RefreshPermissions()
        {
            var previous = Source;
            var allowed = new List<string>();
            if (CanViewUserDrive) allowed.Add("User Drive");
            if (CanViewSharedDrives) allowed.Add("Shared Drive");
            // ToArray takes a snapshot first, because removing from Sources while enumerating it
            // would invalidate the enumeration.
            foreach (var stale in Sources.Where(item => !allowed.Contains(item)).ToArray()) Sources.Remove(stale);
            foreach (var item in allowed.Where(item => !Sources.Contains(item))) Sources.Add(item);
            Source = Sources.Contains(previous) ? previous : Sources.FirstOrDefault() ?? string.Empty;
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
        /// Reads the active role's rights at the moment of the call, which is why the Can*
        /// properties below must be re-raised whenever the role can have changed.
        /// </summary>
        private static bool Has(OrganizationPermission permission) => OrganizationPermissionService.HasActivePermission(permission);

        /// <summary>
        /// Checks the view right of the currently selected source, so a change command fails when
        /// the user cannot even browse where the item came from.
        /// </summary>
        private Task<bool> RequireSelectedDriveSourceAsync() =>
            RequireAsync(IsSharedDrive ? OrganizationPermission.SharedDrivesView : OrganizationPermission.DriveFilesView, IsSharedDrive ? "Shared Drives" : "Drive files");

        /// <summary>
        /// Returns true when the right is held. Otherwise it shows a "Permission Required" dialog
        /// naming the task and returns false. It also returns false, without a dialog, when the
        /// organization view went stale before or during that dialog.
        /// </summary>
        private async Task<bool> RequireAsync(OrganizationPermission permission, string taskName)
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                if (Has(permission)) return true;
                await orgScope.Await(DialogService.ShowAsync("Permission Required", "You do not have permission to use " + taskName + " for this organization."));
                return false;
            }
            catch (StaleOrganizationViewException) { return false; }
        }

        /// <summary>
        /// These compare against the exact strings placed in Sources; any other value, including
        /// empty, makes both false.
        /// </summary>
        public bool IsUserDrive => Source == "User Drive";
        public bool IsSharedDrive => Source == "Shared Drive";
        public bool ShowUserDriveSource => IsUserDrive && CanViewUserDrive;
        public bool ShowSharedDriveSource => IsSharedDrive && CanViewSharedDrives;
        /// <summary>
        /// A null active organization makes both connector checks false, which also hides the
        /// Google-only Limited Access controls.
        /// </summary>
        public bool IsGoogleApiOrganization => _context.Current.ActiveOrganization?.ConnectorType == ConnectorType.GoogleApi;
        public bool IsGamOrganization => _context.Current.ActiveOrganization?.ConnectorType == ConnectorType.Gam;
        public bool CanViewUserDrive => Has(OrganizationPermission.DriveFilesView);
        public bool CanViewSharedDrives => Has(OrganizationPermission.SharedDrivesView);
        public bool HasBrowsableDriveSource => CanViewUserDrive || CanViewSharedDrives;
        /// <summary>
        /// Each change right also requires a view right, so a role holding only a change permission
        /// still sees the related commands disabled.
        /// </summary>
        public bool CanChangeFiles => CanViewUserDrive && Has(OrganizationPermission.DriveFilesChange);
        public bool CanViewPermissions => HasBrowsableDriveSource && Has(OrganizationPermission.DrivePermissionsView);
        public bool CanChangePermissions => HasBrowsableDriveSource && Has(OrganizationPermission.DrivePermissionsChange);
        public bool CanRestrictSharing => HasBrowsableDriveSource && Has(OrganizationPermission.DriveRestrictSharing);
        public bool CanViewLimitedAccess => HasBrowsableDriveSource && Has(OrganizationPermission.DriveLimitedAccessView);
        public bool CanChangeLimitedAccess => HasBrowsableDriveSource && Has(OrganizationPermission.DriveLimitedAccessChange);
        public bool CanChangeSharedDrives => Has(OrganizationPermission.SharedDrivesChange);
        /// <summary>
        /// Inspection needs a single selected item and at least one of the two sharing view rights.
        /// </summary>
        public bool CanInspectSelected => SelectedItem is not null && (CanViewPermissions || CanViewLimitedAccess);
        public int SelectedItemCount => _selectedItems.Count;
        public bool HasSelectedItems => _selectedItems.Count > 0;
        public bool HasSingleSelectedItem => _selectedItems.Count == 1;
        /// <summary>
        /// Uses N0 grouping for counts other than one, so 1234 selected items show as "1,234
        /// selected" in a culture that groups with commas.
        /// </summary>
        public string SelectedItemCountText => _selectedItems.Count == 1 ? "1 selected" : $"{_selectedItems.Count:N0} selected";
        public bool CanRenameSelectedItem => IsUserDrive && CanChangeFiles && HasSingleSelectedItem;
        /// <summary>
        /// Trash and restore are offered only for a single selection and only in the matching
        /// trashed state, because SetTrash acts on SelectedItem, which is set only for a single
        /// selection.
        /// </summary>
        public bool CanTrashSelected => CanChangeFiles && _selectedItems.Count == 1 && !_selectedItems[0].Trashed;
        public bool CanRestoreSelected => CanChangeFiles && _selectedItems.Count == 1 && _selectedItems[0].Trashed;

        /// <summary>
        /// Called by the view whenever its selection changes. Assigning SelectedItem runs
        /// OnSelectedItemChanged, which clears any loaded permissions, and the selection-derived
        /// properties are raised because they read _selectedItems directly.
        /// </summary>
        public void SetSelectedItems(IEnumerable<WorkspaceDriveBrowserItem> items)
        {
            _selectedItems.Clear();
            _selectedItems.AddRange(items);
            SelectedItem = _selectedItems.Count == 1 ? _selectedItems[0] : null;
            OnPropertyChanged(nameof(SelectedItemCount));
            OnPropertyChanged(nameof(HasSelectedItems));
            OnPropertyChanged(nameof(HasSingleSelectedItem));
            OnPropertyChanged(nameof(SelectedItemCountText));
            OnPropertyChanged(nameof(CanTrashSelected));
            OnPropertyChanged(nameof(CanRestoreSelected));
            OnPropertyChanged(nameof(CanRenameSelectedItem));
            OnPropertyChanged(nameof(CanEnableLimitedAccess));
            OnPropertyChanged(nameof(CanDisableLimitedAccess));
        }

        /// <summary>
        /// Limited Access controls appear only for organizations using the Google API connector.
        /// </summary>
        public bool ShowLimitedAccessControls => IsGoogleApiOrganization && CanViewLimitedAccess;
        public bool ShowRestrictedSharingControls => CanRestrictSharing;
        public bool ShowAnySharingControls => CanViewPermissions || ShowRestrictedSharingControls || ShowLimitedAccessControls;
        /// <summary>
        /// Restricting needs both the right and a loaded permission list that shows anyone or
        /// domain sharing, as CanSetRestricted is set by UpdateSharingState.
        /// </summary>
        public bool CanApplyRestricted => CanRestrictSharing && CanSetRestricted;
        /// <summary>
        /// Ownership transfer is limited to User Drive items, matching the IsSharedDrive check in
        /// TransferOwnership.
        /// </summary>
        public bool CanTransferOwnership => CanChangePermissions && IsUserDrive && SelectedItem is not null;
        public bool HasSelectedPermission => SelectedPermission is not null;

        /// <summary>
        /// Applies an organization snapshot. Labels, connector flags and permissions are always
        /// refreshed. Users, suggestions, Shared Drives and the browser are cleared and reloaded
        /// only when the organization Id differs from the loaded one. With no organization the page
        /// stays cleared.
        /// </summary>
        private async Task LoadContext(OrganizationContextSnapshot snapshot)
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                var org = snapshot.ActiveOrganization;
                // A null organization yields an empty key, which equals the initial
                // _loadedContextKey, so the first call with no organization returns early after
                // the label update.
                var key = org?.Id.ToString("D") ?? string.Empty;
                OrganizationName = org?.DisplayName ?? "No organization selected";
                ConnectorName = org?.ConnectorDisplayName ?? string.Empty;
                OnPropertyChanged(nameof(IsGoogleApiOrganization));
                OnPropertyChanged(nameof(IsGamOrganization));
                RefreshPermissions();
                // The same organization reported again, for example after a role change, keeps the
                // loaded users and the current folder.
                if (string.Equals(key, _loadedContextKey, StringComparison.Ordinal)) return;
                _loadedContextKey = key; _allUsers.Clear(); UserSuggestions.Clear(); SharedDrives.Clear();
                IsShowingSharedDriveSearchResults = false;
                ResetBrowser();
                if (org is null) return;
                try
                {
                    // Users are requested under the DriveFilesView permission, and a failure only
                    // replaces StatusText, since an email can still be typed by hand.
                    var users = await orgScope.Await(_users.GetUsersAsync(org, OrganizationPermission.DriveFilesView));
                    foreach (var user in users.Where(x => !string.IsNullOrWhiteSpace(x.Email)).GroupBy(x => x.Email.Trim(), StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
                        _allUsers.Add(user);
                    // Closes any suggestion list that typing opened while the users were loading.
                    UserSuggestions.Clear();
                    IsUserSuggestionOpen = false;
                    // When the demo gate is active, the first user is chosen and the current
                    // source is loaded. Setting UserEmail also runs FilterUsers, which can reopen
                    // the suggestion list for that email.
                    if (Services.Demo.DemoIsolationGate.IsActive && _allUsers.Count > 0)
                    {
                        UserEmail = _allUsers[0].Email;
                        await LoadSource();
                    }
                }
                catch (Exception ex) when (ex is not StaleOrganizationViewException) { StatusText = "User suggestions could not be loaded. Enter an email manually."; }
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Rebuilds the suggestions for typed text. Fewer than two characters after trimming closes
        /// the list. Otherwise users whose email or display name contains the text, ignoring case,
        /// are sorted by display name and then email, and at most 12 are shown; typing "an" matches
        /// both "Dana" and "ann@…". The list opens only when something matched.
        /// </summary>
        private void FilterUsers(string query)
        {
            var normalized = (query ?? string.Empty).Trim();
            UserSuggestions.Clear();
            if (normalized.Length < 2) { IsUserSuggestionOpen = false; return; }

            var matches = _allUsers
                .Where(x => x.Email.Contains(normalized, StringComparison.OrdinalIgnoreCase)
                         || x.DisplayName.Contains(normalized, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Email, StringComparer.OrdinalIgnoreCase)
                .Take(12);
            foreach (var match in matches) UserSuggestions.Add(new DriveUserSuggestion(match.Email.Trim(), match.DisplayName?.Trim() ?? string.Empty));
            IsUserSuggestionOpen = UserSuggestions.Count > 0;
        }

        /// <summary>
        /// Called by the view when a suggestion is picked. Setting UserEmail runs FilterUsers,
        /// which can reopen the list, so it is closed afterwards. Only User Drive opens straight
        /// away; for Shared Drive the email serves as a filter for the next search or browse.
        /// </summary>
        public async void ApplyUserSuggestion(DriveUserSuggestion suggestion)
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                UserEmail = suggestion.Email;
                IsUserSuggestionOpen = false;
                if (IsUserDrive)
                    await orgScope.Await(LoadSource());
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Returns the browser to its empty state. CurrentBreadcrumb is cleared through
        /// SetCurrentBreadcrumb so the navigation handler ignores the change, and _currentFolderId
        /// goes back to "root".
        /// </summary>
        private void ResetBrowser()
        {
            HasDriveLocation = false;
            _allFolderItems.Clear(); Items.Clear(); Permissions.Clear(); SetCurrentBreadcrumb(null); Breadcrumbs.Clear(); _selectedItems.Clear(); SelectedItem = null; SelectedPermission = null;
            SelectedAccessState = null; SharingStateDisplay = "Select an item to inspect sharing."; LimitedAccessDisplay = "Not loaded."; CanSetRestricted = false;
            _currentFolderId = "root"; ResultCountText = "0 items"; ItemNameFilter = string.Empty; StatusText = "Choose a user or Shared Drive to browse.";
        }

        /// <summary>
        /// Every code-driven assignment of CurrentBreadcrumb goes through here, so
        /// OnCurrentBreadcrumbChanged sees the flag set and does not navigate.
        /// </summary>
        private void SetCurrentBreadcrumb(DriveBreadcrumb value)
        {
            _updatingCurrentBreadcrumb = true;
            CurrentBreadcrumb = value;
            _updatingCurrentBreadcrumb = false;
        }

        /// <summary>
        /// Switching source raises the properties derived from Source and drops the result list and
        /// folder view, since a listing from one source is not valid for the other.
        /// </summary>
        partial void OnSourceChanged(string value)
        {
            OnPropertyChanged(nameof(IsUserDrive));
            OnPropertyChanged(nameof(IsSharedDrive));
            OnPropertyChanged(nameof(ShowUserDriveSource));
            OnPropertyChanged(nameof(ShowSharedDriveSource));
            OnPropertyChanged(nameof(CanTransferOwnership));
            OnPropertyChanged(nameof(CanRenameSelectedItem));
            IsShowingSharedDriveSearchResults = false;
            ResetBrowser();
        }
        /// <summary>
        /// Each change of the email box, typed or set in code, refreshes the suggestions.
        /// </summary>
        partial void OnUserEmailChanged(string value) => FilterUsers(value);
        /// <summary>
        /// Copies the chosen drive's name into SharedDriveName so it can be renamed in place; a
        /// null selection, as after a delete, leaves the name and status untouched.
        /// </summary>
        partial void OnSelectedSharedDriveChanged(WorkspaceSharedDrive value)
        {
            if (value is null) return;
            SharedDriveName = value.Name;
            StatusText = IsGoogleApiOrganization ? "Shared Drive selected. Open it directly, or optionally choose a user filter first." : "Shared Drive selected. GAM can search Shared Drives without a user; choose a user filter before browsing its contents.";
        }
        partial void OnCurrentBreadcrumbChanged(DriveBreadcrumb value)
        {
            // Only a breadcrumb the user picks, and which differs from the folder already shown,
            // triggers navigation; code-driven updates and re-selecting the current crumb are
            // ignored. The navigation is posted so that it runs once the folder box has finished
            // its own selection change; trimming the trail inside that change makes the box throw.
            if (_updatingCurrentBreadcrumb || value is null || string.Equals(value.Id, _currentFolderId, StringComparison.Ordinal)) return;
            Dispatcher.UIThread.Post(() => _ = NavigateBreadcrumb(value));
        }

        /// <summary>
        /// Opens the selected source. For User Drive, a user email is required, the trail is reset
        /// to a single "My Drive" crumb with Id "root", and that folder is loaded. For Shared
        /// Drive, drives matching SharedDriveSearch are listed with the trimmed user email as
        /// filter (possibly empty), the result list replaces SharedDrives, and it is shown only
        /// when the call succeeded.
        /// </summary>
        [RelayCommand] private async Task LoadSource()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                var org = _context.Current.ActiveOrganization; if (org is null) return;
                // The view right checked follows the selected source, so a role may list Shared
                // Drives without being allowed to browse user Drives.
                if (!await orgScope.Await(RequireAsync(IsUserDrive ? OrganizationPermission.DriveFilesView : OrganizationPermission.SharedDrivesView, IsUserDrive ? "Drive files" : "Shared Drives"))) return;
                if (IsUserDrive)
                {
                    if (string.IsNullOrWhiteSpace(UserEmail)) { StatusText = "Select or enter a user before opening User Drive."; return; }
                    IsShowingSharedDriveSearchResults = false;
                    // A user email starts a fresh trail, and any Shared Drive results stay in
                    // SharedDrives for ShowSharedDriveResults.
                    _currentFolderId = "root"; Breadcrumbs.Clear(); Breadcrumbs.Add(new DriveBreadcrumb("root", "My Drive"));
                    SetCurrentBreadcrumb(Breadcrumbs[^1]);
                    await orgScope.Await(LoadCurrentFolder());
                }
                else await orgScope.Await(Run(async () => { var (drives, result) = await orgScope.Await(_service.ListSharedDrivesAsync(org, UserEmail.Trim(), SharedDriveSearch)); Details(result); SharedDrives.Clear(); foreach (var d in drives) SharedDrives.Add(d); IsShowingSharedDriveSearchResults = result.Success; HasDriveLocation = result.Success; ResultCountText = result.Success ? $"{drives.Count:N0} Shared Drive(s)" : "0 Shared Drives"; StatusText = result.Success ? "Search results are shown below. Double-click a Shared Drive or select it and choose Open." : "Shared Drives could not be loaded."; }));
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Shows the last Shared Drive result list again from memory, without a new search; with no
        /// saved results it only reports that.
        /// </summary>
        [RelayCommand] private void ShowSharedDriveResults()
        {
            if (SharedDrives.Count == 0) { StatusText = "There are no saved Shared Drive search results to return to."; return; }
            IsShowingSharedDriveSearchResults = true; ResultCountText = $"{SharedDrives.Count:N0} Shared Drive(s)"; StatusText = "Returned to the previous Shared Drive search results.";
        }

        /// <summary>
        /// Opens the selected Shared Drive at its top level, using the drive Id as both the folder
        /// Id and the first crumb. An operation user is required; for GAM organizations that means
        /// a user email must be entered, while Google API organizations fall back to the
        /// administrator email.
        /// </summary>
        [RelayCommand] private async Task OpenSharedDrive()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                var org = _context.Current.ActiveOrganization; if (org is null || SelectedSharedDrive is null) { StatusText = "Select a Shared Drive first."; return; }
                if (!await orgScope.Await(RequireAsync(OrganizationPermission.SharedDrivesView, "Shared Drives"))) return;
                if (string.IsNullOrWhiteSpace(ResolveOperationUser(org))) { StatusText = "GAM requires a user identity to browse Shared Drive contents. Search can be performed without one; choose a user filter before opening the drive."; return; }
                IsShowingSharedDriveSearchResults = false;
                _currentFolderId = SelectedSharedDrive.Id; Breadcrumbs.Clear(); Breadcrumbs.Add(new DriveBreadcrumb(SelectedSharedDrive.Id, SelectedSharedDrive.Name));
                SetCurrentBreadcrumb(Breadcrumbs[^1]);
                await orgScope.Await(LoadCurrentFolder());
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Opens the selected folder one level down by appending a crumb; files and an empty
        /// selection are ignored. The name filter is cleared because it applied to the folder being
        /// left.
        /// </summary>
        [RelayCommand] private async Task OpenSelected()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                var item = SelectedItem; if (item is null || !item.IsFolder) return;
                ItemNameFilter = string.Empty;
                _currentFolderId = item.Id; Breadcrumbs.Add(new DriveBreadcrumb(item.Id, item.Name));
                SetCurrentBreadcrumb(Breadcrumbs[^1]);
                await orgScope.Await(LoadCurrentFolder());
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Navigates back to a crumb already in the trail, loading that folder and then trimming
        /// the trail after it. With trail [My Drive, A, B, C] and A picked (index 1), A is loaded
        /// and C and B are removed, leaving [My Drive, A]. The trail is trimmed once the load
        /// returns, even if it failed. It is ignored while an operation or search is running, and
        /// for a crumb not found in the trail.
        /// </summary>
        [RelayCommand] private async Task NavigateBreadcrumb(DriveBreadcrumb breadcrumb)
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                if (breadcrumb is null || IsBusy || IsSearchRunning) return;
                var index = Breadcrumbs.IndexOf(breadcrumb);
                if (index < 0) return;
                ItemNameFilter = string.Empty;
                _currentFolderId = breadcrumb.Id; await orgScope.Await(LoadCurrentFolder());
                while (Breadcrumbs.Count > index + 1) Breadcrumbs.RemoveAt(Breadcrumbs.Count - 1);
                // Assigned through the helper so the change handler does not start the same
                // navigation again.
                SetCurrentBreadcrumb(breadcrumb);
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Reloads the current folder; RenameSelectedItemAsync also uses it after a successful
        /// rename.
        /// </summary>
        [RelayCommand] private async Task RefreshFolder()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                await orgScope.Await(LoadCurrentFolder());
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Lists the children of _currentFolderId for the operation user, passing the Shared Drive
        /// Id only when browsing a Shared Drive. A successful result sets HasDriveLocation and
        /// replaces both _allFolderItems and Items; a failure leaves HasDriveLocation false and the
        /// listing holds whatever the call returned. The selection is cleared in both cases.
        /// </summary>
        private async Task LoadCurrentFolder()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                var org = _context.Current.ActiveOrganization; if (org is null) return;
                if (!await orgScope.Await(RequireAsync(IsUserDrive ? OrganizationPermission.DriveFilesView : OrganizationPermission.SharedDrivesView, IsUserDrive ? "Drive files" : "Shared Drives"))) return;
                ItemNameFilter = string.Empty;
                var operationUser = ResolveOperationUser(org);
                // For User Drive the old listing and permissions are cleared before the call; a
                // Shared Drive listing stays visible until the call returns.
                if (IsUserDrive) { Items.Clear(); Permissions.Clear(); SelectedItem = null; SelectedPermission = null; SelectedAccessState = null; ResultCountText = "0 items"; }
                // A blank User Drive email also stops here, since ResolveOperationUser then
                // returns an empty string.
                if (string.IsNullOrWhiteSpace(operationUser)) { StatusText = "Choose a user identity before browsing this Shared Drive with GAM."; return; }
                await orgScope.Await(Run(async () => { var (children, result) = await orgScope.Await(_service.ListFolderChildrenAsync(org, operationUser, _currentFolderId, IsSharedDrive ? SelectedSharedDrive?.Id : null, IncludeTrashed, IsUserDrive)); Details(result); HasDriveLocation = result.Success; _allFolderItems.Clear(); _allFolderItems.AddRange(children); ShowCurrentFolderItems(); _selectedItems.Clear(); SelectedItem = null; StatusText = result.Success ? $"{children.Count:N0} item(s) in this folder." : "Folder contents could not be loaded."; }));
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Finds files for one owner or accessing user, either by file ID or link, or by file name,
        /// and shows the matches as a pseudo-folder under User Drive. It refuses to start while
        /// another operation or search runs. The owner must be a bare email address, and exactly
        /// one of ID and name must be given.
        /// </summary>
        [RelayCommand]
        private async Task QuickFind()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                if (IsBusy || IsSearchRunning) return;
                var org = _context.Current.ActiveOrganization;
                if (org is null || !await orgScope.Await(RequireAsync(OrganizationPermission.DriveFilesView, "Drive files"))) return;
                var user = QuickOwnerEmail.Trim();
                if (!MailAddress.TryCreate(user, out var mail) || mail.Address != user)
                {
                    StatusText = "Enter the owner's full email address, or a user who has access to the file.";
                    return;
                }
                if (string.IsNullOrWhiteSpace(QuickFileId) && string.IsNullOrWhiteSpace(QuickFileName))
                {
                    StatusText = "Enter a file ID / link, or a file name.";
                    return;
                }
                if (!string.IsNullOrWhiteSpace(QuickFileId) && !string.IsNullOrWhiteSpace(QuickFileName))
                {
                    StatusText = "Use either the file ID / link or the file name, not both.";
                    return;
                }
                await orgScope.Await(Run(async () =>
                {
                    _selectedItems.Clear(); SelectedItem = null; Permissions.Clear(); StatusText = "Finding files directly…";
                    IReadOnlyList<WorkspaceDriveBrowserItem> items;
                    AdministrativeOperationResult result;
                    // The ID path uses the service's own lookup. The name path maps each listed
                    // file into a browser item, filling the two trailing values with "Unknown".
                    if (!string.IsNullOrWhiteSpace(QuickFileId))
                    {
                        (items, result) = await orgScope.Await(_service.FindFileAsync(org, user, QuickFileId));
                    }
                    else
                    {
                        (var files, result) = await orgScope.Await(_service.ListFilesAsync(org, user, QuickFileName, IncludeTrashed));
                        items = files.Select(file => new WorkspaceDriveBrowserItem(file.Id, file.Name, file.MimeType, file.Owner, file.Modified, file.WebLink, file.Trashed, "Unknown", "Unknown")).ToArray();
                    }
                    // If the active organization changed while the call ran, its results are
                    // dropped without touching the page.
                    if (_context.Current.ActiveOrganization?.Id != org.Id) return;
                    Details(result);

                    if (!result.Success)
                    {
                        StatusText = PermissionResultMessage(result, string.Empty) + " Check the file ID and owner / access email.";
                        return;
                    }

                    // Setting Source to "User Drive" runs OnSourceChanged and ResetBrowser when
                    // the previous source was Shared Drive, so the results are placed afterwards.
                    // Setting UserEmail reruns FilterUsers, so the suggestion list is closed
                    // afterwards.
                    Source = "User Drive"; HasDriveLocation = true; UserEmail = user; IsUserSuggestionOpen = false; IsShowingSharedDriveSearchResults = false;
                    // The single crumb is a label for the results, while _currentFolderId is
                    // "root", so a refresh lists the user's My Drive root instead of repeating the
                    // search.
                    Breadcrumbs.Clear(); Breadcrumbs.Add(new DriveBreadcrumb("root", "Quick Find results")); _currentFolderId = "root";
                    _allFolderItems.Clear(); _allFolderItems.AddRange(items);
                    Items.Clear(); foreach (var found in items) Items.Add(found);
                    _selectedItems.Clear(); SelectedItem = null; Permissions.Clear();
                    ResultCountText = $"{items.Count:N0} matching item(s)";
                    // The hint about the first 250 results is added only for Google API
                    // organizations when 250 or more items came back.
                    StatusText = items.Count == 0 ? "No matching files found for that owner." : $"Found {items.Count:N0} file(s). Select the correct file and open Permissions.{(org.ConnectorType == ConnectorType.GoogleApi && items.Count >= 250 ? " First 250 results shown; narrow the file name." : string.Empty)}";
                }));
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Searches the current folder and all folders below it for names containing the filter
        /// text, for the operation user. Matches stream into Items through the progress callback
        /// while IsSearchRunning is set, and CancelSearch can stop it with the matches found so far
        /// kept. At least two characters are required.
        /// </summary>
        [RelayCommand] private async Task SearchItems()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                var org = _context.Current.ActiveOrganization;
                var query = (ItemNameFilter ?? string.Empty).Trim();
                if (org is null) return;
                if (!await orgScope.Await(RequireAsync(IsUserDrive ? OrganizationPermission.DriveFilesView : OrganizationPermission.SharedDrivesView, IsUserDrive ? "Drive files" : "Shared Drives"))) return;
                if (query.Length < 2) { StatusText = "Enter at least two characters to search this folder and its lower levels."; return; }
                var operationUser = ResolveOperationUser(org);
                if (string.IsNullOrWhiteSpace(operationUser)) { StatusText = "Choose a user identity before searching this Shared Drive with GAM."; return; }
                if (IsBusy || IsSearchRunning) return;

                // The source is disposed when the method ends; the finally block clears the field
                // first when it still points here, so CancelSearch never reaches a disposed
                // source.
                using var cancellation = new CancellationTokenSource();
                _searchCancellation = cancellation;
                try
                {
                    IsSearchRunning = true;
                    // Items is emptied for the matches while _allFolderItems keeps the folder
                    // listing for ClearItemSearch.
                    Items.Clear(); _selectedItems.Clear(); SelectedItem = null;
                    ResultCountText = "0 matching items";
                    SearchProgressText = $"Searching for ‘{query}’...";
                    StatusText = "Search started. Matches will appear as they are found.";
                    // Progress is dropped once the organization view is stale, so a late batch
                    // cannot land in another organization's list.
                    Func<DriveAdminService.DriveSearchProgress, CancellationToken, Task> reportProgress =
                        (progress, token) => orgScope.IsCurrent ? ReportSearchProgressAsync(progress, token) : Task.CompletedTask;
                    // Items is filled only by the progress callback; the final tuple supplies the
                    // count shown, the flag for reached limits and the connector output.
                    var (items, result, limited) = await orgScope.Await(_service.SearchDescendantsAsync(org, operationUser, _currentFolderId, IsSharedDrive ? SelectedSharedDrive?.Id : null, query, IncludeTrashed, IsUserDrive, reportProgress, cancellation.Token));
                    Details(result);
                    ResultCountText = $"{items.Count:N0} matching item(s)";
                    StatusText = limited ? $"Found {items.Count:N0} matches below the current folder. Search limits were reached; narrow the name." : $"Found {items.Count:N0} matches in the current folder and lower levels.";
                }
                catch (OperationCanceledException ex) when (cancellation.IsCancellationRequested && ex is not StaleOrganizationViewException)
                {
                    StatusText = $"Search canceled. {Items.Count:N0} partial result(s) were retained.";
                }
                catch (Exception ex) when (ex is not StaleOrganizationViewException)
                {
                    StatusText = "Drive search failed: " + ex.Message;
                }
                finally
                {
                    // The field is released whenever it still holds this search's source. When the
                    // scope is stale, the organization reset has already cleared the other fields,
                    // and this search must not overwrite state that belongs to the new organization.
                    if (ReferenceEquals(_searchCancellation, cancellation)) _searchCancellation = null;
                    if (orgScope.IsCurrent)
                    {
                        IsSearchRunning = false; SearchProgressText = string.Empty;
                    }
                }
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Adds one batch of matches and updates the counters. It throws OperationCanceledException
        /// once cancellation is requested, so no batch is added after that, and it marshals the
        /// update to the UI thread because Items and the bound text are changed there.
        /// </summary>
        private async Task ReportSearchProgressAsync(DriveAdminService.DriveSearchProgress progress, CancellationToken cancellationToken)
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                cancellationToken.ThrowIfCancellationRequested();
                await orgScope.Await(Dispatcher.UIThread.InvokeAsync(GuardOrganizationCallback(() =>
                {
                    foreach (var item in progress.NewMatches) Items.Add(item);
                    ResultCountText = $"{Items.Count:N0} matching item(s)";
                    SearchProgressText = $"Searching... {progress.FoldersScanned:N0} folder(s) checked, {Items.Count:N0} match(es) found";
                })));
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Only requests cancellation; the search reports the outcome and resets its flags when it
        /// returns. It does nothing when no search is running or cancellation was already
        /// requested.
        /// </summary>
        [RelayCommand] private void CancelSearch()
        {
            if (_searchCancellation is null || _searchCancellation.IsCancellationRequested) return;
            SearchProgressText = "Canceling search...";
            _searchCancellation.Cancel();
        }

        /// <summary>
        /// Restores the folder listing from _allFolderItems without a service call; it is ignored
        /// while a search is running.
        /// </summary>
        [RelayCommand] private void ClearItemSearch()
        {
            if (IsSearchRunning) return;
            ItemNameFilter = string.Empty;
            ShowCurrentFolderItems();
            StatusText = $"{_allFolderItems.Count:N0} item(s) in the current folder.";
        }

        /// <summary>
        /// Copies the cached listing into Items, clears the single selection and sets the count
        /// text from the cached listing.
        /// </summary>
        private void ShowCurrentFolderItems()
        {
            Items.Clear();
            foreach (var item in _allFolderItems) Items.Add(item);
            SelectedItem = null; ResultCountText = $"{_allFolderItems.Count:N0} item(s)";
        }

        /// <summary>
        /// Loads sharing for the selected item without opening the dialog.
        /// </summary>
        [RelayCommand] private async Task LoadPermissions()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                await orgScope.Await(LoadPermissionsAndAccessState());
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Loads sharing for the selected item and opens the permissions dialog only when that load
        /// succeeded.
        /// </summary>
        [RelayCommand] private async Task EditSelected()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                if (SelectedItem is null) return;
                if (!CanViewPermissions && !CanViewLimitedAccess)
                {
                    await orgScope.Await(DialogService.ShowAsync("Permission Required", "You do not have permission to inspect Drive permissions or Limited Access."));
                    return;
                }
                if (await orgScope.Await(LoadPermissionsAndAccessState()) && ShowPermissionsDialogAsync is not null) await orgScope.Await(ShowPermissionsDialogAsync());
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Loads the permission list and, for folders in Google API organizations, the Limited
        /// Access state, then updates the display text. It returns true only when the work inside
        /// Run reaches its end. It returns false with no organization or item, without an operation
        /// user, when listing permissions fails, when Run catches an exception, when Run skips the
        /// work because another operation is busy, or when the view goes stale. Change commands
        /// call it from within their own Run, and the nested Run executes because InRun is set in
        /// that flow.
        /// </summary>
        private async Task<bool> LoadPermissionsAndAccessState()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                var org = _context.Current.ActiveOrganization; if (org is null || SelectedItem is null) return false;
                var operationUser = ResolveOperationUser(org);
                if (string.IsNullOrWhiteSpace(operationUser)) { StatusText = "Choose a user identity before loading permissions for this GAM Shared Drive."; return false; }
                var succeeded = false;
                await orgScope.Await(Run(async () =>
                {
                    Permissions.Clear();
                    if (CanViewPermissions)
                    {
                        var (permissions, result) = await orgScope.Await(_service.ListPermissionsAsync(org, operationUser, SelectedItem.Id, IsUserDrive));
                        Details(result);
                        foreach (var permission in permissions) Permissions.Add(permission);
                        // On a failed listing, any permissions returned are still shown, but the
                        // state display reports that sharing is unknown.
                        if (!result.Success) { SharingStateDisplay = "Unable to determine current sharing."; StatusText = "Permissions could not be loaded."; return; }
                    }
                    else SharingStateDisplay = "Permission list is hidden for this role.";
                    SelectedAccessState = null;
                    // Limited Access is read only for folders, only with the view right and only
                    // through the Google API connector.
                    if (CanViewLimitedAccess && IsGoogleApiOrganization && SelectedItem.IsFolder)
                    {
                        var accessState = await orgScope.Await(_service.GetItemAccessStateAsync(org, operationUser, SelectedItem.Id, IsUserDrive));
                        SelectedAccessState = accessState;
                    }
                    // With the permission list visible, UpdateSharingState derives both displays.
                    // Without it, restricting stays disabled and only the Limited Access display
                    // is computed here.
                    if (CanViewPermissions) UpdateSharingState(org);
                    else
                    {
                        CanSetRestricted = false;
                        // Chosen in order: a file gives "Not applicable to files", a non-Google
                        // organization gives "Unavailable through GAM", no loaded state gives
                        // "Unknown", otherwise disabled inherited permissions mean "On" and
                        // enabled ones "Off".
                        LimitedAccessDisplay = !SelectedItem.IsFolder ? "Not applicable to files" : !IsGoogleApiOrganization ? "Unavailable through GAM" : SelectedAccessState is null ? "Unknown" : SelectedAccessState.InheritedPermissionsDisabled ? "On" : "Off";
                    }
                    succeeded = true; StatusText = "Permissions loaded for " + SelectedItem.Name + ".";
                }));
                return succeeded;
            }
            catch (StaleOrganizationViewException) { return false; }
        }

        /// <summary>
        /// Summarises link-style sharing from the loaded permissions, using each domain
        /// permission's Email as its domain. [anyone, domain] shows "Anyone + domain access". A
        /// single domain equal to the organization's shows "Org (domain)". Domains a.com and b.com
        /// show "Domain access: a.com, b.com". Only user or group permissions show "Restricted".
        /// Restricting is offered only when an anyone or domain permission exists. SelectedItem
        /// must be set.
        /// </summary>
        private void UpdateSharingState(OrganizationProfile org)
        {
            var anyone = Permissions.Any(permission => string.Equals(permission.Type, "anyone", StringComparison.OrdinalIgnoreCase));
            // Domains are trimmed, blanks dropped and duplicates removed ignoring case before
            // counting.
            var domains = Permissions.Where(permission => string.Equals(permission.Type, "domain", StringComparison.OrdinalIgnoreCase)).Select(permission => permission.Email.Trim()).Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (anyone) SharingStateDisplay = domains.Length == 0 ? "Anyone" : "Anyone + domain access";
            else if (domains.Length > 0)
            {
                var primary = domains.Any(domain => string.Equals(domain, org.Domain, StringComparison.OrdinalIgnoreCase));
                SharingStateDisplay = primary ? $"{org.DisplayName} ({org.Domain})" : $"Domain access: {string.Join(", ", domains)}";
            }
            else SharingStateDisplay = "Restricted";
            CanSetRestricted = anyone || domains.Length > 0;
            // CanApplyRestricted is computed from CanSetRestricted and does not notify on its own.
            OnPropertyChanged(nameof(CanApplyRestricted));
            LimitedAccessDisplay = !SelectedItem.IsFolder ? "Not applicable to files" : !IsGoogleApiOrganization ? "Unavailable through GAM" : SelectedAccessState is null ? "Unknown" : SelectedAccessState.InheritedPermissionsDisabled ? "On" : "Off";
        }


        /// <summary>
        /// A new selection invalidates loaded sharing: permissions, the chosen permission and the
        /// access state are cleared, and restricting is disabled until permissions are loaded
        /// again.
        /// </summary>
        partial void OnSelectedItemChanged(WorkspaceDriveBrowserItem value)
        {
            Permissions.Clear(); SelectedPermission = null; SelectedAccessState = null;
            OnPropertyChanged(nameof(CanTransferOwnership));
            OnPropertyChanged(nameof(CanInspectSelected));
            SharingStateDisplay = value is null ? "Select an item to inspect sharing." : "Click Edit selected or double-click a file to inspect sharing.";
            LimitedAccessDisplay = value is null ? "Not loaded." : value.IsFolder ? "Open the permission editor to load current state." : "Not applicable to files.";
            CanSetRestricted = false; OnPropertyChanged(nameof(CanApplyRestricted));
        }

        /// <summary>
        /// Selecting a permission copies its role into the editor so an update starts from the
        /// current role; a null selection keeps the last role.
        /// </summary>
        partial void OnSelectedPermissionChanged(WorkspaceDrivePermission value)
        {
            if (value is not null) PermissionRole = value.Role;
            OnPropertyChanged(nameof(HasSelectedPermission));
        }
        /// <summary>
        /// Picks the identity the connector acts as. User Drive always uses the trimmed UserEmail,
        /// which may be empty. Shared Drive uses the email when one is entered, otherwise the
        /// Google API administrator email, otherwise empty; a GAM organization with a blank email
        /// therefore gets "" and callers stop with a message.
        /// </summary>
        private string ResolveOperationUser(OrganizationProfile org)
        {
            if (IsUserDrive) return UserEmail.Trim();
            if (!string.IsNullOrWhiteSpace(UserEmail)) return UserEmail.Trim();
            return org.ConnectorType == ConnectorType.GoogleApi ? org.GoogleApi.AdministratorEmail.Trim() : string.Empty;
        }

        /// <summary>
        /// Adds a permission of the chosen type and role to the selected item after a high-impact
        /// confirmation. Both the source's view right and DrivePermissionsChange are required. A
        /// blank value silently does nothing unless the type is anyone, and a domain value
        /// containing '@' is refused with a dialog.
        /// </summary>
        [RelayCommand] private async Task AddPermission()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                if (!await orgScope.Await(RequireSelectedDriveSourceAsync()) || !await orgScope.Await(RequireAsync(OrganizationPermission.DrivePermissionsChange, "Drive permission changes"))) return;
                var org = _context.Current.ActiveOrganization; var permissionValue = PermissionEmail.Trim();
                var anyoneSelected = string.Equals(PermissionType, "anyone", StringComparison.OrdinalIgnoreCase);
                if (org is null || SelectedItem is null || !anyoneSelected && permissionValue.Length == 0) return;
                if (string.Equals(PermissionType, "domain", StringComparison.OrdinalIgnoreCase) && permissionValue.Contains('@')) { await orgScope.Await(DialogService.ShowAsync("Enter a domain", "Use a bare domain such as example.com, not an email address.")); return; }
                // The target is used only for the confirmation text; permissionValue is passed as
                // entered, even when empty for anyone.
                var target = anyoneSelected ? "anyone" : permissionValue;
                if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync("Add Drive Permission?", org.DisplayName, SelectedItem.Name, $"Grant {PermissionRole} access to {target}.", "Add"))) return;
                await orgScope.Await(Run(async () =>
                {
                    // TransferOwnership uses the same service call with type "user", role "owner"
                    // and the boolean set to true; here it is false.
                    var r = await orgScope.Await(_service.AddPermissionAsync(org, ResolveOperationUser(org), SelectedItem.Id, PermissionType, permissionValue, PermissionRole, false, IsUserDrive, SelectedItem.Name)); Details(r);
                    StatusText = PermissionResultMessage(r, "Permission added.");
                    if (!r.Success) { await orgScope.Await(DialogService.ShowAsync("Could not add Drive permission", StatusText)); return; }
                    // The reload sets its own "Permissions loaded" status, so the success message
                    // is written again after it. It runs inside this Run because InRun is set in
                    // this flow.
                    if (r.Success) { PermissionEmail = string.Empty; await orgScope.Await(LoadPermissionsAndAccessState()); StatusText = "Permission added."; }
                }));
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Changes the selected permission to the role in the editor after confirmation, then
        /// reloads sharing so the list shows the new role.
        /// </summary>
        [RelayCommand] private async Task UpdatePermission()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                if (!await orgScope.Await(RequireSelectedDriveSourceAsync()) || !await orgScope.Await(RequireAsync(OrganizationPermission.DrivePermissionsChange, "Drive permission changes"))) return;
                var org = _context.Current.ActiveOrganization; if (org is null || SelectedItem is null || SelectedPermission is null) return;
                if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync("Update Drive Permission?", org.DisplayName, SelectedPermission.Email, $"Change permission from {SelectedPermission.Role} to {PermissionRole}.", "Update"))) return;
                await orgScope.Await(Run(async () =>
                {
                    var r = await orgScope.Await(_service.UpdatePermissionAsync(org, ResolveOperationUser(org), SelectedItem.Id, SelectedPermission, PermissionRole, IsUserDrive, SelectedItem.Name)); Details(r);
                    StatusText = PermissionResultMessage(r, "Permission updated.");
                    if (!r.Success) { await orgScope.Await(DialogService.ShowAsync("Could not update Drive permission", StatusText)); return; }
                    if (r.Success) { await orgScope.Await(LoadPermissionsAndAccessState()); StatusText = "Permission updated."; }
                }));
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Removes the selected permission after confirmation, then reloads sharing; failures show
        /// the connector's message in a dialog.
        /// </summary>
        [RelayCommand] private async Task RemovePermission()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                if (!await orgScope.Await(RequireSelectedDriveSourceAsync()) || !await orgScope.Await(RequireAsync(OrganizationPermission.DrivePermissionsChange, "Drive permission changes"))) return;
                var org = _context.Current.ActiveOrganization; if (org is null || SelectedItem is null || SelectedPermission is null) return;
                if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync("Remove Drive Permission?", org.DisplayName, SelectedPermission.Email, $"Remove the {SelectedPermission.Role} permission from {SelectedItem.Name}.", "Remove"))) return;
                await orgScope.Await(Run(async () =>
                {
                    var r = await orgScope.Await(_service.RemovePermissionAsync(org, ResolveOperationUser(org), SelectedItem.Id, SelectedPermission, IsUserDrive, SelectedItem.Name)); Details(r);
                    StatusText = PermissionResultMessage(r, "Permission removed.");
                    if (!r.Success) { await orgScope.Await(DialogService.ShowAsync("Could not remove Drive permission", StatusText)); return; }
                    if (r.Success) { await orgScope.Await(LoadPermissionsAndAccessState()); StatusText = "Permission removed."; }
                }));
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Makes the user in PermissionEmail the owner of the selected User Drive item after a
        /// confirmation that warns about the current owner's access. Shared Drive items and a blank
        /// email are ignored without a message.
        /// </summary>
        [RelayCommand] private async Task TransferOwnership()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                if (!await orgScope.Await(RequireSelectedDriveSourceAsync()) || !await orgScope.Await(RequireAsync(OrganizationPermission.DrivePermissionsChange, "Drive ownership transfers"))) return;
                var org = _context.Current.ActiveOrganization;
                if (org is null || SelectedItem is null || PermissionEmail.Trim().Length == 0 || IsSharedDrive) return;
                if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync("Transfer File Ownership?", org.DisplayName, SelectedItem.Name, "Transfer ownership to " + PermissionEmail.Trim() + ".", "Transfer", "Ownership transfer can change the current owner's access and cannot be silently reversed."))) return;
                await orgScope.Await(Run(async () =>
                {
                    var r = await orgScope.Await(_service.AddPermissionAsync(org, ResolveOperationUser(org), SelectedItem.Id, "user", PermissionEmail.Trim(), "owner", true, IsUserDrive, SelectedItem.Name)); Details(r);
                    StatusText = PermissionResultMessage(r, "Ownership transferred.");
                    if (!r.Success) { await orgScope.Await(DialogService.ShowAsync("Could not transfer Drive ownership", StatusText)); return; }
                    if (r.Success) { await orgScope.Await(LoadPermissionsAndAccessState()); StatusText = "Ownership transferred."; }
                }));
            }
            catch (StaleOrganizationViewException) { }
        }
        /// <summary>
        /// Removes anyone and domain sharing from the selected item after confirmation. It sets no
        /// status of its own; on success it shows a notification and reloads sharing, which
        /// recomputes CanSetRestricted.
        /// </summary>
        [RelayCommand] private async Task SetRestricted()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                if (!await orgScope.Await(RequireSelectedDriveSourceAsync()) || !await orgScope.Await(RequireAsync(OrganizationPermission.DriveRestrictSharing, "Restricted sharing"))) return;
                var org = _context.Current.ActiveOrganization; if (org is null || SelectedItem is null) return;
                if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync("Set Sharing to Restricted?", org.DisplayName, SelectedItem.Name, "Removes domain and anyone permissions. Direct user/group permissions remain.", "Set Restricted"))) return;
                await orgScope.Await(Run(async () => { var r = await orgScope.Await(_service.SetRestrictedAsync(org, ResolveOperationUser(org), SelectedItem.Id, IsUserDrive, SelectedItem.Name)); Details(r); if (r.Success) { WorkspaceAdminTools.Services.Notifications.NotificationService.ShowSuccess("Restricted sharing applied", SelectedItem.Name); await orgScope.Await(LoadPermissionsAndAccessState()); } }));
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Both directions use the same condition: any selected folder qualifies, whatever its
        /// current Limited Access state.
        /// </summary>
        public bool CanEnableLimitedAccess => CanChangeLimitedAccess && IsGoogleApiOrganization && _selectedItems.Any(item => item.IsFolder);
        public bool CanDisableLimitedAccess => CanChangeLimitedAccess && IsGoogleApiOrganization && _selectedItems.Any(item => item.IsFolder);

        /// <summary>
        /// Enables Limited Access on the selected folders only, skipping selected files without
        /// notice; the service receives all folder Ids in one call, and its message becomes the
        /// status.
        /// </summary>
        [RelayCommand] private async Task SetLimitedAccessSelected()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                if (!await orgScope.Await(RequireSelectedDriveSourceAsync()) || !await orgScope.Await(RequireAsync(OrganizationPermission.DriveLimitedAccessChange, "Limited Access changes"))) return;
                var org = _context.Current.ActiveOrganization;
                var folders = _selectedItems.Where(item => item.IsFolder).ToArray();
                if (org is null || !IsGoogleApiOrganization || folders.Length == 0) return;
                if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync("Enable Limited Access?", org.DisplayName, $"{folders.Length:N0} selected folder(s)", "Enables Limited Access on the selected folders only. Descendants are not changed.", "Enable Limited Access"))) return;
                await orgScope.Await(Run(async () => {
                    var result = await orgScope.Await(_service.SetLimitedAccessForSelectedFoldersAsync(org, ResolveOperationUser(org), folders.Select(item => item.Id), true));
                    StatusText = result.Message;
                    if (result.Success) WorkspaceAdminTools.Services.Notifications.NotificationService.ShowSuccess("Limited Access enabled", result.Message);
                }));
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Re-enables inherited permissions on each selected folder and every folder below it,
        /// after a confirmation that warns about broader access; the service's message becomes the
        /// status.
        /// </summary>
        [RelayCommand] private async Task RemoveLimitedAccessRecursive()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                if (!await orgScope.Await(RequireSelectedDriveSourceAsync()) || !await orgScope.Await(RequireAsync(OrganizationPermission.DriveLimitedAccessChange, "Limited Access changes"))) return;
                var org = _context.Current.ActiveOrganization;
                var folders = _selectedItems.Where(item => item.IsFolder).ToArray();
                if (org is null || !IsGoogleApiOrganization || folders.Length == 0) return;
                if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync("Remove Limited Access Recursively?", org.DisplayName, $"{folders.Length:N0} selected root folder(s)", "Re-enables inherited permissions on each selected folder and every descendant folder.", "Remove Limited Access", "This can broaden access to many folders."))) return;
                await orgScope.Await(Run(async () => {
                    var result = await orgScope.Await(_service.RemoveLimitedAccessRecursivelyAsync(org, ResolveOperationUser(org), folders.Select(item => item.Id)));
                    StatusText = result.Message;
                    if (result.Success) WorkspaceAdminTools.Services.Notifications.NotificationService.ShowSuccess("Limited Access removed", result.Message);
                }));
            }
            catch (StaleOrganizationViewException) { }
        }


        /// <summary>
        /// Trash and restore share SetTrash, which acts on SelectedItem only and asks for no
        /// confirmation.
        /// </summary>
        [RelayCommand] private async Task TrashSelected() { var orgScope = BeginOrganizationViewOperation(); try { orgScope.ThrowIfStale(); await orgScope.Await(SetTrash(true)); } catch (StaleOrganizationViewException) { } }
        [RelayCommand] private async Task RestoreSelected() { var orgScope = BeginOrganizationViewOperation(); try { orgScope.ThrowIfStale(); await orgScope.Await(SetTrash(false)); } catch (StaleOrganizationViewException) { } }
        /// <summary>
        /// Sets the trashed flag of the single selected item and, on success, reloads the folder
        /// inside the same Run so the listing shows the new state.
        /// </summary>
        private async Task SetTrash(bool trashed)
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                if (!await orgScope.Await(RequireAsync(OrganizationPermission.DriveFilesChange, "Drive file changes"))) return;
                var org = _context.Current.ActiveOrganization; if (org is null || SelectedItem is null) return;
                await orgScope.Await(Run(async () => { var r = await orgScope.Await(_service.SetTrashedAsync(org, ResolveOperationUser(org), SelectedItem.Id, trashed, IsUserDrive, string.Empty)); Details(r); if (r.Success) await orgScope.Await(LoadCurrentFolder()); }));
            }
            catch (StaleOrganizationViewException) { }
        }
        /// <summary>
        /// Called by the view with the new name. It requires CanRenameSelectedItem, skips blank
        /// names and names equal to the current one after trimming (compared by exact case, so a
        /// case-only change is still sent), and marks IsSearchRunning during the call, so
        /// navigation, searches and Quick Find are refused until it ends. On success the folder is
        /// reloaded through RefreshFolder.
        /// </summary>
        public async Task RenameSelectedItemAsync(string newName)
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                var org = _context.Current.ActiveOrganization;
                if (org is null || SelectedItem is null || !CanRenameSelectedItem || string.IsNullOrWhiteSpace(newName)) return;
                var cleanName = newName.Trim();
                if (string.Equals(cleanName, SelectedItem.Name, StringComparison.Ordinal)) return;
                IsSearchRunning = true;
                try
                {
                    var result = await orgScope.Await(_service.RenameItemAsync(org, ResolveOperationUser(org), SelectedItem.Id, cleanName, SelectedItem.Name));
                    StatusText = result.Success ? "Renamed to " + cleanName + "." : "Rename failed.";
                    if (result.Success) await orgScope.Await(RefreshFolder());
                }
                finally { if (orgScope.IsCurrent) IsSearchRunning = false; }
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Creates a Shared Drive named by SharedDriveName and then reruns LoadSource, which lists
        /// Shared Drives again only when Shared Drive is the selected source.
        /// </summary>
        [RelayCommand] private async Task CreateSharedDrive()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                if (!await orgScope.Await(RequireAsync(OrganizationPermission.SharedDrivesChange, "Shared Drive changes"))) return;
                var org = _context.Current.ActiveOrganization; if (org is null || SharedDriveName.Trim().Length == 0) return;
                await orgScope.Await(Run(async () => { var r = await orgScope.Await(_service.CreateSharedDriveAsync(org, ResolveOperationUser(org), SharedDriveName.Trim())); Details(r); if (r.Success) await orgScope.Await(LoadSource()); }));
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Renames the selected Shared Drive to the trimmed SharedDriveName, passing the old name
        /// along, and reloads the current source on success.
        /// </summary>
        [RelayCommand] private async Task RenameSharedDrive()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                if (!await orgScope.Await(RequireAsync(OrganizationPermission.SharedDrivesChange, "Shared Drive changes"))) return;
                var org = _context.Current.ActiveOrganization; if (org is null || SelectedSharedDrive is null || SharedDriveName.Trim().Length == 0) return;
                await orgScope.Await(Run(async () => { var r = await orgScope.Await(_service.RenameSharedDriveAsync(org, ResolveOperationUser(org), SelectedSharedDrive.Id, SharedDriveName.Trim(), SelectedSharedDrive.Name)); Details(r); if (r.Success) await orgScope.Await(LoadSource()); }));
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Deletes the selected Shared Drive without a confirmation step, clears the selection on
        /// success and reloads the current source.
        /// </summary>
        [RelayCommand] private async Task DeleteSharedDrive()
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                if (!await orgScope.Await(RequireAsync(OrganizationPermission.SharedDrivesChange, "Shared Drive changes"))) return;
                var org = _context.Current.ActiveOrganization; if (org is null || SelectedSharedDrive is null) return;
                await orgScope.Await(Run(async () => { var r = await orgScope.Await(_service.DeleteSharedDriveAsync(org, ResolveOperationUser(org), SelectedSharedDrive.Id, SelectedSharedDrive.Name)); Details(r); if (r.Success) { SelectedSharedDrive = null; await orgScope.Await(LoadSource()); } }));
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Set inside Run and carried along the async flow of the action it runs, so only calls
        /// made from within that action see true, while a separate command started during the
        /// operation sees false.
        /// </summary>
        private static readonly AsyncLocal<bool> InRun = new();
        /// <summary>
        /// Runs one service operation at a time with IsBusy held, converting any exception except
        /// staleness into a "Drive operation failed" status.
        /// </summary>
        private async Task Run(Func<Task> action)
        {
            var orgScope = BeginOrganizationViewOperation();
            try
            {
                orgScope.ThrowIfStale();
                // A second operation started while one is running is ignored without a message;
                // a reload that the running operation itself makes runs within it.
                if (IsBusy) { if (InRun.Value) await orgScope.Await(action()); return; }
                // IsBusy is cleared only while the scope is current; after an organization switch,
                // the reset of view and busy state has already cleared it for the new
                // organization.
                try { IsBusy = true; InRun.Value = true; await orgScope.Await(action()); }
                catch (Exception ex) when (ex is not StaleOrganizationViewException) { StatusText = "Drive operation failed: " + ex.Message; }
                finally { if (orgScope.IsCurrent) IsBusy = false; }
            }
            catch (StaleOrganizationViewException) { }
        }

        /// <summary>
        /// Writes the connector method, command preview, exit code, then standard error and
        /// standard output, so the last call's details are always visible.
        /// </summary>
        private void Details(AdministrativeOperationResult result) =>
            TechnicalDetails = $"Connector: {result.ConnectorMethod}\nCommand: {result.CommandPreview}\nExit code: {result.ExitCode}\n\n{result.StandardError}\n{result.StandardOutput}";

        /// <summary>
        /// Builds user-facing text for a failed permission or lookup call; a success returns the
        /// given text. From standard error it takes the JSON "message" string value if present,
        /// otherwise the first non-empty line, otherwise a generic rejection. Text mentioning
        /// "sharing" together with "outside" or "policy" is reported as an external-sharing policy
        /// block, so an error message "Sharing outside of domain is not allowed" yields the policy
        /// wording.
        /// </summary>
        private static string PermissionResultMessage(AdministrativeOperationResult result, string success)
        {
            if (result.Success) return success;
            var text = result.StandardError.Trim();
            // Matches a "message" key in any case with optional whitespace around the colon, and a
            // value that can contain escaped characters such as \".
            var match = Regex.Match(text, "\\\"message\\\"\\s*:\\s*\\\"(?<message>(?:\\\\.|[^\\\"])*)\\\"", RegexOptions.IgnoreCase);
            // Escaped line breaks become spaces and escaped quotes become plain quotes, so the
            // message fits on one status line.
            if (match.Success) text = match.Groups["message"].Value.Replace("\\n", " ").Replace("\\\"", "\"");
            else text = text.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "The connector rejected the request.";
            if (text.Contains("sharing", StringComparison.OrdinalIgnoreCase) && (text.Contains("outside", StringComparison.OrdinalIgnoreCase) || text.Contains("policy", StringComparison.OrdinalIgnoreCase)))
                return "Permission not added: this organization's external-sharing policy blocked the target. " + text;
            return "Permission change failed: " + text;
        }

        /// <summary>
        /// Opts this page into the base class's organization scope handling, which is what makes
        /// the scopes above go stale on a switch.
        /// </summary>
        protected override bool UsesOrganizationScope => true;
        /// <summary>
        /// Clears everything tied to the previous organization when the view is reset for a switch.
        /// The running search is cancelled, _loadedContextKey is emptied so the next LoadContext
        /// reloads even the same organization, and Sources stays empty until RefreshPermissions
        /// runs again. CurrentBreadcrumb is assigned null directly, which the change handler
        /// ignores.
        /// </summary>
        protected override void ResetOrganizationViewState()
        {
            base.ResetOrganizationViewState();
            _loadedContextKey = string.Empty;
            _searchCancellation?.Cancel();
            _allUsers?.Clear(); _selectedItems?.Clear(); _allFolderItems?.Clear();
            UserSuggestions?.Clear(); SharedDrives?.Clear(); Items?.Clear(); Permissions?.Clear(); Breadcrumbs?.Clear(); Sources?.Clear();
            // Assigning "User Drive" runs OnSourceChanged, and with it ResetBrowser, only when
            // Source held another value.
            IsUserSuggestionOpen = false; OrganizationName = string.Empty; ConnectorName = string.Empty; Source = "User Drive";
            UserEmail = SharedDriveSearch = ItemNameFilter = QuickFileId = QuickOwnerEmail = QuickFileName = string.Empty;
            SelectedSharedDrive = null; CurrentBreadcrumb = null; SelectedItem = null; SelectedPermission = null;
            IncludeTrashed = false; IsBusy = false; IsSearchRunning = false; SearchProgressText = string.Empty;
            StatusText = "Choose a user or Shared Drive to browse."; TechnicalDetails = string.Empty;
            PermissionType = "user"; PermissionEmail = string.Empty; PermissionRole = "reader"; SharedDriveName = string.Empty;
            SelectedAccessState = null; SharingStateDisplay = "Select an item to inspect sharing."; LimitedAccessDisplay = "Not loaded.";
            CanSetRestricted = false; IsShowingSharedDriveSearchResults = false; ResultCountText = "0 items";
        }

        /// <summary>
        /// Clears both busy flags so commands are accepted again after a switch even though the
        /// abandoned operations do not clear them.
        /// </summary>
        protected override void ResetOrganizationBusyState()
        {
            base.ResetOrganizationBusyState();
            IsBusy = false; IsSearchRunning = false;
        }
    }
}
