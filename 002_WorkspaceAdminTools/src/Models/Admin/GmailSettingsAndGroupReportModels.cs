using System;
using System.Collections.Generic;
using System.Threading;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.Models.Admin;

/// <summary>
/// One durable Gmail filter identified by the Gmail API filter Id.
/// </summary>
/// <param name="Id">Filter identifier.</param>
/// <param name="Criteria">Redacted criteria display.</param>
/// <param name="Actions">Redacted action display.</param>
public sealed record GmailFilter(string Id, string Criteria, string Actions);

/// <summary>
/// Mailbox protocol state. These settings are not part of the licensed scope enrichment.
/// </summary>
public sealed class GmailProtocolSettings
{
    /// <summary>Whether IMAP is enabled.</summary>
    public bool ImapEnabled { get; set; }

    /// <summary>POP access window.</summary>
    public string PopAccessWindow { get; set; } = "disabled";

    /// <summary>POP disposition.</summary>
    public string PopDisposition { get; set; } = "leaveInInbox";

    /// <summary>Whether IMAP expunges are automatic.</summary>
    public bool ImapAutoExpunge { get; set; } = true;

    /// <summary>IMAP expunge behavior.</summary>
    public string ImapExpungeBehavior { get; set; } = "archive";
}

/// <summary>
/// One exact-match Gmail delegation edge and its separate acceptance/mailbox-type state.
/// </summary>
/// <param name="Email">Delegate address.</param>
/// <param name="Status">Google's delegation state.</param>
public sealed record GmailDelegate(
    string Email,
    string Status)
{
    /// <summary>Manual/source-backed account classification.</summary>
    public string AccountType { get; init; } = "Unclassified";

    /// <summary>Delegation policy attached to this delegate, when one exists.</summary>
    public CloudDelegationPolicy? Governance { get; init; }

    /// <summary>
    /// Times are converted to the machine's local zone and formatted with the current culture's
    /// short date pattern, so the text differs between machines. A policy without an expiry reads
    /// "No expiry".
    /// </summary>
    public string ExpiryDisplay => Governance?.ExpiresUtc is { } expiry ? expiry.ToLocalTime().ToString("d") : "No expiry";
    /// <summary>
    /// A delegate without a governance policy shows a fixed literal review date rather than a value
    /// taken from any policy.
    /// </summary>
    public string ReviewDisplay => Governance is null ? "Jan 10, 2027" : Governance.ReviewDueUtc.ToLocalTime().ToString("d");
    /// <summary>
    /// A null governance policy and a policy whose lifecycle status is null both fall back to
    /// "Initial review required".
    /// </summary>
    public string LifecycleDisplay => Governance?.LifecycleStatus ?? "Initial review required";
}

/// <summary>
/// One unverified Gmail forwarding target. It is nonsensitive metadata, not an automatic trust decision.
/// </summary>
/// <param name="Email">Forwarding target.</param>
/// <param name="Status">Recorded forwarding state.</param>
/// <param name="Delivery">Delivery policy label for the forwarding target.</param>
public sealed record GmailForwardingAddress(string Email, string Status, string Delivery = "Registered only");

/// <summary>
/// One read-only Gmail sending alias.
/// </summary>
/// <param name="Email">Sending alias.</param>
/// <param name="DisplayName">Visible display name, when one is configured.</param>
/// <param name="Status">Observed send-as verification state.</param>
/// <param name="IsPrimary">Whether this is the account's primary address.</param>
/// <param name="IsDefault">Whether Google marks it as the default sending identity.</param>
public sealed record GmailSendAsAlias(
    string Email,
    string DisplayName,
    string Status,
    bool IsPrimary,
    bool IsDefault);

/// <summary>
/// Cancellation must retain rows already confirmed by the API.
/// </summary>
public sealed class GroupReportCanceledException(
    IReadOnlyList<GroupReportRow> rows,
    int total,
    CancellationToken token) : OperationCanceledException("Group report stopped; completed groups remain available.", token)
{
    /// <summary>Gets the groups already read before cancellation.</summary>
    public IReadOnlyList<GroupReportRow> CompletedRows { get; } = rows;

    /// <summary>Gets the total groups attempted by the report.</summary>
    public int TotalGroups { get; } = total;
}

/// <summary>A foreground-safe progress event.</summary>
/// <param name="Completed">Completed row count.</param>
/// <param name="Total">Total row count.</param>
/// <param name="Message">User-readable state.</param>
/// <param name="Row">Completed or failed row.</param>
public sealed record GroupReportProgress(int Completed, int Total, string Message, GroupReportRow? Row = null);

/// <summary>
/// One Google Group and all selected nonsensitive settings/member-email fields.
/// </summary>
public sealed class GroupReportRow
{
    /// <summary>Gets picker-visible and copyable fields.</summary>
    public Dictionary<string, string> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets normalized Google who-can-post value.</summary>
    public string WhoCanPost => DisplayPolicy("Who can post");

    /// <summary>Gets normalized Google who-can-view-members value.</summary>
    public string WhoCanViewMembers => DisplayPolicy("Who can view members");

    /// <summary>Gets normalized Google who-can-join value.</summary>
    public string WhoCanJoin => DisplayPolicy("Who can join");

    /// <summary>Gets normalized Google who-can-view-conversations value.</summary>
    public string WhoCanViewConversations => DisplayPolicy("Who can view conversations");

    /// <summary>Gets Google's setting for editing/inviting moderated members.</summary>
    public string WhoCanManageMembership => DisplayPolicy("Who can moderate members");

