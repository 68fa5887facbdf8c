/*
 * Maps a connector operation to the one OrganizationPermission it needs. For the Google API
 * families this comes from the HTTP method and request path, and for GAM from the argument list.
 * Each classifier first decides read versus write, then tests path or argument patterns in a fixed
 * order and returns on the first match, so specific patterns sit before broader ones. A read
 * resolves to a view permission and anything else to the matching change permission, with a
 * general fallback when no pattern matches.
 */
using WorkspaceAdminTools.Services.Authorization;

namespace WorkspaceAdminTools.Services.Connectors;

internal static class ConnectorOperationPermissionClassifier
{
    /// <summary>
    /// Only GET and HEAD count as reads. POST, PUT, PATCH, DELETE and every other method are
    /// treated as writes.
    /// </summary>
    private static bool IsRead(System.Net.Http.HttpMethod method) =>
        method == System.Net.Http.HttpMethod.Get ||
        method == System.Net.Http.HttpMethod.Head;

    /// <summary>
    /// The path is ignored here: any read needs UsersView and any write needs PerformAdminActions.
    /// </summary>
    public static OrganizationPermission GoogleApi(System.Net.Http.HttpMethod method, string path) =>
        IsRead(method) ? OrganizationPermission.UsersView : OrganizationPermission.PerformAdminActions;

