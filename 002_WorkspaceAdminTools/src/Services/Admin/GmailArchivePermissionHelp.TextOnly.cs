/*
 * Mutable holder for help text, each string starting empty, plus one boolean flag that callers
 * set.
 */
namespace WorkspaceAdminTools.Services.Admin;

public sealed class GmailArchivePermissionHelp
{
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public bool IsGooglePermission { get; set; }
    public string Steps { get; set; } = "";
    public string TechnicalDetails { get; set; } = "";
}
