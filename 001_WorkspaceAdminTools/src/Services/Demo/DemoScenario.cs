/*
 * Names the demo failure scenarios, lists them in Options, and maps free text onto one of them.
 */
namespace WorkspaceAdminTools.Services.Demo;

public static class DemoScenario
{
    public const string Normal = "Normal operation";

    public const string PermissionDenied = "Permission denied";

    public const string GoogleApiUnavailable = "Google API unavailable";

    public const string RateLimited = "Rate limited";

    public const string PartialBulkFailure = "Partial bulk failure";

    public const string LicenseExpired = "License expired";

    public const string IntegrationDisconnected = "Integration disconnected";

    public const string AuditUnavailable = "Audit service unavailable";

    public static string Normalize(string value)
    {
        // Matches case-insensitively and returns the canonical spelling, so "rate limited" gives
        // "Rate limited". Null, empty or unknown text falls back to Normal.
        return Options.FirstOrDefault(x => x.Equals(value, StringComparison.OrdinalIgnoreCase))
            ?? Normal;
    }

    public static IReadOnlyList<string> Options { get; } =
    [
        Normal,
        PermissionDenied,
        GoogleApiUnavailable,
        RateLimited,
        PartialBulkFailure,
        LicenseExpired,
        IntegrationDisconnected,
        AuditUnavailable
    ];
}