    public static OrganizationPermission Directory(System.Net.Http.HttpMethod method, string path)
    {
        // The leading slash is stripped so "/users" and "users" classify the same, and matching is
        // case-insensitive throughout.
        string normalized = path.TrimStart('/');
        bool read = IsRead(method);
        // Every non-read under users, whether an update or a delete, maps to UsersSuspend.
        if (normalized.StartsWith("users", System.StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.UsersView : OrganizationPermission.UsersSuspend;
        if (normalized.StartsWith("groups", System.StringComparison.OrdinalIgnoreCase))
        {
            // Membership paths are tested before the general group case. For example, DELETE
            // groups/g1/members/m1 gives GroupMembershipChange, while PATCH groups/g1 gives
            // GroupsChange.
            if (normalized.Contains("/members", System.StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.GroupMembershipView : OrganizationPermission.GroupMembershipChange;
            return read ? OrganizationPermission.GroupsView : OrganizationPermission.GroupsChange;
        }
        // Unlike users and groups, this is a substring test, so the segment may appear anywhere in
        // the path.
        if (normalized.Contains("resources/calendars", System.StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.CalendarResourcesView : OrganizationPermission.CalendarResourcesChange;
        return read ? OrganizationPermission.UsersView : OrganizationPermission.PerformAdminActions;
    }

    public static OrganizationPermission Gmail(System.Net.Http.HttpMethod method, string path)
    {
        string n = path.TrimStart('/');
        bool read = IsRead(method);
        // The Gmail patterns are substring tests, so they match wherever the settings segment
        // falls after the user part of the path.
        if (n.Contains("/settings/delegates", System.StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.GmailDelegationView : OrganizationPermission.GmailDelegationChange;
        if (n.Contains("/settings/vacation", System.StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.GmailVacationView : OrganizationPermission.GmailVacationChange;
        if (n.Contains("/settings/forwardingAddresses", System.StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.GmailForwardingView : OrganizationPermission.GmailForwardingChange;
        if (n.Contains("/settings/sendAs/", System.StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.GmailSignatureView : OrganizationPermission.GmailSignatureChange;
        if (n.Contains("/settings/sendAs", System.StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.GmailSendAsView : OrganizationPermission.GmailSendAsChange;
        if (n.Contains("/settings/filters", System.StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.GmailFiltersView : OrganizationPermission.GmailFiltersChange;
        if (n.Contains("/settings/pop", System.StringComparison.OrdinalIgnoreCase) || n.Contains("/settings/imap", System.StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.GmailProtocolsView : OrganizationPermission.GmailProtocolsChange;
        // An unmatched Gmail read requires GmailDelegationView, and an unmatched write requires
        // PerformAdminActions.
        return read ? OrganizationPermission.GmailDelegationView : OrganizationPermission.PerformAdminActions;
    }

    public static OrganizationPermission Calendar(System.Net.Http.HttpMethod method, string path)
    {
        string n = path.TrimStart('/');
        bool read = IsRead(method);
        // ACL is tested before events, so a path containing both segments is classified as a
        // permissions operation.
        if (n.Contains("/acl", System.StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.CalendarPermissionsView : OrganizationPermission.CalendarPermissionsChange;
        // Every write under an events path, including creates and updates, maps to
        // CalendarEventsDelete.
        if (n.Contains("/events", System.StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.CalendarEventsView : OrganizationPermission.CalendarEventsDelete;
        // Any other calendar path needs CalendarView for reads and PerformAdminActions for writes.
        return read ? OrganizationPermission.CalendarView : OrganizationPermission.PerformAdminActions;
    }

    public static OrganizationPermission Drive(System.Net.Http.HttpMethod method, string path)
    {
        string n = path.TrimStart('/');
        bool read = IsRead(method);
        // A file's permission subpaths are tested first. For example, POST files/abc/permissions
        // gives DrivePermissionsChange, while POST files/abc gives DriveFilesChange.
        if (n.StartsWith("files/", System.StringComparison.OrdinalIgnoreCase) && n.Contains("/permissions", System.StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.DrivePermissionsView : OrganizationPermission.DrivePermissionsChange;
        if (n.StartsWith("files", System.StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.DriveFilesView : OrganizationPermission.DriveFilesChange;
        if (n.StartsWith("drives", System.StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.SharedDrivesView : OrganizationPermission.SharedDrivesChange;
        // Paths outside files and drives are still classified as Drive file operations.
        return read ? OrganizationPermission.DriveFilesView : OrganizationPermission.DriveFilesChange;
    }

    public static OrganizationPermission GroupSettings(System.Net.Http.HttpMethod method, string path) =>
        IsRead(method) ? OrganizationPermission.GroupSettingsView : OrganizationPermission.GroupSettingsChange;

    public static OrganizationPermission Gam(System.Collections.Generic.IReadOnlyList<string> args)
    {
        // Padding with spaces and lowercasing lets the tests below match whole lowercase words,
        // even at the first or last argument, so " group " does not match "groups" or "usergroup".
        string text = " " + string.Join(' ', args).ToLowerInvariant() + " ";
        // The operation counts as a read if its verb is "print", "show" or "info": the first
        // argument, or the third after a "user <email>" or "calendar <id>" selector.
        string verb = args.Count > 2 && args[0].ToLowerInvariant() is "user" or "users" or "calendar" ? args[2] : args.Count > 0 ? args[0] : string.Empty;
        bool read = verb.ToLowerInvariant() is "print" or "show" or "info";
        if (text.Contains(" delegate ", System.StringComparison.Ordinal)) return read ? OrganizationPermission.GmailDelegationView : OrganizationPermission.GmailDelegationChange;
        if (text.Contains(" vacation ", System.StringComparison.Ordinal)) return read ? OrganizationPermission.GmailVacationView : OrganizationPermission.GmailVacationChange;
        if (text.Contains(" forward", System.StringComparison.Ordinal)) return read ? OrganizationPermission.GmailForwardingView : OrganizationPermission.GmailForwardingChange;
        if (text.Contains(" sendas ", System.StringComparison.Ordinal)) return read ? OrganizationPermission.GmailSendAsView : OrganizationPermission.GmailSendAsChange;
        if (text.Contains(" signature ", System.StringComparison.Ordinal)) return read ? OrganizationPermission.GmailSignatureView : OrganizationPermission.GmailSignatureChange;
        if (text.Contains(" filter", System.StringComparison.Ordinal)) return read ? OrganizationPermission.GmailFiltersView : OrganizationPermission.GmailFiltersChange;
        if (text.Contains(" imap ", System.StringComparison.Ordinal) || text.Contains(" pop ", System.StringComparison.Ordinal)) return read ? OrganizationPermission.GmailProtocolsView : OrganizationPermission.GmailProtocolsChange;
        if (text.Contains(" resource ", System.StringComparison.Ordinal) || text.Contains(" resources ", System.StringComparison.Ordinal)) return read ? OrganizationPermission.CalendarResourcesView : OrganizationPermission.CalendarResourcesChange;
        if (text.Contains(" drivefileacl ", System.StringComparison.Ordinal)) return read ? OrganizationPermission.DrivePermissionsView : OrganizationPermission.DrivePermissionsChange;
        if (text.Contains(" drivefile ", System.StringComparison.Ordinal)) return read ? OrganizationPermission.DriveFilesView : OrganizationPermission.DriveFilesChange;
        if (text.Contains(" teamdrive ", System.StringComparison.Ordinal) || text.Contains(" shareddrive ", System.StringComparison.Ordinal)) return read ? OrganizationPermission.SharedDrivesView : OrganizationPermission.SharedDrivesChange;
        if ((text.Contains(" group ", System.StringComparison.Ordinal) || text.Contains(" groups ", System.StringComparison.Ordinal)) && (text.Contains(" member ", System.StringComparison.Ordinal) || text.Contains(" members ", System.StringComparison.Ordinal))) return read ? OrganizationPermission.GroupMembershipView : OrganizationPermission.GroupMembershipChange;
        if (text.Contains(" group ", System.StringComparison.Ordinal) || text.Contains(" groups ", System.StringComparison.Ordinal)) return read ? OrganizationPermission.GroupsView : OrganizationPermission.GroupsChange;
        // Any non-read command that mentions user or users maps to UsersSuspend.
        if (text.Contains(" user ", System.StringComparison.Ordinal) || text.Contains(" users ", System.StringComparison.Ordinal)) return read ? OrganizationPermission.UsersView : OrganizationPermission.UsersSuspend;
        // An unrecognized command, or an empty argument list, needs PerformAdminActions whether or
        // not it reads.
        return OrganizationPermission.PerformAdminActions;
    }
}
