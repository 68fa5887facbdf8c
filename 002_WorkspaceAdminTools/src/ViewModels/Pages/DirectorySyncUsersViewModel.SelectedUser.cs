/*
 * Directory users offered for sync, each with a sync status and display text derived from it and a
 * suspension flag; the page tracks one selected user and a toggle button label.
 */
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using User = Google.Apis.Admin.Directory.directory_v1.Data.User;

namespace WorkspaceAdminTools.ViewModels.Pages;

public partial class SelectableUser : ObservableObject
{
    public string DisplayName { get; init; } = "";
    public string Email { get; init; } = "";
    public string Department { get; init; } = "";
    public string Title { get; init; } = "";
    public string Phone { get; init; } = "";

    /// <summary>
    /// Exact, case-sensitive match: only the literal Never Sync gives Yes; any other status, even
    /// empty, gives No.
    /// </summary>
    public string NeverSyncDisplay => SyncStatus == "Never Sync" ? "Yes" : "No";
    /// <summary>
    /// The attribute makes the generated SyncStatus setter also announce NeverSyncDisplay; the
    /// default means a new user shows Yes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeverSyncDisplay))]
    private string syncStatus = "Never Sync";
    public string AccountStatusDisplay => IsSuspended ? "Disabled" : "Active";
}

public partial class DirectorySyncUsersViewModel : ObservableObject
{
    [ObservableProperty] private SelectableUser? selectedUser;
    private string singleNeverSyncButtonText = "";
    public string SingleNeverSyncButtonText
    {
        get => singleNeverSyncButtonText;
        private set => SetProperty(ref singleNeverSyncButtonText, value);
    }

    public IAsyncRelayCommand ToggleSelectedNeverSyncCommand { get; }
}
