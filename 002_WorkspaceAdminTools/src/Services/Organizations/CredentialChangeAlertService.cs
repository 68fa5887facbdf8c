using System.Security.Cryptography;
using System.Text;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Notifications;

namespace WorkspaceAdminTools.Services.Organizations;

/// <summary>What an organization edit changed among its credential and configuration locations.</summary>
public sealed class OrganizationEditRequest
{
    public List<string> ChangedFields { get; } = [];
    public List<string> OldFiles { get; } = [];
    public List<string> NewFiles { get; } = [];
}

/// <summary>
/// Alerts about changed credential or configuration locations of an organization: the change is
/// written to the local audit trail and shown as a warning notice in the application.
/// </summary>
public static class CredentialChangeAlertService
{
    /// <summary>
    /// A reference safe to show: the file name and a short fingerprint of the full value, never the
    /// whole path or secret.
    /// </summary>
    public static string GetReference(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "(none)";
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim())))[..8].ToLowerInvariant();
        var name = Path.GetFileName(value.Trim().TrimEnd('/', '\\'));
        return (string.IsNullOrWhiteSpace(name) ? "value" : name) + " #" + fingerprint;
    }

    public static Task NotifyOrganizationOwnerAsync(OrganizationProfile organization, string subject, OrganizationEditRequest? request = null)
    {
        ArgumentNullException.ThrowIfNull(organization);
        var details = request is null || request.ChangedFields.Count == 0
            ? $"Sensitive locations of {organization.DisplayName} were changed."
            : string.Join("; ", request.ChangedFields);
        LocalAuditService.Record(organization.Id, null, subject, "Organization configuration", organization.Domain, "Changed", details);
        NotificationService.ShowWarning(subject, $"{organization.DisplayName}: {details}");
        return Task.CompletedTask;
    }
}
