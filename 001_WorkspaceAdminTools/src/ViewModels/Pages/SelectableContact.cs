/*
 * Wraps a SharedContact for display, passing its fields through read-only and telling the owner
 * through a callback whenever the row's checkbox changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.Core.Models;

namespace WorkspaceAdminTools.ViewModels.Pages;

/// <summary>
/// One row in a shared-contacts grid with its Calendar Permission column.
/// </summary>
public partial class SelectableContact : ObservableObject
{
    private readonly System.Action _selectionChanged;

    public SelectableContact(SharedContact contact, System.Action selectionChanged)
    {
        Contact = contact;
        _selectionChanged = selectionChanged;
    }

    public SharedContact Contact { get; }
    public string DisplayName => Contact.DisplayName;
    public string Email => Contact.Email;
    public string Company => Contact.Company;
    public string Department => Contact.Department;
    public string Title => Contact.Title;
    public string Phone => Contact.Phone;

    [ObservableProperty] private bool _isChecked;

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so assigning the same
    /// value does not fire the callback.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => _selectionChanged();
    /// <summary>
    /// Shows "Checking..." until an owner assigns the looked-up permission text.
    /// </summary>
    [ObservableProperty] private string _calendarPermissionDisplay = "Checking...";
}
