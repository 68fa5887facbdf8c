/*
 * Acknowledges audit-comment notifications and lists their history. When demo mode is active,
 * these calls work on in-memory demo state; otherwise they call organization-scoped HTTP
 * endpoints. Demo state for an organization is found by matching its id to a catalog profile's
 * domain. The private helpers use that state plus fixed sample values to build sessions, members,
 * permission configurations, licenses, entitlements and notification templates. Effective
 * permissions are always built in one order: role baseline, then stored or seeded per-user
 * overrides, then organization-wide disabled tasks. Dates come from the current UTC clock on each
 * call, so demo records shift between calls.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using WorkspaceAdminTools.Services.Audit;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
{
    /// <summary>
    /// Marks one notification as acknowledged. In demo mode it changes the shared demo notification
    /// object in place, and an id that matches nothing is ignored without error. Otherwise it posts
    /// to the acknowledge endpoint, with the notification id URL-escaped.
    /// </summary>
    public async Task AcknowledgeAuditCommentNotificationAsync(
        string organizationId,
        string notificationId,
        CancellationToken cancellationToken = default)
    {
        // The demo branch returns before any request is built, so no HTTP traffic happens while
        // demo mode is active.
        if (Demo.DemoModeRuntime.IsActive)
        {
            CloudAuditCommentNotification? demoNotification = GetDemoState(organizationId).Mentions
                .FirstOrDefault(item => item.NotificationId == notificationId);
            if (demoNotification is not null)
            {
                // Both fields are set, so the item reads as handled in the action center and also
                // records the time of acknowledgement.
                demoNotification.ActionCenterIsRead = true;
                demoNotification.AcknowledgedUtc = DateTime.UtcNow;
            }

            return;
        }

        using HttpRequestMessage request = CreateRequest(
            HttpMethod.Post,
            $"api/organizations/{organizationId}/audit-comment-notifications/{Uri.EscapeDataString(notificationId)}/acknowledge");
        using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken);
        // The response has no body to read; the only outcome is whatever EnsureSuccessAsync does
        // with the status.
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Returns every notification for the organization. Demo data is sorted newest first by
    /// CreatedUtc, while the HTTP path keeps whatever order the server sends.
    /// </summary>
    public async Task<IReadOnlyList<CloudAuditCommentNotification>> GetAuditCommentNotificationHistoryAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        if (Demo.DemoModeRuntime.IsActive)
        {
            // Declared as a read, not a mutation, so the availability check applies the rules for
            // non-mutating demo operations.
            Demo.DemoModeRuntime.EnsureOperationAvailable(isMutation: false);
            return GetDemoState(organizationId).Mentions
                .OrderByDescending(item => item.CreatedUtc)
                .ToArray();
        }

        using HttpRequestMessage request = CreateRequest(
            HttpMethod.Get,
            $"api/organizations/{organizationId}/audit-comment-notifications/history");
        using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A JSON body that deserializes to null becomes an empty list, so callers never get null
        // back.
        return await response.Content.ReadFromJsonAsync<List<CloudAuditCommentNotification>>(cancellationToken)
               ?? [];
    }

    /// <summary>
    /// Maps an organization id to its demo state in three steps. An id that matches a catalog
    /// profile uses that profile's domain. Otherwise, an id containing the character '2' goes to
    /// "demo2.example". Anything else goes to the runtime's OrganizationKey. Example: an unknown id
    /// "org-2" resolves to demo2.example, and "abc" resolves to OrganizationKey.
    /// </summary>
    private static Demo.DemoOrganizationState GetDemoState(string organizationId)
    {
        string? orgDomain = Demo.DemoOrganizationCatalog
            .GetProfiles()
            .FirstOrDefault(item => item.Id.ToString().Equals(organizationId, StringComparison.OrdinalIgnoreCase))
            ?.Domain;
        // The '2' check runs only when no profile matched, because of the null-coalescing
        // assignment.
        orgDomain ??= organizationId.Contains('2', StringComparison.OrdinalIgnoreCase)
            ? "demo2.example"
            : Demo.DemoModeRuntime.OrganizationKey;
        return Demo.DemoModeRuntime.ForOrganization(orgDomain);
    }

    /// <summary>
    /// Builds the signed-in session for the current demo persona. Organizations are listed only
    /// when the role's navigation policy grants organization access; otherwise the list is empty.
    /// Each catalog profile gets its own permission set, computed from the persona against that
    /// profile's state, so disabling a task in one organization does not affect another.
    /// </summary>
    private static CloudSession BuildDemoSession()
    {
        Demo.DemoRoleNavigationPolicy policy = Demo.DemoRoleNavigationPolicy.For(Demo.DemoModeRuntime.Role);
        Demo.DemoPersona persona = Demo.DemoModeRuntime.CurrentPersona;
        List<CloudSessionOrganization> organizations = policy.HasOrganizationAccess
            ? [.. Demo.DemoOrganizationCatalog.GetProfiles().Select(profile =>
            {
                var profileState = Demo.DemoModeRuntime.ForOrganization(profile.Domain);
                List<string> permissions = BuildDemoEffectivePermissions(
                    policy.OrganizationRole,
                    persona.Id,
                    profileState);
                return new CloudSessionOrganization
                {
                    OrganizationId = profile.Id.ToString(), OrganizationCode = profile.Domain,
                    DisplayName = profile.DisplayName, PrimaryDomain = profile.Domain,
                    Role = policy.OrganizationRole, InactivityTimeoutMinutes = 15,
                    Permissions = permissions,
                    DisabledTaskPermissions = [.. profileState.DisabledTaskPermissions]
                };
            })]
            : [];
        return new CloudSession
        {
            User = new CloudSessionUser
            {
                GoogleSubject = "DEMO-SUBJECT-" + persona.Id,
                Email = persona.Email,
                DisplayName = persona.DisplayName,
                IsLicenseAdmin = policy.IsLicenseAdmin
            },
            Organizations = organizations
        };
    }

    /// <summary>
    /// The "DEMO-USER-" prefix plus persona id is the same user-id form that
    /// BuildDemoMemberPermissions and BuildDemoEffectivePermissions use to look up overrides.
    /// </summary>
    private static CloudMember ToDemoMember(Demo.DemoPersona persona)
        => new()
        {
            UserId = "DEMO-USER-" + persona.Id,
            Email = persona.Email,
            DisplayName = persona.DisplayName,
            Role = persona.Role,
            IsActive = true
        };

    /// <summary>
    /// Resolves the requested user to a persona through a fallback chain. It first tries a match on
    /// the prefixed id or the email, ignoring case. If that fails, it takes the first
    /// Administrator. If there is none, it takes the first persona, so the organization needs at
    /// least one persona.
    /// </summary>
    private static CloudMemberPermissionConfiguration BuildDemoMemberPermissions(string organizationId, string userId)
    {
        Demo.DemoOrganizationState orgState = GetDemoState(organizationId);
        Demo.DemoPersona persona = orgState.Personas.FirstOrDefault(
                item => ("DEMO-USER-" + item.Id).Equals(userId, StringComparison.OrdinalIgnoreCase)
                        || item.Email.Equals(userId, StringComparison.OrdinalIgnoreCase))
            ?? orgState.Personas.FirstOrDefault(item => item.Role.Equals("Administrator", StringComparison.OrdinalIgnoreCase))
            ?? orgState.Personas[0];
        string normalizedUserId = "DEMO-USER-" + persona.Id;
        List<string> roleBaseline = DemoRoleBaseline(persona.Role);
        // Stored overrides are copied into a new case-insensitive dictionary, so changes to the
        // returned configuration do not reach the demo state. A user without stored overrides gets
        // the role's seeded defaults.
        Dictionary<string, bool> overrides =
            orgState.MemberPermissionOverrides.TryGetValue(normalizedUserId, out Dictionary<string, bool>? existing)
                ? new Dictionary<string, bool>(existing, StringComparer.OrdinalIgnoreCase)
                : SeedDemoPermissionOverrides(persona.Role);
        // Computed from the stored state, not from the copy above, so both paths apply the same
        // overrides and organization-wide disables.
        List<string> effectivePermissions = BuildDemoEffectivePermissions(persona.Role, persona.Id, orgState);
        return new CloudMemberPermissionConfiguration
        {
            UserId = normalizedUserId, Email = persona.Email, Role = persona.Role,
            PermissionRevision = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), RoleBaseline = roleBaseline,
            EffectivePermissions = [.. effectivePermissions.Order(StringComparer.OrdinalIgnoreCase)],
            Overrides = overrides
        };
    }

    /// <summary>
    /// Later steps win over earlier ones. The role baseline is first, then each override adds or
    /// removes a permission, then disabled tasks are removed no matter what. Example: an
    /// Administrator with no stored overrides starts with every permission name. Seeding then
    /// removes DirectorySyncConfigure and DriveRestrictSharing, and any disabled tasks are removed
    /// after that. For an Auditor whose stored overrides are {ViewReports: false}, ViewReports is
    /// dropped from the six baseline permissions.
    /// </summary>
    private static List<string> BuildDemoEffectivePermissions(string role, string personaId, Demo.DemoOrganizationState state)
    {
        // The set ignores case, so overrides and disabled tasks match baseline names regardless of
        // casing.
        HashSet<string> effective = new(DemoRoleBaseline(role), StringComparer.OrdinalIgnoreCase);
        string normalizedUserId = "DEMO-USER-" + personaId;
        IReadOnlyDictionary<string, bool> overrides =
            state.MemberPermissionOverrides.TryGetValue(normalizedUserId, out Dictionary<string, bool>? stored)
                ? stored
                : SeedDemoPermissionOverrides(role);
        foreach ((string permission, bool isGranted) in overrides)
        {
            if (isGranted) effective.Add(permission); else effective.Remove(permission);
        }
        // Organization-wide task disable narrows every holder's effective permissions.
        foreach (string disabledPermission in state.DisabledTaskPermissions)
        {
            effective.Remove(disabledPermission);
        }

        // Sorted case-insensitively, so output is stable no matter how the set or overrides were
        // built.
        return [.. effective.Order(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Only Administrators get seeded overrides. Every other role, Owner included, gets an empty
    /// dictionary, so its baseline applies unchanged.
    /// </summary>
    private static Dictionary<string, bool> SeedDemoPermissionOverrides(string role)
        => role.Equals("Administrator", StringComparison.OrdinalIgnoreCase)
            ? new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
              {
                  [Services.Authorization.OrganizationPermission.ViewAudit.ToString()] = true,
                  [Services.Authorization.OrganizationPermission.DirectorySyncConfigure.ToString()] = false,
                  [Services.Authorization.OrganizationPermission.DriveRestrictSharing.ToString()] = false
              }
            : new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Owner and Administrator receive every OrganizationPermission name. Auditor receives six
    /// view-oriented permissions. Any other role starts empty and can gain permissions only through
    /// overrides.
    /// </summary>
    private static List<string> DemoRoleBaseline(string role)
    {
        if (role.Equals("Owner", StringComparison.OrdinalIgnoreCase)
            || role.Equals("Administrator", StringComparison.OrdinalIgnoreCase))
        {
            return [.. Enum.GetNames<Services.Authorization.OrganizationPermission>()];
        }

        return role.Equals("Auditor", StringComparison.OrdinalIgnoreCase)
            ? [Services.Authorization.OrganizationPermission.ViewAudit.ToString(),
               Services.Authorization.OrganizationPermission.ViewOwnAudit.ToString(),
               Services.Authorization.OrganizationPermission.ViewReports.ToString(),
               Services.Authorization.OrganizationPermission.ViewConnectionDiagnostics.ToString(),
               Services.Authorization.OrganizationPermission.ViewSensitiveUsersDirectory.ToString(),
               Services.Authorization.OrganizationPermission.AccountActionCenterView.ToString()]
            : [];
    }

    /// <summary>
    /// Three fixed products whose dates are offsets from the current time, so CreatedUtc and
    /// UpdatedUtc move forward on each call.
    /// </summary>
    private static IReadOnlyList<CloudLicenseProduct> BuildDemoLicenseProducts()
    {
        DateTime now = DateTime.UtcNow;
        return
        [
            new CloudLicenseProduct
            {
                ProductId = "DEMO-PROD-WAT", ProductCode = "WAT", DisplayName = "Workspace Admin Tools",
                Description = "Demo Workspace Admin Tools base license.", CanBeAddOn = false,
                IsActive = true, CreatedUtc = now.AddMonths(-18), UpdatedUtc = now.AddDays(-7)
            },
            new CloudLicenseProduct
            {
                ProductId = "DEMO-PROD-DIRSYNC", ProductCode = "DIRECTORY_SYNC", DisplayName = "Directory Sync",
                Description = "Demo add-on for cross-organization shared-contact sync.", CanBeAddOn = true,
                IsActive = true, CreatedUtc = now.AddMonths(-12), UpdatedUtc = now.AddDays(-7)
            },
            new CloudLicenseProduct
            {
                ProductId = "DEMO-PROD-SENSITIVE", ProductCode = "SENSITIVE_USERS", DisplayName = "Sensitive Users",
                Description = "Demo add-on for account protection workflows.", CanBeAddOn = true,
                IsActive = true, CreatedUtc = now.AddMonths(-10), UpdatedUtc = now.AddDays(-7)
            }
        ];
    }

    /// <summary>
    /// With a null or whitespace productId, all three plans are returned. Otherwise plans are
    /// filtered by ProductId, ignoring case, and an unknown id gives an empty list.
    /// </summary>
    private static IReadOnlyList<CloudLicensePlan> BuildDemoLicensePlans(string? productId = null)
    {
        DateTime now = DateTime.UtcNow;
        List<CloudLicensePlan> plans =
        [
            new CloudLicensePlan
            {
                PlanId = "DEMO-PLAN-WAT-ENT", ProductId = "DEMO-PROD-WAT", SkuCode = "WAT-DEMO-ENT",
                DisplayName = "Demo Enterprise", Description = "Simulated owner/admin access for demo organizations.",
                TermType = "Annual", AssignmentModel = "Organization", DurationMonths = 12, DurationValue = 1,
                DurationUnit = "Years", DefaultSeatCount = 250, AllowsAddOns = true, IsActive = true, CreatedUtc = now.AddMonths(-18),
                UpdatedUtc = now.AddDays(-7)
            },
            new CloudLicensePlan
            {
                PlanId = "DEMO-PLAN-DIRSYNC", ProductId = "DEMO-PROD-DIRSYNC", SkuCode = "DIRSYNC-DEMO",
                DisplayName = "Directory Sync Permanent", Description = "Simulated Directory Sync add-on.",
                TermType = "Perpetual", AssignmentModel = "Organization", DurationMonths = 0,
                DurationValue = 0, DurationUnit = "Permanent", DefaultSeatCount = 0, AllowsAddOns = false,
                IsActive = true, CreatedUtc = now.AddMonths(-12), UpdatedUtc = now.AddDays(-7)
            },
            new CloudLicensePlan
            {
                PlanId = "DEMO-PLAN-SENSITIVE", ProductId = "DEMO-PROD-SENSITIVE", SkuCode = "SENSITIVE-DEMO",
                DisplayName = "Sensitive Users", Description = "Simulated Sensitive Users add-on.",
                TermType = "Annual", AssignmentModel = "Organization", DurationMonths = 12,
                DurationValue = 1, DurationUnit = "Years", DefaultSeatCount = 0, AllowsAddOns = false,
                IsActive = true, CreatedUtc = now.AddMonths(-10), UpdatedUtc = now.AddDays(-7)
            }
        ];
        // The filter result is copied into a new list, so the full plan list is never returned
        // when a filter was asked for.
        return string.IsNullOrWhiteSpace(productId)
            ? plans
            : [.. plans.Where(plan => plan.ProductId.Equals(productId, StringComparison.OrdinalIgnoreCase))];
    }

    /// <summary>
    /// The license id is derived from the organization id, so the same organization always gets the
    /// same id.
    /// </summary>
    private static string DemoLicenseId(string organizationId) => "DEMO-LIC-" + organizationId;

    /// <summary>
    /// The start date is UTC midnight one month before today, and the license expires one year
    /// after that. Example: called on the 15th of a month, it starts at midnight on the 15th of the
    /// previous month. CreatedUtc equals the start, and UpdatedUtc is the current time.
    /// </summary>
    private static CloudIssuedLicense BuildDemoIssuedLicense(Models.Organizations.OrganizationProfile profile)
    {
        DateTime start = DateTime.UtcNow.Date.AddMonths(-1);
        return new CloudIssuedLicense
        {
            LicenseId = DemoLicenseId(profile.Id.ToString()),
            OrganizationId = profile.Id.ToString(),
            OrganizationName = profile.DisplayName,
            ProductId = "DEMO-PROD-WAT",
            PlanId = "DEMO-PLAN-WAT-ENT",
            ProductCode = "WAT",
            ProductName = "Workspace Admin Tools",
            SkuCode = "WAT-DEMO-ENT",
            PlanName = "Demo Enterprise",
            TermType = "Annual",
            AssignmentModel = "Organization",
            DurationMonths = 12,
            SeatCount = 250,
            AllowsAddOns = true,
            StartsUtc = start,
            ExpiresUtc = start.AddYears(1),
            StoredStatus = "Active",
            EffectiveStatus = "Active",
            CreatedUtc = start,
            UpdatedUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// A permanent Directory Sync add-on linked to the given base license. ExpiresUtc is null to
    /// mark it as having no end date, and its id combines a fixed prefix with the organization id.
    /// </summary>
    private static CloudIssuedLicenseAddOn BuildDemoIssuedLicenseAddOn(string organizationId, string licenseId)
    {
        DateTime start = DateTime.UtcNow.Date.AddMonths(-1);
        return new CloudIssuedLicenseAddOn
        {
            AddOnAssignmentId = "DEMO-ADDON-DIRSYNC-" + organizationId,
            BaseLicenseId = licenseId,
            OrganizationId = organizationId,
            ProductId = "DEMO-PROD-DIRSYNC",
            ProductCode = "DIRECTORY_SYNC",
            ProductName = "Directory Sync",
            PlanId = "DEMO-PLAN-DIRSYNC",
            SkuCode = "DIRSYNC-DEMO",
            PlanName = "Directory Sync Permanent",
            TermType = "Permanent",
            AssignmentModel = "Organization",
            DurationValue = 0,
            DurationUnit = "Permanent",
            SeatCount = 0,
            StartsUtc = start,
            ExpiresUtc = null,
            StoredStatus = "Active",
            EffectiveStatus = "Active",
            CreatedUtc = start,
            UpdatedUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// An unknown organization id falls back to the first catalog profile, so the returned
    /// OrganizationId can differ from the one requested. The license, add-on and seat values are
    /// built from that resolved profile.
    /// </summary>
    private static CloudOrganizationEntitlement BuildDemoEntitlement(string organizationId)
    {
        Models.Organizations.OrganizationProfile profile = Demo.DemoOrganizationCatalog.GetProfiles()
            .FirstOrDefault(item => item.Id.ToString().Equals(organizationId, StringComparison.OrdinalIgnoreCase))
            ?? Demo.DemoOrganizationCatalog.GetProfiles().First();
        Demo.DemoOrganizationState orgState = Demo.DemoModeRuntime.ForOrganization(profile.Domain);
        CloudIssuedLicense license = BuildDemoIssuedLicense(profile);
        CloudIssuedLicenseAddOn addOn = BuildDemoIssuedLicenseAddOn(profile.Id.ToString(), license.LicenseId);
        return new CloudOrganizationEntitlement
        {
            OrganizationId = profile.Id.ToString(),
            LicenseId = license.LicenseId,
            ProductCode = license.ProductCode,
            ProductName = license.ProductName,
            PlanName = license.PlanName,
            Status = "Active",
            IsUsable = true,
            StartsUtc = license.StartsUtc,
            ExpiresUtc = license.ExpiresUtc,
            AssignmentModel = license.AssignmentModel,
            SeatCount = license.SeatCount,
            UsedSeats = Math.Max(1, orgState.Personas.Count),
            IsOverSeat = false,
            SeatOverage = 0,
            AddOns =
            [
                new CloudOrganizationAddOnEntitlement
                {
                    // Copied from the issued add-on built above, so the add-on id and dates match
                    // what BuildDemoIssuedLicenseAddOn returns for the same organization.
                    AddOnAssignmentId = addOn.AddOnAssignmentId,
                    ProductCode = addOn.ProductCode,
                    ProductName = addOn.ProductName,
                    PlanName = addOn.PlanName,
                    Status = addOn.EffectiveStatus,
                    IsUsable = true,
                    StartsUtc = addOn.StartsUtc,
                    ExpiresUtc = addOn.ExpiresUtc
                }
            ],
            AvailableAddOns =
            [
                new CloudOrganizationAvailableAddOn
                {
                    // Offers Sensitive Users as not yet assigned. The product id matches the one
                    // listed in BuildDemoLicenseProducts.
                    ProductId = "DEMO-PROD-SENSITIVE",
                    ProductCode = "SENSITIVE_USERS",
                    ProductName = "Sensitive Users",
                    Description = "Simulated account protection workflows."
                }
            ]
        };
    }

    /// <summary>
    /// Returns the first profile that matches either the id or the domain, ignoring case, and an
    /// empty string when neither matches.
    /// </summary>
    private static string GetDemoOrganizationName(string organizationId, string domain)
        => Demo.DemoOrganizationCatalog.GetProfiles()
            .FirstOrDefault(item =>
                item.Id.ToString().Equals(organizationId, StringComparison.OrdinalIgnoreCase)
                || item.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase))?.DisplayName
           ?? string.Empty;

    /// <summary>
    /// The source's placeholders are copied with ordinal key comparison, and organizationName is
    /// set or replaced in the copy, so the source template's dictionary is left unchanged.
    /// </summary>
    private static CloudNotificationTemplate CloneTemplate(CloudNotificationTemplate source, string organizationName)
    {
        Dictionary<string, string> placeholders = new(source.Placeholders, StringComparer.Ordinal)
        {
            ["organizationName"] = organizationName
        };
        return new CloudNotificationTemplate
        {
            Key = source.Key,
            DisplayName = source.DisplayName,
            Subject = source.Subject,
            Body = source.Body,
            IsCustomized = source.IsCustomized,
            Placeholders = placeholders
        };
    }

    /// <summary>
    /// Replaces each "{key}" token in turn, ignoring case, so "{OrganizationName}" is also
    /// replaced. Example: with organizationName = "Demo Org", "Welcome to {organizationName}"
    /// becomes "Welcome to Demo Org". Tokens with no entry stay as written, and a replacement that
    /// contains another key's token can be expanded by a later pass.
    /// </summary>
    private static string RenderTemplate(string value, IReadOnlyDictionary<string, string> placeholders)
    {
        string rendered = value;
        foreach ((string key, string replacement) in placeholders)
        {
            rendered = rendered.Replace("{" + key + "}", replacement, StringComparison.OrdinalIgnoreCase);
        }

        return rendered;
    }
}
