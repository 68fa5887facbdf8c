/*
 * Runs a start-up self-check of the standalone Demo and throws InvalidOperationException at the
 * first rule it finds broken. Run first checks the static navigation policies and the assembly
 * identity. It then starts a fresh Owner session and calls the three Verify helpers, which share
 * that session's global role, scenario and organization state. After that it checks
 * per-organization isolation, role permissions and the hard block on live Google API calls. Each
 * helper puts the role back to Owner before returning so later checks start from a known persona,
 * and Run ends with a Reset so the hosted session starts clean.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Connectors.Diagnostics;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Services.Demo;

/// <summary>
/// Hosted Demo-only verifier for organization isolation, Owner persona, failure, and
/// Google Workspace read behavior.
/// </summary>
public static class DemoReplicaSelfTest
{
    public static void Run()
    {
        // The isolation gate checks itself first, so every later step runs under its domain rules.
        DemoIsolationGate.SelfTest();
        // Credentials must stay in the in-memory store; any other store type fails the run before
        // any demo data or identity storage is touched.
        if (OsProtectedSecretStore.Current is not InMemoryLocalSecretStore)
            throw new InvalidOperationException("Standalone Demo attempted to use an OS credential store.");
        DemoRoleNavigationPolicy owner = DemoRoleNavigationPolicy.For("Owner");
        DemoRoleNavigationPolicy administrator = DemoRoleNavigationPolicy.For("Administrator");
        DemoRoleNavigationPolicy auditor = DemoRoleNavigationPolicy.For("Auditor");
        DemoRoleNavigationPolicy licenseAdmin = DemoRoleNavigationPolicy.For("License Admin");
        DemoRoleNavigationPolicy auditorLicense = DemoRoleNavigationPolicy.For("Auditor + License");
        DemoRoleNavigationPolicy administratorLicense = DemoRoleNavigationPolicy.For("Administrator + License");
        // One combined visibility check per persona. Every combined role has to keep its base
        // role's navigation, gain full licensing, and not show the direct-license view. License
        // Admin alone has no organization access and lands on the License page instead of Home.
        if (!owner.ShowOperationalNavigation || owner.IsLicenseAdmin || owner.ShowFullLicensing ||
            owner.DefaultRoute != "Home" ||
            !administrator.ShowOperationalNavigation || administrator.OrganizationRole != "Administrator" ||
            !auditor.ShowAuditorNavigation || auditor.ShowOperationalNavigation || auditor.DefaultRoute != "Home" ||
            !licenseAdmin.IsLicenseAdmin || licenseAdmin.HasOrganizationAccess ||
            licenseAdmin.ShowOrganizationSelector || !licenseAdmin.ShowFullLicensing || licenseAdmin.DefaultRoute != "License" ||
            !auditorLicense.IsLicenseAdmin || !auditorLicense.ShowAuditorNavigation ||
            !auditorLicense.ShowFullLicensing || auditorLicense.ShowDirectLicense ||
            !administratorLicense.IsLicenseAdmin || !administratorLicense.ShowOperationalNavigation ||
            !administratorLicense.ShowFullLicensing || administratorLicense.ShowDirectLicense ||
            administratorLicense.OrganizationRole != "Administrator")
            throw new InvalidOperationException("Demo role-aware navigation policy failed its visibility, merge, or landing-page checks.");
        if (!auditor.ShowSensitiveUsers || licenseAdmin.ShowSensitiveUsers || !auditorLicense.ShowSensitiveUsers)
            throw new InvalidOperationException("Demo Sensitive Users navigation did not follow the Auditor, License-only, and combined-role rules.");
        // A missing assembly name becomes an empty string, which fails the ordinal comparison
        // below rather than throwing a null error.
        string assemblyName = Assembly.GetExecutingAssembly().GetName().Name ?? string.Empty;
        if (!string.Equals(assemblyName, "WorkspaceAdminTools.Demo", StringComparison.Ordinal))
            throw new InvalidOperationException("Unexpected Demo assembly name '" + assemblyName + "'.");
        // The comparison ignores case, so a reference to the production assembly is caught
        // whatever its casing.
        if (Assembly.GetExecutingAssembly().GetReferencedAssemblies().Any(reference =>
            string.Equals(reference.Name, "WorkspaceAdminTools", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Standalone Demo references the production WorkspaceAdminTools assembly.");

        // Reset and then Start give the three Verify helpers below an active Owner session on the
        // first demo domain, which they rely on.
        DemoModeRuntime.Reset();
        DemoModeRuntime.Start("Owner", "demo.example");
        VerifyIdentityStorageAndDeploymentBehavior();
        VerifyAuditorReadOnlyWorkflowAuthorization();
        VerifySensitiveUsersRoleBehavior();
        if (!DemoModeRuntime.IsActive || !string.Equals(DemoModeRuntime.Current.Domain, "demo.example", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Demo Mode runtime did not initialize Demo Mode correctly.");
        if (!DemoModeRuntime.CanModifyOrganizationData)
            throw new InvalidOperationException("Owner should have synthetic mutation permission.");
        if (DemoModeRuntime.Personas.Count < 4 || !DemoModeRuntime.ActorEmail.EndsWith("@demo.example", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Demo organization personas are not populated or organization-scoped.");

        var organization = DemoOrganizationCatalog.GetProfiles()[0];
        var calendarService = new CalendarAdminService();
        string ownerEmail = DemoModeRuntime.Current.Users[0].Email;
        var calendars = calendarService.ListCalendarsAsync(organization, ownerEmail).GetAwaiter().GetResult();
        var resources = calendarService.ListResourcesAsync(organization).GetAwaiter().GetResult();
        if (!calendars.Result.Success || calendars.Calendars.Count < 2 ||
            !resources.Result.Success || resources.Resources.Count == 0)
            throw new InvalidOperationException("Demo Calendar data did not load from the isolated organization dataset.");

        // The template is changed through the object the runtime returns, so the later lookups
        // show whether ResetNotificationTemplate put back both the subject and the customized
        // flag.
        var subjectTemplate = DemoModeRuntime.Current.NotificationTemplates["audit-mention"];
        string originalSubject = subjectTemplate.Subject;
        subjectTemplate.Subject = "Customized Demo subject";
        subjectTemplate.IsCustomized = true;
        DemoModeRuntime.ResetNotificationTemplate(DemoModeRuntime.OrganizationKey, "audit-mention");
        if (DemoModeRuntime.Current.NotificationTemplates["audit-mention"].Subject != originalSubject ||
            DemoModeRuntime.Current.NotificationTemplates["audit-mention"].IsCustomized)
            throw new InvalidOperationException("Demo notification template reset did not restore the default content.");

        // Names, emails and the user count are captured before any mutation so the second
        // organization can be compared against the untouched first one.
        int originalUsers = DemoModeRuntime.Current.Users.Count;
        string[] demo1Names = DemoModeRuntime.Current.Users.Select(item => item.DisplayName).ToArray();
        string[] demo1Emails = DemoModeRuntime.Current.Users.Select(item => item.Email).ToArray();
        if (DemoModeRuntime.Current.DriveItems.Count == 0 || DemoModeRuntime.Current.SharedContacts.Count == 0)
            throw new InvalidOperationException("The first Demo organization is missing Drive or contact data.");
        // Modify the first replica only. A second replica must remain complete.
        DemoModeRuntime.Current.Users.RemoveAt(0);
        // The extra outbox entry must not show up in the second organization, whose outbox is
        // expected to be empty.
        DemoModeRuntime.Current.NotificationSettings.Outbox.Add(new DemoEmailPreview(DateTimeOffset.Now,
            "demo@demo.example", "owner@demo.example", "Test", "Body", "Simulated"));
        // Switching organizations must swap the whole dataset. The actor's email domain has to
        // follow the switch, and the second replica still has the full original user count.
        DemoModeRuntime.SetOrganization("demo2.example");
        if (DemoModeRuntime.Current.Users.Count != originalUsers ||
            !DemoModeRuntime.ActorEmail.EndsWith("@demo2.example", StringComparison.OrdinalIgnoreCase) ||
            DemoModeRuntime.Current.NotificationSettings.Outbox.Count != 0)
            throw new InvalidOperationException("Demo organization data or identity leaked across organizations.");
        // No display name or email from the first organization may appear in the second, compared
        // without regard to case, so the two datasets share no people.
        if (DemoModeRuntime.Current.DriveItems.Count == 0 ||
            DemoModeRuntime.Current.SharedContacts.Count == 0 ||
            DemoModeRuntime.Current.Users.Any(item =>
                demo1Names.Contains(item.DisplayName, StringComparer.OrdinalIgnoreCase) ||
                demo1Emails.Contains(item.Email, StringComparer.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Demo organizations do not have completely separate people and Workspace datasets.");
        // Worked example: with 10 original users, the first organization must still hold 9 after
        // the round trip, and 10 again after ResetCurrentOrganization.
        DemoModeRuntime.SetOrganization("demo.example");
        if (DemoModeRuntime.Current.Users.Count != originalUsers - 1)
            throw new InvalidOperationException("Demo organization state did not remain independently mutable.");
        DemoModeRuntime.ResetCurrentOrganization();
        if (DemoModeRuntime.Current.Users.Count != originalUsers)
            throw new InvalidOperationException("Reset did not restore only the current Demo organization.");

        // A persona switch must change both the role and the simulated actor email.
        DemoModeRuntime.SetPersona("admin");
        if (DemoModeRuntime.Role != "Administrator" ||
            !DemoModeRuntime.ActorEmail.StartsWith("alex.morgan@", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Demo persona switching did not update the simulated identity and role.");

        // Under the failure scenario a write attempt must throw the "temporarily unavailable"
        // error.
        DemoModeRuntime.SetScenario("Google API unavailable");
        try
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            throw new InvalidOperationException("Failure scenario allowed a Demo mutation.");
        }
        catch (InvalidOperationException exception) when (exception.Message.Contains("temporarily unavailable", StringComparison.OrdinalIgnoreCase)) { }
        DemoModeRuntime.SetScenario("Normal operation");

        // Role matrix: organization writes are allowed only for Owner, Administrator and
        // Administrator + License, and licensing writes are allowed for all three license-bearing
        // roles.
        DemoModeRuntime.SetRole("Auditor");
        if (DemoModeRuntime.CanModifyOrganizationData)
            throw new InvalidOperationException("Auditor unexpectedly has synthetic mutation permission.");
        DemoModeRuntime.SetRole("Administrator");
        if (!DemoModeRuntime.CanModifyOrganizationData)
            throw new InvalidOperationException("Administrator should have synthetic mutation permission.");
        DemoModeRuntime.SetRole("Administrator + License");
        if (!DemoModeRuntime.CanModifyOrganizationData || !DemoModeRuntime.CanModifyLicensingData)
            throw new InvalidOperationException("Administrator + License lost its Administrator mutation boundary.");
        DemoModeRuntime.SetRole("Auditor + License");
        if (DemoModeRuntime.CanModifyOrganizationData || !DemoModeRuntime.CanModifyLicensingData)
            throw new InvalidOperationException("Auditor + License unexpectedly received mutation permission.");
        DemoModeRuntime.SetRole("License Admin");
        if (DemoModeRuntime.CanModifyOrganizationData || !DemoModeRuntime.CanModifyLicensingData)
            throw new InvalidOperationException("License Admin did not retain the isolated licensing-only authorization boundary.");
        // The current role, here License Admin, must carry over when the organization changes.
        DemoModeRuntime.SetOrganization("demo2.example");
        if (!string.Equals(DemoModeRuntime.Role, "License Admin", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(DemoModeRuntime.Current.Domain, "demo2.example", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Demo 2 did not initialize correctly.");
        DemoIsolationGate.AssertAllowedDemoDomain(DemoModeRuntime.Current.Domain);

        // The catalog profile is cloned so forcing the live connector type does not alter the
        // shared demo profile.
        var liveSafetyProfile = DemoOrganizationCatalog.GetProfiles()[0].Clone();
        liveSafetyProfile.ConnectorType = ConnectorType.GoogleApi;
        // A non-empty result counts as a block. It must name the standalone Demo, so a null or
        // blank result means the request would have been allowed.
        string? demoBlock = ConnectorRequestGuard.ValidateGoogleApi(liveSafetyProfile, HttpMethod.Get, "users");
        if (string.IsNullOrWhiteSpace(demoBlock) || !demoBlock.Contains("standalone Demo", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The standalone Demo did not hard-block a Google API connector request.");

        DemoModeRuntime.Reset();
    }

    /// <summary>
    /// Exercises the identity map service end to end: configure storage, create an ID, export,
    /// import an alias, an Owner-only check and deployment packaging. All of it uses a throwaway
    /// organization and folder that the finally block removes.
    /// </summary>
    private static void VerifyIdentityStorageAndDeploymentBehavior()
    {
        // Validate the exact isolated implementation that Demo overrides, using a
        // disposable organization so the hosted session's active Identity map is not
        // modified by this verifier.
        var organization = new OrganizationProfile
        {
            Id = Guid.NewGuid(),
            Name = "Identity Self Test",
            Domain = "identity-self-test.demo.example",
            IsEnabled = true
        };
        // The "N" format gives a 32-digit hex folder name with no hyphens, unique per run under
        // the isolation root.
        string selfTestRoot = Path.Combine(DemoIsolationGate.IsolationRoot, "self-test", organization.Id.ToString("N"));
        Directory.CreateDirectory(selfTestRoot);
        try
        {
            var service = WatIdentityMapService.Current;
            service.ConfigureSharedLocationAsync(organization.Id, "/Demo Storage/WAT Identity", "DemoPassword-123!")
                .GetAwaiter().GetResult();
            string watId = service.GetOrCreateOpaqueIdAsync(organization, "User",
                "person@demo.example", "Demo Person").GetAwaiter().GetResult();
            // Either Synced or Syncing is accepted, since storage may still be synchronizing when
            // the status is read.
            if (string.IsNullOrWhiteSpace(watId) ||
                service.GetStorageStatusAsync(organization.Id).GetAwaiter().GetResult() is not ("Synced" or "Syncing"))
                throw new InvalidOperationException("Recommended automatic WAT Identity storage did not configure or synchronize.");

            string identityPath = Path.Combine(selfTestRoot, "identity.json");
            string storagePath = Path.Combine(selfTestRoot, "storage.json");
            service.ExportDeploymentSnapshotAsync(organization.Id, identityPath).GetAwaiter().GetResult();
            // With the third argument true, the exported storage file is expected to contain both
            // the shared location and the sync password.
            service.ExportDeploymentStorageConfigurationAsync(organization.Id, storagePath, true).GetAwaiter().GetResult();
            string storageJson = File.ReadAllText(storagePath);
            if (!storageJson.Contains("/Demo Storage/WAT Identity", StringComparison.Ordinal) ||
                !storageJson.Contains("DemoPassword-123!", StringComparison.Ordinal))
                throw new InvalidOperationException("Complete deployment did not include the Demo WAT Identity storage location and sync password.");

            // The snapshot maps the same source key to a different opaque ID with a newer
            // timestamp. Importing it must keep that ID as exactly one alias rather than replace
            // the existing one.
            var alias = new WatIdentityMapDocument
            {
                OrganizationId = organization.Id,
                Revision = 50,
                Entries =
                [
                    new WatIdentityMapEntry
                    {
                        WatId = "USR-ALTERNATE-DEMO",
                        Kind = "User",
                        SourceKey = "person@demo.example",
                        DisplayLabel = "Demo Person Updated",
                        UpdatedUtc = DateTimeOffset.UtcNow.AddMinutes(1)
                    }
                ]
            };
            string aliasPath = Path.Combine(selfTestRoot, "alias.json");
            File.WriteAllText(aliasPath, JsonSerializer.Serialize(alias));
            var merge = service.ImportDeploymentSnapshotAsync(organization.Id, aliasPath).GetAwaiter().GetResult();
            if (merge.AliasesAdded != 1)
                throw new InvalidOperationException("Deployment restore did not preserve an alternate opaque WAT ID as an alias.");

            // Storage configuration is Owner-only, so an Administrator attempt must throw
            // UnauthorizedAccessException. The InvalidOperationException below is not caught and
            // so fails the run. The finally block puts Owner back either way.
            DemoModeRuntime.SetRole("Administrator");
            try
            {
                service.ConfigureSharedLocationAsync(organization.Id, "/Demo Storage/Forbidden", "DemoPassword-123!")
                    .GetAwaiter().GetResult();
                throw new InvalidOperationException("Administrator unexpectedly configured Owner-only WAT Identity storage.");
            }
            catch (UnauthorizedAccessException) { }
            finally
            {
                DemoModeRuntime.SetRole("Owner");
            }

            // Management Groups must appear only as a named exclusion in the serialized payload; a
            // ManagementGroupId field in the JSON fails the check.
            var payload = new DemoDeploymentPayload
            {
                Kind = "WorkspaceAdminTools.StandaloneDemo",
                CloudAuthoritativeExclusions = ["Management Groups", "Sensitive Users", "Never Sync", "audit history"]
            };
            string payloadJson = JsonSerializer.Serialize(payload);
            if (!payloadJson.Contains("Management Groups", StringComparison.Ordinal) ||
                payloadJson.Contains("ManagementGroupId", StringComparison.Ordinal))
                throw new InvalidOperationException("Demo deployment packaging did not preserve the cloud-authoritative Management Groups boundary.");
        }
        finally
        {
            // Identity data for the throwaway organization is deleted even when a check above
            // threw.
            WatIdentityMapService.Current.DeleteOrganizationDataAsync(organization.Id).GetAwaiter().GetResult();
            // Folder deletion errors are ignored so they cannot hide an earlier check failure.
            try { Directory.Delete(selfTestRoot, true); } catch { /* isolated cleanup is best effort */ }
        }
    }

    /// <summary>
    /// Walks add, remove and policy rights through Auditor, Administrator, Owner and the license
    /// roles. Each adder gets a different unprotected user so a duplicate add cannot return false.
    /// The check also needs at least three such users in the current organization.
    /// </summary>
    private static void VerifySensitiveUsersRoleBehavior()
    {
        DemoModeRuntime.SetRole("Owner");
        // The state is read once, and the later lookups run on this object, so they expect role
        // switches to keep the same organization state.
        var state = DemoModeRuntime.Current;
        string[] available = state.Users
            .Where(user => !state.SensitiveUsers.Any(item => string.Equals(item.Email, user.Email, StringComparison.OrdinalIgnoreCase)))
            .Take(3).Select(user => user.Email).ToArray();
        if (available.Length < 3)
            throw new InvalidOperationException("Demo Sensitive Users self-test requires three unprotected directory users.");
        var service = new DemoSensitiveUsersService();

        DemoModeRuntime.SetRole("Auditor");
        // Auditor may add and view protection but may not remove it or change policy.
        if (!service.Add(available[0]) || !service.GetUsers().Any(item => item.Email == available[0]))
            throw new InvalidOperationException("Auditor could not add or view Demo Sensitive User protection.");
        AssertLatestSensitiveAudit("Sensitive User added", available[0]);
        AssertDenied(() => service.Remove(state.SensitiveUsers.First(item => item.Email == available[0]).WatId), "Auditor removed Sensitive User protection.");
        AssertDenied(() => service.UpdatePolicy(new CloudSensitiveUserPolicy { Enabled = false }), "Auditor changed the Sensitive Users policy.");

        DemoModeRuntime.SetRole("Administrator");
        if (!service.Add(available[1]))
            throw new InvalidOperationException("Administrator could not add Demo Sensitive User protection.");
        AssertDenied(() => service.Remove(state.SensitiveUsers.First(item => item.Email == available[1]).WatId), "Administrator removed Sensitive User protection.");
        AssertDenied(() => service.UpdatePolicy(new CloudSensitiveUserPolicy { Enabled = false }), "Administrator changed the Sensitive Users policy.");

        DemoModeRuntime.SetRole("Owner");
        if (!service.Add(available[2]))
            throw new InvalidOperationException("Owner could not add Demo Sensitive User protection.");
        string ownerWatId = state.SensitiveUsers.First(item => item.Email == available[2]).WatId;
        // Only Owner may remove protection, and the removal must leave a success audit entry.
        service.Remove(ownerWatId);
        if (service.GetUsers().Any(item => item.WatId == ownerWatId))
            throw new InvalidOperationException("Owner could not remove Demo Sensitive User protection.");
        AssertLatestSensitiveAudit("Sensitive User removed", available[2]);
        service.UpdatePolicy(new CloudSensitiveUserPolicy { Enabled = false, RestrictedTasks = [] });
        if (service.GetPolicy().Enabled)
            throw new InvalidOperationException("Owner could not disable the Demo Sensitive Users policy.");
        // A default policy object is applied after the disable so later code sees the normal
        // policy again.
        service.UpdatePolicy(new CloudSensitiveUserPolicy());

        // License Admin intentionally does not expose Sensitive Users.
        DemoModeRuntime.SetRole("License Admin");
        // License Admin alone is denied even a read, while Auditor + License must read without an
        // exception.
        AssertDenied(() => service.GetUsers(), "License-only user accessed Demo Sensitive Users.");
        DemoModeRuntime.SetRole("Auditor + License");
        service.GetUsers();
        DemoModeRuntime.SetRole("Owner");
        // Resetting the organization drops the protections and audit entries this check added.
        DemoModeRuntime.ResetCurrentOrganization();
    }

    /// <summary>
    /// Checks that Auditor read permissions stay narrow, that guarded scopes pin their own
    /// permission, and that the Connection and Sensitive Users pages work for an Auditor. It ends
    /// with an optional layout check that runs only when the Demo project folder can be found.
    /// </summary>
    private static void VerifyAuditorReadOnlyWorkflowAuthorization()
    {
        var auditor = new CloudSessionOrganization
        {
            Role = "Auditor",
            Permissions =
            [
                nameof(OrganizationPermission.ViewAudit),
                nameof(OrganizationPermission.ViewReports),
                nameof(OrganizationPermission.ViewConnectionDiagnostics)
            ]
        };
        DemoModeRuntime.SetRole("Auditor");
        // Specialized Auditor permissions are intentionally not general administration.
        if (!OrganizationPermissionService.HasPermission(auditor, OrganizationPermission.ViewConnectionDiagnostics) ||
            !OrganizationPermissionService.HasPermission(auditor, OrganizationPermission.ViewSensitiveUsersDirectory) ||
            OrganizationPermissionService.HasPermission(auditor, OrganizationPermission.PerformAdminActions) ||
            OrganizationPermissionService.HasPermission(auditor, OrganizationPermission.UsersView))
            throw new InvalidOperationException("Auditor specialized read permissions expanded into general administrative access.");
        OrganizationPermission? requested = null;
        // The callback records the last permission checked and denies anything the Auditor lacks,
        // so the checks below can see which permission each scope actually passed in.
        OrganizationExecutionAuthorizationGuard.Configure((_, permission) =>
        {
            requested = permission;
            return OrganizationPermissionService.HasPermission(auditor, permission)
                ? null
                : $"Denied: {permission}";
        });
        try
        {
            // Inside each scope the guard is expected to check the scope's fixed permission
            // instead of the one passed to Validate. Here that means ViewConnectionDiagnostics
            // rather than PerformAdminActions.
            using (OrganizationExecutionAuthorizationGuard.BeginConnectionDiagnostics())
            {
                OrganizationExecutionAuthorizationGuard.Validate(new OrganizationProfile(), OrganizationPermission.PerformAdminActions);
            }
            if (requested != OrganizationPermission.ViewConnectionDiagnostics)
                throw new InvalidOperationException("Connection diagnostics did not use its fixed read-only permission.");

            using (OrganizationExecutionAuthorizationGuard.BeginReportRead())
            {
                OrganizationExecutionAuthorizationGuard.Validate(new OrganizationProfile(), OrganizationPermission.UsersView);
            }
            if (requested != OrganizationPermission.ViewReports)
                throw new InvalidOperationException("Reports did not use ViewReports.");

            using (OrganizationExecutionAuthorizationGuard.BeginSensitiveUsersDirectoryLookup())
            {
                OrganizationExecutionAuthorizationGuard.Validate(new OrganizationProfile(), OrganizationPermission.UsersView);
            }
            if (requested != OrganizationPermission.ViewSensitiveUsersDirectory)
                throw new InvalidOperationException("Sensitive Users autocomplete did not use its fixed lookup permission.");

            // The actual Connection page executes all seven diagnostic tests read-only.
            var connection = new OrganizationsViewModel();
            // The real Connection view model must return exactly seven results, all Passed, for
            // the first demo profile.
            connection.TestOrganizationAsync(DemoOrganizationCatalog.GetProfiles()[0]).GetAwaiter().GetResult();
            if (connection.DiagnosticResults.Count != 7 ||
                connection.DiagnosticResults.Any(item => item.Status != ConnectorDiagnosticStatus.Passed))
                throw new InvalidOperationException("Auditor Demo Connection did not complete all seven read-only health tests.");
        }
        finally
        {
            // The callback is removed even on failure so later authorization checks do not run
            // through it.
            OrganizationExecutionAuthorizationGuard.Clear();
        }

        // When the second value equals the email apart from case, only the email is shown; a
        // distinct label is shown as "label | email".
        var unscopedSuggestion = new SensitiveUserDirectoryOption("person@demo.example", "PERSON@demo.example");
        var scopedSuggestion = new SensitiveUserDirectoryOption("person@demo.example", "Demo Person");
        if (unscopedSuggestion.Display != "person@demo.example" ||
            scopedSuggestion.Display != "Demo Person | person@demo.example")
            throw new InvalidOperationException("Sensitive Users suggestion display repeated or malformed email values.");

        DemoModeRuntime.SetRole("Auditor");
        // With the Google API unavailable, the protected list must still load. Directory
        // suggestions must be empty, and the status line must point the user to typing the full
        // email.
        DemoModeRuntime.SetScenario("Google API unavailable");
        var model = new SensitiveUsersViewModel(new WorkspaceAdminTools.Services.Identity.GoogleIdentityService(), () => auditor);
        model.RefreshAsync().GetAwaiter().GetResult();
        if (model.Users.Count == 0 || model.DirectoryUsers.Count != 0 ||
            !model.DirectoryLookupStatus.Contains("full email", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Optional Sensitive Users autocomplete failure blocked the protected list or lacked inline guidance.");
        DemoModeRuntime.SetScenario("Normal operation");
        DemoModeRuntime.SetRole("Owner");

        // The layout check is skipped when no Demo project file is found above the running
        // binaries.
        string? projectRoot = FindDemoProjectRoot();
        if (projectRoot is null) return;
        // The main window markup is read from a sibling project folder found relative to the Demo
        // project root.
        string mainWindow = File.ReadAllText(Path.Combine(projectRoot, "..", "002_WorkspaceAdminTools", "src", "Views", "MainWindow.axaml"));
        if (!mainWindow.Contains("RowDefinitions=\"2,2,2\"", StringComparison.Ordinal) ||
            !mainWindow.Contains("Property=\"BorderThickness\" Value=\"0\"", StringComparison.Ordinal) ||
            mainWindow.Contains("Content=\"☰\"", StringComparison.Ordinal))
            throw new InvalidOperationException("The Demo sidebar toggle is not the compact borderless production design.");
    }

    /// <summary>
    /// Walks up parent directories from the app base directory and returns the first folder that
    /// contains the Demo project file, or null once the filesystem root has been passed.
    /// </summary>
    private static string? FindDemoProjectRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null)
        {
            if (File.Exists(Path.Combine(directory.FullName, "WorkspaceAdminTools.Demo.csproj")))
                return directory.FullName;
            directory = directory.Parent;
        }
        return null;
    }

    private static void AssertLatestSensitiveAudit(string action, string target)
    {
        // The first history entry matching the action exactly and the target without regard to
        // case is used.
        var entry = DemoModeRuntime.Current.History.FirstOrDefault(item =>
            string.Equals(item.Action, action, StringComparison.Ordinal) &&
            string.Equals(item.Target, target, StringComparison.OrdinalIgnoreCase));
        // An entry older than two minutes fails the check, so a stale record from an earlier run
        // cannot pass.
        if (entry is null || !entry.Success || string.IsNullOrWhiteSpace(entry.ActorEmail) ||
            string.IsNullOrWhiteSpace(entry.Organization) || entry.Timestamp < DateTimeOffset.UtcNow.AddMinutes(-2))
            throw new InvalidOperationException("Demo audit history did not record '" + action + "' with actor, organization, target, timestamp, and success.");
    }

    private static void AssertDenied(Action operation, string failure)
    {
        // The failure exception is an InvalidOperationException, which the catch does not handle.
        // Only an UnauthorizedAccessException from the operation counts as the expected denial.
        try { operation(); throw new InvalidOperationException(failure); }
        catch (UnauthorizedAccessException) { }
    }
}
