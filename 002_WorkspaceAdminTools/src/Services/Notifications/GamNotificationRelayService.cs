/*
 * Sends one relayed notification email for an organization, using one of two delivery paths chosen
 * by connector type. Both paths first need a sending mailbox and a recipient, and return a failure
 * tuple without contacting anything if either is blank. The Google API path passes the message and
 * attachments directly to the Gmail client. Any other connector type builds a GAM sendemail
 * argument list, writes each base64 attachment into a temporary folder for this relay, and adds an
 * attach pair per file. That folder is removed in a finally block on every exit after it was
 * assigned.
 */
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Connectors;

namespace WorkspaceAdminTools.Services.Notifications;

/// <summary>
/// Desktop-side executor for relayed cloud notifications. Messages are sent from the item's sending
/// mailbox through the organization's Google API connector or its configured GAM executable.
/// </summary>
public sealed class GamNotificationRelayService
{
    private readonly GamCommandRunner _gam = new();
    private readonly GoogleGmailApiClient _gmailApi = new();

    /// <summary>
    /// Returns a success flag with a readable detail, and validation and delivery failures come
    /// back as (false, message). Attachment decoding or file writing can still throw out of the
    /// method.
    /// </summary>
    public async Task<(bool Success, string Detail)> SendAsync(
        OrganizationProfile organization,
        CloudNotificationRelayItem item,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(item.SendingUser))
        {
            return (false, "Notification sending mailbox is not configured.");
        }

        if (string.IsNullOrWhiteSpace(item.ToAddress))
        {
            return (false, "Notification recipient is missing.");
        }

        // Every connector type other than GoogleApi falls through to the GAM path below.
        if (organization.ConnectorType == Core.Connectors.ConnectorType.GoogleApi)
        {
            var apiResult = await _gmailApi.SendNotificationMessageAsync(
                organization,
                item.SendingUser,
                item.FromAddress,
                item.ToAddress,
                item.Subject,
                item.PlainTextBody,
                item.Attachments,
                cancellationToken);
            // An empty StandardError from the API client is replaced by a generic message, so a
            // failure always carries some detail text.
            return apiResult.Success
                ? (true, "Delivered by customer-side Google API.")
                : (false, string.IsNullOrWhiteSpace(apiResult.StandardError)
                    ? "Customer-side Google API notification delivery failed."
                    : apiResult.StandardError);
        }

        // These are keyword/value pairs for GAM's sendemail command, and one attach/path pair per
        // attachment is appended after them.
        var arguments = new List<string>
        {
            "sendemail",
            "to", item.ToAddress,
            "from", item.FromAddress,
            "mailbox", item.SendingUser,
            "subject", item.Subject,
            "textmessage", item.PlainTextBody
        };
        // This stays null when there are no attachments or the relay id is rejected, so the
        // finally block has nothing to delete.
        string? attachmentDirectory = null;
        try
        {
            if (item.Attachments.Count > 0)
            {
                var attachmentRoot = Path.GetFullPath(Path.Combine(
                    Path.GetTempPath(),
                    "WorkspaceAdminTools",
                    "NotificationAttachments"));
                var relayDirectory = Path.GetFullPath(Path.Combine(attachmentRoot, item.RelayId ?? string.Empty));
                // The resolved folder must lie strictly below the root. For example, RelayId
                // "../x" resolves outside the root and is rejected. A null or empty id resolves to
                // the root itself, which lacks the trailing separator and is also rejected.
                if (!relayDirectory.StartsWith(
                        attachmentRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                        StringComparison.Ordinal))
                {
                    return (false, "Notification relay identifier is invalid.");
                }

                attachmentDirectory = relayDirectory;
                Directory.CreateDirectory(attachmentDirectory);
                foreach (var attachment in item.Attachments)
                {
                    // The name is split on invalid filename characters and the pieces are joined
                    // with underscores, so "a/b.pdf" becomes "a_b.pdf". A blank name becomes
                    // attachment.bin. If two attachments map to the same name, the later write
                    // replaces the earlier file, and both attach pairs then point at it.
                    var fileName = string.IsNullOrWhiteSpace(attachment.FileName)
                        ? "attachment.bin"
                        : string.Join("_", attachment.FileName.Split(Path.GetInvalidFileNameChars()));
                    var path = Path.Combine(attachmentDirectory, fileName);
                    // Convert.FromBase64String throws FormatException on malformed content, and
                    // the exception leaves the method after the finally block runs.
                    await File.WriteAllBytesAsync(
                        path,
                        Convert.FromBase64String(attachment.Base64Content),
                        cancellationToken);
                    arguments.Add("attach");
                    arguments.Add(path);
                }
            }

            var result = await _gam.RunAsync(organization, arguments, cancellationToken);
            if (result.Success)
            {
                return (true, "Delivered by customer-side GAM.");
            }

            var detail = string.IsNullOrWhiteSpace(result.StandardError)
                ? "Customer-side GAM notification delivery failed."
                : result.StandardError;
            return (false, detail);
        }
        finally
        {
            // Cleanup also runs when GAM fails or an exception is thrown, but only after the
            // folder path was assigned.
            if (!string.IsNullOrWhiteSpace(attachmentDirectory) && Directory.Exists(attachmentDirectory))
            {
                try
                {
                    Directory.Delete(attachmentDirectory, recursive: true);
                }
                catch
                {
                    // Temporary attachments are overwritten on the next relay attempt.
                }
            }
        }
    }
}
