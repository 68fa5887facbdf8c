/*
 * Holds the active organization's id, role, revision and effective permission names; Replace swaps
 * them all at once and Clear empties them. Has grants only when an organization is set and its id
 * matches ordinally. The Owner role then grants everything; otherwise the permission name must be
 * in the set, compared case-insensitively. Demand throws UnauthorizedAccessException whenever Has
 * is false.
 */
namespace WorkspaceAdminTools.Services.Authorization;

public sealed class OrganizationTaskPermissionContext
{
    private readonly HashSet<string> _effective = new(StringComparer.OrdinalIgnoreCase);
    public string OrganizationId { get; private set; } = "";
    public string Role { get; private set; } = "";
    public long Revision { get; private set; }

    public void Replace(string organizationId, string role, long revision, IEnumerable<string> permissions)
    {
        OrganizationId = organizationId; Role = role; Revision = revision;
        _effective.Clear(); foreach (var value in permissions) _effective.Add(value);
    }

    public void Clear()
    {
        OrganizationId = ""; Role = ""; Revision = 0; _effective.Clear();
    }

    public bool Has(string organizationId, string permission)
    {
        return !string.IsNullOrWhiteSpace(OrganizationId)
            && string.Equals(OrganizationId, organizationId, StringComparison.Ordinal)
            && (Role.Equals("Owner", StringComparison.OrdinalIgnoreCase) || _effective.Contains(permission));
    }

    public void Demand(string organizationId, string permission)
    {
        if (!Has(organizationId, permission)) throw new UnauthorizedAccessException($"The active organization does not grant '{permission}'.");
    }
}
