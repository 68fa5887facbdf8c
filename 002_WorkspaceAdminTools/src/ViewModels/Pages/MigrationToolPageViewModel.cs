/*
 * Wraps directory user records for display in a checkable list, turning blank fields into "Not
 * available" text and raising change notifications for the computed display properties. A user's
 * checked state is reported to an optional callback given by its owner. A record formats a name
 * and email pair for a picker. An observable option carries an enabled toggle grouped under a
 * parent.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.Core.Models;
using DirectoryUser = WorkspaceAdminTools.Core.Models.DirectoryUser;

namespace WorkspaceAdminTools.ViewModels.Pages;

public partial class SelectableUser : ObservableObject
{
    /// <summary>
    /// Invoked each time IsChecked changes; when null, nobody is notified.
    /// </summary>
    private readonly Action? _selectionChanged;

    public SelectableUser(DirectoryUser user, Action? selectionChanged = null)
    {
        User = user;
        _selectionChanged = selectionChanged;
    }

    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private bool _isNeverSync;

    [ObservableProperty]
    private bool _isSynced;

    [ObservableProperty]
    private bool _syncStatusVerificationFailed;

    [ObservableProperty]
    private string _managementGroupName = "Not assigned";

    [ObservableProperty]
    private string _syncStatus = "Not synced";

    public DirectoryUser User { get; }

    /// <summary>
    /// Falls back to first and last name joined and trimmed; if both are blank the result is empty
    /// and Missing returns "Not available". Example: FirstName "Ann", LastName "" gives "Ann".
    /// </summary>
    public string DisplayName => Missing(User.DisplayName, (User.FirstName + " " + User.LastName).Trim());
    public string Email => User.Email;
    public string GoogleId => Missing(User.Id);
    public string FirstName => User.FirstName;
    public string LastName => User.LastName;
    public string OrganizationalUnit => Missing(User.OrganizationalUnit);
    public string Department => Missing(User.Department);
    public string Title => Missing(User.Title);
    public string Phone => Missing(User.Phone);
    public bool Suspended => User.Suspended;
    public string AccountStatusDisplay => Suspended ? "Suspended" : "Active";

    public void SetSuspended(bool suspended)
    {
        // Returning early on an unchanged value avoids redundant notifications.
        if (User.Suspended == suspended) return;
        User.Suspended = suspended;
        // Both properties read straight from User, so their notifications must be raised by hand.
        OnPropertyChanged(nameof(Suspended));
        OnPropertyChanged(nameof(AccountStatusDisplay));
    }

    public void SetOrganizationalUnit(string? organizationalUnit)
    {
        // Unlike SetSuspended, there is no equality check, so the notification fires even for the
        // same value.
        User.OrganizationalUnit = organizationalUnit;
        OnPropertyChanged(nameof(OrganizationalUnit));
    }

    public string NeverSyncDisplay => IsNeverSync ? "Yes" : "No";

    public string LastLoginDisplay
    {
        get
        {
            // Any timestamp before the year 2000 is shown as never signed in.
            if (User.LastLogin.HasValue && User.LastLogin.Value.Year >= 2000)
            {
                return User.LastLogin.Value.ToLocalTime().ToString("g");
            }
            return "Never signed in";
        }
    }

    public string TwoStepVerificationDisplay
    {
        get
        {
            // A null value means enrollment is unknown, which is distinct from not enrolled.
            if (!User.IsEnrolledInTwoStepVerification.HasValue) return "Not available";
            return User.IsEnrolledInTwoStepVerification.Value ? "Enrolled" : "Not enrolled";
        }
    }

    /// <summary>
    /// Whitespace-only text counts as missing for both the value and the fallback.
    /// </summary>
    private static string Missing(string? value, string? fallback = null)
        => string.IsNullOrWhiteSpace(value) ? (string.IsNullOrWhiteSpace(fallback) ? "Not available" : fallback) : value;

    partial void OnIsCheckedChanged(bool value) => _selectionChanged?.Invoke();
    /// <summary>
    /// NeverSyncDisplay is computed from IsNeverSync, so it needs its own notification.
    /// </summary>
    partial void OnIsNeverSyncChanged(bool value) => OnPropertyChanged(nameof(NeverSyncDisplay));
}

public sealed record SensitiveUserDirectoryOption(string Email, string DisplayName)
{
    public string Display =>
        !string.IsNullOrWhiteSpace(DisplayName) && !string.Equals(DisplayName.Trim(), Email.Trim(), StringComparison.OrdinalIgnoreCase)
            ? $"{DisplayName} | {Email}"
            : Email;
}

public sealed partial class SensitiveUserRestrictionOption : ObservableObject
{
    /// <summary>
    /// All values are fixed at construction; only IsEnabled can change afterward.
    /// </summary>
    public SensitiveUserRestrictionOption(string parent, string key, string name, string explanation, bool showParentHeader = false)
    {
        Parent = parent;
        Key = key;
        Name = name;
        Explanation = explanation;
        ShowParentHeader = showParentHeader;
    }

    public string Parent { get; }
    public string Key { get; }
    public string Name { get; }
    public string Explanation { get; }
    public bool ShowParentHeader { get; }

    [ObservableProperty]
    private bool _isEnabled;
}
