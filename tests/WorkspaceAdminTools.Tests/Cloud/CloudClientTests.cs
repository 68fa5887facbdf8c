/*
 * Runs WorkspaceAuditApiClient against the demo runtime, which the constructor starts as Owner on
 * demo.example for every test. Each test reads or changes simulated organization data, switches
 * the role or scenario, or resets the runtime to show a call being refused. Refusals are checked
 * through the message of an InvalidOperationException. Dispose resets the demo runtime and puts
 * back the audit API environment variable captured when the instance was built. That lets the last
 * two tests override the variable and read ApplicationEndpoints.AuditApiBaseUri without affecting
 * later tests.
 */
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;
using Xunit;

namespace WorkspaceAdminTools.Tests.Cloud;

// The maker's cloud is not reachable here: demo mode answers from the simulated organizations,
// and outside it every call must stop before a request leaves the process.
[Collection("DemoModeRuntime")]
public sealed class CloudClientTests : IDisposable
{
    /// <summary>
    /// Identifier of a simulated organization; the licensing console resolves this id to "Northwind
    /// Publishing".
    /// </summary>
    private const string Northwind = "11111111-1111-4111-8111-111111111111";
    private const string Contoso = "22222222-2222-4222-8222-222222222222";
    /// <summary>
    /// Captured once per test instance, because xUnit builds a new instance for each test, and
    /// written back in Dispose; a null value removes the variable again.
    /// </summary>
    private readonly string? _auditApiUrl = Environment.GetEnvironmentVariable(ApplicationEndpoints.EnvironmentVariable);
    /// <summary>
    /// Field initializers run before the constructor body, so this client exists before demo mode
    /// starts; the tests expect its calls to see whatever demo state is current when they run.
    /// </summary>
    private readonly WorkspaceAuditApiClient _client = new(new GoogleIdentityService());

    public CloudClientTests() => DemoModeRuntime.Start("Owner", "demo.example");

    public void Dispose()
    {
        // Leaves demo mode so the next test in the collection starts from no runtime at all.
        DemoModeRuntime.Reset();
        Environment.SetEnvironmentVariable(ApplicationEndpoints.EnvironmentVariable, _auditApiUrl);
    }

    [Fact]
    public async Task Without_demo_mode_or_a_Google_session_a_cloud_call_is_refused_before_any_request()
    {
        // With demo mode gone and a fresh GoogleIdentityService holding no session,
        // GetSessionAsync has nothing to use and must refuse.
        DemoModeRuntime.Reset();

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => new WorkspaceAuditApiClient(new GoogleIdentityService()).GetSessionAsync());

