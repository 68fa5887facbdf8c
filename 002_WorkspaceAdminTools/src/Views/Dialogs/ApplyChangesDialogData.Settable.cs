/*
 * Settable data for a changes dialog: a destination message and counts of creates, updates and
 * deletes, all starting empty or zero.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Dialogs;

public sealed class ApplyChangesDialogData
{
    public string DestinationMessage { get; set; } = "";
    public int CreateCount { get; set; }
    public int UpdateCount { get; set; }
    public int DeleteCount { get; set; }
}
