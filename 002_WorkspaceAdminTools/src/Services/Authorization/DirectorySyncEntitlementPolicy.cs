/*
 * Decides whether an organization entitlement currently grants Directory Sync. IsBaseUsable checks
 * the entitlement on its own. IsUsable requires that and also at least one add-on that is usable,
 * inside its own time window, and matches the product by code or by normalized name.
 */
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.Services.Authorization;

public static class DirectorySyncEntitlementPolicy
{
    public const string ProductCode = "DIRECTORYSYNC";
    public const string ProductName = "Directory Sync";

    public static bool IsUsable(CloudOrganizationEntitlement? entitlement)
    {
        if (!IsBaseUsable(entitlement))
        {
            return false;
        }

        var now = DateTime.UtcNow;
        return entitlement!.AddOns.Any(addOn =>
            addOn.IsUsable
            && (!addOn.StartsUtc.HasValue || addOn.StartsUtc.Value.ToUniversalTime() <= now)
            && (!addOn.ExpiresUtc.HasValue || addOn.ExpiresUtc.Value.ToUniversalTime() > now)
            && (string.Equals(addOn.ProductCode, ProductCode, StringComparison.OrdinalIgnoreCase)
                || Normalize(addOn.ProductName).StartsWith(ProductCode, StringComparison.Ordinal)));
    }

    public static bool IsBaseUsable(CloudOrganizationEntitlement? entitlement)
    {
        // A null entitlement or a false IsUsable fails here. A missing start or expiry leaves that
        // side of the window open; start is inclusive and expiry is exclusive. ToUniversalTime
        // treats a value of unspecified kind as local time.
        if (entitlement?.IsUsable != true) return false;
        var now = DateTime.UtcNow;
        return (!entitlement.StartsUtc.HasValue || entitlement.StartsUtc.Value.ToUniversalTime() <= now)
            && (!entitlement.ExpiresUtc.HasValue || entitlement.ExpiresUtc.Value.ToUniversalTime() > now);
    }

    /// <summary>
    /// Keeps only letters and digits, uppercased, so "Directory-Sync Plus" becomes
    /// "DIRECTORYSYNCPLUS" and passes the prefix test.
    /// </summary>
    private static string Normalize(string? value)
        => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
