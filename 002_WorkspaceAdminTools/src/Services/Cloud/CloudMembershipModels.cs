namespace WorkspaceAdminTools.Services.Cloud;

/// <summary>A member of a cloud organization and the role it holds there.</summary>
public sealed class CloudMember
{
    public string UserId { get; set; } = "";
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = "";
    public bool IsActive { get; set; }
}

/// <summary>An invitation to join a cloud organization; Status reads "Pending" until it is accepted or revoked.</summary>
public sealed class CloudInvitation
{
    public string InvitationId { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string Email { get; set; } = "";
    public string Role { get; set; } = "";
    public string InvitedByUserId { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public bool Accepted { get; set; }
    public bool Revoked { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>
/// A member's task permissions: the role baseline, the member's own overrides and the effective
/// result. PermissionRevision is sent back with an update so a stale edit is refused.
/// </summary>
public sealed class CloudMemberPermissionConfiguration
{
    public string UserId { get; set; } = "";
    public string Email { get; set; } = "";
    public string Role { get; set; } = "";
    public long PermissionRevision { get; set; }
    public List<string> RoleBaseline { get; set; } = [];
    public List<string> EffectivePermissions { get; set; } = [];
    public Dictionary<string, bool> Overrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>The result of redeeming a recovery code or completing an emergency recovery.</summary>
public sealed class CloudRecoveryRedemption
{
    public string RecoveryState { get; set; } = "";
    public string Message { get; set; } = "";
}
