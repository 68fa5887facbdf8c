namespace WorkspaceAdminTools.Models.Admin;

/// <summary>
/// One access rule of a calendar: who (scope type and value) holds which role.
/// </summary>
public sealed record WorkspaceCalendarAcl(
    string Id,
    string ScopeType,
    string ScopeValue,
    string Role);

/// <summary>
/// One bookable resource calendar (room or equipment) of the organization.
/// </summary>
public sealed record WorkspaceCalendarResource(
    string Id,
    string Email,
    string Name,
    string Description,
    int Capacity,
    string BuildingId);

/// <summary>
/// One calendar event; Start and End are null when the source gave no parsable time.
/// </summary>
public sealed record WorkspaceCalendarEvent(
    string Id,
    string Summary,
    DateTimeOffset? Start,
    DateTimeOffset? End,
    string Organizer,
    string Status);
