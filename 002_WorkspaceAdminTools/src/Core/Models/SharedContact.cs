/*
 * Mutable contact record; the sync engine matches contacts by Email and compares only Email,
 * DisplayName, Department and Title.
 */
namespace WorkspaceAdminTools.Core.Models;

public sealed class SharedContact
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Company { get; set; } = "";
    public string Department { get; set; } = "";
    public string Title { get; set; } = "";
    public string Phone { get; set; } = "";
}
