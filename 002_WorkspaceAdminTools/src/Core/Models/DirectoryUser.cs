/*
 * Mutable directory user record; text fields default to empty strings, and null marks values that
 * may be unknown.
 */
namespace WorkspaceAdminTools.Core.Models;

public sealed class DirectoryUser
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string DisplayName { get; set; } = "";

    public bool Suspended { get; set; }

    public string Title { get; set; } = "";
    public string Department { get; set; } = "";
    public string Phone { get; set; } = "";
    public string OrganizationalUnit { get; set; } = "";
    public DateTimeOffset? LastLogin { get; set; }
    /// <summary>
    /// Nullable, so an unknown enrollment state is kept apart from false.
    /// </summary>
    public bool? IsEnrolledInTwoStepVerification { get; set; }

    public List<string> Aliases { get; set; } = [];
}
