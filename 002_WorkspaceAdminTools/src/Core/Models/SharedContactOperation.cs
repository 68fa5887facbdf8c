/*
 * Names the two kinds of write for a shared contact: create or update.
 */
namespace WorkspaceAdminTools.Core.Models;

public enum SharedContactOperation
{
    Create,
    Update
}
