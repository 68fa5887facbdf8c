/*
 * Holds one organization's settings as a single mutable object. It covers identity and creator,
 * the caller's role, the inactivity timeout, an all-users disable switch with who set it and when,
 * disabled task permissions, and the notification email setup with its provisioning, delivery,
 * send-as and last-test status.
 */
namespace WorkspaceAdminTools.Services.Cloud;

public sealed class CloudOrganization
{
    public string OrganizationId { get; set; } = "";
    public string OrganizationCode { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PrimaryDomain { get; set; } = "";
    public string CreatedByUserId { get; set; } = "";
    public string Role { get; set; } = "";
    /// <summary>
    /// Defaults to 15 minutes, the same default as the session organization.
    /// </summary>
    public int InactivityTimeoutMinutes { get; set; } = 15;
    public bool DisabledForAll { get; set; }
    public DateTime? DisabledForAllUtc { get; set; }
    public string DisabledForAllByEmail { get; set; } = "";
    public List<string> DisabledTaskPermissions { get; set; } = [];
    /// <summary>
    /// Unlike the other flags, notifications start enabled.
    /// </summary>
    public bool NotificationEmailsEnabled { get; set; } = true;
    public string NotificationAddress { get; set; } = "";
    public string NotificationAddressType { get; set; } = "";
    public string NotificationBackingGroup { get; set; } = "";
    public string SecurityNotificationEmail { get; set; } = "";
    public List<string> NotificationRecipients { get; set; } = [];
    public string NotificationProvisioningStatus { get; set; } = "";
    public string NotificationDeliveryStatus { get; set; } = "";
    public string NotificationSendingUser { get; set; } = "";
    public string NotificationSendAsAddress { get; set; } = "";
    public string NotificationSendAsStatus { get; set; } = "";
    public DateTime? NotificationLastTestUtc { get; set; }
    public string NotificationLastTestResult { get; set; } = "";
}
