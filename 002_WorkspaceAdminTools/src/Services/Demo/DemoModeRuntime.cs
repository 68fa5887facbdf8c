/*
 * Keeps a process-wide simulated organization for Demo Mode, with an active flag, a simulated
 * role, the selected organization key and one seeded data set per key, all held in static fields.
 * Start turns the mode on and seeds the chosen organization. SetOrganization switches between data
 * sets, and Current hands callers the live state object for the selected key. Each data set is
 * created once, the first time its key is used, and then kept with any edits until Reset clears
 * everything. Seed builds the fixed sample data with timestamps relative to the moment of seeding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.Services.Demo
{
    public static class DemoModeRuntime
    {
        /// <summary>
        /// Every member that writes the properties or reads or writes States takes this lock, and
        /// GetStateUnsafe relies on its callers already holding it.
        /// </summary>
        private static readonly object Sync = new();
        /// <summary>
        /// Keys compare without regard to case, and NormalizeOrganizationKey also lowercases them,
        /// so " Demo.Example" and "demo.example" reach the same entry.
        /// </summary>
        private static readonly Dictionary<string, DemoOrganizationState> States = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// False until Start runs, and set back to false by Reset.
        /// </summary>
        public static bool IsActive { get; private set; }
        /// <summary>
        /// The default matches the fallback in NormalizeRole, so a blank role and a fresh runtime
        /// both act as Owner.
        /// </summary>
        public static string Role { get; private set; } = "Owner";
        public static string OrganizationKey { get; private set; } = "demo.example";
        /// <summary>
        /// True only while the mode is active and the role is Owner or Administrator in any casing:
        /// "administrator" passes, "Viewer" does not, and an inactive runtime fails even with the
        /// default Owner role.
        /// </summary>
        public static bool CanModifyOrganizationData => IsActive && (string.Equals(Role, "Owner", StringComparison.OrdinalIgnoreCase) || string.Equals(Role, "Administrator", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Calling Start again with a key that is already seeded keeps the existing, possibly
        /// edited state rather than reseeding it.
        /// </summary>
        public static void Start(string role, string organizationKey)
        {
            lock (Sync)
            {
                IsActive = true;
                Role = NormalizeRole(role);
                OrganizationKey = NormalizeOrganizationKey(organizationKey);
                // The result is discarded because the call is made only to seed the organization
                // now, so a later Current call finds it ready.
                _ = GetStateUnsafe(OrganizationKey);
            }
        }

        /// <summary>
        /// Neither checks IsActive nor touches any organization state; only the permission check
        /// reads the new role.
        /// </summary>
        public static void SetRole(string role)
        {
            lock (Sync) Role = NormalizeRole(role);
        }

        /// <summary>
        /// Switching back to an earlier key returns that key's existing state object with its
        /// changes, because entries are only ever added here.
        /// </summary>
        public static void SetOrganization(string organizationKey)
        {
            lock (Sync)
            {
                OrganizationKey = NormalizeOrganizationKey(organizationKey);
                _ = GetStateUnsafe(OrganizationKey);
            }
        }

        /// <summary>
        /// Returns the shared state object itself, so changes a caller makes to its lists are
        /// visible to every later caller; the lock covers only the lookup, not later use of the
        /// object.
        /// </summary>
        public static DemoOrganizationState Current
        {
            get { lock (Sync) { if (!IsActive) throw new InvalidOperationException("Demo Mode is not active."); return GetStateUnsafe(OrganizationKey); } }
        }

        /// <summary>
        /// Throws both when the mode is inactive and when the role is not Owner or Administrator;
        /// callers are expected to call it before changing organization data.
        /// </summary>
        public static void EnsureOrganizationWriteAllowed()
        {
            if (!CanModifyOrganizationData) throw new InvalidOperationException("The simulated " + Role + " role does not have permission to modify organization data.");
        }

        /// <summary>
        /// Clearing States means the next Start seeds fresh data, with timestamps taken from that
        /// new moment.
        /// </summary>
        public static void Reset()
        {
            lock (Sync)
            {
                IsActive = false;
                Role = "Owner";
                OrganizationKey = "demo.example";
                States.Clear();
            }
        }

        /// <summary>
        /// Lazily creates and stores the seeded state on first request for a key; callers must hold
        /// Sync because the dictionary itself is not synchronized.
        /// </summary>
        private static DemoOrganizationState GetStateUnsafe(string key)
        {
            if (!States.TryGetValue(key, out var state)) { state = Seed(key); States[key] = state; }
            return state;
        }

        /// <summary>
        /// Null or whitespace becomes Owner; any other value is trimmed but keeps its casing, which
        /// is fine because role checks ignore case.
        /// </summary>
        private static string NormalizeRole(string role) => string.IsNullOrWhiteSpace(role) ? "Owner" : role.Trim();
        /// <summary>
        /// For example " Demo2.Example " becomes "demo2.example", and null or blank becomes
        /// "demo.example".
        /// </summary>
        private static string NormalizeOrganizationKey(string key) => string.IsNullOrWhiteSpace(key) ? "demo.example" : key.Trim().ToLowerInvariant();

        /// <summary>
        /// Only two data variants exist: any key containing "demo2" in any case, such as
        /// "mydemo2site", gets the demo2.example addresses, and every other key, such as
        /// "acme.test", gets demo.example data.
        /// </summary>
        private static DemoOrganizationState Seed(string key)
        {
            var demo2 = key.Contains("demo2", StringComparison.OrdinalIgnoreCase);
            // Captured once so that all relative dates in this data set agree with each other.
            var now = DateTimeOffset.Now;
            var domain = demo2 ? "demo2.example" : "demo.example";
            // Sixteen users with ids 1001 to 1016; the shared and vendor accounts are among them
            // so the governance, group and delegate entries below point at real directory users.
            var users = new List<DirectoryUser> {
                U("1001","alex.morgan@"+domain,"Alex Morgan","IT Director","IT"), U("1002","priya.shah@"+domain,"Priya Shah","Project Manager","Publishing"),
                U("1003","marcus.lee@"+domain,"Marcus Lee","Senior Editor","Editorial"), U("1004","sofia.garcia@"+domain,"Sofia Garcia","Designer","Creative"),
                U("1005","jordan.kim@"+domain,"Jordan Kim","Finance Manager","Finance"), U("1006","aisha.khan@"+domain,"Aisha Khan","Program Manager","Operations"),
                U("1007","liam.oconnor@"+domain,"Liam O'Connor","Engineer","Technology"), U("1008","maya.patel@"+domain,"Maya Patel","QA Lead","Technology"),
                U("1009","ethan.williams@"+domain,"Ethan Williams","Sales Manager","Sales"), U("1010","nora.hassan@"+domain,"Nora Hassan","HR Manager","People"),
                U("1011","samir.reddy@"+domain,"Samir Reddy","Production Lead","Publishing"), U("1012","grace.chen@"+domain,"Grace Chen","Account Manager","Client Services"),
                U("1013","research.shared@"+domain,"Research Shared","Shared Research Account","Editorial"), U("1014","events.shared@"+domain,"Events Shared","Shared Events Account","Operations"),
                U("1015","vendor.adobe@"+domain,"Adobe Production Vendor","Freelancer","Creative"), U("1016","vendor.qa@"+domain,"QA Contractor","Freelancer","Technology")
            };
            // Three top-level groups with no parent; G makes each owner the only administrator,
            // and only the Operations group gets a direct-only group.
            var mg = new List<CloudOrganizationalUnitGovernance> {
                G("MG-DEMO-IT","Technology","Technology","alex.morgan@"+domain, new[]{"alex.morgan@"+domain,"liam.oconnor@"+domain,"maya.patel@"+domain,"vendor.qa@"+domain}, inheritedGroups: new[]{"all@"+domain,"technology@"+domain}),
                G("MG-DEMO-PUB","Publishing","Publishing","priya.shah@"+domain, new[]{"priya.shah@"+domain,"marcus.lee@"+domain,"samir.reddy@"+domain,"research.shared@"+domain}, inheritedGroups: new[]{"all@"+domain,"content-dev@"+domain}),
                G("MG-DEMO-OPS","Operations","Operations","aisha.khan@"+domain, new[]{"aisha.khan@"+domain,"events.shared@"+domain,"vendor.adobe@"+domain}, inheritedGroups: new[]{"all@"+domain}, directOnlyGroups: new[]{"employees@"+domain})
            };
            // GEN-001 was validated 74 days ago on a 90-day cycle, leaving 16 days, while GEN-002
            // was validated 95 days ago, 5 days past its cycle, which is why it carries Review
            // Due.
            var generic = new List<CloudGenericIdGovernance>{
                new(){WatId="USR-DEMO-GEN-001",Email="research.shared@"+domain,DisplayName="Research Shared",OwnerEmail="marcus.lee@"+domain,ManagementGroupId="MG-DEMO-PUB",ManagementGroupDisplayName="Publishing",Purpose="Shared research and reference subscriptions",CreatedUtc=now.AddMonths(-11),LastNeedValidatedUtc=now.AddDays(-74),ValidationFrequencyDays=90,OptionalShutdownUtc=now.AddDays(3),Status="Active",Notes="Quarterly validation required.",UpdatedUtc=now.AddDays(-12)},
                new(){WatId="USR-DEMO-GEN-002",Email="events.shared@"+domain,DisplayName="Events Shared",OwnerEmail="aisha.khan@"+domain,ManagementGroupId="MG-DEMO-OPS",ManagementGroupDisplayName="Operations",Purpose="Conference and event registrations",CreatedUtc=now.AddMonths(-6),LastNeedValidatedUtc=now.AddDays(-95),ValidationFrequencyDays=90,OptionalShutdownUtc=null,Status="Review Due",Notes="Ownership review due.",UpdatedUtc=now.AddDays(-30)}};
            // FR-001's expected deactivation is one day after seeding and FR-002's one day before,
            // which matches its Pending Deactivation status; each vendor also appears in the
            // member list of the group named here.
            var contractors = new List<CloudFreelancerGovernance>{
                new(){WatId="USR-DEMO-FR-001",Email="vendor.adobe@"+domain,DisplayName="Adobe Production Vendor",AssignedPmEmail="priya.shah@"+domain,ManagementGroupId="MG-DEMO-OPS",ManagementGroupDisplayName="Operations",StartUtc=now.AddMonths(-4),ExpectedDeactivationUtc=now.AddDays(1),Purpose="InDesign production overflow",Status="Active",Notes="Extension may be required.",UpdatedUtc=now.AddDays(-2)},
                new(){WatId="USR-DEMO-FR-002",Email="vendor.qa@"+domain,DisplayName="QA Contractor",AssignedPmEmail="maya.patel@"+domain,ManagementGroupId="MG-DEMO-IT",ManagementGroupDisplayName="Technology",StartUtc=now.AddMonths(-2),ExpectedDeactivationUtc=now.AddDays(-1),Purpose="Release validation",Status="Pending Deactivation",Notes="Project completed.",UpdatedUtc=now.AddHours(-7)}};
            // One mention per variant: demo2 gets one 4 minutes old that is unread and
            // unacknowledged, and the default variant gets one 3 hours old that is read and was
            // acknowledged 2 hours ago. These times use DateTime.Now, not the captured now.
            var mentions = new List<CloudAuditCommentNotification>{
                new(){NotificationId=demo2?"DEMO2-MENTION-NEW":"DEMO-MENTION-001",OrganizationId=demo2?"DEMO-ORG-2":"DEMO-ORG-1",AuditEventId="DEMO-AUDIT-1001",CommentId="DEMO-COMMENT-1001",RecipientEmail="demo.admin@"+domain,ActorEmail="priya.shah@"+domain,ActorDisplayName="Priya Shah",Kind="Mention",AuditAction="Freelancer review",AuditTarget="vendor.adobe@"+domain,AuditDetails="Expected deactivation date is approaching.",CommentText=demo2?"@Demo Administrator Can you review this before tomorrow?":"@Demo Administrator Please confirm whether this contractor should be extended.",CommentThread="Demo discussion thread",CreatedUtc=demo2?DateTime.Now.AddMinutes(-4):DateTime.Now.AddHours(-3),ActionCenterIsRead=!demo2,AcknowledgedUtc=demo2?null:DateTime.Now.AddHours(-2)}};
            var sensitive = new List<CloudSensitiveUser>{
                new(){WatId="USR-DEMO-SENS-001",Email="alex.morgan@"+domain,DisplayName="Alex Morgan",AddedAt=now.AddMonths(-5)},
                new(){WatId="USR-DEMO-SENS-002",Email="jordan.kim@"+domain,DisplayName="Jordan Kim",AddedAt=now.AddMonths(-3)},
                new(){WatId="USR-DEMO-SENS-003",Email="nora.hassan@"+domain,DisplayName="Nora Hassan",AddedAt=now.AddMonths(-1)}};
            // Listed newest first, at 18 minutes, 2 hours, 6 hours, 1 day and 2 days before
            // seeding, and labelled with the variant's organization name.
            var hist = new List<AdministrativeHistoryRecord>{
                H("DEMO-HIST-001",now.AddMinutes(-18),demo2?"Demo 2":"Demo Mode","Freelancer updated","vendor.adobe@"+domain,"Expected deactivation date changed to tomorrow.","Governance"),
                H("DEMO-HIST-002",now.AddHours(-2),demo2?"Demo 2":"Demo Mode","Management Group member moved","vendor.qa@"+domain,"Moved to Technology.","Management Groups"),
                H("DEMO-HIST-003",now.AddHours(-6),demo2?"Demo 2":"Demo Mode","Sensitive User added","jordan.kim@"+domain,"Added to Sensitive Users.","Sensitive Users"),
                H("DEMO-HIST-004",now.AddDays(-1),demo2?"Demo 2":"Demo Mode","Generic ID review requested","research.shared@"+domain,"Early review requested from account owner.","Governance"),
                H("DEMO-HIST-005",now.AddDays(-2),demo2?"Demo 2":"Demo Mode","Drive permission reviewed","Quarterly Budget.xlsx","External viewer removed (simulated).","Drive")};
            // The All Staff count is taken from users.Count, giving 16; the other counts are
            // literals that match the member lists built below.
            var groups = new List<WorkspaceGroup>{
                new("all-staff@"+domain,"All Staff","Company-wide announcements and collaboration",users.Count,"DEMO-GRP-001"),
                new("it-team@"+domain,"IT Team","Technology operations and support",4,"DEMO-GRP-002"),
                new("publishing@"+domain,"Publishing","Editorial and production team",4,"DEMO-GRP-003"),
                new("project-managers@"+domain,"Project Managers","Project management distribution group",3,"DEMO-GRP-004")};
            // Keyed by group email without regard to case; All Staff takes every seeded user as an
            // active MEMBER, and the other lists carry the same user ids as the directory.
            var membership = new Dictionary<string,List<WorkspaceGroupMember>>(StringComparer.OrdinalIgnoreCase){
                ["all-staff@"+domain]=users.Select(x=>new WorkspaceGroupMember(x.Email,"MEMBER","USER","ACTIVE",x.Id)).ToList(),
                ["it-team@"+domain]=new(){new WorkspaceGroupMember("alex.morgan@"+domain,"OWNER","USER","ACTIVE","1001"),new WorkspaceGroupMember("liam.oconnor@"+domain,"MEMBER","USER","ACTIVE","1007"),new WorkspaceGroupMember("maya.patel@"+domain,"MANAGER","USER","ACTIVE","1008"),new WorkspaceGroupMember("vendor.qa@"+domain,"MEMBER","USER","ACTIVE","1016")},
                ["publishing@"+domain]=new(){new WorkspaceGroupMember("priya.shah@"+domain,"MANAGER","USER","ACTIVE","1002"),new WorkspaceGroupMember("marcus.lee@"+domain,"MEMBER","USER","ACTIVE","1003"),new WorkspaceGroupMember("samir.reddy@"+domain,"MEMBER","USER","ACTIVE","1011"),new WorkspaceGroupMember("research.shared@"+domain,"MEMBER","USER","ACTIVE","1013")},
                ["project-managers@"+domain]=new(){new WorkspaceGroupMember("priya.shah@"+domain,"OWNER","USER","ACTIVE","1002"),new WorkspaceGroupMember("aisha.khan@"+domain,"MEMBER","USER","ACTIVE","1006"),new WorkspaceGroupMember("grace.chen@"+domain,"MEMBER","USER","ACTIVE","1012")}
            };
            // Keyed by mailbox owner, with each list holding the accounts that have delegated
            // access to that mailbox.
            var delegates = new Dictionary<string,List<GmailDelegate>>(StringComparer.OrdinalIgnoreCase){
                ["alex.morgan@"+domain]=new(){new GmailDelegate("aisha.khan@"+domain,"accepted")},
                ["priya.shah@"+domain]=new(){new GmailDelegate("grace.chen@"+domain,"accepted")},
                ["research.shared@"+domain]=new(){new GmailDelegate("marcus.lee@"+domain,"accepted")}
            };
            // Only one user has an out-of-office reply, running from seeding time to four days
            // later and limited to the domain.
            var vac = new Dictionary<string,VacationResponderSettings>(StringComparer.OrdinalIgnoreCase){["priya.shah@"+domain]=new(){Enabled=true,StartDate=now,EndDate=now.AddDays(4),Subject="Out of office",Message="Thanks for your message. I am out of office and will reply when I return.",ContactsOnly=false,DomainOnly=true}};
            return new DemoOrganizationState{Domain=domain,Users=users,ManagementGroups=mg,GenericIds=generic,Freelancers=contractors,Mentions=mentions,SensitiveUsers=sensitive,History=hist,Groups=groups,GroupMembers=membership,GmailDelegates=delegates,VacationSettings=vac,PmoEmails=new(){"priya.shah@"+domain,"aisha.khan@"+domain}};
        }

        /// <summary>
        /// Each call reads the clock again, so every user's last login is about three days before
        /// seeding, and all are enrolled in two-step verification.
        /// </summary>
        private static DirectoryUser U(string id,string email,string name,string title,string department)=>new(){Id=id,Email=email,DisplayName=name,Title=title,Department=department,LastLogin=DateTimeOffset.Now.AddDays(-3),IsEnrolledInTwoStepVerification=true};
        /// <summary>
        /// Every history record has the same demo actor, a success flag and exit code 0; the actor
        /// email stays on demo.invalid whatever the variant's domain.
        /// </summary>
        private static AdministrativeHistoryRecord H(string eventId,DateTimeOffset when,string organization,string action,string target,string summary,string connector)=>new(){EventId=eventId,Timestamp=when,Organization=organization,ActorDisplayName="Demo Administrator",ActorEmail="demo.admin@demo.invalid",Action=action,Target=target,Summary=summary,Connector=connector,Success=true,ExitCode=0};
        /// <summary>
        /// An empty parentId marks a top-level group, null group lists become empty lists, and the
        /// owner is copied in as the only administrator.
        /// </summary>
        private static CloudOrganizationalUnitGovernance G(string id,string path,string name,string owner,IEnumerable<string> members,string parentId="",IEnumerable<string> inheritedGroups=null,IEnumerable<string> directOnlyGroups=null)=>new(){ManagementGroupId=id,OrganizationalUnitPath=path,DisplayName=name,ParentManagementGroupId=parentId,OwnerEmail=owner,AdministratorEmails=new(){owner},MemberEmails=members.ToList(),GoogleGroupEmails=inheritedGroups?.ToList()??new(),DirectOnlyGoogleGroupEmails=directOnlyGroups?.ToList()??new(),UpdatedAt=DateTimeOffset.Now.AddDays(-5)};
    }
}
