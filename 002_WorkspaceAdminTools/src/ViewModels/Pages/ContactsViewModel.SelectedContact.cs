/*
 * Holds the selected contact and its calendar sync state for a contacts page, plus a remove-button
 * label only this view model can change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using WorkspaceAdminTools.Safety;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.GoogleApi;
using WorkspaceAdminTools.Services.Processes;

namespace WorkspaceAdminTools.ViewModels.Pages;

/// <summary>
/// Fields are fixed at creation through init accessors and default to empty, so unset fields bind
/// as blank text.
/// </summary>
public class SelectableContact : ObservableObject
{
    public string DisplayName { get; init; } = "";
    public string Email { get; init; } = "";
    public string Company { get; init; } = "";
    public string Department { get; init; } = "";
    public string Title { get; init; } = "";
    public string Phone { get; init; } = "";
}

public partial class ContactsViewModel : ObservableObject
{
    [ObservableProperty] private SelectableContact? selectedContact;
    [ObservableProperty] private string selectedCalendarStatus = "Checking...";
    [ObservableProperty] private bool selectedCalendarSyncEnabled;
    private string removeButtonText = "Remove";
    public string RemoveButtonText
    {
        get => removeButtonText;
        // SetProperty raises notification only when the text differs, keeping the bound label in
        // step.
        private set => SetProperty(ref removeButtonText, value);
    }

    public IAsyncRelayCommand RemoveSelectedContactCommand { get; }
}
