/*
 * Holds four immutable strings and a flag, compared by value.
 */
namespace WorkspaceAdminTools.Views.Dialogs;

/// <summary>
/// CanTestAccess is false unless a caller passes it.
/// </summary>
public sealed record ArchiveUserGuideDialogData(
    string Context,
    string OpenLabel,
    string UserInstructions,
    string AdministratorNotes,
    bool CanTestAccess = false);
