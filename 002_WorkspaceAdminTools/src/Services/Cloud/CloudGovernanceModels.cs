using System.ComponentModel;
using System.Text.Json.Serialization;

namespace WorkspaceAdminTools.Services.Cloud;

/// <summary>
/// A Management Group: an organizational unit path with its owner, administrators, members and
/// Google groups. Only opaque ids (and the default group emails) are stored in the cloud; the
/// email lists are JsonIgnore and are filled in again from the identity map after loading.
/// </summary>
public sealed class CloudOrganizationalUnitGovernance : INotifyPropertyChanged
{
    public string ManagementGroupId { get; set; } = "";
    public string OrganizationalUnitPath { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ParentManagementGroupId { get; set; } = "";
    public string OwnerWatId { get; set; } = "";
    [JsonIgnore]
    public string OwnerEmail { get => _ownerEmail; set => Set(ref _ownerEmail, value); }
    private string _ownerEmail = "";
    public List<string> AdministratorWatIds { get; set; } = [];
    [JsonIgnore]
    public List<string> AdministratorEmails { get; set; } = [];
    public List<string> MemberWatIds { get; set; } = [];
    [JsonIgnore]
    public List<string> MemberEmails { get; set; } = [];
    public List<string> GoogleGroupWatIds { get; set; } = [];
    [JsonIgnore]
    public List<string> GoogleGroupEmails { get; set; } = [];
    public List<string> DirectOnlyGoogleGroupWatIds { get; set; } = [];
    [JsonIgnore]
    public List<string> DirectOnlyGoogleGroupEmails { get; set; } = [];
    public List<string> DefaultGoogleGroupEmails { get; set; } = [];
    public bool SyncToCore { get => _syncToCore; set => Set(ref _syncToCore, value); }
    private bool _syncToCore;
    public string CoreOrganizationUnitId { get; set; } = "";
    public DateTimeOffset? UpdatedAt { get; set; }
    /// <summary>
    /// Legacy fields keep email-based values from records stored before opaque ids.
    /// </summary>
    public string LegacyRecordId { get; set; } = "";
    public string LegacyOwnerEmail { get; set; } = "";
    public List<string> LegacyAdministratorEmails { get; set; } = [];
    public List<string> LegacyMemberEmails { get; set; } = [];
    /// <summary>
    /// Display state the Organizations page works out from the loaded tree; none of it is stored.
    /// </summary>
    [JsonIgnore]
    public string ParentDisplayName { get => _parentDisplayName; set => Set(ref _parentDisplayName, value); }
    private string _parentDisplayName = "";
    [JsonIgnore]
    public List<string> InheritedGoogleGroupEmails { get; set; } = [];
    [JsonIgnore]
    public string HierarchyDisplay { get => _hierarchyDisplay; set => Set(ref _hierarchyDisplay, value); }
    private string _hierarchyDisplay = "";
    /// <summary>
    /// The grid's cells (name, Parent, Head, Sync to Core) raise PropertyChanged: the grid keeps a row
    /// built for the same object, so a group edited in place shows its new values only through the
    /// notification.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    [JsonIgnore]
    public string ManagementGroupTreeGlyph { get; set; } = "";
    [JsonIgnore]
    public int ChildDepth { get; set; }
}

/// <summary>
/// A protected (sensitive) user. Only ids are stored; email and names are JsonIgnore and resolved
/// locally.
/// </summary>
public sealed class CloudSensitiveUser
{
    public string WatId { get; set; } = "";
    [JsonIgnore]
    public string Email { get; set; } = "";
    [JsonIgnore]
    public string DisplayName { get; set; } = "";
    public string AddedByWatId { get; set; } = "";
    [JsonIgnore]
    public string AddedByEmail { get; set; } = "";
    public DateTimeOffset AddedAt { get; set; }
    public string LegacyRecordId { get; set; } = "";
    public string LegacyEmail { get; set; } = "";
    public string LegacyDisplayName { get; set; } = "";
    public string LegacyAddedByEmail { get; set; } = "";
}

/// <summary>Which tasks are refused for sensitive users while the policy is enabled.</summary>
public sealed class CloudSensitiveUserPolicy
{
    public bool Enabled { get; set; }
    public List<string> RestrictedTasks { get; set; } = [];
}

/// <summary>The lifecycle record of one mailbox delegation: expiry, review cycle and state.</summary>
public sealed class CloudDelegationPolicy
{
    public string MailboxEmail { get; set; } = "";
    public string DelegateEmail { get; set; } = "";
    public DateTimeOffset? ExpiresUtc { get; set; }
    public int ReviewFrequencyDays { get; set; }
    public DateTimeOffset ReviewDueUtc { get; set; }
    public string Purpose { get; set; } = "";
    public string ReviewNotes { get; set; } = "";
    public string LastReviewNotes { get; set; } = "";
    public string LifecycleStatus { get; set; } = "";
    public string State { get; set; } = "";
    public bool ExistingAccess { get; set; }
}
