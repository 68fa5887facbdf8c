/*
 * Names the actions a compare step can assign to an item: create, update, delete, leave unchanged
 * or exclude.
 */
namespace WorkspaceAdminTools.Core.Compare;

public enum SyncAction
{
    Create,
    Update,
    Deleted,
    NoChange,
    Excluded
}
