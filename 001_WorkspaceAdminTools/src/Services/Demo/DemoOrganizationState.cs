/*
 * Mutable in-memory model of one demo organization, with the small types it is made of. Drive
 * items turn into browser rows, personas get a display label, and queued emails get a local-time
 * display string.
 */
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.Services.Demo;

/// <summary>
/// The init properties can only be replaced when the object is built, but their lists and
/// dictionaries stay mutable. The set properties can also be swapped out wholesale later.
/// </summary>
public sealed class DemoOrganizationState
{
    public string Domain { get; init; } = "";
    public List<DemoPersona> Personas { get; init; } = [];
    /// <summary>
    /// This is only a default. The setter does not check that a persona with this Id exists.
    /// </summary>
    public string ActivePersonaId { get; set; } = "owner";
    /// <summary>
    /// The setter takes any string. DemoScenario.Normalize is what maps text onto a known option.
    /// </summary>
    public string Scenario { get; set; } = DemoScenario.Normal;
    public List<string> DisabledTaskPermissions { get; set; } = [];
    /// <summary>
    /// Keys are matched case-insensitively, like the other string-keyed dictionaries here except
    /// DrivePermissions.
    /// </summary>
    public Dictionary<string, Dictionary<string, bool>> MemberPermissionOverrides { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public DemoNotificationSettings NotificationSettings { get; init; } = new();
    public Dictionary<string, CloudNotificationTemplate> NotificationTemplates { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public List<CloudFeedbackReport> FeedbackReports { get; init; } = [];
    public List<DirectoryUser> Users { get; init; } = [];
    public List<SharedContact> SharedContacts { get; init; } = [];
    public List<CloudOrganizationalUnitGovernance> ManagementGroups { get; init; } = [];
    public List<CloudGenericIdGovernance> GenericIds { get; init; } = [];
    public List<CloudFreelancerGovernance> Freelancers { get; init; } = [];
    public List<CloudAuditCommentNotification> Mentions { get; init; } = [];
    public Dictionary<string, List<CloudAuditComment>> AuditComments { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public List<CloudSensitiveUser> SensitiveUsers { get; init; } = [];
    public CloudSensitiveUserPolicy SensitiveUserPolicy { get; set; } = new();
    public List<WorkspaceAdminTools.Models.History.AdministrativeHistoryRecord> History { get; init; } = [];
    public List<WorkspaceAdminTools.Models.Admin.WorkspaceGroup> Groups { get; init; } = [];
    public Dictionary<string, List<WorkspaceAdminTools.Models.Admin.WorkspaceGroupMember>> GroupMembers { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<WorkspaceAdminTools.Models.Admin.GmailDelegate>> GmailDelegates { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, WorkspaceAdminTools.Models.Admin.VacationResponderSettings> VacationSettings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> PmoEmails { get; set; } = [];
    public List<DemoDriveItemState> DriveItems { get; set; } = [];
    public List<WorkspaceAdminTools.Models.Admin.WorkspaceSharedDrive> SharedDrives { get; set; } = [];
    /// <summary>
    /// Unlike the other dictionaries, this one uses Ordinal, so keys that differ only in case are
    /// separate entries.
    /// </summary>
    public Dictionary<string, List<WorkspaceAdminTools.Models.Admin.WorkspaceDrivePermission>> DrivePermissions { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<WorkspaceAdminTools.Models.Admin.WorkspaceCalendar>> Calendars { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<WorkspaceAdminTools.Models.Admin.WorkspaceCalendarAcl>> CalendarAcls { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<WorkspaceAdminTools.Models.Admin.WorkspaceCalendarResource> CalendarResources { get; set; } = [];
    public Dictionary<string, List<WorkspaceAdminTools.Models.Admin.WorkspaceCalendarEvent>> CalendarEvents { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Case-insensitive, so adding the same rule in another casing is a no-op.
    /// </summary>
    public HashSet<string> CalendarFreeBusyRules { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class DemoDriveItemState
{
    public string Id { get; init; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Items without an explicit parent sit under "root".
    /// </summary>
    public string ParentId { get; init; } = "root";
    public string MimeType { get; init; } = "application/octet-stream";
    public string Owner { get; init; } = "";
    public string Modified { get; init; } = "";
    public string WebLink { get; init; } = "";
    public string? SharedDriveId { get; init; }
    public bool Trashed { get; set; }
    public bool LimitedAccess { get; set; }
    public bool Restricted { get; set; }

    /// <summary>
    /// Flags become display text. Restricted shows "Yes" or "No". LimitedAccess shows "On" or "Off"
    /// only for the folder MIME type, and every other type shows "N/A" whatever the flag holds.
    /// </summary>
    public WorkspaceAdminTools.Models.Admin.WorkspaceDriveBrowserItem ToBrowser() => new(
        Id, Name, MimeType, Owner, Modified, WebLink, Trashed,
        Restricted ? "Yes" : "No",
        MimeType == "application/vnd.google-apps.folder" ? (LimitedAccess ? "On" : "Off") : "N/A");
}

public sealed record DemoPersona(
    string Id,
    string Email,
    string DisplayName,
    string Role,
    string Description)
{
    /// <summary>
    /// A DisplayName of "X" with a Role of "Y" gives "X — Y".
    /// </summary>
    public string DisplayLabel => $"{DisplayName} — {Role}";
}

public sealed class DemoNotificationSettings
{
    /// <summary>
    /// Sending is on by default, while SenderVerified starts false.
    /// </summary>
    public bool EmailsEnabled { get; set; } = true;
    public bool SenderVerified { get; set; }
    public string Address { get; set; } = "";
    public string SendingUser { get; set; } = "";
    public List<string> Recipients { get; set; } = [];
    /// <summary>
    /// The getter-only Outbox cannot be replaced, but items can be added to and removed from it.
    /// </summary>
    public List<DemoEmailPreview> Outbox { get; } = [];
}

public sealed record DemoEmailPreview(
    DateTimeOffset CreatedUtc,
    string From,
    string To,
    string Subject,
    string Body,
    string Status)
{
    /// <summary>
    /// Converts to the machine's local time and formats it with the "g" pattern of the current
    /// culture, so the text varies by machine and culture.
    /// </summary>
    public string CreatedDisplay => CreatedUtc.ToLocalTime().ToString("g");
}
