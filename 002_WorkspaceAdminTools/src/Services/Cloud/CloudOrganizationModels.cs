/*
 * Data shapes for linking to a core organization in the cloud service: a pairing preview with the
 * requester, expiry, permissions and a scope notice, a mutable connection-status object, and a
 * versioned automation policy for each operation.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WorkspaceAdminTools.Services.Cloud
{
    public sealed record CloudCorePairingPreview(
        Guid CoreOrganizationId,
        string CoreOrganizationName,
        string CorePrimaryDomain,
        string RequestedBy,
        DateTimeOffset ExpiresAt,
        IReadOnlyList<string> Permissions,
        string ScopeNotice);

    public sealed class CloudCoreConnectionStatus
    {
        public bool Connected { get; set; }
        public bool Extended { get; set; }
        public Guid CoreOrganizationId { get; set; }
        public Guid ConnectionId { get; set; }
        public string Organization { get; set; } = "";
        public string ScopeNotice { get; set; } = "";
        /// <summary>
        /// Null when no expiry is known; LastCheckInAt likewise stays null until it is assigned.
        /// </summary>
        public DateTimeOffset? ExpiresAt { get; set; }
        public DateTimeOffset? LastCheckInAt { get; set; }
        public bool ExtensionAvailable { get; set; }
    }

    public sealed record CloudCoreAutomationPolicy(string Operation, CloudCoreAutomationMode Mode, long Version);
}
