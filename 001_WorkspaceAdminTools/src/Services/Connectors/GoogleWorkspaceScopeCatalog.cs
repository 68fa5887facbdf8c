/*
 * Catalogs the OAuth scopes used for Google Workspace access, grouped by feature: Directory,
 * Gmail, Calendar, Drive and Reports. It works out which scopes belong on the primary service
 * account and which belong on feature-specific override accounts. A feature counts as overridden
 * when its service-account path in GoogleApiConnectorSettings is non-blank. Overridden scope
 * groups are left out of the primary list and listed under the override instead, so each group
 * appears in exactly one place. The remaining methods turn these lists into comma-separated or
 * descriptive text.
 */
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Services.Connectors;

public static class GoogleWorkspaceScopeCatalog
{
    public const string CalendarAclScope = "https://www.googleapis.com/auth/calendar.acls";
    public const string DirectoryUserScope = "https://www.googleapis.com/auth/admin.directory.user";
    public const string DirectoryGroupScope = "https://www.googleapis.com/auth/admin.directory.group";
    public const string DirectoryGroupMemberScope = "https://www.googleapis.com/auth/admin.directory.group.member";
    public const string DirectoryResourceCalendarScope = "https://www.googleapis.com/auth/admin.directory.resource.calendar";
    public const string GroupsSettingsScope = "https://www.googleapis.com/auth/apps.groups.settings";
    public const string GmailSettingsBasicScope = "https://www.googleapis.com/auth/gmail.settings.basic";
    public const string GmailSettingsSharingScope = "https://www.googleapis.com/auth/gmail.settings.sharing";

    public const string CalendarScope = "https://www.googleapis.com/auth/calendar";
    public const string DriveScope = "https://www.googleapis.com/auth/drive";
    public const string ReportsUsageReadonlyScope = "https://www.googleapis.com/auth/admin.reports.usage.readonly";
    public const string DirectoryDomainReadonlyScope = "https://www.googleapis.com/auth/admin.directory.domain.readonly";
    public const string DirectoryUserReadonlyScope = "https://www.googleapis.com/auth/admin.directory.user.readonly";
    public const string ContactsScope = "https://www.googleapis.com/auth/contacts";

    /// <summary>
    /// The Groups Settings scope sits in the Directory group, which matches the Groups Settings
    /// client resolving the "directory" service account.
    /// </summary>
    private static readonly string[] DirectoryScopes =
    [
        DirectoryUserScope,
        DirectoryGroupScope,
        DirectoryGroupMemberScope,
        DirectoryResourceCalendarScope,
        GroupsSettingsScope,
        DirectoryDomainReadonlyScope,
        DirectoryUserReadonlyScope,
        ContactsScope
    ];

    /// <summary>
    /// The send, readonly, insert and labels scopes appear here only as literals, not as named
    /// constants.
    /// </summary>
    private static readonly string[] GmailScopes =
    [
        GmailSettingsBasicScope,
        GmailSettingsSharingScope,
        "https://www.googleapis.com/auth/gmail.send",
        "https://www.googleapis.com/auth/gmail.readonly",
        "https://www.googleapis.com/auth/gmail.insert",
        "https://www.googleapis.com/auth/gmail.labels"
    ];

    private static readonly string[] CalendarScopes =
    [
        CalendarScope,
        CalendarAclScope
    ];

    private static readonly string[] DriveScopes =
    [
        DriveScope
    ];

    private static readonly string[] ReportsScopes =
    [
        ReportsUsageReadonlyScope
    ];

    /// <summary>
    /// A new deduplicated array is built on every access. Order is Directory, then Gmail, Calendar,
    /// Drive and Reports, and the first occurrence of any repeated scope is kept.
    /// </summary>
    public static IReadOnlyList<string> All => DirectoryScopes
        .Concat(GmailScopes)
        .Concat(CalendarScopes)
        .Concat(DriveScopes)
        .Concat(ReportsScopes)
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    public static string AllCommaSeparated => string.Join(",", All);

