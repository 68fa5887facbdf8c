/*
 * Plain settable text and one boolean read by a guide dialog; the strings start empty and the flag
 * false until a caller fills them.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using System.Text.Json.Serialization;
using WorkspaceAdminTools.Services.Admin;

namespace WorkspaceAdminTools.Views.Dialogs;

public sealed class ArchiveUserGuideDialogData
{
    public string Context { get; set; } = "";
    public string OpenLabel { get; set; } = "";
    public bool CanTestAccess { get; set; }
    public string UserInstructions { get; set; } = "";
    public string AdministratorNotes { get; set; } = "";
}
