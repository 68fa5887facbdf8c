using System;

namespace WorkspaceAdminTools.Models.Admin;

/// <summary>
/// IsSelected is mutable and not a constructor parameter, so record equality still compares it.
/// </summary>
public sealed record WorkspaceGroup(string Email, string Name, string Description, int DirectMembersCount, string Id = "")
{
    public bool IsSelected { get; set; }
}

public sealed record WorkspaceGroupMember(string Email, string Role, string Type, string Status, string Id = "");
public sealed record WorkspaceGroupAlias(string Alias);
public sealed record GroupBulkResult(string Group, string User, string Action, string Result, string Details);

public sealed class WorkspaceGroupSettings
{
    /// <summary>
    /// Defaults are settings-style enum strings used when a group's settings are not otherwise
    /// filled in; external members are off by default.
    /// </summary>
    public string WhoCanJoin { get; set; } = "INVITED_CAN_JOIN";
    public string WhoCanPostMessage { get; set; } = "ALL_MEMBERS_CAN_POST";
    public string WhoCanViewMembership { get; set; } = "ALL_MEMBERS_CAN_VIEW";
    public string WhoCanViewGroup { get; set; } = "ALL_MEMBERS_CAN_VIEW";
    public bool AllowExternalMembers { get; set; }
}
