/*
 * Suspends, unsuspends, deletes and moves users, sending each change to the Google Directory API
 * or to GAM according to the profile's connector type. In demo mode, suspend and move edit the
 * in-memory demo profile and return a simulated result without calling the guard, connectors,
 * cache or history. Outside demo mode, suspend and delete first run the sensitive-user guard,
 * which throws before any change or history record.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>
/// Each operation uses the directory API for Google API profiles and GAM otherwise. It clears the
/// user cache only on success and writes history whether the call succeeded or not.
/// </summary>
public sealed class BulkAdminService
{
    /// <summary>
    /// One API client, GAM runner and history writer per service instance, shared by all its
    /// operations.
    /// </summary>
    private readonly GoogleDirectoryApiClient _api = new();
    private readonly GamCommandRunner _gam = new();
    private readonly AdministrativeHistoryService _history = new();

    public async Task<AdministrativeOperationResult> SetSuspendedAsync(OrganizationProfile o, string user, bool suspended)
    {
        if (Services.Demo.DemoModeRuntime.IsActive)
        {
            Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var profile=Services.Demo.DemoModeRuntime.ForOrganization(o.Domain);
            var demoUser=profile.Users.FirstOrDefault(x=>x.Email.Equals(user,System.StringComparison.OrdinalIgnoreCase));
            // Users are matched by email, ignoring case; an unknown user gives a failed simulated
            // result instead of an exception.
            if(demoUser is null) return DemoResult(false,"User was not found in this Demo organization.");
            demoUser.Suspended=suspended;
            return DemoResult(true,$"{user} was {(suspended?"suspended":"unsuspended")} (simulated).");
        }
        // If this throws, no change is sent and no history row is written, because history is
        // recorded only further down.
        await SensitiveUserProtectionGuard.CreateConfigured()
            .ThrowIfProtectedAsync(o, user, SensitiveUserRestriction.UsersSuspend);
        AdministrativeOperationResult r;
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            // The user is URL-escaped into the path, so an address with '@' or '+' stays one
            // segment; the anonymous object serializes as a body with one suspended property.
            var (document, result) = await _api.SendAsync(o, new HttpMethod("PATCH"), "users/" + Uri.EscapeDataString(user),
                "https://www.googleapis.com/auth/admin.directory.user", new { suspended });
            // Only the operation result is used, so the returned JSON document is disposed right
            // away.
            document?.Dispose();
            r = result;
        }
        else
        {
            // GAM takes on/off words rather than true/false for the suspended flag.
            r = await _gam.RunAsync(o, new[] { "update", "user", user, "suspended", suspended ? "on" : "off" });
        }

        if (r.Success)
        {
            UserAdminService.InvalidateCache(o.Id);
        }

        await _history.RecordAsync(suspended ? "Suspend User" : "Unsuspend User", o, user, null, r);
        return r;
    }

    public async Task<AdministrativeOperationResult> DeleteUserAsync(OrganizationProfile o, string user)
    {
        // Uses the same suspend restriction as SetSuspendedAsync, so a user the guard protects
        // from suspension is also protected from deletion here.
        await SensitiveUserProtectionGuard.CreateConfigured()
            .ThrowIfProtectedAsync(o, user, SensitiveUserRestriction.UsersSuspend);
        AdministrativeOperationResult r;
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            var (document, result) = await _api.SendAsync(o, HttpMethod.Delete, "users/" + Uri.EscapeDataString(user),
                "https://www.googleapis.com/auth/admin.directory.user");
            document?.Dispose();
            r = result;
        }
        else
        {
            r = await _gam.RunAsync(o, new[] { "delete", "user", user });
        }

        if (r.Success)
        {
            UserAdminService.InvalidateCache(o.Id);
        }

        await _history.RecordAsync("Delete User", o, user, "Deleted from Generic ID governance", r);
        return r;
    }

    public async Task<AdministrativeOperationResult> SetOrganizationalUnitAsync(OrganizationProfile o, string user, string organizationalUnitPath)
    {
        // Normalizes the target path: blank or null becomes the root "/", and " Sales/East "
        // becomes "/Sales/East" after trimming and adding the leading slash.
        var path = string.IsNullOrWhiteSpace(organizationalUnitPath) ? "/" : organizationalUnitPath.Trim();
        if (!path.StartsWith('/'))
        {
            path = "/" + path;
        }
        // The demo branch runs after normalization, so the demo profile stores the same path form
        // the real connectors would receive.
        if (Services.Demo.DemoModeRuntime.IsActive)
        {
            Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var profile=Services.Demo.DemoModeRuntime.ForOrganization(o.Domain);
            var demoUser=profile.Users.FirstOrDefault(x=>x.Email.Equals(user,System.StringComparison.OrdinalIgnoreCase));
            if(demoUser is null) return DemoResult(false,"User was not found in this Demo organization.");
            demoUser.OrganizationalUnit=path;
            return DemoResult(true,$"{user} was moved to {path} (simulated).");
        }

        AdministrativeOperationResult r;
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            // The anonymous property name orgUnitPath becomes the JSON field name in the PATCH
            // body.
            var (document, result) = await _api.SendAsync(o, new HttpMethod("PATCH"), "users/" + Uri.EscapeDataString(user),
                "https://www.googleapis.com/auth/admin.directory.user", new { orgUnitPath = path });
            document?.Dispose();
            r = result;
        }
        else
        {
            r = await _gam.RunAsync(o, new[] { "update", "user", user, "org", path });
        }

        if (r.Success)
        {
            UserAdminService.InvalidateCache(o.Id);
        }

        // The normalized path goes into history, so the record shows "/" when the caller passed a
        // blank value.
        await _history.RecordAsync("Move User Organizational Unit", o, user, "Organizational unit: " + path, r);
        return r;
    }

    /// <summary>
    /// On success the code is 0, the message fills the third field and the fourth is empty; on
    /// failure the code is 1 and the message moves to the fourth field.
    /// </summary>
    static AdministrativeOperationResult DemoResult(bool success,string message)=>new(success,success?0:1,success?message:"",success?"":message,"Simulated Demo operation","Demo simulation");
}
