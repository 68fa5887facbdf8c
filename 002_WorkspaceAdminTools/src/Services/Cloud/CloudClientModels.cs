/*
 * Defines the data shapes that a cloud service client passes around. Two exceptions keep a refused
 * access apart from a failed API call, and the failed call carries its HTTP status. A session
 * pairs the signed-in user with the organizations they belong to. Further classes hold audit
 * comments, license admins, terms documents and terms acceptance. Text and list properties start
 * as empty strings and empty lists rather than null, and the audit comment derives display strings
 * from its stored values.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed class CloudAccessDeniedException : InvalidOperationException
{
    public CloudAccessDeniedException(string message) : base(message)
    {
    }
}

/// <summary>
/// The primary constructor passes the message to the base exception and keeps the HTTP status in
/// StatusCode, so callers can branch on the code instead of parsing the text.
/// </summary>
public sealed class CloudApiException(HttpStatusCode statusCode, string message) : InvalidOperationException(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}

public sealed class CloudSession
{
    public CloudSessionUser User { get; set; } = new();
    public List<CloudSessionOrganization> Organizations { get; set; } = [];
}

public sealed class CloudAuditComment
{
    public string CommentId { get; set; } = "";
    public string AuditEventId { get; set; } = "";
    public string AuthorUserId { get; set; } = "";
    public string AuthorEmail { get; set; } = "";
    public string AuthorDisplayName { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime? EditedUtc { get; set; }
    public bool CanEdit { get; set; }
    /// <summary>
    /// Falls back to the email when the display name is null, empty or only whitespace; for
    /// example, a name of "  " shows the email instead.
    /// </summary>
    public string AuthorDisplay => string.IsNullOrWhiteSpace(AuthorDisplayName) ? AuthorEmail : AuthorDisplayName;
    /// <summary>
    /// ToLocalTime treats a value whose Kind is Unspecified as UTC. The "g" pattern gives the
    /// current culture's short date and short time.
    /// </summary>
    public string CreatedDisplay => CreatedUtc.ToLocalTime().ToString("g");
    /// <summary>
    /// Yields an empty string when the comment was never edited, so nothing shows beside it.
    /// </summary>
    public string EditedDisplay => EditedUtc.HasValue ? $"Edited {EditedUtc.Value.ToLocalTime():g}" : "";
}

public sealed class CloudLicenseAdmin
{
    public string Email { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsIdentityBound { get; set; }
}

public sealed class CloudSessionUser
{
    public string GoogleSubject { get; set; } = "";
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool IsLicenseAdmin { get; set; }
}

public sealed class CloudSessionOrganization
{
    public string OrganizationId { get; set; } = "";
    public string OrganizationCode { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PrimaryDomain { get; set; } = "";
    public string Role { get; set; } = "";
    /// <summary>
    /// Defaults to 15 minutes when the incoming data omits it.
    /// </summary>
    public int InactivityTimeoutMinutes { get; set; } = 15;
    public bool DisabledForAll { get; set; }
    public DateTime? DisabledForAllUtc { get; set; }
    public string DisabledForAllByEmail { get; set; } = "";
    public List<string> Permissions { get; set; } = [];
    public List<string> DisabledTaskPermissions { get; set; } = [];
}

public sealed class CloudTermsDocument
{
    public string Version { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTimeOffset EffectiveUtc { get; set; }
    public string Body { get; set; } = "";
}

public sealed class CloudTermsAcceptanceStatus
{
    public string RequiredVersion { get; set; } = "";
    public string AcceptedVersion { get; set; } = "";
    public DateTimeOffset? AcceptedUtc { get; set; }
    public string AcceptedByEmail { get; set; } = "";
    public bool IsCurrent { get; set; }
}
