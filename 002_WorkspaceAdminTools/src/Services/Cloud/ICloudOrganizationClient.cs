/*
 * Declares the async client for cloud organizations. It can list, create and delete organizations,
 * toggle a disabled flag, and manage notification settings and templates. The notification update,
 * verify and test-delivery calls return the resulting CloudOrganization. Delete, the disabled
 * toggle and template reset return no value. Every call ends with an optional cancellation token.
 */
namespace WorkspaceAdminTools.Services.Cloud;

public interface ICloudOrganizationClient
{
    Task<IReadOnlyList<CloudOrganization>> GetOrganizationsAsync(
        CancellationToken cancellationToken = default);

    Task<CloudOrganization> CreateOrganizationAsync(
        string displayName,
        string primaryDomain,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a confirmation string in addition to the organization id.
    /// </summary>
    Task DeleteOrganizationAsync(
        string organizationId,
        string confirmation,
        CancellationToken cancellationToken = default);

    Task UpdateOrganizationDisabledForAllAsync(
        string organizationId,
        bool disabled,
        CancellationToken cancellationToken = default);

    Task<CloudOrganization> UpdateNotificationEmailPreferenceAsync(
        string organizationId,
        bool enabled,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Only notificationRecipients is optional and defaults to null; the other notification fields
    /// are required strings.
    /// </summary>
    Task<CloudOrganization> UpdateNotificationConfigurationAsync(
        string organizationId,
        string notificationAddress,
        string addressType,
        string backingGroup,
        string securityNotificationEmail,
        string provisioningStatus,
        IReadOnlyList<string>? notificationRecipients = null,
        CancellationToken cancellationToken = default);

    Task<CloudOrganization> UpdateNotificationSendAsAsync(
        string organizationId,
        string sendingUser,
        string sendAsAddress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes only the organization id and no send-as values.
    /// </summary>
    Task<CloudOrganization> VerifyNotificationSendAsAsync(
        string organizationId,
        CancellationToken cancellationToken = default);

    Task<CloudOrganization> TestNotificationDeliveryAsync(
        string organizationId,
        string testRecipient,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CloudNotificationTemplate>> GetNotificationTemplatesAsync(
        string organizationId,
        CancellationToken cancellationToken = default);

    Task<CloudNotificationTemplate> UpdateNotificationTemplateAsync(
        string organizationId,
        string templateKey,
        string subject,
        string body,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Needs only the template key, with no subject or body.
    /// </summary>
    Task ResetNotificationTemplateAsync(
        string organizationId,
        string templateKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a subject and body like UpdateNotificationTemplateAsync, but yields a
    /// CloudNotificationTemplateTestResult instead of a template.
    /// </summary>
    Task<CloudNotificationTemplateTestResult> TestNotificationTemplateAsync(
        string organizationId,
        string templateKey,
        string subject,
        string body,
        CancellationToken cancellationToken = default);
}
