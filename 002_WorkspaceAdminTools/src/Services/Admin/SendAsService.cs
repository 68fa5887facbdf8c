/*
 * Lists, adds and removes a user's Gmail send-as aliases and reads or updates their signatures,
 * sending each call either to the Gmail REST API or to GAM commands depending on the
 * organization's connector type. Every public method first checks its addresses with Validate.
 * Add, remove and signature updates also pass the sensitive-user guard before changing anything,
 * and afterwards record the returned result in history. API calls return a JSON document that each
 * method disposes after reading, while GAM text output is parsed for listings and signatures.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

public sealed class SendAsService
{
    /// <summary>
    /// The match is not anchored, so an alias passes whenever it contains an email-shaped substring.
    /// </summary>
    private static readonly Regex EmailPattern = new("[A-Z0-9._%+\\-]+@[A-Z0-9.\\-]+\\.[A-Z]{2,}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private readonly GoogleGmailApiClient _api = new();
    private readonly GamCommandRunner _gam = new();
    private readonly AdministrativeHistoryService _history = new();

    public async Task<(IReadOnlyList<GmailSendAsAlias> Aliases, AdministrativeOperationResult Result)> ListAsync(
        OrganizationProfile organization, string user)
    {
        Validate(user);
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var (document, result) = await _api.SendAsync(organization, user, HttpMethod.Get,
                $"users/{Uri.EscapeDataString(user)}/settings/sendAs",
                "https://www.googleapis.com/auth/gmail.settings.basic");
            // A null document or a response without "sendAs" gives an empty array; a missing
            // verificationStatus defaults to "Primary", but GetProperty throws if an entry lacks
            // sendAsEmail.
            var aliases = document?.RootElement.TryGetProperty("sendAs", out var values) == true
                ? values.EnumerateArray().Select(item => new GmailSendAsAlias(
                    item.GetProperty("sendAsEmail").GetString() ?? "",
                    item.TryGetProperty("displayName", out var name) ? name.GetString() ?? "" : "",
                    item.TryGetProperty("verificationStatus", out var status) ? status.GetString() ?? "Primary" : "Primary",
                    item.TryGetProperty("isPrimary", out var primary) && primary.GetBoolean(),
                    item.TryGetProperty("isDefault", out var isDefault) && isDefault.GetBoolean())).ToArray()
                : [];
            // ToArray above has already copied the data out, which must happen before disposal
            // because elements of a disposed JsonDocument can no longer be read.
            document?.Dispose();
            return (aliases, result);
        }
        var gam = await _gam.RunAsync(organization, ["user", user, "show", "sendas", "compact"]);
        // On failure the list is empty, but the GAM result is still returned so the caller can
        // report the error.
        var parsed = gam.Success ? ParseGamAliases(gam.StandardOutput) : [];
        return (parsed, gam);
    }

    public Task<AdministrativeOperationResult> AddAsync(
        OrganizationProfile org, string user, string alias, string name) =>
        ChangeAsync(true, org, user, alias, name);

    public Task<AdministrativeOperationResult> RemoveAsync(OrganizationProfile org, string user, string alias) =>
        ChangeAsync(false, org, user, alias, "");

    public async Task<(string Signature, AdministrativeOperationResult Result)> GetSignatureAsync(
        OrganizationProfile org, string user, string alias)
    {
        Validate(user);
        Validate(alias);
        var signature = "";

        if (org.ConnectorType == ConnectorType.GoogleApi)
        {
            var (document, result) = await _api.SendAsync(org, user, HttpMethod.Get,
                $"users/{Uri.EscapeDataString(user)}/settings/sendAs/{Uri.EscapeDataString(alias)}",
                "https://www.googleapis.com/auth/gmail.settings.basic");
            if (document?.RootElement.TryGetProperty("signature", out var value) == true)
            {
                signature = value.GetString() ?? "";
            }
            document?.Dispose();
            return (signature, result);
        }
        else
        {
            var gam = await _gam.RunAsync(org, ["user", user, "info", "sendas", alias, "compact"]);
            if (gam.Success)
            {
                // Only the first "Signature:" label counts, matched in any letter case.
                var index = gam.StandardOutput.IndexOf("Signature:", StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    // The offset 10 is the length of "Signature:", so all text after the label to
                    // the end of the output is taken, including any later lines; "Signature:
                    // <b>Hi</b>" yields "<b>Hi</b>".
                    signature = gam.StandardOutput[(index + 10)..].Trim();
                }
            }
            return (signature, gam);
        }
    }

    public async Task<AdministrativeOperationResult> UpdateSignatureAsync(
        OrganizationProfile org, string user, string alias, string signature)
    {
        Validate(user);
        Validate(alias);
        // If the guard throws, no change is sent and no history entry is written.
        await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(
            org,
            user,
            SensitiveUserRestriction.GmailSignatureChange);

        AdministrativeOperationResult result;
        if (org.ConnectorType == ConnectorType.GoogleApi)
        {
            var path = $"users/{Uri.EscapeDataString(user)}/settings/sendAs/{Uri.EscapeDataString(alias)}";
            // PATCH sends only the signature member, so the alias's other settings are not
            // included in the request.
            var (document, apiResult) = await _api.SendAsync(org, user, new HttpMethod("PATCH"), path,
                "https://www.googleapis.com/auth/gmail.settings.basic", new { signature });
            document?.Dispose();
            result = apiResult;
        }
        else
        {
            result = await _gam.RunAsync(org, ["user", user, "update", "sendas", alias, "signature", signature]);
        }

        // Only a null or empty signature is logged as a clear; a whitespace-only signature is
        // logged as an update.
        await _history.RecordAsync(string.IsNullOrEmpty(signature) ? "Clear Gmail Signature" : "Update Gmail Signature", org, user, alias, result);
        return result;
    }

    private async Task<AdministrativeOperationResult> ChangeAsync(
        bool add, OrganizationProfile org, string user, string alias, string name)
    {
        Validate(user);
        Validate(alias);
        await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(
            org,
            user,
            SensitiveUserRestriction.GmailSendAsChange);
        AdministrativeOperationResult result;
        if (org.ConnectorType == ConnectorType.GoogleApi)
        {
            var path = $"users/{Uri.EscapeDataString(user)}/settings/sendAs{(add ? "" : "/" + Uri.EscapeDataString(alias))}";
            var (document, apiResult) = await _api.SendAsync(org, user, add ? HttpMethod.Post : HttpMethod.Delete, path,
                "https://www.googleapis.com/auth/gmail.settings.sharing", add
                    ? new { sendAsEmail = alias, displayName = name, treatAsAlias = true }
                    : null);
            document?.Dispose();
            result = apiResult;
        }
        else
        {
            // The display name is passed as a separate argument even when it is empty.
            result = await _gam.RunAsync(org,
                add ? ["user", user, "add", "sendas", alias, name] : ["user", user, "delete", "sendas", alias]);
        }
        await _history.RecordAsync(add ? "Add Gmail Send-As Alias" : "Remove Gmail Send-As Alias", org, user, alias, result);
        return result;
    }

    private static void Validate(string email)
    {
        if (!Regex.IsMatch(email ?? "", @"\A[A-Z0-9._%+'\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}\z", RegexOptions.IgnoreCase)) throw new ArgumentException("Enter a valid email address.");
    }

    /// <summary>
    /// Works line by line: each "SendAs Address:" line closes the alias in progress and starts a
    /// new one with both flags reset. Flag lines that come before any address are ignored.
    /// </summary>
    private static GmailSendAsAlias[] ParseGamAliases(string output)
    {
        var aliases = new List<GmailSendAsAlias>();
        string? email = null;
        var primary = false;
        var @default = false;
        void Add()
        {
            if (string.IsNullOrWhiteSpace(email)) return;
            // GAM compact output is not read for a display name or status, so every parsed alias
            // gets an empty name and the status "Configured".
            aliases.Add(new(email, "", "Configured", primary, @default));
        }
        foreach (var raw in output.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("SendAs Address:", StringComparison.OrdinalIgnoreCase))
            {
                Add();
                email = line[(line.IndexOf(':') + 1)..].Trim().Trim('<', '>', ' ');
                primary = false; @default = false;
            }
            else if (email is not null && line.StartsWith("IsPrimary:", StringComparison.OrdinalIgnoreCase))
                primary = line.EndsWith("True", StringComparison.OrdinalIgnoreCase);
            else if (email is not null && line.StartsWith("Default:", StringComparison.OrdinalIgnoreCase))
                @default = line.EndsWith("True", StringComparison.OrdinalIgnoreCase);
        }
        // Flushes the last alias, which no later address line would close.
        Add();
        // Entries whose address fails the pattern are dropped, and duplicates that differ only in
        // letter case keep their first occurrence.
        return aliases.Where(alias => EmailPattern.IsMatch(alias.Email)).DistinctBy(alias => alias.Email, StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
