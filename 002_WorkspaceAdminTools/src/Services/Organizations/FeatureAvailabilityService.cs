/*
 * Turns an organization, a diagnostic key and a feature name into a FeatureAvailability. Get runs
 * fixed checks in order, and the first one that fails returns a blocked result; only when all pass
 * does it look up the last stored connection test for that organization and key. Area maps a key
 * to a service area by its prefix, and SupportDisplay uses that area to pick the organization's
 * support text. Blocked results always use the warning colours, while usable results take their
 * colours from the test status.
 */
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Connectors.Diagnostics;
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Services.Organizations;

/// <summary>Whether a page may use a feature for the organization, and the banner that says so.</summary>
public sealed record FeatureAvailability(
    bool CanUse,
    bool Verified,
    string Message,
    bool ShowOrganizationDetailsLink,
    string BannerBackground,
    string BannerBorder,
    string BannerForeground);

/// <summary>
/// Decides from the organization's settings and its last connection test (the diagnostic result
/// under the same key, e.g. "directory", "gmail-delegation", "calendar", "reports") whether a
/// feature can be used. A feature whose credential is missing is blocked; one that is configured
/// but untested or failing is usable with a note.
/// </summary>
public sealed class FeatureAvailabilityService
{
    /// <summary>
    /// Banner colour sets for the informational, warning and error looks; each result carries one
    /// whole set.
    /// </summary>
    private const string InfoBackground = "#EFF6FF", InfoBorder = "#B5D3F5", InfoForeground = "#243044";
    private const string WarningBackground = "#FFF3CD", WarningBorder = "#FFE08A", WarningForeground = "#6B4F00";
    private const string ErrorBackground = "#FEF3F2", ErrorBorder = "#FDA29B", ErrorForeground = "#B42318";
    private readonly OrganizationDiagnosticStateStore _diagnostics;

    public FeatureAvailabilityService(OrganizationDiagnosticStateStore? diagnostics = null) =>
        _diagnostics = diagnostics ?? new OrganizationDiagnosticStateStore();

    /// <summary>
    /// requireAdmin only adds a check for Google API connectors; other connector types pass it
    /// without an administrator email.
    /// </summary>
    public FeatureAvailability Get(OrganizationProfile? organization, string diagnosticKey, string featureName, bool requireAdmin = false)
    {
        // With no organization there is nothing to open, so this blocked result hides the details
        // link, unlike the other blocked cases.
        if (organization is null)
            return Blocked($"Select an organization to use {featureName}.", false);
        if (!organization.IsEnabled || organization.DisabledForAll)
            return Blocked($"{organization.DisplayName} is disabled, so {featureName} is unavailable.", true);
        // Matches the exact text "Not supported"; any other support text lets the feature through
        // to the diagnostic step.
        if (SupportDisplay(organization, diagnosticKey) == "Not supported")
            return Blocked($"{featureName} needs a {Area(diagnosticKey)} connection in the settings of {organization.DisplayName}. Open the organization details to add it.", true);
        if (requireAdmin && organization.ConnectorType == ConnectorType.GoogleApi && string.IsNullOrWhiteSpace(organization.GoogleApi.AdministratorEmail))
            return Blocked($"{featureName} needs the Google administrator email of {organization.DisplayName}. Open the organization details to add it.", true);

        // Stored results are grouped by organization id; within them the test is found by its key
        // ignoring case, and the first match is taken.
        var result = _diagnostics.Load().TryGetValue(organization.Id, out var state)
            ? state.Results.FirstOrDefault(item => string.Equals(item.Key, diagnosticKey, StringComparison.OrdinalIgnoreCase))
            : null;
        // Every path from here returns CanUse true, and only Passed also sets Verified. A missing
        // result, a null status or any status other than the three named ones falls to the
        // not-yet-tested banner.
        return result?.Status switch
        {
            ConnectorDiagnosticStatus.Passed => new(true, true, $"{featureName} is connected to {organization.DisplayName}.", false, InfoBackground, InfoBorder, InfoForeground),
            ConnectorDiagnosticStatus.Failed => new(true, false, $"The last connection test of {featureName} for {organization.DisplayName} failed: {result.Message}", true, ErrorBackground, ErrorBorder, ErrorForeground),
            ConnectorDiagnosticStatus.Warning => new(true, false, $"The last connection test of {featureName} for {organization.DisplayName} reported: {result.Message}", true, WarningBackground, WarningBorder, WarningForeground),
            _ => new(true, false, $"{featureName} is configured for {organization.DisplayName} but its connection has not been tested yet.", true, InfoBackground, InfoBorder, InfoForeground)
        };
    }

    private static FeatureAvailability Blocked(string message, bool showDetails) =>
        new(false, false, message, showDetails, WarningBackground, WarningBorder, WarningForeground);

    private static string SupportDisplay(OrganizationProfile organization, string key) => Area(key) switch
    {
        "Gmail" => organization.GmailSupportDisplay,
        "Calendar" => organization.CalendarSupportDisplay,
        "Drive" => organization.DriveSupportDisplay,
        "Reports" => organization.ReportsSupportDisplay,
        _ => organization.DirectorySupportDisplay
    };

    /// <summary>
    /// Matching is by prefix, so "gmail-delegation" maps to Gmail; a key with none of the four
    /// prefixes, such as "directory" or an unknown key, counts as Directory.
    /// </summary>
    private static string Area(string key) =>
        key.StartsWith("gmail", StringComparison.OrdinalIgnoreCase) ? "Gmail"
        : key.StartsWith("calendar", StringComparison.OrdinalIgnoreCase) ? "Calendar"
        : key.StartsWith("drive", StringComparison.OrdinalIgnoreCase) ? "Drive"
        : key.StartsWith("reports", StringComparison.OrdinalIgnoreCase) ? "Reports"
        : "Directory";
}
