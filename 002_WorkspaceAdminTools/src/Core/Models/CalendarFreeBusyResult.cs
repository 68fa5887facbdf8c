/*
 * Init-only record of one free/busy outcome: the status, the calendar and ACL rule it concerns,
 * the role, whether the tool manages the rule, message and error text, and when the result was
 * created.
 */
namespace WorkspaceAdminTools.Core.Models;

public sealed class CalendarFreeBusyResult
{
    public CalendarFreeBusyStatus Status { get; init; }

    /// <summary>
    /// Defaults to "primary" when no calendar id is given.
    /// </summary>
    public string CalendarId { get; init; } = "primary";

    public string AclRuleId { get; init; } = string.Empty;

    public string Role { get; init; } = string.Empty;

    public bool ManagedByWorkspaceAdminTools { get; init; }

    public string Message { get; init; } = string.Empty;

    public string Error { get; init; } = string.Empty;
    /// <summary>
    /// Holds the UTC time the object was built, unless an initializer supplies a value.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The "already done" states count as success along with actual changes.
    /// </summary>
    public bool IsSuccess => Status is
        CalendarFreeBusyStatus.Enabled or
        CalendarFreeBusyStatus.AlreadyEnabled or CalendarFreeBusyStatus.ExistingBroaderAccess or
        CalendarFreeBusyStatus.Removed or
        CalendarFreeBusyStatus.NotConfigured;
}
