/*
 * The levels rise in value from None (0) through View (1) to Write (2).
 */
namespace WorkspaceAdminTools.ViewModels.Pages;

public enum TaskPermissionLevel
{
    None,
    View,
    Write
}
