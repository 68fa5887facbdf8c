namespace WorkspaceAdminTools.Services.Identity;

/// <summary>
/// Where an organization's Identity Map is kept in Google: the spreadsheet in a shared drive and
/// the administrator WAT impersonates to read and write it.
/// </summary>
public sealed class GoogleIdentitySheetConfiguration
{
    public Guid OrganizationId { get; set; }
    public string SharedDriveId { get; set; } = "";
    public string SharedDriveName { get; set; } = "";
    public string SpreadsheetId { get; set; } = "";
    public string SpreadsheetName { get; set; } = "";
    public string SubjectEmail { get; set; } = "";
    public string StorageMode { get; set; } = "";
}

/// <summary>A shared drive the administrator can choose for the Identity Map.</summary>
public sealed record GoogleSharedDriveOption(string Id, string Name);
