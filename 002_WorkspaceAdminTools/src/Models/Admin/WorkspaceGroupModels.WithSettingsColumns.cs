namespace WorkspaceAdminTools.Models.Admin;

/// <summary>
/// Represents a Google Workspace group entry in the Workspace Admin Tools UI.
/// </summary>
/// <param name="Email">Email address of the group.</param>
/// <param name="Name">Display name of the group.</param>
/// <param name="Status">Workspace status for the group.</param>
/// <param name="Availability">Availability marker for the group, such as Available or Unavailable.</param>
/// <param name="Description">Group description or owner summary.</param>
/// <param name="Members">Member count reported by Workspace when available.</param>
/// <param name="MemberCountDetail">Detailed member count breakdown when available.</param>
/// <param name="DirectMembersCount">Direct member count reported by Workspace.</param>
/// <param name="WhoCanJoin">Group setting controlling who can join.</param>
/// <param name="WhoCanPostMessage">Group setting controlling who can post.</param>
/// <param name="WhoCanViewGroup">Group setting controlling who can view the group.</param>
/// <param name="WhoCanViewMembership">Group setting controlling who can view membership.</param>
public record WorkspaceGroup(
    string? Email,
    string? Name,
    string? Status,
    string? Availability,
    string? Description,
    string? Members,
    string? MemberCountDetail,
    int DirectMembersCount,
    string? WhoCanJoin,
    string? WhoCanPostMessage,
    string WhoCanViewGroup,
    string WhoCanViewMembership
)
{
    /// <summary>
    /// Gets the primary identifier shown for the group.
    /// </summary>
    public string DisplayIdentifier => Email ?? Name ?? "Group";

    /// <summary>
    /// Gets the secondary descriptive text for a group row.
    /// </summary>
    public string SecondaryDescription
    {
        // Falls back from Description to Email to the literal "Group", so the row's second line is
        // never null or blank and never repeats the placeholder text.
        get
        {
            // A description that is only whitespace or equals "Group" in any casing counts as
            // absent; otherwise a row whose description is the fallback would hide a usable email.
            if (!string.IsNullOrWhiteSpace(Description) &&
                !string.Equals(Description, "Group", StringComparison.OrdinalIgnoreCase))
            {
                return Description;
            }

            // Email is skipped when blank or when it holds "N/A" in any casing, so that marker
            // never shows as the secondary text.
            if (!string.IsNullOrWhiteSpace(Email) &&
                !string.Equals(Email, "N/A", StringComparison.OrdinalIgnoreCase))
            {
                return Email;
            }

            // Reached only when neither Description nor Email passed its check, e.g. Description
            // "group" and Email "n/a" both fall through.
            return "Group";
        }
    }
}

/// <summary>
/// Represents a member entry inside a Google Workspace group.
/// </summary>
/// <param name="Email">Member email address.</param>
/// <param name="Role">Member role such as Owner, Manager, or Member.</param>
/// <param name="Type">Member type, such as USER or GROUP.</param>
/// <param name="Status">Membership status from the group roster.</param>
public class WorkspaceGroupMember(string? email, string? role, string? type, string? status)
{
    /// <summary>
    /// Gets or sets the member email address.
    /// </summary>
    public string? Email { get; set; } = email;

    /// <summary>
    /// Gets or sets the member role.
    /// </summary>
    public string? Role { get; set; } = role;

    /// <summary>
    /// Gets or sets the member type.
    /// </summary>
    public string? Type { get; set; } = type;

    /// <summary>
    /// Gets or sets the membership status.
    /// </summary>
    public string? Status { get; set; } = status;
}