        Assert.Contains("No Google session is available", refused.Message);
    }

    [Fact]
    public async Task In_demo_mode_a_call_without_a_simulated_answer_is_refused_before_any_request()
    {
        // Demo mode is active but has no simulated audit-events page, so the call reaches the
        // real-request path, which demo mode blocks with this exact message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.GetAuditEventsPageAsync(Northwind, new CloudAuditQuery()));

        Assert.Equal("Real WAT cloud requests are disabled while Demo Mode is active.", refused.Message);
    }

    [Fact]
    public async Task The_demo_session_holds_both_simulated_organizations_for_the_signed_in_persona()
    {
        var session = await _client.GetSessionAsync();

        Assert.Equal("olivia.chen@demo.example", session.User.Email);
        // Both simulated organizations are returned, in this order, and the Owner persona holds
        // the same role in each.
        Assert.Equal(["demo.example", "demo2.example"], session.Organizations.Select(o => o.PrimaryDomain));
        Assert.All(session.Organizations, o => Assert.Equal("Owner", o.Role));
    }

    [Fact]
    public async Task Demo_members_are_the_organization_personas_except_the_licence_admin()
    {
        var members = await _client.GetMembersAsync(Contoso);

        Assert.Contains(members, m => m.Email == "cameron.brooks@demo2.example" && m.Role == "Owner");
        // Contoso lists three personas; the License Admin persona is left out, which the next
        // check confirms by rejecting any role containing "License".
        Assert.Equal(3, members.Count);
        Assert.DoesNotContain(members, m => m.Role.Contains("License"));
    }

    [Fact]
    public async Task A_demo_invitation_is_pending_for_the_trimmed_address()
    {
        // The address has spaces on both sides; the stored invitation keeps only the trimmed form
        // and records the Owner persona's demo user id as the inviter.
        var invitation = await _client.CreateInvitationAsync(Northwind, "  new.admin@demo.example ", "Administrator");

        Assert.Equal("new.admin@demo.example", invitation.Email);
        Assert.Equal("Pending", invitation.Status);
        Assert.Equal("DEMO-USER-owner", invitation.InvitedByUserId);
    }

    [Fact]
    public async Task A_viewer_cannot_invite_and_is_told_no_demo_data_changed()
    {
        // Starting again as Viewer replaces the Owner session set up by the constructor.
        DemoModeRuntime.Start("Viewer", "demo.example");

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.CreateInvitationAsync(Northwind, "new.admin@demo.example", "Administrator"));

        Assert.Contains("signed in as Viewer and cannot modify organization data", refused.Message);
    }

    [Fact]
    public async Task An_administrator_may_not_change_licensing_data_such_as_a_feedback_status()
    {
        // The report is submitted while still Owner; the role is lowered only afterwards, so only
        // the status change is refused.
        var report = await _client.SubmitFeedbackAsync("Bug", "Export fails", "Steps", "1.0", "Linux", "", Northwind);
        DemoModeRuntime.SetRole("Administrator");

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.UpdateFeedbackReportAsync(report.ReportId, "Resolved"));

        Assert.Contains("cannot modify licensing data", refused.Message);
        // The report object returned by the submission still reads New after the refused update.
        Assert.Equal("New", report.Status);
    }

    [Fact]
    public async Task A_demo_audit_comment_that_names_a_persona_notifies_that_persona()
    {
        // The outbox count is taken first so the final check proves exactly one notification was
        // added, whatever the seed already holds.
        var before = DemoModeRuntime.Current.NotificationSettings.Outbox.Count;

        await _client.AddAuditCommentAsync(Northwind, "DEMO-AUDIT-1001", "Nora Hassan, please review.");

        Assert.Contains(await _client.GetAuditCommentsAsync(Northwind, "DEMO-AUDIT-1001"), c => c.Text == "Nora Hassan, please review.");
        Assert.Contains(await _client.GetPendingAuditCommentNotificationsAsync(Northwind), n => n.RecipientEmail == "nora.hassan@demo.example");
        Assert.Equal(before + 1, DemoModeRuntime.Current.NotificationSettings.Outbox.Count);
    }

    [Fact]
    public async Task The_audit_outage_scenario_blocks_changes_but_not_reads()
    {
        // This scenario makes writes to audit comments fail while reads keep returning the seeded
        // comments.
        DemoModeRuntime.SetScenario(DemoScenario.AuditUnavailable);

        var comments = await _client.GetAuditCommentsAsync(Northwind, "DEMO-AUDIT-1001");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.AddAuditCommentAsync(Northwind, "DEMO-AUDIT-1001", "Noted."));

        Assert.NotEmpty(comments);
        Assert.Contains("audit service is unavailable", refused.Message);
        // The refused comment was not stored as a side effect.
        Assert.DoesNotContain(await _client.GetAuditCommentsAsync(Northwind, "DEMO-AUDIT-1001"), c => c.Text == "Noted.");
    }

    [Fact]
    public async Task Acknowledging_the_demo_terms_makes_them_current_for_that_organization_only()
    {
        // A random id outside the simulated organizations; acknowledgment is still accepted and
        // recorded against it.
        var organization = Guid.NewGuid().ToString();
        var terms = await _client.GetCurrentTermsAsync();

        var status = await _client.AcknowledgeOrganizationTermsAsync(organization, terms.Version);

        Assert.True(status.IsCurrent);
        Assert.Equal("olivia.chen@demo.example", status.AcceptedByEmail);
        Assert.True((await _client.GetOrganizationTermsAcceptanceAsync(organization)).IsCurrent);
        // A second random id shows that the acknowledgment applies to one organization, not to all
        // of them.
        Assert.False((await _client.GetOrganizationTermsAcceptanceAsync(Guid.NewGuid().ToString())).IsCurrent);
    }

    [Fact]
    public void An_HTTPS_audit_API_override_becomes_the_base_address_with_a_trailing_slash()
    {
        Environment.SetEnvironmentVariable(ApplicationEndpoints.EnvironmentVariable, "https://audit.internal.example/wat");

        // The path segment is kept and a trailing slash is appended, so relative request paths
        // resolve under /wat rather than replacing it.
        Assert.Equal("https://audit.internal.example/wat/", ApplicationEndpoints.AuditApiBaseUri.ToString());
    }

    [Fact]
    public void A_plain_HTTP_audit_API_override_is_refused()
    {
        Environment.SetEnvironmentVariable(ApplicationEndpoints.EnvironmentVariable, "http://audit.internal.example");

        // The property throws on read, so a plain HTTP address to a non-loopback host never
        // becomes a base address.
        var refused = Assert.Throws<InvalidOperationException>(() => ApplicationEndpoints.AuditApiBaseUri);

        Assert.Contains("non-loopback HTTPS", refused.Message);
    }
}
