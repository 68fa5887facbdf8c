/*
 * Changes one user's suspension state or organizational unit in an organization. When demo mode is
 * active, it edits the in-memory demo user found by case-insensitive email and returns a simulated
 * result. Otherwise it sends a Directory API PATCH if the organization uses the Google API
 * connector, or runs a GAM command if not. Each non-demo call is recorded in administrative
 * history with its result, whether it succeeded or failed.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

public sealed class BulkAdminService
{
    private readonly GoogleDirectoryApiClient _api=new();
    private readonly GamCommandRunner _gam=new();
    private readonly AdministrativeHistoryService _history=new();

    public async Task<AdministrativeOperationResult> SetSuspendedAsync(OrganizationProfile o,string user,bool suspended)
    {
        // Demo mode returns before the protection guard and history recording, so simulated
        // changes are neither checked nor logged.
        if (Services.Demo.DemoModeRuntime.IsActive)
        {
            Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var profile=Services.Demo.DemoModeRuntime.ForOrganization(o.Domain);
            var demoUser=profile.Users.FirstOrDefault(x=>x.Email.Equals(user,System.StringComparison.OrdinalIgnoreCase));
            if(demoUser is null) return DemoResult(false,"User was not found in this Demo organization.");
            demoUser.Suspended=suspended;
            return DemoResult(true,$"{user} was {(suspended?"suspended":"unsuspended")} (simulated).");
        }
        // Runs before either connector is used, so a protected user stops the operation with an
        // exception before any write is sent.
        await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(o,user,SensitiveUserRestriction.UsersSuspend,default);
        AdministrativeOperationResult r;
        if(o.ConnectorType==ConnectorType.GoogleApi)
        {
            // The anonymous object becomes a body of the form {"suspended": true}, so only that
            // field is patched.
            var response=await _api.SendAsync(o,new HttpMethod("PATCH"),$"users/{System.Uri.EscapeDataString(user)}","https://www.googleapis.com/auth/admin.directory.user",new{suspended});
            // Only the operation result is kept, so the HTTP response is disposed right away.
            response.Item1?.Dispose();
            r=response.Item2;
        }
        else r=await _gam.RunAsync(o,new[]{"update","user",user,"suspended",suspended?"on":"off"});
        await _history.RecordAsync(suspended ? "Suspend User" : "Unsuspend User", o, user, null, r);
        return r;
    }

    public async Task<AdministrativeOperationResult> SetOrganizationalUnitAsync(OrganizationProfile o, string user, string organizationalUnitPath)
    {
        // Blank or null input becomes the root "/". For example, " Sales/East " is trimmed to
        // "Sales/East", and the next line turns it into "/Sales/East".
        var path = string.IsNullOrWhiteSpace(organizationalUnitPath) ? "/" : organizationalUnitPath.Trim();
        if (!path.StartsWith('/')) path = "/" + path;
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
        if (o.ConnectorType==ConnectorType.GoogleApi)
        {
            var response = await _api.SendAsync(o, new HttpMethod("PATCH"), $"users/{System.Uri.EscapeDataString(user)}", "https://www.googleapis.com/auth/admin.directory.user",new{orgUnitPath=path});
            response.Item1?.Dispose();
            r = response.Item2;
        }
        else r = await _gam.RunAsync(o, new[] { "update", "user", user, "org", path });
        await _history.RecordAsync("Move User Organizational Unit", o, user, $"Organizational unit: {path}", r);
        return r;
    }

    /// <summary>
    /// Success gives 0 as the second argument and puts the message third. Failure gives 1 and puts
    /// the message fourth, leaving the other text empty.
    /// </summary>
    static AdministrativeOperationResult DemoResult(bool success,string message)=>new(success,success?0:1,success?message:"",success?"":message,"Simulated Demo operation","Demo simulation");
}
