/*
 * Holds one management group's on/off choice for a settings list. The value loaded at construction
 * stays in SavedEnabled beside the editable Enabled, so the two can be compared.
 */
using System.Collections.ObjectModel; using WorkspaceAdminTools.Core.Models; using WorkspaceAdminTools.Services; using WorkspaceAdminTools.Services.Audit; using WorkspaceAdminTools.Services.Cloud; using WorkspaceAdminTools.Services.Identity; using WorkspaceAdminTools.Services.Organizations; using WorkspaceAdminTools.Services.Updates; namespace WorkspaceAdminTools.ViewModels.Pages;
public sealed class CoreManagementGroupChoice : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private bool _enabled;
    public string ManagementGroupId { get; }
    public string DisplayName { get; }
    public string Summary { get; }
    public bool SavedEnabled { get; set; }
    public bool Enabled { get => _enabled; set => SetProperty(ref _enabled, value); }
    public CoreManagementGroupChoice(string id, string name, bool enabled, int members, int groups)
    {
        ManagementGroupId = id;
        // A blank or whitespace-only name falls back to the id, so the label is empty only when
        // the id is.
        DisplayName = string.IsNullOrWhiteSpace(name) ? id : name;
        // Sets the backing field directly, so construction raises no change notification.
        _enabled = enabled;
        SavedEnabled = enabled;
        Summary = $"{members} assigned members · {groups} linked Google groups · freelancers and generic IDs follow their MG assignment";
    }
}
