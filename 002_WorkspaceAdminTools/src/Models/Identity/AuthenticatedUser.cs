/*
 * Identity of the signed-in Google user: subject and email are required at initialization, and
 * DisplayLabel uses the email when the display name is blank.
 */
namespace WorkspaceAdminTools.Models.Identity;

public sealed class AuthenticatedUser
{
    public required string GoogleSubject { get; init; }
    public required string Email { get; init; }
    public string DisplayName { get; init; } = "";
    public string? ProfilePictureUrl { get; init; }
    public bool EmailVerified { get; init; }

    public string DisplayLabel =>
        string.IsNullOrWhiteSpace(DisplayName) ? Email : DisplayName;
}
