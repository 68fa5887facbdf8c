/*
 * Reads and edits the session's Demo Sensitive Users list and policy, held in
 * DemoModeRuntime.Current. Each call is first checked against the role in DemoModeRuntime.Role.
 * Every call needs organization access, and Remove and UpdatePolicy also need the Owner role. Add,
 * Remove and UpdatePolicy then pass DemoModeRuntime.EnsureOperationAvailable. Each successful
 * change is written through Record to the front of the shared History list.
 */
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.Services.Demo;

/// <summary>
/// Demo replacement for the Sensitive Users service. Every member checks the selected Demo role
/// and works only with session-local Demo data.
/// </summary>
public sealed class DemoSensitiveUsersService
{
    public IReadOnlyList<CloudSensitiveUser> GetUsers()
    {
        RequireOrganizationAccess();
        // ToArray returns a snapshot, so later adds or removes do not show up in it.
        return DemoModeRuntime.Current.SensitiveUsers.ToArray();
    }

    public CloudSensitiveUserPolicy GetPolicy()
    {
        RequireOrganizationAccess();
        var policy = DemoModeRuntime.Current.SensitiveUserPolicy;
        // A fresh policy with a copied task list is returned, so a caller's edits stay out of
        // session state until UpdatePolicy is called.
        return new CloudSensitiveUserPolicy
        {
            Enabled = policy.Enabled,
            RestrictedTasks = policy.RestrictedTasks.ToList()
        };
    }

    public bool Add(string email)
    {
        RequireOrganizationAccess();
        DemoModeRuntime.EnsureOperationAvailable(true);

        // A null email becomes empty, which fails the directory lookup below with
        // InvalidOperationException.
        var normalized = (email ?? string.Empty).Trim();
        var state = DemoModeRuntime.Current;
        // The address must match a Demo directory user, ignoring case. The stored entry takes the
        // directory's spelling of Email and DisplayName.
        var user = state.Users.FirstOrDefault(item => string.Equals(item.Email, normalized, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Select a user from the Demo directory.");
        // A duplicate, compared without case, returns false and leaves the list and History
        // unchanged.
        if (state.SensitiveUsers.Any(item => string.Equals(item.Email, normalized, StringComparison.OrdinalIgnoreCase)))
            return false;

        state.SensitiveUsers.Add(new CloudSensitiveUser
        {
            WatId = "USR-DEMO-SENS-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
            Email = user.Email,
            DisplayName = user.DisplayName,
            AddedByEmail = DemoModeRuntime.ActorEmail,
            AddedAt = DateTimeOffset.UtcNow
        });
        Record("Sensitive User added", user.Email, "Sensitive User protection was added successfully.");
        return true;
    }

    public void Remove(string watId)
    {
        RequireOwner("remove Sensitive User protection");
        DemoModeRuntime.EnsureOperationAvailable(true);

        var state = DemoModeRuntime.Current;
        // Ids match ignoring case. An unknown id throws before anything is removed or recorded.
        var user = state.SensitiveUsers.FirstOrDefault(item => string.Equals(item.WatId, watId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("The selected protected user was not found.");
        state.SensitiveUsers.Remove(user);
        Record("Sensitive User removed", user.Email, "Sensitive User protection was removed successfully.");
    }

    public void UpdatePolicy(CloudSensitiveUserPolicy policy)
    {
        RequireOwner("change the organization-wide Sensitive Users restriction policy");
        DemoModeRuntime.EnsureOperationAvailable(true);

        DemoModeRuntime.Current.SensitiveUserPolicy = new CloudSensitiveUserPolicy
        {
            Enabled = policy.Enabled,
            RestrictedTasks = policy.RestrictedTasks.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
        };
        Record("Sensitive Users policy changed", "Organization-wide Sensitive Users policy", policy.Enabled ? $"Protection enabled for {policy.RestrictedTasks.Count:N0} task area(s)." : "Sensitive Users restrictions were disabled successfully.");
    }

    private static void RequireOrganizationAccess()
    {
        DemoIsolationGate.AssertActive();
        // The role policy is rebuilt from the current role on every call, so a role switch takes
        // effect at once.
        if (!DemoRoleNavigationPolicy.For(DemoModeRuntime.Role).HasOrganizationAccess)
            throw new UnauthorizedAccessException("The selected Demo role has no organization Sensitive Users access.");
    }

    private static void RequireOwner(string action)
    {
        RequireOrganizationAccess();
        // This compares the raw role string to "Owner", not the derived organization role, so only
        // the exact label passes, in any case.
        if (!string.Equals(DemoModeRuntime.Role, "Owner", StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException($"Only an organization Owner can {action}. No Demo data was changed.");
    }

    private static void Record(string action, string target, string summary)
    {
        var state = DemoModeRuntime.Current;
        // The history entry shows the catalog display name for the session domain, or the bare
        // domain if no profile matches.
        var organization = DemoOrganizationCatalog.GetProfiles().FirstOrDefault(item => string.Equals(item.Domain, state.Domain, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? state.Domain;
        // Inserting at index 0 keeps History ordered newest first.
        state.History.Insert(0, new AdministrativeHistoryRecord
        {
            EventId = "DEMO-HIST-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
            Timestamp = DateTimeOffset.UtcNow,
            Organization = organization,
            ActorDisplayName = DemoModeRuntime.ActorDisplayName,
            ActorEmail = DemoModeRuntime.ActorEmail,
            Action = action,
            Target = target,
            Summary = summary,
            Connector = "Sensitive Users",
            Success = true,
            ExitCode = 0
        });
    }
}
