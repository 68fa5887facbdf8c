/*
 * Implements the notification-template, audit-comment and feedback operations of the audit API
 * client, and each method takes one of two paths. When demo mode is active, the method works on
 * in-memory demo state. Most of these demo branches first call a DemoModeRuntime guard. Emails in
 * demo mode are simulated by appending previews to the notification outbox. Otherwise the method
 * builds a request with CreateRequest, sends it through the shared _httpClient, passes the
 * response to EnsureSuccessAsync and deserializes the JSON body. List reads turn a null body into
 * an empty list, while single-object results throw InvalidOperationException.
 */
using System.Net.Http.Json;
using WorkspaceAdminTools.Services.Demo;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
{
    /// <summary>
    /// Sends a test rendering of a subject and body for one notification template and returns the
    /// recipient plus a printable message.
    /// </summary>
    public async Task<CloudNotificationTemplateTestResult> TestNotificationTemplateAsync(
        string organizationId,
        string templateKey,
        string subject,
        string body,
        CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            // Only the general availability guard runs here, not a write guard, even though the
            // demo branch appends to the outbox.
            DemoModeRuntime.EnsureOperationAvailable();
            var state = GetDemoState(organizationId);
            // Uses the first configured notification recipient, falling back to the first
            // persona's email. First() throws if the state has no personas and no recipients.
            var recipient = state.NotificationSettings.Recipients.FirstOrDefault() ?? state.Personas.First().Email;
            var organizationName = GetDemoOrganizationName(organizationId, state.Domain);
            // A known template key is cloned with the organization name before its placeholders
            // are used. An unknown key gets a fresh template whose display name is the key itself.
            var template = state.NotificationTemplates.TryGetValue(templateKey, out var value)
                ? CloneTemplate(value, organizationName)
                : new CloudNotificationTemplate { Key = templateKey, DisplayName = templateKey };
            // The caller's subject and body are rendered, not the template's stored text. So an
            // edited but unsaved template can be previewed.
            var renderedSubject = RenderTemplate(subject, template.Placeholders);
            var renderedBody = RenderTemplate(body, template.Placeholders);
            // The preview is recorded whether or not emails are enabled. Only its status text
            // records whether it was simulated as sent or suppressed.
            state.NotificationSettings.Outbox.Add(new DemoEmailPreview(
                DateTimeOffset.UtcNow,
                state.NotificationSettings.Address,
                recipient,
                renderedSubject,
                renderedBody,
                state.NotificationSettings.EmailsEnabled ? "Simulated sent" : "Suppressed by notification settings"));
            return new CloudNotificationTemplateTestResult
            {
                Recipient = recipient,
                Message = $"To: {recipient}\nFrom: {state.NotificationSettings.Address}\nSubject: {renderedSubject}\n\n{renderedBody}"
            };
        }

        // The template key is URL-escaped because it forms one path segment.
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/notifications/templates/{Uri.EscapeDataString(templateKey)}/test");
        request.Content = JsonContent.Create(new { Subject = subject, Body = body });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null JSON body is treated as a failure rather than returned as null.
        return await response.Content.ReadFromJsonAsync<CloudNotificationTemplateTestResult>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty template-test result.");
    }

    /// <summary>
    /// Restores a template to its default, either through the demo runtime keyed by the state's
    /// domain or with an HTTP DELETE on the template resource.
    /// </summary>
    public async Task ResetNotificationTemplateAsync(string organizationId, string templateKey, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            // Resetting changes organization data, so the organization write guard runs before the
            // state is read.
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var state = GetDemoState(organizationId);
            DemoModeRuntime.ResetNotificationTemplate(state.Domain, templateKey);
            return;
        }

        using var request = CreateRequest(HttpMethod.Delete, $"api/organizations/{organizationId}/notifications/templates/{Uri.EscapeDataString(templateKey)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Returns the discussion thread attached to one audit event.
    /// </summary>
    public async Task<IReadOnlyList<CloudAuditComment>> GetAuditCommentsAsync(string organizationId, string auditEventId, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            DemoModeRuntime.EnsureOperationAvailable();
            // Demo comments are sorted oldest first by CreatedUtc and copied into a new array. An
            // event with no thread yields an empty collection instead of an error.
            return GetDemoState(organizationId).AuditComments.TryGetValue(auditEventId, out var comments)
                ? comments.OrderBy(item => item.CreatedUtc).ToArray()
                : [];
        }

        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/audit/{auditEventId}/comments");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudAuditComment>>(cancellationToken) ?? [];
    }

    /// <summary>
    /// Adds a comment to an audit event. In demo mode it also generates mention notifications and
    /// email previews for referenced personas.
    /// </summary>
    public async Task<CloudAuditComment> AddAuditCommentAsync(string organizationId, string auditEventId, string text, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var state = GetDemoState(organizationId);
            // The new comment is stamped with the current demo persona as author. CanEdit is
            // false, which matches EditAuditCommentAsync refusing edits in demo mode.
            var comment = new CloudAuditComment
            {
                CommentId = $"DEMO-COMMENT-{Guid.NewGuid():N}",
                AuditEventId = auditEventId,
                AuthorUserId = "DEMO-USER-" + DemoModeRuntime.CurrentPersona.Id,
                AuthorEmail = DemoModeRuntime.ActorEmail,
                AuthorDisplayName = DemoModeRuntime.ActorDisplayName,
                Text = text,
                CreatedUtc = DateTime.UtcNow,
                CanEdit = false
            };

            // The thread list is created lazily on the first comment for an event and stored in
            // the dictionary, so later calls append to the same list.
            if (!state.AuditComments.TryGetValue(auditEventId, out var comments))
            {
                state.AuditComments[auditEventId] = comments = [];
            }

            // The comment joins the thread before mentions are built, so the CommentThread text
            // below includes it as its last line.
            comments.Add(comment);

            // A persona counts as mentioned when the text contains its email or display name as a
            // case-insensitive substring. The author is never notified of their own comment. For
            // example, the text "please check, Alice" mentions a persona named "Alice" unless
            // Alice wrote it.
            foreach (var persona in state.Personas.Where(persona =>
                         !persona.Email.Equals(comment.AuthorEmail, StringComparison.OrdinalIgnoreCase) &&
                         (text.Contains(persona.Email, StringComparison.OrdinalIgnoreCase) ||
                          text.Contains(persona.DisplayName, StringComparison.OrdinalIgnoreCase))))
            {
                // One mention notification is recorded per matched persona, so two mentioned
                // personas yield two entries sharing the same CommentId.
                state.Mentions.Add(new CloudAuditCommentNotification
                {
                    NotificationId = $"DEMO-MENTION-{Guid.NewGuid():N}",
                    OrganizationId = organizationId,
                    AuditEventId = auditEventId,
                    CommentId = comment.CommentId,
                    RecipientEmail = persona.Email,
                    ActorEmail = comment.AuthorEmail,
                    ActorDisplayName = comment.AuthorDisplayName,
                    Kind = "Mention",
                    AuditAction = "Demo audit discussion",
                    AuditTarget = "Simulated audit item",
                    AuditDetails = "This notification was generated entirely inside Demo Mode.",
                    CommentText = text,
                    CommentThread = string.Join("\n", comments.Select(item => item.Text)),
                    CreatedUtc = comment.CreatedUtc
                });
                // Each mention also produces an outbox preview addressed to both the author and
                // the mentioned persona, with the same enabled/suppressed status rule as template
                // tests.
                state.NotificationSettings.Outbox.Add(new DemoEmailPreview(
                    DateTimeOffset.UtcNow,
                    state.NotificationSettings.Address,
                    $"{comment.AuthorEmail}; {persona.Email}",
                    "WAT Demo audit mention",
                    $"{comment.AuthorDisplayName} mentioned {persona.DisplayName}.\n\n{text}\n\nOpen this audit item in WAT Demo to reply. Direct email replies are not added as audit comments.",
                    state.NotificationSettings.EmailsEnabled ? "Simulated sent" : "Suppressed by notification settings"));
            }

            return comment;
        }

        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/audit/{auditEventId}/comments");
        request.Content = JsonContent.Create(new { Text = text });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudAuditComment>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty comment.");
    }

    /// <summary>
    /// Edits an existing audit comment through HTTP PUT; the demo branch rejects every edit.
    /// </summary>
    public async Task<CloudAuditComment> EditAuditCommentAsync(string organizationId, string auditEventId, string commentId, string text, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            throw new InvalidOperationException("Audit comments cannot be edited. Add a new reply instead.");
        }
        using var request = CreateRequest(HttpMethod.Put, $"api/organizations/{organizationId}/audit/{auditEventId}/comments/{commentId}");
        request.Content = JsonContent.Create(new { Text = text });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudAuditComment>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty edited comment.");
    }

    /// <summary>
    /// Files a feedback report. A null organizationId is allowed and is mapped to defaults in demo
    /// mode.
    /// </summary>
    public async Task<CloudFeedbackReport> SubmitFeedbackAsync(string type, string subject, string description, string applicationVersion, string platform, string diagnostics, string? organizationId, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            // Submitting feedback adds a report, so it is checked as a mutation.
            DemoModeRuntime.EnsureOperationAvailable(isMutation: true);
            // With no organization, the demo state is looked up with an empty string. The report's
            // OrganizationId falls back to "DEMO".
            var state = GetDemoState(organizationId ?? string.Empty);
            var report = new CloudFeedbackReport
            {
                ReportId = $"DEMO-FEEDBACK-{Guid.NewGuid():N}"[..22],
                Type = type,
                Subject = subject,
                Description = description,
                Status = "New",
                SubmittedByEmail = DemoModeRuntime.ActorEmail,
                SubmittedByDisplayName = DemoModeRuntime.ActorDisplayName,
                OrganizationId = organizationId ?? "DEMO",
                OrganizationName = GetDemoOrganizationName(organizationId ?? string.Empty, state.Domain),
                OrganizationDomain = state.Domain,
                ApplicationVersion = applicationVersion,
                Platform = platform,
                Diagnostics = diagnostics,
                SubmittedUtc = DateTime.UtcNow,
                UpdatedUtc = DateTime.UtcNow
            };
            // Every new demo report starts with a single "Feedback submitted" status entry,
            // timestamped with the report's SubmittedUtc.
            report.Timeline.Add(new CloudFeedbackTimelineItem { ItemId = $"DEMO-TIMELINE-{Guid.NewGuid():N}", Kind = "status", Text = "Feedback submitted", AuthorEmail = report.SubmittedByEmail, AuthorDisplayName = report.SubmittedByDisplayName, CreatedUtc = report.SubmittedUtc, CanEdit = false });
            // Inserting at index 0 keeps the demo list newest first.
            state.FeedbackReports.Insert(0, report);
            return report;
        }

        using var request = CreateRequest(HttpMethod.Post, "api/feedback");
        request.Content = JsonContent.Create(new { Type = type, Subject = subject, Description = description, ApplicationVersion = applicationVersion, Platform = platform, Diagnostics = diagnostics, OrganizationId = organizationId });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // On the HTTP path, organizationId is sent in the body and may be null.
        return await response.Content.ReadFromJsonAsync<CloudFeedbackReport>(cancellationToken) ?? throw new InvalidOperationException("The feedback API returned an empty response.");
    }

    /// <summary>
    /// Lists feedback reports. In demo mode it returns a copy of the current demo state's reports
    /// without calling any guard.
    /// </summary>
    public async Task<IReadOnlyList<CloudFeedbackReport>> GetFeedbackReportsAsync(CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive) return DemoModeRuntime.Current.FeedbackReports.ToArray();
        using var request = CreateRequest(HttpMethod.Get, "api/feedback");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudFeedbackReport>>(cancellationToken) ?? [];
    }

    public async Task<CloudFeedbackReport> UpdateFeedbackReportAsync(string reportId, string status, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            // Feedback status changes are gated by the licensing write guard, not the organization
            // write guard.
            DemoModeRuntime.EnsureLicensingWriteAllowed();
            // The report is located across all demo organizations, so a report filed under any
            // demo profile can be updated.
            var report = FindDemoFeedback(reportId);
            report.Status = status;
            report.UpdatedUtc = DateTime.UtcNow;
            // Each status change is appended to the timeline as a status entry, and UpdatedUtc
            // moves forward.
            report.Timeline.Add(new CloudFeedbackTimelineItem { ItemId = $"DEMO-STATUS-{Guid.NewGuid():N}", Kind = "status", Text = "Status changed to " + status + ".", AuthorEmail = DemoModeRuntime.ActorEmail, AuthorDisplayName = DemoModeRuntime.ActorDisplayName, CreatedUtc = DateTime.UtcNow, CanEdit = false });
            return report;
        }
        using var request = CreateRequest(HttpMethod.Put, "api/feedback/" + Uri.EscapeDataString(reportId));
        request.Content = JsonContent.Create(new { Status = status });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudFeedbackReport>(cancellationToken) ?? throw new InvalidOperationException("The feedback API returned an empty response.");
    }

    /// <summary>
    /// Appends a comment to a feedback report's timeline and returns the whole updated report, not
    /// just the new item.
    /// </summary>
    public async Task<CloudFeedbackReport> AddFeedbackCommentAsync(string reportId, string text, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            DemoModeRuntime.EnsureLicensingWriteAllowed();
            var report = FindDemoFeedback(reportId);
            report.UpdatedUtc = DateTime.UtcNow;
            // The demo item stores the text in both CommentText and Text. Its Kind is "comment",
            // which sets it apart from status entries.
            report.Timeline.Add(new CloudFeedbackTimelineItem { ItemId = $"DEMO-FEEDBACK-COMMENT-{Guid.NewGuid():N}", Kind = "comment", CommentText = text, Text = text, AuthorEmail = DemoModeRuntime.ActorEmail, AuthorDisplayName = DemoModeRuntime.ActorDisplayName, CreatedUtc = DateTime.UtcNow, CanEdit = false });
            return report;
        }
        using var request = CreateRequest(HttpMethod.Post, "api/feedback/" + Uri.EscapeDataString(reportId) + "/comments");
        request.Content = JsonContent.Create(new { Text = text });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudFeedbackReport>(cancellationToken) ?? throw new InvalidOperationException("The feedback API returned an empty response.");
    }

    /// <summary>
    /// Edits a feedback timeline comment through HTTP PUT, with both identifiers URL-escaped; demo
    /// mode refuses the edit.
    /// </summary>
    public async Task<CloudFeedbackReport> EditFeedbackCommentAsync(string reportId, string itemId, string text, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive) throw new InvalidOperationException("Demo feedback comments are immutable, matching audit comment behavior.");
        using var request = CreateRequest(HttpMethod.Put, "api/feedback/" + Uri.EscapeDataString(reportId) + "/comments/" + Uri.EscapeDataString(itemId));
        request.Content = JsonContent.Create(new { Text = text });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudFeedbackReport>(cancellationToken) ?? throw new InvalidOperationException("The feedback API returned an empty response.");
    }

    /// <summary>
    /// Searches every demo organization profile in catalog order and returns the first report whose
    /// ReportId matches exactly. It throws InvalidOperationException when none matches.
    /// </summary>
    private static CloudFeedbackReport FindDemoFeedback(string reportId)
    {
        foreach (var organization in DemoOrganizationCatalog.GetProfiles())
        {
            var demoState = DemoModeRuntime.ForOrganization(organization.Domain);
            var report = demoState.FeedbackReports.FirstOrDefault(item => item.ReportId == reportId);
            if (report != null) return report;
        }
        throw new InvalidOperationException("The simulated feedback report was not found.");
    }
}
