/*
 * Form state for creating a group: observable text fields, a nullable owner chosen against a
 * suggestion list, and a lock flag that switches the submit label.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Processes;

namespace WorkspaceAdminTools.ViewModels.Pages;

public partial class ArchiveGroupCreationViewModel : ObservableObject
{
    [ObservableProperty] private string groupName = "";
    private bool fieldsLocked;
    public bool FieldsLocked
    {
        get => fieldsLocked;
        private set
        {
            // SetProperty returns true only when the value actually changes, so SubmitText is
            // re-announced just then; without this the bound button label would stay stale after a
            // lock.
            if (SetProperty(ref fieldsLocked, value))
                OnPropertyChanged(nameof(SubmitText));
        }
    }
    [ObservableProperty] private string email = "";
    [ObservableProperty] private string availability = "Private";
    [ObservableProperty] private string description = "";
    public ObservableCollection<string> OwnerSuggestions { get; } = [];
    [ObservableProperty] private string? owner;
    [ObservableProperty] private string result = "";

    public string SubmitText => FieldsLocked ? "Apply" : "Start";
    public IAsyncRelayCommand SubmitCommand { get; }
    public bool CanSubmit => LoginState.IsComplete;
}