    /// <summary>
    /// Only features without an override path contribute scopes. Example: if only
    /// GmailServiceAccountPath is set, the result holds the Directory, Calendar, Drive and Reports
    /// scopes but none of the six Gmail scopes. If every path is set, the result is empty.
    /// </summary>
    public static IReadOnlyList<string> GetPrimaryScopes(GoogleApiConnectorSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var scopes = new List<string>();
        if (string.IsNullOrWhiteSpace(settings.DirectoryServiceAccountPath)) scopes.AddRange(DirectoryScopes);
        if (string.IsNullOrWhiteSpace(settings.GmailServiceAccountPath)) scopes.AddRange(GmailScopes);
        if (string.IsNullOrWhiteSpace(settings.CalendarServiceAccountPath)) scopes.AddRange(CalendarScopes);
        if (string.IsNullOrWhiteSpace(settings.DriveServiceAccountPath)) scopes.AddRange(DriveScopes);
        if (string.IsNullOrWhiteSpace(settings.ReportsServiceAccountPath)) scopes.AddRange(ReportsScopes);
        return scopes.Distinct(StringComparer.Ordinal).ToArray();
    }

    public static string GetPrimaryScopesCommaSeparated(GoogleApiConnectorSettings settings) =>
        string.Join(",", GetPrimaryScopes(settings));

    /// <summary>
    /// Matching ignores surrounding whitespace and letter case, so " Gmail " returns the Gmail
    /// group. An unrecognized name returns an empty list rather than failing.
    /// </summary>
    public static IReadOnlyList<string> GetFeatureOverrideScopes(string feature) =>
        feature.Trim().ToLowerInvariant() switch
        {
            "directory" => DirectoryScopes,
            "gmail" => GmailScopes,
            "calendar" => CalendarScopes,
            "drive" => DriveScopes,
            "reports" => ReportsScopes,
            _ => Array.Empty<string>()
        };

    /// <summary>
    /// Override names are listed in the fixed feature order Directory, Gmail, Calendar, Drive,
    /// Reports, whatever order they were configured in.
    /// </summary>
    public static string GetConfiguredOverrideSummary(GoogleApiConnectorSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var overrides = new List<string>();
        AddOverride(overrides, "Directory", settings.DirectoryServiceAccountPath);
        AddOverride(overrides, "Gmail", settings.GmailServiceAccountPath);
        AddOverride(overrides, "Calendar", settings.CalendarServiceAccountPath);
        AddOverride(overrides, "Drive", settings.DriveServiceAccountPath);
        AddOverride(overrides, "Reports", settings.ReportsServiceAccountPath);
        return overrides.Count == 0
            ? "No feature-specific service-account overrides are configured. The primary Client ID requires the full scope list below."
            : "Configured overrides: " + string.Join(", ", overrides) +
              ". Their scopes are intentionally excluded from the primary Client ID and must be authorized on each override service account's own numeric Client ID.";
    }

    /// <summary>
    /// Each overridden feature produces one "Name: scope,scope" entry, with entries separated by a
    /// blank line. The text "None" is returned when no paths are set.
    /// </summary>
    public static string GetConfiguredOverrideScopesText(GoogleApiConnectorSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var lines = new List<string>();
        AddOverrideScopes(lines, "Directory", settings.DirectoryServiceAccountPath, DirectoryScopes);
        AddOverrideScopes(lines, "Gmail", settings.GmailServiceAccountPath, GmailScopes);
        AddOverrideScopes(lines, "Calendar", settings.CalendarServiceAccountPath, CalendarScopes);
        AddOverrideScopes(lines, "Drive", settings.DriveServiceAccountPath, DriveScopes);
        AddOverrideScopes(lines, "Reports", settings.ReportsServiceAccountPath, ReportsScopes);
        return lines.Count == 0 ? "None" : string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    /// <summary>
    /// A whitespace-only path counts as not configured, which is the same test GetPrimaryScopes
    /// uses, so the two always agree on which features are overridden.
    /// </summary>
    private static void AddOverride(ICollection<string> overrides, string name, string path)
    {
        if (!string.IsNullOrWhiteSpace(path)) overrides.Add(name);
    }

    private static void AddOverrideScopes(
        ICollection<string> lines,
        string name,
        string path,
        IEnumerable<string> scopes)
    {
        if (!string.IsNullOrWhiteSpace(path))
            lines.Add(name + ": " + string.Join(",", scopes));
    }
}
