/*
 * Delivers one cloud-relayed notification email from the customer's side, through the Gmail API or
 * by running a GAM sendemail command, depending on the organization's connector type. Outcomes
 * come back as a success flag with a message rather than as exceptions for missing data.
 */
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Services.Notifications;

public sealed class GamNotificationRelayService
{
    private readonly GamCommandRunner _gam = new();
    private readonly GoogleGmailApiClient _gmailApi = new();

    public async Task<(bool Success, string Message)> SendAsync(
        OrganizationProfile organization,
        CloudNotificationRelayItem item,
        CancellationToken cancellationToken = default)
    {
        // Both checks run before either delivery path, so a missing mailbox or recipient never
        // reaches Google.
        if (string.IsNullOrWhiteSpace(item.SendingUser))
        {
            return (false, "Notification sending mailbox is not configured.");
        }

        if (string.IsNullOrWhiteSpace(item.ToAddress))
        {
            return (false, "Notification recipient is missing.");
        }

        // Only this path passes the item's attachments; the GAM command below sends subject and
        // plain text alone.
        if (organization.ConnectorType == GoogleConnectorType.GoogleApiV2)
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
            // A failure with empty standard error gets a generic message, so callers always get
            // text to show.
            return apiResult.Success
                ? (true, "Delivered by customer-side Google API.")
                : (false, string.IsNullOrWhiteSpace(apiResult.StandardError)
                    ? "Customer-side Google API notification delivery failed."
                    : apiResult.StandardError);
        }

        // Option names and their values alternate in the list; the from address and the sending
        // mailbox are given separately, as on the API path.
        var arguments = new List<string>
        {
            "sendemail",
            "to", item.ToAddress,
            "from", item.FromAddress,
            "mailbox", item.SendingUser,
            "subject", item.Subject,
            "textmessage", item.PlainTextBody
        };

        var result = await _gam.RunAsync(organization, arguments, cancellationToken);
        if (result.Success)
        {
            return (true, "Delivered by customer-side GAM.");
        }

        var message = string.IsNullOrWhiteSpace(result.StandardError)
            ? "Customer-side GAM notification delivery failed."
            : result.StandardError;
        return (false, message);
    }
}
