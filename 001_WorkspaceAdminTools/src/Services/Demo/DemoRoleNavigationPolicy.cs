/*
 * Maps a Demo role label to a fixed set of navigation flags and a start route, using only
 * case-insensitive tests on the trimmed label. A null, empty or blank label counts as Owner.
 */
namespace WorkspaceAdminTools.Services.Demo;

internal sealed record DemoRoleNavigationPolicy(
    string Selection,
    string OrganizationRole,
    bool IsAuditor,
    bool IsLicenseAdmin,
    bool HasOrganizationAccess,
    bool ShowOperationalNavigation,
    bool ShowAuditorNavigation,
    bool ShowOrganizationSelector,
    bool ShowDirectLicense,
    bool ShowFullLicensing,
    string DefaultRoute)
{
    public bool ShowSensitiveUsers => HasOrganizationAccess;

    public static DemoRoleNavigationPolicy For(string? selection)
    {
        var normalized = string.IsNullOrWhiteSpace(selection) ? "Owner" : selection.Trim();
        var owner = normalized.Equals("Owner", StringComparison.OrdinalIgnoreCase);
        var labelledAuditor = normalized.StartsWith("Auditor", StringComparison.OrdinalIgnoreCase);
        var administrator = normalized.StartsWith("Administrator", StringComparison.OrdinalIgnoreCase);
        // Any label containing "License" turns on IsLicenseAdmin and full licensing, whatever its
        // prefix.
        var licenseRole = normalized.Contains("License", StringComparison.OrdinalIgnoreCase);
        var directLicenseAdmin = normalized.Equals("License Admin", StringComparison.OrdinalIgnoreCase);
        // Only the exact label "License Admin" loses organization access. For it, both navigation
        // flags, the organization selector and ShowSensitiveUsers are false, and DefaultRoute is
        // "License".
        var organizationAccess = !directLicenseAdmin;
        // Labels matching none of the three names, such as "License Admin", fall back to the
        // Auditor organization role.
        var organizationRole = labelledAuditor ? "Auditor" : administrator ? "Administrator" : owner ? "Owner" : "Auditor";

        return new DemoRoleNavigationPolicy(
            normalized,
            organizationRole,
            labelledAuditor,
            licenseRole,
            organizationAccess,
            organizationAccess && !labelledAuditor,
            organizationAccess && labelledAuditor,
            organizationAccess,
            ShowDirectLicense: false,
            ShowFullLicensing: licenseRole,
            DefaultRoute: directLicenseAdmin ? "License" : "Home");
    }
}
