/*
 * Wraps a shared contact for a checkable list. It forwards the contact's display fields and calls
 * the owner's callback whenever the check state changes.
 */
using CommunityToolkit.Mvvm.ComponentModel; using WorkspaceAdminTools.Core.Models; namespace WorkspaceAdminTools.ViewModels.Pages;
public partial class SelectableContact : ObservableObject
{
    private readonly Action _selectionChanged;
    [ObservableProperty] private bool _isChecked;
    /// <summary>
    /// Shows placeholder text until the calendar permission is assigned.
    /// </summary>
    [ObservableProperty] private string _calendarPermissionDisplay = "Checking...";
    public SelectableContact(SharedContact contact, Action selectionChanged) { Contact = contact; _selectionChanged = selectionChanged; }
    public SharedContact Contact { get; }
    public string DisplayName => Contact.DisplayName;
    public string Email => Contact.Email;
    public string Company => Contact.Company;
    public string Department => Contact.Department;
    public string Title => Contact.Title;
    public string Phone => Contact.Phone;
    /// <summary>
    /// Called only when IsChecked actually changes, so setting the same value again does not call
    /// the owner back.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => _selectionChanged();
}