    /// <summary>Gets whether Directory metadata permits external members.</summary>
    public string ExternalMembersAllowed => Fields.GetValueOrDefault("External members allowed", "") switch { "true" => "Yes", "false" => "No", _ => "Not available" };

    /// <summary>Gets owner addresses, or a note when none are available.</summary>
    public string Owners => RoleSummary("owner");

    /// <summary>Gets manager addresses, or a note when none are available.</summary>
    public string Managers => RoleSummary("manager");

    /// <summary>Gets safe direct member addresses when Directory exposes them.</summary>
    public string DirectMemberEmails
    {
        // Unlike the owner and manager summaries, this one separates a missing emails key from an
        // empty one.
        get
        {
            // Three cases. A missing key gives "Not available". A blank value with an exported
            // member count of exactly "0" gives "None listed". A blank value with any other count,
            // including a missing count, gives "Email not available". The "0" test is an ordinal
            // string comparison, so a value such as "00" or " 0" is not treated as zero.
            return Fields.TryGetValue("directMemberEmails", out string? value)
                ? string.IsNullOrWhiteSpace(value) ? Fields.GetValueOrDefault("exportedMemberCount", "") == "0" ? "None listed" : "Email not available" : value
                : "Not available";
        }
    }

    /// <summary>
    /// The role name becomes the prefix of the field keys, so "manager" reads "managerEmails" and
    /// "managerCount".
    /// </summary>
    private string RoleSummary(string role)
    {
        // Missing keys become empty strings here, so a missing field and an empty field are
        // handled the same way.
        string emails = Fields.GetValueOrDefault(role + "Emails", ""), count = Fields.GetValueOrDefault(role + "Count", "");
        // Blank emails only read as "None listed" when the matching count field is exactly "0".
        // For example, role "owner" reads "ownerEmails" and "ownerCount". A missing count or a
        // nonzero count with no addresses gives "Not available", so an empty list never reads as
        // an empty role unless the count confirms it.
        return string.IsNullOrWhiteSpace(emails) ? count == "0" ? "None listed" : "Not available" : emails;
    }

    /// <summary>Gets safe owner addresses used for quick lookup and copy.</summary>
    public string OwnerEmails => Fields.GetValueOrDefault("ownerEmails", "");

    /// <summary>Gets safe manager addresses used for quick lookup and copy.</summary>
    public string ManagerEmails => Fields.GetValueOrDefault("managerEmails", "");

    /// <summary>
    /// The key is a display label such as "Who can post", not a Google field name. The lookup
    /// ignores case because Fields uses OrdinalIgnoreCase.
    /// </summary>
    private string DisplayPolicy(string key)
    {
        // A missing key gives "Not available". It does not match any case, so it comes back as
        // itself. Field keys match case-insensitively, but the switch compares values
        // case-sensitively, so a lowercase enum value is shown raw.
        string raw = Fields.GetValueOrDefault(key, "Not available");
        // Google's post, view and join enums share a small set of readable labels, so different
        // raw values can show the same text. "ALL_MEMBERS_CAN_POST" and "ALL_MEMBERS" both become
        // "All group members". Any value not listed here, including a new enum value or an already
        // readable string, passes through unchanged.
        return raw switch
        {
            "ANYONE_CAN_POST" => "Anyone on the internet",
            "ALL_IN_DOMAIN_CAN_POST" => "Anyone in the organization",
            "ALL_MEMBERS_CAN_POST" => "All group members",
            "ALL_MANAGERS_CAN_POST" => "Owners and managers",
            "ALL_OWNERS_CAN_POST" => "Owners only",
            "NONE_CAN_POST" => "No one",
            "ALL_IN_DOMAIN_CAN_VIEW" => "Anyone in the organization",
            "ALL_MEMBERS_CAN_VIEW" => "All group members",
            "ALL_MANAGERS_CAN_VIEW" => "Owners and managers",
            "ALL_OWNERS_CAN_VIEW" => "Owners only",
            "ANYONE_CAN_VIEW" => "Anyone on the internet",
            "ANYONE_CAN_JOIN" => "Anyone on the internet",
            "ALL_IN_DOMAIN_CAN_JOIN" => "Anyone in the organization",
            "CAN_REQUEST_TO_JOIN" => "People can request to join",
            "INVITED_CAN_JOIN" => "Invited people only",
            "ALL_MEMBERS" => "All group members",
            "OWNERS_AND_MANAGERS" => "Owners and managers",
            "OWNERS_ONLY" => "Owners only",
            _ => raw,
        };
    }
    /// <summary>Gets the group's primary email address.</summary>
    public string Email => Fields.GetValueOrDefault("email", "");
    /// <summary>Gets the group's display name.</summary>
    public string Name => Fields.GetValueOrDefault("name", "");
    /// <summary>Gets the group's Google description.</summary>
    public string Description => Fields.GetValueOrDefault("description", "");
    /// <summary>Gets Google's stable group identifier.</summary>
    public string GoogleId => Fields.GetValueOrDefault("id", "");
    /// <summary>Gets the member summary reported by Directory.</summary>
    public string DirectMembersCount => Fields.GetValueOrDefault("directMembersCount", "");
    /// <summary>Gets settings collection status.</summary>
    public string SettingsStatus => Fields.GetValueOrDefault("settingsStatus", "");
    /// <summary>Gets member email collection status.</summary>
    public string MembersStatus => Fields.GetValueOrDefault("membersStatus", "");
}
