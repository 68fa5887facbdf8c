/*
 * Defines records for groups, members, aliases and per-user bulk action results, plus mutable
 * group settings with preset policy defaults.
 */
using System;

namespace WorkspaceAdminTools.Models.Admin;

public sealed record WorkspaceGroup(string Email, string Name, string Description, int DirectMembersCount, string Id = "")
{
    /// <summary>
    /// This is a mutable flag, and record equality includes it, so two groups with the same data
    /// but different selection compare as unequal.
    /// </summary>
    public bool IsSelected { get; set; }

    /// <summary>
    /// Gets the secondary descriptive text for a group row.
    /// </summary>
    public string SecondaryDescription
    {
        get
        {
            // The order is: Description, unless it is blank or the placeholder "Group" in any
            // case; then Email, unless it is blank or "N/A"; then the literal "Group". For
            // example, Description "group" falls through to Email.
            if (!string.IsNullOrWhiteSpace(Description) &&
                !string.Equals(Description, "Group", StringComparison.OrdinalIgnoreCase))
            {
                return Description;
            }

            if (!string.IsNullOrWhiteSpace(Email) &&
                !string.Equals(Email, "N/A", StringComparison.OrdinalIgnoreCase))
            {
                return Email;
            }

            return "Group";
        }
    }
}

public sealed record WorkspaceGroupMember(string Email, string Role, string Type, string Status, string Id = "");
public sealed record WorkspaceGroupAlias(string Alias);
public sealed record GroupBulkResult(string Group, string User, string Action, string Result, string Details);

public sealed class WorkspaceGroupSettings
{
    public string WhoCanJoin { get; set; } = "INVITED_CAN_JOIN";
    public string WhoCanPostMessage { get; set; } = "ALL_MEMBERS_CAN_POST";
    public string WhoCanViewMembership { get; set; } = "ALL_MEMBERS_CAN_VIEW";
    public string WhoCanViewGroup { get; set; } = "ALL_MEMBERS_CAN_VIEW";
    public bool AllowExternalMembers { get; set; }
}
