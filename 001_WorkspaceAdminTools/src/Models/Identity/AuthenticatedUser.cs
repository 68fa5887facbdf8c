/*
 * Signed-in user identity; the two required members must be set in the object initializer, and
 * DisplayLabel falls back to Email when DisplayName is blank.
 */
namespace WorkspaceAdminTools.Models.Identity;

public sealed class AuthenticatedUser
{
    public required string GoogleSubject { get; init; }
    public required string Email { get; init; }
    public string DisplayName { get; init; } = "";
    public string DisplayLabel => string.IsNullOrWhiteSpace(DisplayName) ? Email : DisplayName;
    public string? ProfilePictureUrl { get; init; }
    public bool EmailVerified { get; init; }
}
