/*
 * Represents one row of the sync preview, pairing a directory user with any existing shared
 * contact and exposing the values the grid binds to. The action, user, contact, exclusion reason
 * and changed fields are set once at construction. Selection and calendar free/busy state are
 * observable properties generated by CommunityToolkit.Mvvm, so the UI can change them and be
 * notified. Display strings are computed from these values on every read.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.Core.Models;

namespace WorkspaceAdminTools.Core.Compare;

public partial class SyncPreviewItem : ObservableObject
{
    public SyncAction Action { get; init; }
    public DirectoryUser SourceUser { get; init; } = new();
    public SharedContact? ExistingContact { get; init; }
    public string ExcludedReason { get; init; } = string.Empty;

    /// <summary>
    /// The generated IsSelected property backs the row's selection; DirectoryCompareService sets
    /// its starting value for each action.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
    [ObservableProperty]
    private bool _enableCalendarFreeBusy;
    [ObservableProperty]
    private bool _canEnableCalendarFreeBusy;
    [ObservableProperty]
    private CalendarFreeBusyStatus _calendarFreeBusyStatus;
    /// <summary>
    /// Computed, so it raises no change notification of its own; the handler below notifies
    /// bindings when the status changes.
    /// </summary>
    public string CalendarFreeBusyStatusDisplay => CalendarFreeBusyStatus switch
    {
        CalendarFreeBusyStatus.NotConfigured => "Not Configured",
        CalendarFreeBusyStatus.AlreadyEnabled => "Already Enabled",
        CalendarFreeBusyStatus.ExistingBroaderAccess => "Existing Broader Access",
        _ => CalendarFreeBusyStatus.ToString()
    };
    /// <summary>
    /// Generated hook that runs when CalendarFreeBusyStatus is set to a new value; it raises a
    /// change for the display text that depends on it.
    /// </summary>
    partial void OnCalendarFreeBusyStatusChanged(CalendarFreeBusyStatus value) =>
        OnPropertyChanged(nameof(CalendarFreeBusyStatusDisplay));
    /// <summary>
    /// These read through to SourceUser; because SourceUser is init-only, they need no change
    /// notification.
    /// </summary>
    public string Name => SourceUser.DisplayName;
    public string Email => SourceUser.Email;
    public string Department => SourceUser.Department;
    public string Title => SourceUser.Title;
    public IReadOnlyList<string> ChangedFields { get; init; } = Array.Empty<string>();
    [ObservableProperty]
    private string _calendarFreeBusyError = string.Empty;
    /// <summary>
    /// Holds "Checking..." until something assigns a result.
    /// </summary>
    [ObservableProperty]
    private string _calendarPermissionDisplay = "Checking...";

    public string ActionDisplay => Action switch
    {
        SyncAction.Create => "Create",
        SyncAction.Update => "Update",
        SyncAction.Deleted => "Deleted",
        SyncAction.NoChange => "No Change",
        SyncAction.Excluded => "Excluded",
        _ => Action.ToString()
    };

    /// <summary>
    /// Joins the changed fields with commas, for example "Display name, Title"; an empty list gives
    /// an empty string.
    /// </summary>
    public string ChangedFieldsDisplay => ChangedFields.Count == 0 ? string.Empty : string.Join(", ", ChangedFields);
    /// <summary>
    /// Current values come from the existing contact and are empty when there is none, as on Create
    /// rows.
    /// </summary>
    public string CurrentDisplayName => ExistingContact?.DisplayName ?? string.Empty;
    public string NewDisplayName => SourceUser.DisplayName;
    public string CurrentDepartment => ExistingContact?.Department ?? string.Empty;
    public string NewDepartment => SourceUser.Department;
    public string CurrentTitle => ExistingContact?.Title ?? string.Empty;
    public string NewTitle => SourceUser.Title;
    public string CurrentPhone => ExistingContact?.Phone ?? string.Empty;
    public string NewPhone => SourceUser.Phone;

    /// <summary>
    /// Update rows show the changed-field list and Excluded rows show the exclusion reason;
    /// NoChange falls through to the default text.
    /// </summary>
    public string Summary => Action switch
    {
        SyncAction.Create => "New shared contact",
        SyncAction.Update => ChangedFieldsDisplay,
        SyncAction.Deleted => "Source user no longer exists; remove the stale shared contact.",
        SyncAction.Excluded => ExcludedReason,
        _ => "No differences"
    };
}
