/*
 * Holds one process-wide callback that decides whether Directory Sync is available. Validate
 * returns null when access is allowed and a user-facing denial message otherwise, so callers treat
 * any non-null string as a refusal.
 */
namespace WorkspaceAdminTools.Services.Authorization;

public static class DirectorySyncRuntimeGate
{
    private static Func<bool>? _resolver;

    public static void Configure(Func<bool> resolver)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    public static void Clear()
    {
        _resolver = null;
    }

    public static string? Validate()
    {
        // Before Configure, or after Clear, access is refused rather than assumed.
        if (_resolver == null)
        {
            return "Directory Sync entitlement has not been initialized.";
        }

        if (!_resolver())
        {
            return "Directory Sync is not available for your current access. Confirm at least one configured organization has the Directory Sync add-on and that your account has Directory Sync permission for that organization.";
        }

        return null;
    }
}
