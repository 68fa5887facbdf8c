/*
 * Wraps the audit API's session, member, invitation and membership-change calls behind
 * ICloudOrganizationClient. Every method first checks DemoModeRuntime.IsActive. In demo mode it
 * answers from local demo data and sends no HTTP request; write methods first call
 * EnsureOrganizationWriteAllowed. Otherwise it builds a request with CreateRequest, sends it
 * through the shared _httpClient and awaits EnsureSuccessAsync. Read methods only then deserialize
 * the JSON body. A null session or invitation body raises InvalidOperationException, while a null
 * list body becomes an empty list.
 */
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Models.Organizations;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
{
    public async Task<CloudSession> GetSessionAsync(CancellationToken cancellationToken = default)
    {
        // In demo mode the session comes from BuildDemoSession and the API is never contacted.
        if (DemoModeRuntime.IsActive)
            return BuildDemoSession();
        using var request = CreateRequest(HttpMethod.Get, "api/identity/session");
        // Because of using var, the response lives until the method returns, so its content can
        // still be read after the success check below.
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A literal JSON null body deserializes to null and is turned into an
        // InvalidOperationException, so callers never receive a null session.
        return await response.Content.ReadFromJsonAsync<CloudSession>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty session.");
    }

    public async Task<IReadOnlyList<CloudMember>> GetMembersAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        // Demo members are the demo state's personas minus any whose Role contains "License" in
        // any letter case. For example, "License Manager" is dropped and "Admin" is kept. Each
        // remaining persona is mapped by ToDemoMember.
        if (DemoModeRuntime.IsActive)
            return GetDemoState(organizationId).Personas
                .Where(persona => !persona.Role.Contains("License", StringComparison.OrdinalIgnoreCase))
                .Select(ToDemoMember)
                .ToArray();
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/members");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null list body yields an empty list instead of null, so callers can enumerate the
        // result without a check.
        return await response.Content.ReadFromJsonAsync<List<CloudMember>>(cancellationToken) ?? new();
    }

    public async Task<CloudInvitation> CreateInvitationAsync(string organizationId, string email, string role, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            // The write check runs before the fake invitation is built, so whatever it enforces in
            // demo mode blocks this call just as it blocks the other writes.
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            return new CloudInvitation
            {
                InvitationId = $"DEMO-INV-{Guid.NewGuid():N}"[..17].ToUpperInvariant(),
                OrganizationId = organizationId,
                Email = email.Trim(),
                Role = role,
                InvitedByUserId = $"DEMO-USER-{DemoModeRuntime.CurrentPersona.Id}",
                CreatedUtc = DateTime.UtcNow,
                Accepted = false,
                Revoked = false,
                Status = "Pending"
            };
        }
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/invitations");
        // JsonContent.Create without options uses web serializer defaults, so the properties go
        // out in camelCase as email and role.
        request.Content = JsonContent.Create(new { Email = email, Role = role });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudInvitation>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty invitation.");
    }

    public async Task<IReadOnlyList<CloudInvitation>> GetInvitationsAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
            return Array.Empty<CloudInvitation>();
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/invitations");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudInvitation>>(cancellationToken) ?? new();
    }

    public async Task RevokeInvitationAsync(string organizationId, string invitationId, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            // After the write check, the demo revoke changes nothing, since demo invitations are
            // never stored.
            return;
        }
        // The invitation id is escaped with Uri.EscapeDataString, so characters such as '/' or '?'
        // stay inside a single path segment.
        using var request = CreateRequest(HttpMethod.Delete, $"api/organizations/{organizationId}/invitations/{Uri.EscapeDataString(invitationId)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task ChangeRoleAsync(string organizationId, string userId, string role, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            return;
        }
        using var request = CreateRequest(HttpMethod.Patch, $"api/organizations/{organizationId}/members/{userId}/role");
        request.Content = JsonContent.Create(new { Role = role });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task RemoveMemberAsync(string organizationId, string userId, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            return;
        }
        using var request = CreateRequest(HttpMethod.Delete, $"api/organizations/{organizationId}/members/{userId}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Restores a removed/deactivated membership with an explicit,
    /// current console role.
    /// </summary>
    public async Task RestoreMemberAccessAsync(string organizationId, string userId, string role, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            return;
        }

        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/members/{Uri.EscapeDataString(userId)}/restore");
        // The restore call always sends an explicit role in the body rather than relying on any
        // earlier role.
        request.Content = JsonContent.Create(new { Role = role });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task TransferOwnershipAsync(string organizationId, string userId, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            return;
        }
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/members/{Uri.EscapeDataString(userId)}/transfer-ownership");
        // The empty anonymous object serializes to "{}", so this POST carries a JSON body even
        // though the target user is given only in the URL.
        request.Content = JsonContent.Create(new { });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }
}
