/*
 * Simulates a Google Workspace administration back end for a demo mode. One process-wide static
 * runtime keeps a fictional organization state for each normalized organization key, and builds it
 * on first use with users, management groups, governance records, Drive, calendar, mail and
 * notification data. Callers start demo mode with a role and key, then switch role, persona,
 * organization or failure scenario. Each switch reselects the matching persona so the shown actor
 * and the role-based permission checks stay in step. Every read or write of the shared dictionary
 * happens under the Sync lock. Reset and ResetCurrentOrganization discard seeded data, so the next
 * access seeds it again.
 */
namespace WorkspaceAdminTools.Services.Demo;

/// <summary>
/// Static holder for the demo session: whether demo mode is on, the role and organization in use,
/// and the lazily seeded per-organization states.
/// </summary>
public static class DemoModeRuntime
{
    /// <summary>
    /// Guards States and the three session properties. Every private helper that touches States
    /// assumes the caller already holds this lock.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// IsActive, Role and OrganizationKey are assigned only inside lock(Sync), but their getters
    /// read without locking. The defaults "Owner" and "demo.example" match what Reset restores.
    /// </summary>
    public static bool IsActive { get; private set; }
    public static string Role { get; private set; } = "Owner";
    public static string OrganizationKey { get; private set; } = "demo.example";
    /// <summary>
    /// The persona currently acting in the selected organization, looked up by the state's
    /// ActivePersonaId.
    /// </summary>
    public static DemoPersona CurrentPersona
    {
        // Unlike Current, this does not check IsActive, so it seeds and reads the organization
        // even outside demo mode. First throws InvalidOperationException if no persona carries
        // ActivePersonaId.
        get { lock (Sync) { var state = GetStateUnsafe(OrganizationKey); return state.Personas.First(x => x.Id == state.ActivePersonaId); } }
    }
    /// <summary>
    /// Both go through Current, so they throw "Demo Mode is not active." while IsActive is false.
    /// EnsureOperationAvailable reads Scenario, so it fails the same way outside demo mode.
    /// </summary>
    public static IReadOnlyList<DemoPersona> Personas => Current.Personas;
    public static string Scenario => Current.Scenario;
    /// <summary>
    /// These follow the active persona, not Role. After SetRole with a role that no persona has,
    /// the actor shown keeps the previous persona while Role holds the new text.
    /// </summary>
    public static string ActorEmail => CurrentPersona.Email;
    public static string ActorDisplayName => CurrentPersona.DisplayName;
    /// <summary>
    /// Owner matches exactly, ignoring case. Any role starting with "Administrator" also passes, so
    /// "Administrator - Helpdesk" may write while "License Admin" and "Auditor" may not. The result
    /// is always false while IsActive is false.
    /// </summary>
    public static bool CanModifyOrganizationData => IsActive && (Role.Equals("Owner", StringComparison.OrdinalIgnoreCase) || Role.StartsWith("Administrator", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Passes for Owner or any role containing "License", ignoring case. "License Admin" passes,
    /// "Administrator" does not, so admins and license admins hold disjoint write rights apart from
    /// Owner.
    /// </summary>
    public static bool CanModifyLicensingData => IsActive && (Role.Equals("Owner", StringComparison.OrdinalIgnoreCase) || Role.Contains("License", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// One seeded state per organization key, compared ignoring case. Keys arrive already trimmed
    /// and lower-cased by NormalizeOrganizationKey.
    /// </summary>
    private static readonly Dictionary<string, DemoOrganizationState> States = new(StringComparer.OrdinalIgnoreCase);

    public static void Start(string role, string organizationKey)
    {
        // Turns demo mode on and selects the organization, seeding it if new. The persona for the
        // role becomes active; if none fits, the first persona is used, which is "owner" in both
        // seed sets. Example: Start("  ", " Demo.Example ") gives Role "Owner", key "demo.example"
        // and persona "owner".
        lock (Sync) { IsActive = true; Role = NormalizeRole(role); OrganizationKey = NormalizeOrganizationKey(organizationKey); var c = GetStateUnsafe(OrganizationKey); c.ActivePersonaId = (FindPersonaForRole(c, Role) ?? c.Personas[0]).Id; }
    }
    public static void SetRole(string role)
    {
        // Does not check IsActive. If a persona fits the new role it becomes active. Otherwise
        // only Role changes, e.g. SetRole("Viewer") keeps the old persona, and both Can* flags
        // turn false for "Viewer".
        lock (Sync) { Role = NormalizeRole(role); var c=GetStateUnsafe(OrganizationKey); var p=FindPersonaForRole(c,Role); if(p is not null){ c.ActivePersonaId=p.Id; } }
    }
    public static void SetPersona(string personaId)
    {
        // Persona ids are compared exactly and case-sensitively. An unknown id throws before
        // anything changes. On success Role is copied verbatim from the persona, so persona and
        // role cannot disagree afterwards.
        lock (Sync) { var c=GetStateUnsafe(OrganizationKey); var p=c.Personas.FirstOrDefault(x=>x.Id==personaId)??throw new InvalidOperationException("The selected Demo identity is not available in this organization."); c.ActivePersonaId=p.Id; Role=p.Role; }
    }
    /// <summary>
    /// Switches organization but keeps the current Role, then reselects the persona for that role
    /// in the new organization, falling back to its first persona.
    /// </summary>
    public static void SetOrganization(string organizationKey) { lock(Sync){ OrganizationKey=NormalizeOrganizationKey(organizationKey); var c=GetStateUnsafe(OrganizationKey); var p=FindPersonaForRole(c,Role)??c.Personas[0]; c.ActivePersonaId=p.Id; } }
    /// <summary>
    /// The scenario is stored on the organization state, so each organization keeps its own. The
    /// normalized text is what EnsureOperationAvailable matches against.
    /// </summary>
    public static void SetScenario(string scenario) { lock(Sync) GetStateUnsafe(OrganizationKey).Scenario = DemoScenario.Normalize(scenario); }
    public static void ResetCurrentOrganization()
    {
        lock (Sync)
        {
            // Drops the organization state and the matching workspace feature state, then reseeds
            // at once. The role is captured first and written back, so the reseeded organization
            // keeps the same role. Its persona is reselected, and its scenario returns to "Normal
            // operation". IsActive and OrganizationKey are left as they were.
            var key = OrganizationKey; var role = Role; States.Remove(key); DemoWorkspaceFeatureState.ResetOrganization(key); var c = GetStateUnsafe(key); var p = FindPersonaForRole(c, role) ?? c.Personas[0]; c.ActivePersonaId = p.Id; Role = role;
        }
    }

    /// <summary>
    /// Throws while demo mode is off. Otherwise returns the live state object for the selected
    /// organization, seeding it on first use. Callers get the shared instance, not a copy.
    /// </summary>
    public static DemoOrganizationState Current { get { lock (Sync) { if (!IsActive) throw new InvalidOperationException("Demo Mode is not active."); return GetStateUnsafe(OrganizationKey); } } }
    /// <summary>
    /// Reads any organization's state, whether or not demo mode is active or that organization is
    /// selected. An unseen key is seeded on demand.
    /// </summary>
    public static DemoOrganizationState ForOrganization(string organizationKey) { lock (Sync) return GetStateUnsafe(NormalizeOrganizationKey(organizationKey)); }

    /// <summary>
    /// Guard for organization-changing actions.
    /// </summary>
    public static void EnsureOrganizationWriteAllowed()
    {
        // The scenario check runs first. In the "License expired" scenario even an Owner gets the
        // scenario message rather than a permission message.
        EnsureOperationAvailable(isMutation: true);
        if (!CanModifyOrganizationData) throw new InvalidOperationException($"Permission denied. {ActorDisplayName} is signed in as {Role} and cannot modify organization data. No Demo data was changed.");
    }

    /// <summary>
    /// Same order as the organization guard, but gated by CanModifyLicensingData, so a License
    /// Admin passes here and fails there.
    /// </summary>
    public static void EnsureLicensingWriteAllowed()
    {
        EnsureOperationAvailable(isMutation: true);
        if (!CanModifyLicensingData) throw new InvalidOperationException($"Permission denied. {ActorDisplayName} is signed in as {Role} and cannot modify licensing data. No Demo data was changed.");
    }

    /// <summary>
    /// Converts the active scenario into the exception a real service call would raise. The switch
    /// compares the scenario text exactly and case-sensitively, and unknown scenarios, including
    /// "Normal operation", raise nothing.
    /// </summary>
    public static void EnsureOperationAvailable(bool isMutation = false)
    {
        // Mutating callers get an extra sentence telling the user that no data was changed.
        var suffix = isMutation ? " No Demo data was changed." : string.Empty;
        // "Audit service unavailable" only blocks mutations; reads pass through. Every other
        // listed scenario blocks reads and writes alike. The "Permission denied" scenario names
        // the current Role.
        var error = Scenario switch
        {
            "Permission denied" => new InvalidOperationException("Permission denied for the simulated " + Role + " identity." + suffix),
            "Google API unavailable" => new InvalidOperationException("Google Workspace is temporarily unavailable. Try again later." + suffix),
            "Rate limited" => new InvalidOperationException("Google Workspace rate limit reached. Retry after the simulated delay." + suffix),
            "License expired" => new InvalidOperationException("This organization’s simulated WAT license is expired. Renew the license before continuing." + suffix),
            "Integration disconnected" => new InvalidOperationException("The simulated Google Workspace connection is disconnected. Reconnect it in Organizations before continuing." + suffix),
            "Audit service unavailable" when isMutation => new InvalidOperationException("The audit service is unavailable, so WAT did not run this administrative action. No Demo data was changed."),
            _ => null
        };
        // The exception is built first and thrown here, so the switch stays a plain mapping from
        // scenario to error.
        if (error is not null) throw error;
    }

    /// <summary>
    /// Full teardown: leaves demo mode, restores default role and key, drops every organization
    /// state and all feature state. The next access seeds fresh data with new relative dates.
    /// </summary>
    public static void Reset() { lock (Sync) { IsActive = false; Role = "Owner"; OrganizationKey = "demo.example"; States.Clear(); DemoWorkspaceFeatureState.ResetAll(); } }

    /// <summary>
    /// Must be called with Sync held. It returns the cached state or seeds one, stores it and
    /// returns it through the assignment expression, so each key is seeded at most once until
    /// reset.
    /// </summary>
    private static DemoOrganizationState GetStateUnsafe(string key) => States.TryGetValue(key, out var found) ? found : States[key] = Seed(key);
    /// <summary>
    /// Blank or null roles become "Owner"; anything else is only trimmed, keeping its casing.
    /// </summary>
    private static string NormalizeRole(string role) => string.IsNullOrWhiteSpace(role) ? "Owner" : role.Trim();
    /// <summary>
    /// First tries an exact role match, ignoring case. Failing that, a role starting with
    /// "Administrator" or "Auditor" is reduced to that base word. Example: "auditor (external)"
    /// matches the persona whose role is "Auditor". Other unmatched roles give null.
    /// </summary>
    private static DemoPersona? FindPersonaForRole(DemoOrganizationState state, string role) => state.Personas.FirstOrDefault(x => x.Role.Equals(role, StringComparison.OrdinalIgnoreCase)) ?? state.Personas.FirstOrDefault(x => x.Role.Equals(role.StartsWith("Administrator", StringComparison.OrdinalIgnoreCase) ? "Administrator" : role.StartsWith("Auditor", StringComparison.OrdinalIgnoreCase) ? "Auditor" : role, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Example: " Demo2.Example " becomes "demo2.example"; blank or null becomes "demo.example".
    /// </summary>
    private static string NormalizeOrganizationKey(string key) => string.IsNullOrWhiteSpace(key) ? "demo.example" : key.Trim().ToLowerInvariant();

    /// <summary>
    /// Builds the first organization's data set. All timestamps are relative to the moment of
    /// seeding, so due dates and expiries always look current.
    /// </summary>
    private static DemoOrganizationState Seed(string key)
    {
        // Any key containing "demo2", ignoring case, gets the second data set. "demo2.example" and
        // "mydemo2.org" both qualify.
        var second = key.Contains("demo2", StringComparison.OrdinalIgnoreCase);
        var now = DateTimeOffset.Now;
        // The normalized key doubles as the mail domain, so every seeded address ends in "@" plus
        // the key.
        var domain = NormalizeOrganizationKey(key);
        if (second) return SeedContoso(domain, now);
        // Sixteen directory users with ids 1001 to 1016. The last four are two shared accounts and
        // two freelancers, which later seeds and governance records refer to by address.
        var users = new List<Core.Models.DirectoryUser>{U("1001",$"alex.morgan@{domain}","Alex Morgan","IT Director","IT"),U("1002",$"priya.shah@{domain}","Priya Shah","Project Manager","Publishing"),U("1003",$"marcus.lee@{domain}","Marcus Lee","Senior Editor","Editorial"),U("1004",$"sofia.garcia@{domain}","Sofia Garcia","Designer","Creative"),U("1005",$"jordan.kim@{domain}","Jordan Kim","Finance Manager","Finance"),U("1006",$"aisha.khan@{domain}","Aisha Khan","Program Manager","Operations"),U("1007",$"liam.oconnor@{domain}","Liam O'Connor","Engineer","Technology"),U("1008",$"maya.patel@{domain}","Maya Patel","QA Lead","Technology"),U("1009",$"ethan.williams@{domain}","Ethan Williams","Sales Manager","Sales"),U("1010",$"nora.hassan@{domain}","Nora Hassan","HR Manager","People"),U("1011",$"samir.reddy@{domain}","Samir Reddy","Production Lead","Publishing"),U("1012",$"grace.chen@{domain}","Grace Chen","Account Manager","Client Services"),U("1013",$"research.shared@{domain}","Research Shared","Shared Research Account","Editorial"),U("1014",$"events.shared@{domain}","Events Shared","Shared Events Account","Operations"),U("1015",$"vendor.adobe@{domain}","Adobe Production Vendor","Freelancer","Creative"),U("1016",$"vendor.qa@{domain}","QA Contractor","Freelancer","Technology")};
        var groups = new List<Services.Cloud.CloudOrganizationalUnitGovernance>();
        // Top-level management groups pass "" as parent and list inherited Google Groups;
        // Operations also has a direct-only group.
        groups.Add(G("MG-DEMO-IT", "Technology", "Technology", $"alex.morgan@{domain}", new List<string> { $"alex.morgan@{domain}", $"liam.oconnor@{domain}", $"maya.patel@{domain}", $"vendor.qa@{domain}" }, "", new List<string> { $"all@{domain}", $"technology@{domain}" }));
        groups.Add(G("MG-DEMO-PUB", "Publishing", "Publishing", $"priya.shah@{domain}", new List<string> { $"priya.shah@{domain}", $"marcus.lee@{domain}", $"samir.reddy@{domain}", $"research.shared@{domain}" }, "", new List<string> { $"all@{domain}", $"content-dev@{domain}" }));
        groups.Add(G("MG-DEMO-OPS", "Operations", "Operations", $"aisha.khan@{domain}", new List<string> { $"aisha.khan@{domain}", $"events.shared@{domain}", $"vendor.adobe@{domain}" }, "", new List<string> { $"all@{domain}" }, new List<string> { $"employees@{domain}" }));
        // The Operations chain nests five levels: Operations, North America, East, Florida,
        // Orlando. Each child names its parent's id, and none of the child groups has members.
        groups.Add(G("MG-DEMO-OPS-NA", "Operations / North America", "North America Operations", $"aisha.khan@{domain}", new(), "MG-DEMO-OPS"));
        groups.Add(G("MG-DEMO-OPS-EAST", "Operations / North America / East", "Eastern Region", $"aisha.khan@{domain}", new(), "MG-DEMO-OPS-NA"));
        groups.Add(G("MG-DEMO-OPS-FL", "Operations / North America / East / Florida", "Florida", $"aisha.khan@{domain}", new(), "MG-DEMO-OPS-EAST"));
        groups.Add(G("MG-DEMO-OPS-ORL", "Operations / North America / East / Florida / Orlando", "Orlando", $"aisha.khan@{domain}", new(), "MG-DEMO-OPS-FL"));
        groups.Add(G("MG-DEMO-PUB-ED", "Publishing / Editorial", "Editorial", $"priya.shah@{domain}", new(), "MG-DEMO-PUB"));
        groups.Add(G("MG-DEMO-PUB-BOOKS", "Publishing / Editorial / Books", "Books", $"priya.shah@{domain}", new(), "MG-DEMO-PUB-ED"));
        groups.Add(G("MG-DEMO-PUB-JOURNALS", "Publishing / Editorial / Journals", "Journals", $"priya.shah@{domain}", new(), "MG-DEMO-PUB-ED"));
        groups.Add(G("MG-DEMO-IT-INFRA", "Technology / Infrastructure", "Infrastructure", $"alex.morgan@{domain}", new(), "MG-DEMO-IT"));
        groups.Add(G("MG-DEMO-IT-CLOUD", "Technology / Infrastructure / Cloud", "Cloud Services", $"alex.morgan@{domain}", new(), "MG-DEMO-IT-INFRA"));
        // Generic ID 001 was last validated 74 days ago on a 90-day cycle, so it is 16 days from
        // due, with an optional shutdown in 3 days. Generic ID 002 is 95 days past validation,
        // over the 90-day cycle, and is marked "Review Due".
        var generic = new List<Services.Cloud.CloudGenericIdGovernance>{new(){WatId="USR-DEMO-GEN-001",Email=$"research.shared@{domain}",DisplayName="Research Shared",OwnerEmail=$"marcus.lee@{domain}",ManagementGroupId="MG-DEMO-PUB",ManagementGroupDisplayName="Publishing",Purpose="Shared research and reference subscriptions",CreatedUtc=now.AddMonths(-11),LastNeedValidatedUtc=now.AddDays(-74),ValidationFrequencyDays=90,OptionalShutdownUtc=now.AddDays(3),Status="Active",Notes="Quarterly validation required.",UpdatedUtc=now.AddDays(-12)},
            new(){WatId="USR-DEMO-GEN-002",Email=$"events.shared@{domain}",DisplayName="Events Shared",OwnerEmail=$"aisha.khan@{domain}",ManagementGroupId="MG-DEMO-OPS",ManagementGroupDisplayName="Operations",Purpose="Conference and event registrations",CreatedUtc=now.AddMonths(-6),LastNeedValidatedUtc=now.AddDays(-95),ValidationFrequencyDays=90,Status="Review Due",Notes="Ownership review due.",UpdatedUtc=now.AddDays(-30)}};
        // One freelancer is due for deactivation tomorrow and still "Active"; the other passed its
        // date a day ago and is "Pending Deactivation", giving both states to display.
        var freelancers = new List<Services.Cloud.CloudFreelancerGovernance>{new(){WatId="USR-DEMO-FR-001",Email=$"vendor.adobe@{domain}",DisplayName="Adobe Production Vendor",AssignedPmEmail=$"priya.shah@{domain}",ManagementGroupId="MG-DEMO-OPS",ManagementGroupDisplayName="Operations",StartUtc=now.AddMonths(-4),ExpectedDeactivationUtc=now.AddDays(1),Purpose="InDesign production overflow",Status="Active",Notes="Extension may be required.",UpdatedUtc=now.AddDays(-2)},
            new(){WatId="USR-DEMO-FR-002",Email=$"vendor.qa@{domain}",DisplayName="QA Contractor",AssignedPmEmail=$"maya.patel@{domain}",ManagementGroupId="MG-DEMO-IT",ManagementGroupDisplayName="Technology",StartUtc=now.AddMonths(-2),ExpectedDeactivationUtc=now.AddDays(-1),Purpose="Release validation",Status="Pending Deactivation",Notes="Project completed.",UpdatedUtc=now.AddHours(-7)}};
        var mentions = new List<Services.Cloud.CloudAuditCommentNotification>();
        mentions.Add(new() { NotificationId = second ? "DEMO2-MENTION-NEW" : "DEMO-MENTION-001", OrganizationId = second ? "DEMO-ORG-2" : "DEMO-ORG-1", AuditEventId = "DEMO-AUDIT-1001", CommentId = "DEMO-COMMENT-1001", RecipientEmail = $"olivia.chen@{domain}", ActorEmail = $"alex.morgan@{domain}", ActorDisplayName = "Alex Morgan", Kind = "Mention", AuditAction = "Freelancer review", AuditTarget = $"vendor.adobe@{domain}", AuditDetails = "Expected deactivation date is approaching.", CommentText = second ? "@Demo Administrator Can you review this before tomorrow?" : "@Demo Administrator Please confirm whether this contractor should be extended.", CommentThread = "Demo discussion thread", CreatedUtc = second ? DateTime.Now.AddMinutes(-4) : DateTime.Now.AddHours(-3), ActionCenterIsRead = !second, AcknowledgedUtc = second ? null : DateTime.Now.AddHours(-2) });
        // Four personas with ids owner, admin, auditor and license-admin. Owner comes first, which
        // makes it the fallback wherever Personas[0] is used. The role strings match the checks in
        // CanModifyOrganizationData and CanModifyLicensingData.
        var personas = new List<DemoPersona>{new("owner",$"olivia.chen@{domain}",second?"Olivia Chen (Demo 2)":"Olivia Chen","Owner","Organization owner with full administrative access"),new("admin",$"alex.morgan@{domain}","Alex Morgan","Administrator","Workspace administrator who can perform standard administrative actions"),new("auditor",$"nora.hassan@{domain}","Nora Hassan","Auditor","Read-only auditor who can review reports, history, mentions, and evidence"),new("license-admin",$"jordan.kim@{domain}","Jordan Kim","License Admin","License administrator with licensing access only")};
        // Three sensitive users, each added a different number of months ago.
        var sensitive = new List<Services.Cloud.CloudSensitiveUser>{new(){WatId="USR-DEMO-SENS-001",Email=$"alex.morgan@{domain}",DisplayName="Alex Morgan",AddedAt=now.AddMonths(-5)},new(){WatId="USR-DEMO-SENS-002",Email=$"jordan.kim@{domain}",DisplayName="Jordan Kim",AddedAt=now.AddMonths(-3)},new(){WatId="USR-DEMO-SENS-003",Email=$"nora.hassan@{domain}",DisplayName="Nora Hassan",AddedAt=now.AddMonths(-1)}};
        // Five history entries spread from 18 minutes to 2 days ago, each tagged with the
        // connector area it belongs to.
        var history = new List<Models.History.AdministrativeHistoryRecord>{H("DEMO-HIST-001",now.AddMinutes(-18),second?"Demo 2":"Demo Mode","Freelancer updated",$"vendor.adobe@{domain}","Expected deactivation date changed to tomorrow.","Governance"),H("DEMO-HIST-002",now.AddHours(-2),second?"Demo 2":"Demo Mode","Management Group member moved",$"vendor.qa@{domain}","Moved to Technology.","Management Groups"),H("DEMO-HIST-003",now.AddHours(-6),second?"Demo 2":"Demo Mode","Sensitive User added",$"jordan.kim@{domain}","Added to Sensitive Users.","Sensitive Users"),H("DEMO-HIST-004",now.AddDays(-1),second?"Demo 2":"Demo Mode","Generic ID review requested",$"research.shared@{domain}","Early review requested from account owner.","Governance"),H("DEMO-HIST-005",now.AddDays(-2),second?"Demo 2":"Demo Mode","Drive permission reviewed","Quarterly Budget.xlsx","External viewer removed (simulated).","Drive")};
        // The all-staff member count is taken from users.Count, which is 16. The other counts (4,
        // 4, 3) are literals that match the member lists built below.
        var workspaceGroups = new List<Models.Admin.WorkspaceGroup>{new($"all-staff@{domain}","All Staff","Company-wide announcements and collaboration",users.Count,"DEMO-GRP-001"),new($"it-team@{domain}","IT Team","Technology operations and support",4,"DEMO-GRP-002"),new($"publishing@{domain}","Publishing","Editorial and production team",4,"DEMO-GRP-003"),new($"project-managers@{domain}","Project Managers","Project management distribution group",3,"DEMO-GRP-004")};
        var groupMembership = new Dictionary<string, List<Models.Admin.WorkspaceGroupMember>>(StringComparer.OrdinalIgnoreCase);
        // All-staff holds every directory user as MEMBER, with ids copied from the users so the
        // two stay consistent.
        groupMembership[$"all-staff@{domain}"] = users.Select(x=>new Models.Admin.WorkspaceGroupMember(x.Email,"MEMBER","USER","ACTIVE",x.Id)).ToList();
        groupMembership[$"it-team@{domain}"] = new() {new($"alex.morgan@{domain}","OWNER","USER","ACTIVE","1001"),new($"liam.oconnor@{domain}","MEMBER","USER","ACTIVE","1007"),new($"maya.patel@{domain}","MANAGER","USER","ACTIVE","1008"),new($"vendor.qa@{domain}","MEMBER","USER","ACTIVE","1016")};
        groupMembership[$"publishing@{domain}"] = new() {new($"priya.shah@{domain}","MANAGER","USER","ACTIVE","1002"),new($"marcus.lee@{domain}","MEMBER","USER","ACTIVE","1003"),new($"samir.reddy@{domain}","MEMBER","USER","ACTIVE","1011"),new($"research.shared@{domain}","MEMBER","USER","ACTIVE","1013")};
        groupMembership[$"project-managers@{domain}"] = new() {new($"priya.shah@{domain}","OWNER","USER","ACTIVE","1002"),new($"aisha.khan@{domain}","MEMBER","USER","ACTIVE","1006"),new($"grace.chen@{domain}","MEMBER","USER","ACTIVE","1012")};
        // Delegate, membership and vacation maps are keyed by email and compare keys ignoring
        // case, so lookups with different casing still hit.
        var gmailDelegates = new Dictionary<string, List<Models.Admin.GmailDelegate>>(StringComparer.OrdinalIgnoreCase);
        gmailDelegates[$"alex.morgan@{domain}"] = new(){new($"aisha.khan@{domain}","accepted")};
        gmailDelegates[$"priya.shah@{domain}"] = new(){new($"grace.chen@{domain}","accepted")};
        gmailDelegates[$"research.shared@{domain}"] = new(){new($"marcus.lee@{domain}","accepted")};
        var vacation = new Dictionary<string, Models.Admin.VacationResponderSettings>(StringComparer.OrdinalIgnoreCase);
        // The vacation responder starts at seeding time and ends four days later, limited to the
        // same domain.
        vacation[$"priya.shah@{domain}"] = new() { Enabled = true, StartDate = now, EndDate = now.AddDays(4), Subject = "Out of office", Message = "Thanks for your message. I am out of office and will reply when I return.", ContactsOnly = false, DomainOnly = true };

        // Every new organization starts with the "owner" persona and the "Normal operation"
        // scenario. Shared contacts, audit comments and templates come from helpers so both data
        // sets build them the same way.
        var state = new DemoOrganizationState{Domain=domain,Personas=personas,ActivePersonaId="owner",Scenario="Normal operation",NotificationSettings=new DemoNotificationSettings{EmailsEnabled=true,Address=$"workspace-tools-notifications@{domain}",SendingUser=$"alex.morgan@{domain}",Recipients=[$"olivia.chen@{domain}",$"alex.morgan@{domain}"],SenderVerified=true},NotificationTemplates=SeedNotificationTemplates(),Users=users,SharedContacts=SeedSharedContacts(users,"Northwind Publishing"),ManagementGroups=groups,GenericIds=generic,Freelancers=freelancers,Mentions=mentions,AuditComments=SeedAuditComments(mentions),SensitiveUsers=sensitive,History=history,Groups=workspaceGroups,GroupMembers=groupMembership,GmailDelegates=gmailDelegates,VacationSettings=vacation,PmoEmails=[$"priya.shah@{domain}",$"aisha.khan@{domain}"]};
        // Drive and calendar data are assigned after construction. The permission seed looks up
        // items by the same ids that SeedDriveItems produces.
        state.DriveItems=SeedDriveItems(domain,false); state.SharedDrives=SeedSharedDrives(false); state.DrivePermissions=SeedDrivePermissions(domain,false);
        state.Calendars=SeedCalendars(users); state.CalendarAcls=SeedCalendarAcls(users); state.CalendarResources=SeedCalendarResources(domain,false); state.CalendarEvents=SeedCalendarEvents(users);
        return state;
    }

    /// <summary>
    /// Second data set, used for keys containing "demo2". Most records refer to users by list
    /// position, so reordering the user list changes owners, members and personas.
    /// </summary>
    private static DemoOrganizationState SeedContoso(string domain, DateTimeOffset now)
    {
        // Positions used below: 0 Devon Reed, 1 Elena Torres, 2 Harper Nguyen, 4 Fatima Ali, 5
        // Caleb Wright, 12 and 13 the shared accounts, 14 and 15 the freelancers.
        var users = new List<Core.Models.DirectoryUser>{U("2001",$"devon.reed@{domain}","Devon Reed","Infrastructure Director","Technology"),U("2002",$"elena.torres@{domain}","Elena Torres","Clinical Operations Manager","Clinical Operations"),U("2003",$"harper.nguyen@{domain}","Harper Nguyen","Compliance Analyst","Compliance"),U("2004",$"owen.bennett@{domain}","Owen Bennett","Product Designer","Product"),U("2005",$"fatima.ali@{domain}","Fatima Ali","Controller","Finance"),U("2006",$"caleb.wright@{domain}","Caleb Wright","Facilities Manager","Operations"),U("2007",$"meera.iyer@{domain}","Meera Iyer","Cloud Engineer","Technology"),U("2008",$"julian.park@{domain}","Julian Park","Security Engineer","Security"),U("2009",$"zoe.martin@{domain}","Zoe Martin","Partnerships Director","Growth"),U("2010",$"isabel.romero@{domain}","Isabel Romero","People Operations Lead","People"),U("2011",$"theo.jackson@{domain}","Theo Jackson","Care Coordinator","Clinical Operations"),U("2012",$"mina.cho@{domain}","Mina Cho","Customer Success Lead","Customer Success"),U("2013",$"records.shared@{domain}","Patient Records Shared","Shared Compliance Account","Compliance"),U("2014",$"facilities.shared@{domain}","Facilities Shared","Shared Operations Account","Operations"),U("2015",$"vendor.translation@{domain}","Translation Partner","Freelancer","Clinical Operations"),U("2016",$"vendor.security@{domain}","Security Assessor","Freelancer","Security")};
        var groups = new List<Services.Cloud.CloudOrganizationalUnitGovernance>();
        // The Google Group addresses here are fixed to demo2.example rather than built from the
        // domain parameter.
        groups.Add(G("MG-CONTOSO-TECH","Technology","Technology",users[0].Email,new List<string>{users[0].Email,users[6].Email,users[7].Email,users[15].Email},"",new List<string>{"all@demo2.example","technology@demo2.example"}));
        groups.Add(G("MG-CONTOSO-CLIN","Clinical Operations","Clinical Operations",users[1].Email,new List<string>{users[1].Email,users[10].Email,users[12].Email,users[14].Email},"",new List<string>{"all@demo2.example","clinical@demo2.example"}));
        groups.Add(G("MG-CONTOSO-OPS","Operations","Operations",users[5].Email,new List<string>{users[5].Email,users[13].Email,users[4].Email},"",new List<string>{"all@demo2.example"},new List<string>{"employees@demo2.example"}));
        // The records account was validated 83 days ago on a 90-day cycle and stays "Active". The
        // facilities account is 93 days out and is "Review Due".
        var generic = new List<Services.Cloud.CloudGenericIdGovernance>{new(){WatId="USR-CONTOSO-GEN-001",Email=users[12].Email,DisplayName=users[12].DisplayName,OwnerEmail=users[2].Email,ManagementGroupId="MG-CONTOSO-CLIN",ManagementGroupDisplayName="Clinical Operations",Purpose="Restricted records intake",CreatedUtc=now.AddMonths(-8),LastNeedValidatedUtc=now.AddDays(-83),ValidationFrequencyDays=90,Status="Active",Notes="Compliance review scheduled.",UpdatedUtc=now.AddDays(-9)},
            new(){WatId="USR-CONTOSO-GEN-002",Email=users[13].Email,DisplayName=users[13].DisplayName,OwnerEmail=users[5].Email,ManagementGroupId="MG-CONTOSO-OPS",ManagementGroupDisplayName="Operations",Purpose="Facilities vendor coordination",CreatedUtc=now.AddMonths(-3),LastNeedValidatedUtc=now.AddDays(-93),ValidationFrequencyDays=90,OptionalShutdownUtc=now.AddDays(12),Status="Review Due",Notes="Confirm ownership after office move.",UpdatedUtc=now.AddDays(-18)}};
        var freelancers = new List<Services.Cloud.CloudFreelancerGovernance>{new(){WatId="USR-CONTOSO-FR-001",Email=users[14].Email,DisplayName=users[14].DisplayName,AssignedPmEmail=users[1].Email,ManagementGroupId="MG-CONTOSO-CLIN",ManagementGroupDisplayName="Clinical Operations",StartUtc=now.AddMonths(-3),ExpectedDeactivationUtc=now.AddDays(6),Purpose="Localization of patient education material",Status="Active",Notes="Final Spanish review pending.",UpdatedUtc=now.AddDays(-1)},
            new(){WatId="USR-CONTOSO-FR-002",Email=users[15].Email,DisplayName=users[15].DisplayName,AssignedPmEmail=users[7].Email,ManagementGroupId="MG-CONTOSO-TECH",ManagementGroupDisplayName="Technology",StartUtc=now.AddMonths(-1),ExpectedDeactivationUtc=now.AddDays(20),Purpose="Annual security assessment",Status="Active",Notes="Evidence collection in progress.",UpdatedUtc=now.AddHours(-5)}};
        var mentions = new List<Services.Cloud.CloudAuditCommentNotification>();
        mentions.Add(new() { NotificationId = "CONTOSO-MENTION-001", OrganizationId = "DEMO-ORG-2", AuditEventId = "CONTOSO-AUDIT-2201", CommentId = "CONTOSO-COMMENT-2201", RecipientEmail = $"cameron.brooks@{domain}", ActorEmail = users[2].Email, ActorDisplayName = users[2].DisplayName, Kind = "Mention", AuditAction = "External assessor review", AuditTarget = users[15].Email, AuditDetails = "Evidence access expires in twenty days.", CommentText = $"@Cameron Brooks Please confirm the assessor still needs access to the security evidence drive.", CommentThread = "Security assessment access review", CreatedUtc = DateTime.Now.AddMinutes(-11), ActionCenterIsRead = false });
        // The owner persona uses an address built from the domain and is not among the sixteen
        // directory users. The other three reuse users 0, 2 and 4.
        var personas = new List<DemoPersona>{new("owner",$"cameron.brooks@{domain}","Cameron Brooks","Owner","Organization owner with full administrative access"),new("admin",users[0].Email,users[0].DisplayName,"Administrator","Workspace administrator who can perform standard administrative actions"),new("auditor",users[2].Email,users[2].DisplayName,"Auditor","Read-only compliance auditor"),new("license-admin",users[4].Email,users[4].DisplayName,"License Admin","License administrator with licensing access only")};
        var sensitive = new List<Services.Cloud.CloudSensitiveUser>{new(){WatId="USR-CONTOSO-SENS-001",Email=users[0].Email,DisplayName=users[0].DisplayName,AddedAt=now.AddMonths(-4)},new(){WatId="USR-CONTOSO-SENS-002",Email=users[4].Email,DisplayName=users[4].DisplayName,AddedAt=now.AddMonths(-2)},new(){WatId="USR-CONTOSO-SENS-003",Email=users[2].Email,DisplayName=users[2].DisplayName,AddedAt=now.AddDays(-25)}};
        var history = new List<Models.History.AdministrativeHistoryRecord>{H("CONTOSO-HIST-001",now.AddMinutes(-24),"Contoso Health","Freelancer access reviewed",users[15].Email,"Security evidence access retained.","Governance"),H("CONTOSO-HIST-002",now.AddHours(-3),"Contoso Health","Shared account owner changed",users[13].Email,$"Owner changed to {users[5].Email}.","Accounts"),H("CONTOSO-HIST-003",now.AddHours(-9),"Contoso Health","Sensitive User added",users[2].Email,"Compliance auditor protected.","Sensitive Users"),H("CONTOSO-HIST-004",now.AddDays(-1),"Contoso Health","Group membership updated",$"clinical-operations@{domain}","Care Coordinator added.","Groups"),H("CONTOSO-HIST-005",now.AddDays(-3),"Contoso Health","Drive sharing restricted","Security Assessment Evidence","Domain link removed (simulated).","Drive")};
        var workspaceGroups = new List<Models.Admin.WorkspaceGroup>{new($"company@{domain}","Contoso Company","Company announcements",users.Count,"CONTOSO-GRP-001"),new($"technology@{domain}","Technology","Infrastructure and engineering",4,"CONTOSO-GRP-002"),new($"clinical-operations@{domain}","Clinical Operations","Clinical programs and care coordination",4,"CONTOSO-GRP-003"),new($"compliance-review@{domain}","Compliance Review","Compliance and security reviewers",3,"CONTOSO-GRP-004")};
        var groupMembership = new Dictionary<string, List<Models.Admin.WorkspaceGroupMember>>(StringComparer.OrdinalIgnoreCase);
        // Membership keys are the group emails taken from workspaceGroups, so the two lists stay
        // aligned by index.
        groupMembership[workspaceGroups[0].Email] = users.Select(x=>new Models.Admin.WorkspaceGroupMember(x.Email,"MEMBER","USER","ACTIVE",x.Id)).ToList();
        groupMembership[workspaceGroups[1].Email] = new(){new(users[0].Email,"OWNER","USER","ACTIVE",users[0].Id),new(users[6].Email,"MEMBER","USER","ACTIVE",users[6].Id),new(users[7].Email,"MANAGER","USER","ACTIVE",users[7].Id),new(users[15].Email,"MEMBER","USER","ACTIVE",users[15].Id)};
        groupMembership[workspaceGroups[2].Email] = new(){new(users[1].Email,"OWNER","USER","ACTIVE",users[1].Id),new(users[10].Email,"MEMBER","USER","ACTIVE",users[10].Id),new(users[12].Email,"MEMBER","USER","ACTIVE",users[12].Id),new(users[14].Email,"MEMBER","USER","ACTIVE",users[14].Id)};
        groupMembership[workspaceGroups[3].Email] = new(){new(users[2].Email,"OWNER","USER","ACTIVE",users[2].Id),new(users[7].Email,"MEMBER","USER","ACTIVE",users[7].Id),new(users[15].Email,"MEMBER","USER","ACTIVE",users[15].Id)};
        // Here the delegates, vacation settings and PMO list are set after the initializer instead
        // of inside it. The result matches the first data set's layout.
        var state=new DemoOrganizationState{Domain=domain,Personas=personas,ActivePersonaId="owner",Scenario="Normal operation",NotificationSettings=new DemoNotificationSettings{EmailsEnabled=true,Address=$"workspace-tools-notifications@{domain}",SendingUser=users[0].Email,Recipients=[personas[0].Email,users[2].Email],SenderVerified=true},NotificationTemplates=SeedNotificationTemplates(),Users=users,SharedContacts=SeedSharedContacts(users,"Contoso Health"),ManagementGroups=groups,GenericIds=generic,Freelancers=freelancers,Mentions=mentions,AuditComments=SeedAuditComments(mentions),SensitiveUsers=sensitive,History=history,Groups=workspaceGroups,GroupMembers=groupMembership};
        var gmailDelegates = new Dictionary<string,List<Models.Admin.GmailDelegate>>(StringComparer.OrdinalIgnoreCase);
        gmailDelegates[users[1].Email]=[new(users[11].Email,"accepted")];
        gmailDelegates[users[12].Email]=[new(users[2].Email,"accepted")];
        state.GmailDelegates=gmailDelegates;
        var vacation=new Dictionary<string,Models.Admin.VacationResponderSettings>(StringComparer.OrdinalIgnoreCase);
        // ContactsOnly is not set here, so it keeps the type's default.
        vacation[users[1].Email]=new(){Enabled=true,StartDate=now,EndDate=now.AddDays(2),Subject="Out of office",Message="I am supporting an onsite clinical program and will respond when I return.",DomainOnly=true};
        state.VacationSettings=vacation;
        state.PmoEmails=[users[1].Email,users[5].Email];
        state.DriveItems=SeedDriveItems(domain,true); state.SharedDrives=SeedSharedDrives(true); state.DrivePermissions=SeedDrivePermissions(domain,true);
        state.Calendars=SeedCalendars(users); state.CalendarAcls=SeedCalendarAcls(users); state.CalendarResources=SeedCalendarResources(domain,true); state.CalendarEvents=SeedCalendarEvents(users);
        return state;
    }

    /// <summary>
    /// Restores one notification template in any organization, seeding it if needed, without
    /// checking demo mode. A key that exists in the defaults gets a fresh default copy; any other
    /// key is removed.
    /// </summary>
    public static void ResetNotificationTemplate(string organizationKey, string templateKey)
    {
        lock (Sync)
        {
            var state=GetStateUnsafe(NormalizeOrganizationKey(organizationKey));
            // The lookup uses the freshly built default dictionary, which ignores case. A new set
            // of template objects is built on each call, so the restored template shares no
            // instance with other organizations.
            if(SeedNotificationTemplates().TryGetValue(templateKey,out var template)) state.NotificationTemplates[templateKey]=template;
            else state.NotificationTemplates.Remove(templateKey);
        }
    }

    /// <summary>
    /// Ten Drive entries per data set: two root folders, their files and a limited-access
    /// subfolder, plus a folder and a file in each of two shared drives.
    /// </summary>
    private static List<DemoDriveItemState> SeedDriveItems(string domain, bool second)
    {
        var owner = second ? $"devon.reed@{domain}" : $"alex.morgan@{domain}";
        // "root" marks My Drive top-level items. Shared-drive folders use the shared drive id as
        // parent and also carry it as SharedDriveId, which links them to SeedSharedDrives.
        if (!second) return
        [
            D("N-F-001","Finance","root",null,true,owner),
            D("N-F-002","Publishing Projects","root",null,true,owner),
            D("N-D-001","Quarterly Budget.xlsx","N-F-001",null,false,$"jordan.kim@{domain}"),
            D("N-D-002","Vendor Forecast.pdf","N-F-001",null,false,$"jordan.kim@{domain}"),
            D("N-F-003","Fall Catalog","N-F-002",null,true,$"priya.shah@{domain}",true),
            D("N-D-003","Production Schedule.xlsx","N-F-003",null,false,$"samir.reddy@{domain}"),
            D("N-SF-001","Editorial","NORTHWIND-SD-001","NORTHWIND-SD-001",true,$"marcus.lee@{domain}"),
            D("N-SD-001","Manuscript Tracker.xlsx","N-SF-001","NORTHWIND-SD-001",false,$"marcus.lee@{domain}"),
            D("N-SF-002","Creative Assets","NORTHWIND-SD-002","NORTHWIND-SD-002",true,$"sofia.garcia@{domain}"),
            D("N-SD-002","Cover Concepts.pdf","N-SF-002","NORTHWIND-SD-002",false,$"sofia.garcia@{domain}")
        ];
        return
        [
            D("C-F-001","Compliance","root",null,true,owner),
            D("C-F-002","Security Assessment","root",null,true,owner),
            D("C-D-001","Risk Register.xlsx","C-F-001",null,false,$"harper.nguyen@{domain}"),
            D("C-D-002","Policy Review Calendar.docx","C-F-001",null,false,$"harper.nguyen@{domain}"),
            D("C-F-003","Evidence","C-F-002",null,true,$"julian.park@{domain}",true),
            D("C-D-003","Penetration Test Summary.pdf","C-F-003",null,false,$"julian.park@{domain}"),
            D("C-SF-001","Clinical Programs","CONTOSO-SD-001","CONTOSO-SD-001",true,$"elena.torres@{domain}"),
            D("C-SD-001","Program Schedule.xlsx","C-SF-001","CONTOSO-SD-001",false,$"elena.torres@{domain}"),
            D("C-SF-002","Audit Evidence","CONTOSO-SD-002","CONTOSO-SD-002",true,$"harper.nguyen@{domain}"),
            D("C-SD-002","Control Evidence Index.xlsx","C-SF-002","CONTOSO-SD-002",false,$"harper.nguyen@{domain}")
        ];
    }

    /// <summary>
    /// Two shared drives per data set whose ids match the SharedDriveId values in SeedDriveItems.
    /// Creation times are relative months in round-trip "O" format.
    /// </summary>
    private static List<Models.Admin.WorkspaceSharedDrive> SeedSharedDrives(bool second) => second ? [
        new("CONTOSO-SD-001","Clinical Programs",DateTimeOffset.Now.AddMonths(-10).ToString("O"),"false"),
        new("CONTOSO-SD-002","Compliance Evidence",DateTimeOffset.Now.AddMonths(-7).ToString("O"),"false")
    ] : [
        new("NORTHWIND-SD-001","Editorial Production",DateTimeOffset.Now.AddMonths(-14).ToString("O"),"false"),
        new("NORTHWIND-SD-002","Creative Library",DateTimeOffset.Now.AddMonths(-9).ToString("O"),"false")
    ];

    /// <summary>
    /// Builds an access list per Drive item id with exact, case-sensitive keys.
    /// </summary>
    private static Dictionary<string, List<Models.Admin.WorkspaceDrivePermission>> SeedDrivePermissions(string domain, bool second)
    {
        var group = second ? $"technology@{domain}" : $"it-team@{domain}";
        var result = new Dictionary<string, List<Models.Admin.WorkspaceDrivePermission>>(StringComparer.Ordinal);
        // Items are seeded again here only to read their ids and owners. Each item gets an owner
        // permission whose display name is the address's local part, e.g. "jordan.kim", plus read
        // access for the admin group.
        foreach (var item in SeedDriveItems(domain, second)) result[item.Id] = [new("PERM-" + item.Id + "-OWNER","user",item.Owner,"owner",item.Owner.Split('@')[0]), new("PERM-" + item.Id + "-ADMIN","group",group,"reader","Administrative team")];
        // One domain-wide reader is added to whichever item key the dictionary enumerates first,
        // so exactly one item appears shared with the whole domain.
        result[result.Keys.First()].Add(new("PERM-DOMAIN","domain",domain,"reader",domain));
        return result;
    }

    /// <summary>
    /// Two calendars per user: a primary calendar keyed by user id and a team calendar named from
    /// the department, e.g. "Client Services" becomes "team-client-services". ToDictionary throws
    /// if two users share an email, ignoring case.
    /// </summary>
    private static Dictionary<string,List<Models.Admin.WorkspaceCalendar>> SeedCalendars(IEnumerable<Core.Models.DirectoryUser> users) => users.ToDictionary(user => user.Email, user => new List<Models.Admin.WorkspaceCalendar>{new("primary-" + user.Id,user.DisplayName,"owner","America/New_York",true),new("team-" + user.Department.ToLowerInvariant().Replace(' ','-'),user.Department + " Team","writer","America/New_York",false)},StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each primary calendar gets an owner ACL for its user. Each team calendar gets a single
    /// domain reader ACL, added only for the first user seen in that department. Three Technology
    /// users therefore still produce one "team-technology" entry.
    /// </summary>
    private static Dictionary<string,List<Models.Admin.WorkspaceCalendarAcl>> SeedCalendarAcls(IEnumerable<Core.Models.DirectoryUser> users){var result=new Dictionary<string,List<Models.Admin.WorkspaceCalendarAcl>>(StringComparer.OrdinalIgnoreCase);foreach(var user in users){result["primary-" + user.Id]=[new("user:" + user.Email,"user",user.Email,"owner")];var key="team-" + user.Department.ToLowerInvariant().Replace(' ','-');if(!result.ContainsKey(key))result[key]=[new("domain:" + user.Email.Split('@')[1],"domain",user.Email.Split('@')[1],"reader")];}return result;}
    /// <summary>
    /// Two bookable rooms per data set with capacities and a building id; their addresses come from
    /// the domain parameter.
    /// </summary>
    private static List<Models.Admin.WorkspaceCalendarResource> SeedCalendarResources(string domain,bool second)=>second?[new("ROOM-C-101","room-c101@" + domain,"Clinical Conference Room","Video-enabled conference room",14,"CONTOSO-HQ"),new("ROOM-C-202","training-lab@" + domain,"Training Lab","Clinical training and workshops",28,"CONTOSO-HQ")]:[new("ROOM-N-101","boardroom@" + domain,"Northwind Boardroom","Executive meetings",18,"NORTHWIND-HQ"),new("ROOM-N-204","studio@" + domain,"Creative Studio","Design reviews and production",12,"NORTHWIND-HQ")];
    /// <summary>
    /// Only the first six users get an event: one 30-minute check-in starting a day after seeding,
    /// on their primary calendar.
    /// </summary>
    private static Dictionary<string,List<Models.Admin.WorkspaceCalendarEvent>> SeedCalendarEvents(IEnumerable<Core.Models.DirectoryUser> users){var result=new Dictionary<string,List<Models.Admin.WorkspaceCalendarEvent>>(StringComparer.OrdinalIgnoreCase);foreach(var user in users.Take(6))result["primary-" + user.Id]=[new("event-" + user.Id + "-1","Weekly team check-in",DateTimeOffset.Now.AddDays(1),DateTimeOffset.Now.AddDays(1).AddMinutes(30),user.Email,"confirmed")];return result;}
    /// <summary>
    /// Folders get the Google folder MIME type and everything else a generic binary type. Modified
    /// is two days before seeding, and limited defaults to false.
    /// </summary>
    private static DemoDriveItemState D(string id,string name,string parent,string? drive,bool folder,string owner,bool limited=false) => new() {Id=id,Name=name,ParentId=parent,SharedDriveId=drive,MimeType=folder?"application/vnd.google-apps.folder":"application/octet-stream",Owner=owner,Modified=DateTimeOffset.Now.AddDays(-2).ToString("O"),WebLink="https://demo.invalid/drive/" + id,LimitedAccess=limited};
    /// <summary>
    /// Every seeded user last signed in three days ago and is enrolled in two-step verification;
    /// Phone is not set.
    /// </summary>
    private static Core.Models.DirectoryUser U(string id,string email,string name,string title,string department)=>new(){Id=id,Email=email,DisplayName=name,Title=title,Department=department,LastLogin=DateTimeOffset.Now.AddDays(-3),IsEnrolledInTwoStepVerification=true};
    /// <summary>
    /// Freelancers are excluded, then the first twelve remaining users are kept, which drops both
    /// shared accounts in each data set. Names split on spaces: "Liam O'Connor" gives "Liam" and
    /// "O'Connor", and a one-word name gets an empty last name.
    /// </summary>
    private static List<Core.Models.SharedContact> SeedSharedContacts(IEnumerable<Core.Models.DirectoryUser> users,string company)=>users.Where(user=>!user.Title.Equals("Freelancer",StringComparison.OrdinalIgnoreCase)).Take(12).Select(user=>new Core.Models.SharedContact{Id="CONTACT-" + user.Id,Email=user.Email,DisplayName=user.DisplayName,FirstName=user.DisplayName.Split(' ',StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()??string.Empty,LastName=user.DisplayName.Split(' ',StringSplitOptions.RemoveEmptyEntries).Skip(1).FirstOrDefault()??string.Empty,Company=company,Department=user.Department,Title=user.Title,Phone=user.Phone}).ToList();
    /// <summary>
    /// Each mention becomes one read-only audit comment under its audit event id, so events with
    /// several mentions collect several comments. The author id is "DEMO-USER-" plus the actor's
    /// email.
    /// </summary>
    private static Dictionary<string,List<Services.Cloud.CloudAuditComment>> SeedAuditComments(IEnumerable<Services.Cloud.CloudAuditCommentNotification> notifications)=>notifications.GroupBy(item=>item.AuditEventId,StringComparer.OrdinalIgnoreCase).ToDictionary(group=>group.Key,group=>group.Select(item=>new Services.Cloud.CloudAuditComment{CommentId=item.CommentId,AuditEventId=item.AuditEventId,AuthorUserId="DEMO-USER-" + item.ActorEmail,AuthorEmail=item.ActorEmail,AuthorDisplayName=item.ActorDisplayName,Text=item.CommentText,CreatedUtc=item.CreatedUtc,CanEdit=false}).ToList(),StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Three default templates keyed case-insensitively, each with sample placeholder values. The
    /// dueDate sample is seven days from today in the current culture's short date format. H builds
    /// history entries that always report the same demo actor, success and exit code 0.
    /// </summary>
    private static Dictionary<string,Services.Cloud.CloudNotificationTemplate> SeedNotificationTemplates(){var templates=new[]{new Services.Cloud.CloudNotificationTemplate{Key="audit-mention",DisplayName="Audit mention",Subject="You were mentioned in {organizationName}",Body="{actorDisplayName} mentioned you on {auditAction} for {auditTarget}.\n\n{commentText}\n\nOpen WAT to view the audit item and reply."},new Services.Cloud.CloudNotificationTemplate{Key="license-notice",DisplayName="License notice",Subject="Workspace Admin Tools license notice for {organizationName}",Body="A Workspace Admin Tools license event requires review.\n\nOrganization: {organizationName}\nStatus: {status}"},new Services.Cloud.CloudNotificationTemplate{Key="governance-review",DisplayName="Governance review",Subject="Account governance review required",Body="{target} requires review by {dueDate}. Open WAT for details."}};foreach(var item in templates)item.Placeholders=new Dictionary<string,string>(StringComparer.Ordinal){["organizationName"]="Demo organization",["actorDisplayName"]="Demo Administrator",["auditAction"]="Simulated administrative action",["auditTarget"]="demo.user@example.invalid",["commentText"]="Please review this simulated audit item.",["status"]="Action required",["target"]="demo.user@example.invalid",["dueDate"]=DateTime.Today.AddDays(7).ToString("d")};return templates.ToDictionary(item=>item.Key,item=>item,StringComparer.OrdinalIgnoreCase);}private static Models.History.AdministrativeHistoryRecord H(string eventId,DateTimeOffset when,string organization,string action,string target,string summary,string connector)=>new() {EventId=eventId,Timestamp=when,Organization=organization,ActorDisplayName="Demo Administrator",ActorEmail="demo.admin@demo.invalid",Action=action,Target=target,Summary=summary,Connector=connector,Success=true,ExitCode=0};
    /// <summary>
    /// Top-level groups pass the default "" as parent. The owner is the only administrator. Members
    /// are copied into a new list, and null group lists become empty lists, so the groups share no
    /// list instances with the caller.
    /// </summary>
    private static Services.Cloud.CloudOrganizationalUnitGovernance G(string id,string path,string name,string owner,List<string> members,string parentId = "", List<string>? inheritedGroups = null, List<string>? directOnlyGroups = null)
        => new() { ManagementGroupId = id, OrganizationalUnitPath = path, DisplayName = name, ParentManagementGroupId = parentId, OwnerEmail = owner, AdministratorEmails = [owner], MemberEmails = [.. members], GoogleGroupEmails = inheritedGroups ?? new(), DirectOnlyGoogleGroupEmails = directOnlyGroups ?? new(), UpdatedAt = DateTimeOffset.Now.AddDays(-5) };
}
