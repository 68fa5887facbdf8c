using System.Text;
using System.Text.Json;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.Services.Connectors;

/// <summary>
/// Gmail API requests made as one mailbox user of the organization through its Gmail service
/// account. Paths are relative to gmail/v1/ (for example "users/{user}/settings/delegates").
/// </summary>
public sealed class GoogleGmailApiClient
{
    private static readonly Uri BaseAddress = new("https://gmail.googleapis.com/gmail/v1/");

    public async Task<(JsonDocument? Json, AdministrativeOperationResult Result)> SendAsync(
        OrganizationProfile org,
        string user,
        HttpMethod method,
        string path,
        string scope,
        object? body = null,
        CancellationToken cancellationToken = default)
    {
        var blocked = ConnectorRequestGuard.ValidateGmailApi(org, user, method, path, scope, body);
        if (blocked is not null)
            return (null, GoogleServiceAccountRest.Fail(GoogleServiceAccountRest.Preview(method, BaseAddress, path, body), blocked));

        return await GoogleServiceAccountRest.SendAsync(org, "gmail", user, scope, BaseAddress,
            method, path, body, "Gmail API", null, cancellationToken);
    }

    /// <summary>
    /// Sends a plain-text message (with any attachments) from the sending mailbox through
    /// users/{user}/messages/send.
    /// </summary>
    public async Task<AdministrativeOperationResult> SendNotificationMessageAsync(
        OrganizationProfile org,
        string sendingUser,
        string fromAddress,
        string toAddress,
        string subject,
        string plainTextBody,
        IReadOnlyList<CloudNotificationRelayAttachment> attachments,
        CancellationToken cancellationToken = default)
    {
        var boundary = "wat-" + Guid.NewGuid().ToString("N");
        var mime = new StringBuilder();
        mime.Append("From: ").Append(string.IsNullOrWhiteSpace(fromAddress) ? sendingUser : fromAddress).Append("\r\n");
        mime.Append("To: ").Append(toAddress).Append("\r\n");
        mime.Append("Subject: =?UTF-8?B?").Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(subject))).Append("?=\r\n");
        mime.Append("MIME-Version: 1.0\r\n");
        mime.Append("Content-Type: multipart/mixed; boundary=\"").Append(boundary).Append("\"\r\n\r\n");
        mime.Append("--").Append(boundary).Append("\r\nContent-Type: text/plain; charset=UTF-8\r\nContent-Transfer-Encoding: base64\r\n\r\n");
        mime.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(plainTextBody), Base64FormattingOptions.InsertLineBreaks)).Append("\r\n");
        foreach (var attachment in attachments)
        {
            var name = string.IsNullOrWhiteSpace(attachment.FileName) ? "attachment.bin" : attachment.FileName.Replace("\"", "");
            var type = string.IsNullOrWhiteSpace(attachment.ContentType) ? "application/octet-stream" : attachment.ContentType;
            mime.Append("--").Append(boundary).Append("\r\nContent-Type: ").Append(type).Append("; name=\"").Append(name).Append("\"\r\n");
            mime.Append("Content-Disposition: attachment; filename=\"").Append(name).Append("\"\r\nContent-Transfer-Encoding: base64\r\n\r\n");
            mime.Append(Convert.ToBase64String(Convert.FromBase64String(attachment.Base64Content), Base64FormattingOptions.InsertLineBreaks)).Append("\r\n");
        }

        mime.Append("--").Append(boundary).Append("--\r\n");
        var raw = Convert.ToBase64String(Encoding.UTF8.GetBytes(mime.ToString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var (document, result) = await SendAsync(org, sendingUser, HttpMethod.Post,
            $"users/{Uri.EscapeDataString(sendingUser)}/messages/send",
            "https://www.googleapis.com/auth/gmail.send", new { raw }, cancellationToken);
        document?.Dispose();
        return result;
    }
}
