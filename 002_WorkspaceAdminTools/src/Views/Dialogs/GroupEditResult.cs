using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.Models.Admin;
namespace WorkspaceAdminTools.Views.Dialogs;

/// <summary>Transfer record for group dialogs.</summary>
public sealed record GroupEditResult(string Email, string Name, string Description);
