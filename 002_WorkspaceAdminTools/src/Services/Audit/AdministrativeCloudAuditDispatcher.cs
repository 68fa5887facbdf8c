/*
 * Turns a completed administrative action into a cloud audit record, skipping actions whose names
 * start with a read prefix. RecordIfMutationAsync picks a category, derives a target kind from it,
 * replaces the raw target with an opaque id from WatIdentityMapService.Current, and passes the
 * cleaned action, category, id and short details to the injected writer. Any exception,
 * cancellation included, is swallowed so the caller's local result stands.
 */
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.Services.Audit;

/// <summary>
/// Dispatches only classified administrative mutations after their local result
/// has completed. Cloud delivery must not make the local operation fail or delay
/// its user-facing notification.
/// </summary>
public sealed class AdministrativeCloudAuditDispatcher
{
    private IAdministrativeCloudAuditWriter _writer;

    public AdministrativeCloudAuditDispatcher(IAdministrativeCloudAuditWriter writer)
    {
        _writer = writer;
    }

    public async Task RecordIfMutationAsync(
        string eventId,
        DateTimeOffset occurredUtc,
        string action,
        OrganizationProfile organization,
        string target,
        string secondaryTarget,
        AdministrativeOperationResult result,
        CancellationToken cancellationToken = default)
    {
        // Blank, null and read actions stop here, which also keeps CategoryFor and Contains from
        // ever seeing a null action.
        if (!IsMutation(action))
            return;

        try
        {
            var category = CategoryFor(action);
            // A blank target is sent as an empty string and creates no mapping; otherwise the
            // writer only ever gets the opaque id.
            var opaqueTarget = string.IsNullOrWhiteSpace(target)
                ? ""
                : await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, TargetKind(action, category), target, target, cancellationToken);

            // Action is stripped of control characters and cut to 120 characters; result collapses
            // to "Success" or "Failed".
            await _writer.RecordAsync(
                eventId,
                occurredUtc,
                organization,
                Clean(action, 120),
                category,
                opaqueTarget,
                BuildCloudSafeDetails(organization, result),
                result.Success ? "Success" : "Failed",
                cancellationToken);
        }
        catch
        {
            // Preserve the completed local administrative operation and its
            // notification path.
        }
    }

    /// <summary>
    /// Compared after trimming leading whitespace, ignoring case. Prefixes keep their trailing
    /// space, so "View Users" is a read but "Viewer Update" is a mutation, while "Run Reports"
    /// matches "Run Report".
    /// </summary>
    public static bool IsMutation(string action)
        => !string.IsNullOrWhiteSpace(action) &&
           !ReadPrefixes.Any(prefix =>
               action.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    private static readonly string[] ReadPrefixes =
    {
        "View ", "List ", "Search ", "Load ", "Refresh ", "Get ", "Run Report", "Test "
    };

    /// <summary>
    /// First match wins, so check order settles overlaps: "Sync Calendar Events" gives "Calendar",
    /// and "Add Group Member" gives "Groups", not "Organization".
    /// </summary>
    public static string CategoryFor(string action)
    {
        if (Contains(action, "Gmail") || Contains(action, "Vacation") || Contains(action, "Auto Reply")) return "Gmail";
        if (Contains(action, "Calendar")) return "Calendar";
        if (Contains(action, "Drive")) return "Drive";
        if (Contains(action, "Group")) return "Groups";
        if (Contains(action, "Contact") || Contains(action, "Sync")) return "Shared Contacts";
        if (Contains(action, "Organization") || Contains(action, "Member") || Contains(action, "Invitation")) return "Organization";
        if (Contains(action, "User") || Contains(action, "Alias") || Contains(action, "Password")) return "Directory";
        return "Administration";
    }

    /// <summary>
    /// Reads only the connector name (at most 80 characters), the success flag and, on failure,
    /// ExitCode. A failure with code 2 adds a third line, "Exit/status code: 2".
    /// </summary>
    public static string BuildCloudSafeDetails(
        OrganizationProfile organization,
        AdministrativeOperationResult result)
    {
        var details = $"Connector: {Clean(organization.ConnectorDisplayName, 80)}\n" +
                      $"Summary: {(result.Success ? "Operation completed successfully." : "Operation was rejected or failed.")}";
        if (!result.Success)
            details += $"\nExit/status code: {result.ExitCode}";

        return details;
    }

    /// <summary>
    /// Drive splits into SharedDrive or DriveFile, and Calendar into Resource or Calendar, by
    /// further action text. Directory and Gmail map to User, Groups to Group, and anything else to
    /// Object, so "Rename Shared Drive" gives SharedDrive.
    /// </summary>
    private static string TargetKind(string action, string category)
        => string.Equals(category, "Drive", StringComparison.OrdinalIgnoreCase)
            ? (Contains(action, "Shared Drive") ? "SharedDrive" : "DriveFile")
            : string.Equals(category, "Groups", StringComparison.OrdinalIgnoreCase)
                ? "Group"
                : string.Equals(category, "Calendar", StringComparison.OrdinalIgnoreCase)
                    ? (Contains(action, "Resource") ? "Resource" : "Calendar")
                    : string.Equals(category, "Directory", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(category, "Gmail", StringComparison.OrdinalIgnoreCase)
                        ? "User" : "Object";

    private static bool IsSensitiveSecondary(string action)
        => Contains(action, "Password") || Contains(action, "Signature") ||
           Contains(action, "Vacation") || Contains(action, "Auto Reply") ||
           Contains(action, "Filter");

    private static bool Contains(string value, string part)
        => value.Contains(part, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes control characters without replacing them, then trims and truncates by UTF-16
    /// length; null becomes empty, and "Reset\tPassword\n" becomes "ResetPassword".
    /// </summary>
    private static string Clean(string value, int maximumLength)
    {
        var cleaned = new string((value ?? string.Empty).Where(character => !char.IsControl(character) || character is ' ').ToArray()).Trim();
        return cleaned.Length <= maximumLength ? cleaned : cleaned[..maximumLength];
    }
}
