/*
 * Two immutable records: a user suggestion with a display label and a breadcrumb pairing an id
 * with a name.
 */
namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed record DriveUserSuggestion(string Email, string DisplayName)
{
    public string Display => string.IsNullOrWhiteSpace(DisplayName) ? Email : $"{DisplayName} | {Email}";
}

public sealed record DriveBreadcrumb(string Id, string Name);
