/*
 * Turns an archive exception into help text for the user, or returns null when the error is not
 * about permissions. A local UnauthorizedAccessException gets in-app permission advice. A typed
 * GmailArchivePermissionException, or any error whose text contains a known denial or disabled-API
 * marker, gets Google setup steps. The required OAuth scope comes from the typed exception or is
 * inferred from the error text, and it decides the wording, the service account label and the API
 * named in the steps. Technical details are passed through SensitiveDataSanitizer.Redact before
 * they are stored.
 */
using System;
using System.Linq;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

public sealed record GmailArchivePermissionHelp(
    string Title,
    string Summary,
    string Steps,
    string Scope,
    string TechnicalDetails,
    bool IsGooglePermission)
{
    /// <summary>
    /// Text for copying to the clipboard: the summary and the steps, without the technical details.
    /// </summary>
    public string CopyText => Summary + "\n\n" + Steps;

    public static GmailArchivePermissionHelp? From(Exception error)
    {
        var typed = error as GmailArchivePermissionException;
        // A typed exception's Details is preferred, and its Message is used when Details is null.
        // Every later text check uses this string without regard to case.
        var details = typed?.Details ?? error.Message;
        bool Mentions(string value) => details.Contains(value, StringComparison.OrdinalIgnoreCase);
        // Matches an UnauthorizedAccessException that is not the typed exception. This is an
        // in-app denial, so IsGooglePermission is false and no scope is given.
        if (error is not GmailArchivePermissionException and UnauthorizedAccessException)
            return new(
                "WAT permission required",
                "Your WAT account is not allowed to perform this archive action.",
                "Ask your WAT organization owner to review your Email Archive and group membership permissions. Sign in again after access is updated, then retry the action.\n\nThis does not pause or cancel running archives.",
                "",
                SensitiveDataSanitizer.Redact(details),
                false);
        // Errors that are not typed must contain at least one of these markers. Otherwise they get
        // no help and null is returned.
        if (error is GmailArchivePermissionException == false && !new[]
                {
                    "unauthorized_client", "access_denied", "permission_denied",
                    "insufficientpermissions", "forbidden", "not authorized",
                    "status 403", "(403)", "\"code\": 403",
                    "status 401", "(401)", "\"code\": 401",
                    "authorization is unavailable", "Google blocked group importing",
                    "permission is unavailable",
                    "accessnotconfigured", "service_disabled",
                    "api has not been used"
                }.Any(Mentions))
            return null;

        // The scope comes from the typed exception's Scope first. Otherwise it is the migration
        // scope if the text mentions it, or else the first listed scope that the text mentions, in
        // list order, or else empty. For example, text containing "gmail.labels" yields the
        // gmail.labels scope.
        var scope = typed?.Scope
            ?? (Mentions("apps.groups.migration")
                ? "https://www.googleapis.com/auth/apps.groups.migration"
                : new[]
                {
                    "https://www.googleapis.com/auth/gmail.insert",
                    "https://www.googleapis.com/auth/gmail.labels",
                    "https://www.googleapis.com/auth/gmail.readonly",
                    "https://www.googleapis.com/auth/admin.directory.group.member",
                    "https://www.googleapis.com/auth/admin.directory.group",
                    "https://www.googleapis.com/auth/apps.groups.settings"
                }.FirstOrDefault(Mentions) ?? "");
        var groupHistory = scope == "https://www.googleapis.com/auth/apps.groups.migration";
        // Every gmail.* scope counts as mailbox access. Every other scope, including an empty one,
        // is described as directory or group access.
        var mailboxScope = scope.StartsWith(
            "https://www.googleapis.com/auth/gmail.", StringComparison.Ordinal);
        var featureLabel = mailboxScope ? "Gmail service account" : "Directory service account";
        var access = groupHistory ? "import historical messages into Google Groups"
            : mailboxScope ? "access the mailbox for email archiving"
            : "access the group and its membership";
        // These are the same disabled-API markers used in the filter above. If any is present, the
        // help says to enable an API instead of granting delegation.
        var disabledApi = details.Contains("accessnotconfigured", StringComparison.OrdinalIgnoreCase)
            || details.Contains("service_disabled", StringComparison.OrdinalIgnoreCase)
            || details.Contains("api has not been used", StringComparison.OrdinalIgnoreCase);
        var summary = disabledApi
            ? "A required Google API is not enabled for WAT's service account."
            : $"Google has not authorized WAT to {access}.";
        // The settings scope maps to Groups Settings. Other directory scopes, and an empty scope,
        // fall back to Admin SDK.
        var apiName = groupHistory ? "Groups Migration" :
            mailboxScope ? "Gmail" :
            scope == "https://www.googleapis.com/auth/apps.groups.settings"
                ? "Groups Settings" : "Admin SDK";
        // The delegation steps include the exact scope to add. When no scope could be found, they
        // point the user to the setup guide instead.
        var steps = disabledApi
            ? $"1. Open API setup guide below and select the Cloud project that owns the {featureLabel} configured in WAT.\n2. Enable the {apiName} API in that project.\n3. Return to Email Archive and retry the action."
            : $"1. Open Google Admin below and sign in as a super administrator for this Workspace." +
              $"\n2. Go to Security → Access and data control → API controls → Manage Domain Wide Delegation.\n3. Find the numeric Client ID of the {featureLabel} configured in WAT. If no feature override is configured, use the primary service account. Use its numeric ID, not its email or the destination group's address.\n4. Edit that entry and add the permission below to its existing scopes. Keep the other scopes already listed.\n\n{(scope.Length > 0 ? scope : "Use the API setup guide below to find the required scopes for this action.")}" +
              "\n\n5. Save and retry the action in Email Archive. Changes usually take a few minutes; Google says they can take up to 24 hours. If access still fails, check that the service account has domain-wide delegation enabled and WAT's API administrator is an active user in this Workspace.";

        // Every Google-side result says that running archives are unaffected, and it reports
        // IsGooglePermission as true.
        return new(
            "Google archive access needs setup",
            summary,
            steps + "\n\nYour running archives have not been paused or cancelled by this message.",
            scope,
            SensitiveDataSanitizer.Redact(details),
            true);
    }
}
