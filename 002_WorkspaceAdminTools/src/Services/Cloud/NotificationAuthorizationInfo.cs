/*
 * Holds the client ID and the Gmail OAuth scopes that a Google Workspace admin is asked to grant,
 * and builds the Admin console domain-wide delegation link that pre-fills them.
 */
namespace WorkspaceAdminTools.Services.Cloud;

public static class NotificationAuthorizationInfo
{
    public const string ClientId = "YOUR_SERVICE_ACCOUNT_CLIENT_ID";
    public const string GmailSettingsScope = "https://www.googleapis.com/auth/gmail.settings.basic";
    public const string GmailSettingsSharingScope = "https://www.googleapis.com/auth/gmail.settings.sharing";
    public const string GmailSendScope = "https://www.googleapis.com/auth/gmail.send";
    /// <summary>
    /// Comma-joined with no spaces, in the order settings, sharing, send; the whole list is escaped
    /// as one query value.
    /// </summary>
    public static string Scopes => string.Join(',', GmailSettingsScope, GmailSettingsSharingScope, GmailSendScope);

    public static Uri BuildGoogleAdminAuthorizationUri(string primaryDomain, string adminEmail = "")
    {
        // Normalizes the domain, so " @Example.COM " becomes "example.com" (trim, drop leading @,
        // lowercase), and a bare "@" becomes empty.
        var domain = primaryDomain.Trim().TrimStart('@').ToLowerInvariant();
        var url = "https://admin.google.com/ac/owl/domainwidedelegation" +
                  "?clientScopeToAdd=" + Uri.EscapeDataString(Scopes) +
                  "&clientIdToAdd=" + Uri.EscapeDataString(ClientId) +
                  "&overwriteClientId=true";
        // The domain and the admin account are optional; each parameter is appended only when its
        // value is non-blank, and the email is trimmed before escaping.
        if (!string.IsNullOrWhiteSpace(domain))
            url += "&dn=" + Uri.EscapeDataString(domain);
        if (!string.IsNullOrWhiteSpace(adminEmail))
            url += "&authuser=" + Uri.EscapeDataString(adminEmail.Trim());
        return new Uri(url);
    }
}
