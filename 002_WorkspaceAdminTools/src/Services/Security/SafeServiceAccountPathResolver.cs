/*
 * Gates a configured service-account JSON path before use. The path must be non-blank and must
 * pass ServiceAccountFileSecurityService checks for the managed or unmanaged case. The file must
 * also be a valid service account with restricted permissions, otherwise the check result's
 * message is thrown.
 */
using System.Text.Json;

namespace WorkspaceAdminTools.Services.Security;

public static class SafeServiceAccountPathResolver
{
    public static bool IsSafeForUse(ServiceAccountFileSecurityResult result) =>
        result.IsValidServiceAccount && result.PermissionsAreRestricted;

    /// <summary>Validates a configured backend path before providers read, copy, or expose it to Google auth.</summary>
    public static string RequireSafe(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("No service-account JSON is configured.");
        var managed = ManagedGoogleCredentialStore.IsManagedCredentialPath(path);
        var result = ServiceAccountFileSecurityService.EnsureSafeForUse(path, managed);
        if (!IsSafeForUse(result)) throw new InvalidOperationException(result.Message);
        // Migration of an unprotected managed file happens only after validation passes, and the
        // path is returned unchanged.
        if (managed && !ManagedGoogleCredentialStore.IsProtected(path))
            ManagedGoogleCredentialStore.MigrateManagedFile(path);
        return path;
    }
}
