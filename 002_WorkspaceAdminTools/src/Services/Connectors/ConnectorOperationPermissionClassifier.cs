/*
 * Works out which OrganizationPermission a connector request needs, either from an HTTP method and
 * a relative API path for a Google service, or from a GAM argument list. Each method first decides
 * whether the request is a read, then tests path or command patterns in a fixed order where the
 * first match wins, so more specific patterns have to come before broader ones. Reads map to a
 * view permission and writes to a change permission. Requests that match no pattern fall back to a
 * default, which in most methods is a view permission for reads and PerformAdminActions for
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using WorkspaceAdminTools.Services.Authorization;

namespace WorkspaceAdminTools.Services.Connectors;

/// <summary>Maps each connector operation to an action-specific permission.</summary>
/// <remarks>Update this classifier when a new service endpoint or administrative command is added.</remarks>
internal static class ConnectorOperationPermissionClassifier
{
    /// <summary>
    /// Only GET and HEAD count as reads; POST, PUT, PATCH, DELETE and any other method are treated
    /// as writes.
    /// </summary>
    private static bool Read(HttpMethod method) => method == HttpMethod.Get || method == HttpMethod.Head;

    public static OrganizationPermission Directory(HttpMethod method, string path)
    {
        // Leading slashes are trimmed, so "/users/x" and "users/x" classify alike.
        string normalized = path.TrimStart('/');
        bool read = Read(method);
        // Every write under a "users" prefix needs UsersSuspend, whatever the write does.
        // StartsWith also matches any longer first segment that begins with "users".
        if (normalized.StartsWith("users", StringComparison.OrdinalIgnoreCase))
            return read ? OrganizationPermission.UsersView : OrganizationPermission.UsersSuspend;
        if (normalized.StartsWith("groups", StringComparison.OrdinalIgnoreCase))
        {
            // Membership is checked inside the groups branch, so POST "groups/abc/members" needs
            // GroupMembershipChange while GET "groups/abc" needs GroupsView.
            if (normalized.Contains("/members", StringComparison.OrdinalIgnoreCase))
                return read ? OrganizationPermission.GroupMembershipView : OrganizationPermission.GroupMembershipChange;
            return read ? OrganizationPermission.GroupsView : OrganizationPermission.GroupsChange;
        }
        // Tested anywhere in the path but only after the users and groups prefixes, so a path
        // starting with "users" never reaches it; "customer/c1/resources/calendars" with a write
        // needs CalendarResourcesChange.
        if (normalized.Contains("resources/calendars", StringComparison.OrdinalIgnoreCase))
            return read ? OrganizationPermission.CalendarResourcesView : OrganizationPermission.CalendarResourcesChange;
        return read ? OrganizationPermission.UsersView : OrganizationPermission.PerformAdminActions;
    }

    public static OrganizationPermission Gmail(HttpMethod method, string path)
    {
        string normalized = path.TrimStart('/');
        bool read = Read(method);
        // Only the first matching setting decides, in the order delegates, vacation, forwarding
        // addresses, sendAs entry, sendAs, filters, then POP or IMAP.
        if (normalized.Contains("/settings/delegates", StringComparison.OrdinalIgnoreCase))
            return read ? OrganizationPermission.GmailDelegationView : OrganizationPermission.GmailDelegationChange;
        if (normalized.Contains("/settings/vacation", StringComparison.OrdinalIgnoreCase))
            return read ? OrganizationPermission.GmailVacationView : OrganizationPermission.GmailVacationChange;
        if (normalized.Contains("/settings/forwardingAddresses", StringComparison.OrdinalIgnoreCase))
            return read ? OrganizationPermission.GmailForwardingView : OrganizationPermission.GmailForwardingChange;
        if (normalized.Contains("/settings/sendAs/", StringComparison.OrdinalIgnoreCase))
            return read ? OrganizationPermission.GmailSignatureView : OrganizationPermission.GmailSignatureChange;
        if (normalized.Contains("/settings/sendAs", StringComparison.OrdinalIgnoreCase))
            return read ? OrganizationPermission.GmailSendAsView : OrganizationPermission.GmailSendAsChange;
        if (normalized.Contains("/settings/filters", StringComparison.OrdinalIgnoreCase))
            return read ? OrganizationPermission.GmailFiltersView : OrganizationPermission.GmailFiltersChange;
        // POP and IMAP settings share one permission pair.
        if (normalized.Contains("/settings/pop", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("/settings/imap", StringComparison.OrdinalIgnoreCase))
            return read ? OrganizationPermission.GmailProtocolsView : OrganizationPermission.GmailProtocolsChange;
        // Unmatched Gmail reads need GmailDelegationView; unmatched writes need
        // PerformAdminActions.
        return read ? OrganizationPermission.GmailDelegationView : OrganizationPermission.PerformAdminActions;
    }

    public static OrganizationPermission Calendar(HttpMethod method, string path)
    {
        string normalized = path.TrimStart('/');
        bool read = Read(method);
        // ACL paths are tested before events, so a path holding both needs the calendar
        // permissions pair.
        if (normalized.Contains("/acl", StringComparison.OrdinalIgnoreCase))
            return read ? OrganizationPermission.CalendarPermissionsView : OrganizationPermission.CalendarPermissionsChange;
        // Any write to an events path, POST or PATCH as well as DELETE, needs
        // CalendarEventsDelete.
        if (normalized.Contains("/events", StringComparison.OrdinalIgnoreCase))
            return read ? OrganizationPermission.CalendarEventsView : OrganizationPermission.CalendarEventsDelete;
        // Calendar paths matching neither rule need CalendarView to read and PerformAdminActions
        // to write.
        return read ? OrganizationPermission.CalendarView : OrganizationPermission.PerformAdminActions;
    }

    public static OrganizationPermission Drive(HttpMethod method, string path)
    {
        string normalized = path.TrimStart('/');
        bool read = Read(method);
        // A permissions path counts only under a "files/" prefix, so DELETE
        // "files/abc/permissions/p1" needs DrivePermissionsChange while a "/permissions" path
        // outside files falls through.
        if (normalized.StartsWith("files/", StringComparison.OrdinalIgnoreCase) && normalized.Contains("/permissions", StringComparison.OrdinalIgnoreCase))
            return read ? OrganizationPermission.DrivePermissionsView : OrganizationPermission.DrivePermissionsChange;
        if (normalized.StartsWith("files", StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.DriveFilesView : OrganizationPermission.DriveFilesChange;
        if (normalized.StartsWith("drives", StringComparison.OrdinalIgnoreCase)) return read ? OrganizationPermission.SharedDrivesView : OrganizationPermission.SharedDrivesChange;
        // Unmatched Drive paths fall back to file permissions rather than PerformAdminActions; GET
        // "about", for example, needs DriveFilesView.
        return read ? OrganizationPermission.DriveFilesView : OrganizationPermission.DriveFilesChange;
    }

    /// <summary>
    /// The path is ignored; only the method decides.
    /// </summary>
    public static OrganizationPermission GroupSettings(HttpMethod method, string path) => Read(method) ? OrganizationPermission.GroupSettingsView : OrganizationPermission.GroupSettingsChange;

    /// <summary>
    /// The path is ignored: any GET or HEAD needs UsersView and every other method needs
    /// PerformAdminActions.
    /// </summary>
    public static OrganizationPermission GoogleApi(HttpMethod method, string path) => Read(method) ? OrganizationPermission.UsersView : OrganizationPermission.PerformAdminActions;

    public static OrganizationPermission Gam(IReadOnlyList<string> args)
    {
        // The arguments are lowercased and padded with a space at each end, so whole-word tests
        // such as " user " also match the first and last arguments.
        string command = " " + string.Join(" ", args).ToLowerInvariant() + " ";
        // A command is a read if its verb is print, show or info: the first argument, or the third
        // after a "user <email>" or "calendar <id>" selector. The same word as a value is no read.
        string verb = args.Count > 2 && args[0].ToLowerInvariant() is "user" or "users" or "calendar" ? args[2] : args.Count > 0 ? args[0] : string.Empty;
        // When there are no arguments the verb is empty, and when a "user" selector has two or
        // fewer arguments the verb is "user"; neither counts as a read.
        bool view = verb.ToLowerInvariant() is "print" or "show" or "info";
        if (command.Contains(" delegate ", StringComparison.Ordinal)) return view ? OrganizationPermission.GmailDelegationView : OrganizationPermission.GmailDelegationChange;
        if (command.Contains(" vacation ", StringComparison.Ordinal)) return view ? OrganizationPermission.GmailVacationView : OrganizationPermission.GmailVacationChange;
        if (command.Contains(" forward", StringComparison.Ordinal)) return view ? OrganizationPermission.GmailForwardingView : OrganizationPermission.GmailForwardingChange;
        if (command.Contains(" sendas ", StringComparison.Ordinal)) return view ? OrganizationPermission.GmailSendAsView : OrganizationPermission.GmailSendAsChange;
        if (command.Contains(" signature ", StringComparison.Ordinal)) return view ? OrganizationPermission.GmailSignatureView : OrganizationPermission.GmailSignatureChange;
        if (command.Contains(" filter", StringComparison.Ordinal)) return view ? OrganizationPermission.GmailFiltersView : OrganizationPermission.GmailFiltersChange;
        if (command.Contains(" imap ", StringComparison.Ordinal) || command.Contains(" pop ", StringComparison.Ordinal)) return view ? OrganizationPermission.GmailProtocolsView : OrganizationPermission.GmailProtocolsChange;
        if (command.Contains(" resource ", StringComparison.Ordinal) || command.Contains(" resources ", StringComparison.Ordinal)) return view ? OrganizationPermission.CalendarResourcesView : OrganizationPermission.CalendarResourcesChange;
        if (command.Contains(" drivefileacl ", StringComparison.Ordinal)) return view ? OrganizationPermission.DrivePermissionsView : OrganizationPermission.DrivePermissionsChange;
        if (command.Contains(" drivefile ", StringComparison.Ordinal)) return view ? OrganizationPermission.DriveFilesView : OrganizationPermission.DriveFilesChange;
        if (command.Contains(" teamdrive ", StringComparison.Ordinal) || command.Contains(" shareddrive ", StringComparison.Ordinal)) return view ? OrganizationPermission.SharedDrivesView : OrganizationPermission.SharedDrivesChange;
        // Group membership is tested before plain groups, so
        // ["update","group","g@x","add","member","u@x"] needs GroupMembershipChange rather than
        // GroupsChange.
        if ((command.Contains(" group ", StringComparison.Ordinal) || command.Contains(" groups ", StringComparison.Ordinal)) && (command.Contains(" member ", StringComparison.Ordinal) || command.Contains(" members ", StringComparison.Ordinal))) return view ? OrganizationPermission.GroupMembershipView : OrganizationPermission.GroupMembershipChange;
        if (command.Contains(" group ", StringComparison.Ordinal) || command.Contains(" groups ", StringComparison.Ordinal)) return view ? OrganizationPermission.GroupsView : OrganizationPermission.GroupsChange;
        if (command.Contains(" user ", StringComparison.Ordinal) || command.Contains(" users ", StringComparison.Ordinal)) return view ? OrganizationPermission.UsersView : OrganizationPermission.UsersSuspend;
        // A command with no known keyword needs PerformAdminActions whether it is a read or a
        // write.
        return OrganizationPermission.PerformAdminActions;
    }
}
