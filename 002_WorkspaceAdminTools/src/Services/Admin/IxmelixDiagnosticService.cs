/*
 * Answers admin questions about how one email address is used across a Google Workspace
 * organization, and removes what it finds when asked. Directory API calls go through the shared
 * directory client and return user and alias details. People API calls use tokens from a service
 * account that impersonates each user in turn; they scan that user's regular contacts and Other
 * Contacts for the address and turn each hit into a finding. Contact Delegation API calls run
 * while impersonating the configured administrator. Every public method validates the organization
 * first, and every email is trimmed, lowercased and checked for an '@' before it is used.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

public sealed class IxmelixDiagnosticService
{
    /// <summary>
    /// The first two scopes are requested together for scans, only the first for deletes, and
    /// FriendlyPeopleError lists both when authorization looks like the cause of a failure.
    /// </summary>
    public const string ContactsScope = "https://www.googleapis.com/auth/contacts";
    public const string OtherContactsReadScope = "https://www.googleapis.com/auth/contacts.other.readonly";
    public const string ContactDelegationScope = "https://www.googleapis.com/auth/admin.contact.delegation";
    /// <summary>
    /// Static clients are shared by every instance; the trailing slash on each base address makes
    /// relative paths such as "v1/otherContacts" resolve under the host root.
    /// </summary>
    private static readonly HttpClient PeopleClient = new() { BaseAddress = new Uri("https://people.googleapis.com/") };
    private static readonly HttpClient ContactDelegationClient = new() { BaseAddress = new Uri("https://admin.googleapis.com/") };
    /// <summary>
    /// Carries Directory API calls; its results expose a Success flag, a StandardError text and a
    /// disposable JSON Response.
    /// </summary>
    private readonly GoogleDirectoryApiClient _directory = new();

    public async Task<IxmelixDirectoryAnalysis> AnalyzeDirectoryAsync(OrganizationProfile organization, string ixmelixEmail, string christineEmail, CancellationToken cancellationToken = default)
    {
        ValidateGoogleApi(organization);
        string ixmelix = NormalizeEmail(ixmelixEmail);
        string christine = NormalizeEmail(christineEmail);
        // The two lookups run one after the other, and a failure in either throws before any
        // analysis; both documents stay open until the method returns.
        using var ixmelixDocument = await RequireDirectoryDocumentAsync(organization, "users/" + Uri.EscapeDataString(ixmelix) + "?projection=full", cancellationToken);
        using var christineDocument = await RequireDirectoryDocumentAsync(organization, "users/" + Uri.EscapeDataString(christine) + "?projection=full", cancellationToken);
        DirectoryUserSnapshot ixmelixUser = ParseDirectoryUser(ixmelixDocument.RootElement);
        DirectoryUserSnapshot christineUser = ParseDirectoryUser(christineDocument.RootElement);
        // Directory alias values can come back in any case, so the check ignores case even though
        // the input is already lowercased.
        bool ixmelixIsAlias = christineUser.Aliases.Any(alias => string.Equals(alias, ixmelix, StringComparison.OrdinalIgnoreCase));
        // Non-editable aliases are reported separately because RemoveIxmelixAliasFromChristineAsync
        // deletes through the aliases endpoint only.
        bool ixmelixIsNonEditableAlias = christineUser.NonEditableAliases.Any(alias => string.Equals(alias, ixmelix, StringComparison.OrdinalIgnoreCase));
        // False when the directory returns a user whose primary address differs from the requested
        // address.
        bool ixmelixIsPrimary = string.Equals(ixmelixUser.PrimaryEmail, ixmelix, StringComparison.OrdinalIgnoreCase);
        // This compares Ixmelix's own directory full name, not Christine's, against a fixed name.
        bool christineNameIsStale = string.Equals(ixmelixUser.FullName.Trim(), "Daniel Hartley", StringComparison.OrdinalIgnoreCase);
        // The summary reports the two primaries and both alias flags; the primary and stale-name
        // flags appear only in the returned object.
        string message = $"Daniel primary: {ixmelixUser.PrimaryEmail} ({ixmelixUser.FullName}). " + $"Carol primary: {christineUser.PrimaryEmail} ({christineUser.FullName}). " + $"Carol aliases containing Daniel: {(ixmelixIsAlias ? "YES" : "no")}. " + $"Carol non-editable aliases containing Daniel: {(ixmelixIsNonEditableAlias ? "YES" : "no")}.";
        return new IxmelixDirectoryAnalysis(ixmelixUser, christineUser, ixmelixIsPrimary, christineNameIsStale, ixmelixIsAlias, ixmelixIsNonEditableAlias, message);
    }

    public async Task RemoveIxmelixAliasFromChristineAsync(OrganizationProfile organization, string ixmelixEmail, string christineEmail, CancellationToken cancellationToken = default)
    {
        ValidateGoogleApi(organization);
        string ixmelix = NormalizeEmail(ixmelixEmail);
        string christine = NormalizeEmail(christineEmail);
        // Deletes through the user's aliases collection using the directory user scope; the
        // response body is disposed unread and only the success flag decides the outcome.
        var result = await _directory.SendAsync(organization, HttpMethod.Delete, "users/" + Uri.EscapeDataString(christine) + "/aliases/" + Uri.EscapeDataString(ixmelix), "https://www.googleapis.com/auth/admin.directory.user", cancellationToken: cancellationToken);
        result.Response?.Dispose();
        if (!result.Result.Success)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.Result.StandardError) ? "Google Directory API could not remove the alias." : result.Result.StandardError);
        }
    }

    public async Task<IReadOnlyList<string>> GetDirectoryUserEmailsAsync(OrganizationProfile organization, CancellationToken cancellationToken = default)
    {
        ValidateGoogleApi(organization);
        var output = new List<string>();
        string? pageToken = null;
        do
        {
            // Asks for up to 500 users per page in basic projection, sorted by email; the page
            // token is escaped and appended only after the first page.
            string path = "users?customer=my_customer&maxResults=500&projection=basic&orderBy=email" + (string.IsNullOrWhiteSpace(pageToken) ? string.Empty : "&pageToken=" + Uri.EscapeDataString(pageToken));
            var result = await _directory.SendAsync(organization, HttpMethod.Get, path, "https://www.googleapis.com/auth/admin.directory.user", cancellationToken: cancellationToken);
            // Each page's document is disposed at the end of its iteration, after the next page
            // token has been read from it.
            using var document = result.Response;
            if (!result.Result.Success)
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.Result.StandardError) ? "Google Directory API could not enumerate users." : result.Result.StandardError);
            }

            if (document is not null && document.RootElement.TryGetProperty("users", out JsonElement users) && users.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement user in users.EnumerateArray())
                {
                    string email = Value(user, "primaryEmail");
                    // Suspended users and entries without a primary email are left out of the
                    // list.
                    if (Boolean(user, "suspended") || string.IsNullOrWhiteSpace(email))
                    {
                        continue;
                    }

                    output.Add(email);
                }
            }

            // A missing nextPageToken gives null, which ends the loop.
            pageToken = document is not null && document.RootElement.TryGetProperty("nextPageToken", out JsonElement next) ? next.GetString() : null;
        }
        while (!string.IsNullOrWhiteSpace(pageToken));

        return output.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public async Task<IxmelixUserScanResult> ScanUserAsync(OrganizationProfile organization, string userEmail, string ixmelixEmail, CancellationToken cancellationToken = default)
    {
        ValidateGoogleApi(organization);
        string user = NormalizeEmail(userEmail);
        string ixmelix = NormalizeEmail(ixmelixEmail);
        // One token with both contact scopes, issued while impersonating the scanned user, serves
        // both scans.
        string accessToken = await GetPeopleAccessTokenAsync(organization, user, [ContactsScope, OtherContactsReadScope], cancellationToken);
        var findings = new List<IxmelixFinding>();

        // Each scan has its own try block, so a failure in one still lets the other run; findings
        // from pages read before the failure stay, followed by an error finding.
        try
        {
            await AddRegularContactFindingsAsync(accessToken, user, ixmelix, findings, cancellationToken);
        }
        catch (Exception exception)
        {
            findings.Add(IxmelixFinding.Error(user, "Regular Contacts scan failed", FriendlyPeopleError(exception)));
        }

        try
        {
            await AddOtherContactFindingsAsync(accessToken, user, ixmelix, findings, cancellationToken);
        }
        catch (Exception exception)
        {
            findings.Add(IxmelixFinding.Error(user, "Other Contacts scan failed", FriendlyPeopleError(exception)));
        }

        return new IxmelixUserScanResult(user, findings);
    }

    public async Task DeleteRegularContactAsync(OrganizationProfile organization, IxmelixFinding finding, CancellationToken cancellationToken = default)
    {
        ValidateGoogleApi(organization);
        // Ordinal comparison against the label set in AddMatchingPeople; Other Contact findings
        // are rejected here.
        if (!string.Equals(finding.Source, "Regular Contact", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Only a user-owned regular Google Contact can be deleted by this repair.");
        }

        if (string.IsNullOrWhiteSpace(finding.ResourceName))
        {
            throw new InvalidOperationException("The selected contact does not have a Google People resource name.");
        }

        // The token impersonates the user who owns the contact, taken from the finding, with the
        // contacts scope only.
        string accessToken = await GetPeopleAccessTokenAsync(organization, finding.UserEmail, [ContactsScope], cancellationToken);
        // The resource name keeps its slash and is inserted without escaping, giving a path such
        // as v1/people/c123:deleteContact.
        using var request = new HttpRequestMessage(HttpMethod.Delete, "v1/" + finding.ResourceName + ":deleteContact");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await PeopleClient.SendAsync(request, cancellationToken);
        // The body is read on every response but is used only to build the error text.
        string content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("People API could not delete the contact. " + DetailedHttpError(response, content));
        }
    }

    public async Task AddContactDelegateAsync(OrganizationProfile organization, string delegatorEmail, string delegateEmail, CancellationToken cancellationToken = default)
    {
        await SendContactDelegationAsync(organization, HttpMethod.Post, delegatorEmail, delegateEmail, cancellationToken);
    }

    public async Task RemoveContactDelegateAsync(OrganizationProfile organization, string delegatorEmail, string delegateEmail, CancellationToken cancellationToken = default)
    {
        await SendContactDelegationAsync(organization, HttpMethod.Delete, delegatorEmail, delegateEmail, cancellationToken);
    }

    private async Task SendContactDelegationAsync(OrganizationProfile organization, HttpMethod method, string delegatorEmail, string delegateEmail, CancellationToken cancellationToken)
    {
        ValidateGoogleApi(organization);
        string delegator = NormalizeEmail(delegatorEmail);
        string delegateAddress = NormalizeEmail(delegateEmail);
        // The administrator is validated here as well, because the delegation token impersonates
        // that account, not the delegator.
        string administrator = NormalizeEmail(organization.GoogleApi.AdministratorEmail);
        string accessToken = await GetPeopleAccessTokenAsync(organization, administrator, [ContactDelegationScope], cancellationToken);
        // Escaping turns '@' into %40, so POST goes to
        // admin/contacts/v1/users/a%40x.com/delegates; DELETE adds the escaped delegate as a
        // further segment.
        string path = "admin/contacts/v1/users/" + Uri.EscapeDataString(delegator) + "/delegates";
        if (method == HttpMethod.Delete)
        {
            path += "/" + Uri.EscapeDataString(delegateAddress);
        }

        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (method == HttpMethod.Post)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(new { @delegate = delegateAddress }), Encoding.UTF8, "application/json");
        }

        using var response = await ContactDelegationClient.SendAsync(request, cancellationToken);
        string content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("Contact Delegation API request failed. " + DetailedHttpError(response, content));
        }
    }

    private async Task AddRegularContactFindingsAsync(string accessToken, string userEmail, string ixmelixEmail, List<IxmelixFinding> findings, CancellationToken cancellationToken)
    {
        string? pageToken = null;
        do
        {
            // Lists the authenticated user's own connections, 1000 per page, with only the fields
            // that matching and reporting need.
            string path = "v1/people/me/connections?personFields=names,emailAddresses,metadata&pageSize=1000" + (string.IsNullOrWhiteSpace(pageToken) ? string.Empty : "&pageToken=" + Uri.EscapeDataString(pageToken));
            using var document = await SendPeopleJsonAsync(accessToken, HttpMethod.Get, path, cancellationToken);
            if (document.RootElement.TryGetProperty("connections", out JsonElement people) && people.ValueKind == JsonValueKind.Array)
            {
                AddMatchingPeople(userEmail, ixmelixEmail, "Regular Contact", people, findings);
            }

            pageToken = document.RootElement.TryGetProperty("nextPageToken", out JsonElement next) ? next.GetString() : null;
        }
        while (!string.IsNullOrWhiteSpace(pageToken));
    }

    private async Task AddOtherContactFindingsAsync(string accessToken, string userEmail, string ixmelixEmail, List<IxmelixFinding> findings, CancellationToken cancellationToken)
    {
        string? pageToken = null;
        do
        {
            // Other Contacts use readMask instead of personFields, but the paging scheme is the
            // same.
            string path = "v1/otherContacts?readMask=names,emailAddresses,metadata&pageSize=1000" + (string.IsNullOrWhiteSpace(pageToken) ? string.Empty : "&pageToken=" + Uri.EscapeDataString(pageToken));
            using var document = await SendPeopleJsonAsync(accessToken, HttpMethod.Get, path, cancellationToken);
            if (document.RootElement.TryGetProperty("otherContacts", out JsonElement people) && people.ValueKind == JsonValueKind.Array)
            {
                AddMatchingPeople(userEmail, ixmelixEmail, "Other Contact", people, findings);
            }

            // Pages stop when the token is absent or blank; an empty body is parsed as "{}", so it
            // also ends the loop.
            pageToken = document.RootElement.TryGetProperty("nextPageToken", out JsonElement next) ? next.GetString() : null;
        }
        while (!string.IsNullOrWhiteSpace(pageToken));
    }

    private static void AddMatchingPeople(string userEmail, string ixmelixEmail, string source, JsonElement people, List<IxmelixFinding> findings)
    {
        foreach (JsonElement person in people.EnumerateArray())
        {
            // Collects every non-blank value from the person's email entries; a person whose list
            // does not contain the address, ignoring case, is skipped.
            string[] emails = Values(person, "emailAddresses", "value");
            if (!emails.Any(email => string.Equals(email, ixmelixEmail, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Uses the first non-blank display name; a person with no names gets an empty name and
            // so can never be deletable.
            string displayName = FirstNestedValue(person, "names", "displayName");
            string resourceName = Value(person, "resourceName");
            // Both sides are compared after NormalizeName, so extra spaces and case differences in
            // the display name still match.
            bool isChristine = string.Equals(NormalizeName(displayName), "carol whitfield", StringComparison.Ordinal);
            // Only regular contacts whose name matches are deletable; a regular contact under
            // another name is still reported but flagged for manual review.
            bool deletable = string.Equals(source, "Regular Contact", StringComparison.Ordinal) && isChristine;
            string reason = source == "Other Contact"
                ? "Google exposes this record for analysis, but the People API does not provide an Other Contacts delete endpoint."
                : deletable
                    ? "Exact stale Carol Whitfield contact. Eligible for conservative batch repair."
                    : "Regular contact matches Daniel's email, but its name is not exactly Carol Whitfield. Manual review required.";
            // All matching addresses are joined with ", "; the flag before deletable marks regular
            // contacts and is true even when deletion is not allowed.
            findings.Add(new IxmelixFinding(userEmail, source, displayName, string.Join(", ", emails), resourceName, string.Equals(source, "Regular Contact", StringComparison.Ordinal), deletable, reason));
        }
    }

    private async Task<string> GetPeopleAccessTokenAsync(OrganizationProfile organization, string impersonatedUser, IReadOnlyCollection<string> scopes, CancellationToken cancellationToken)
    {
        // The service-account path is resolved under the "directory" key and vetted before use, so
        // People and delegation tokens come from the same key file.
        string keyPath = SafeServiceAccountPathResolver.RequireSafe(organization.GoogleApi.ResolveServiceAccountPath("directory"));
        if (!File.Exists(keyPath))
        {
            throw new InvalidOperationException("No Directory service-account JSON was found.");
        }

        // Scopes are attached first, then the credential is set to impersonate the normalized
        // user, which needs domain-wide delegation for those scopes.
        var credential = ManagedGoogleCredentialStore.Load(keyPath).ToGoogleCredential().CreateScoped(scopes).CreateWithUser(NormalizeEmail(impersonatedUser));
        ITokenAccess token = credential.UnderlyingCredential;
        return await token.GetAccessTokenForRequestAsync(cancellationToken: cancellationToken);
    }

    private static async Task<JsonDocument> SendPeopleJsonAsync(string accessToken, HttpMethod method, string path, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await PeopleClient.SendAsync(request, cancellationToken);
        string content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(DetailedHttpError(response, content));
        }

        // An empty success body becomes an empty object, so callers can probe properties without a
        // null check.
        return string.IsNullOrWhiteSpace(content) ? JsonDocument.Parse("{}") : JsonDocument.Parse(content);
    }

    private async Task<JsonDocument> RequireDirectoryDocumentAsync(OrganizationProfile organization, string path, CancellationToken cancellationToken)
    {
        var result = await _directory.SendAsync(organization, HttpMethod.Get, path, "https://www.googleapis.com/auth/admin.directory.user", cancellationToken: cancellationToken);
        // A success with no document is treated as a failure, and any returned document is
        // disposed before the throw.
        if (!result.Result.Success || result.Response is null)
        {
            // On success the caller takes ownership of the returned document and must dispose it.
            result.Response?.Dispose();
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.Result.StandardError) ? "Google Directory API did not return the requested user." : result.Result.StandardError);
        }

        return result.Response;
    }

    private static DirectoryUserSnapshot ParseDirectoryUser(JsonElement user)
    {
        // A missing name object gives an empty full name rather than an error.
        string fullName = user.TryGetProperty("name", out JsonElement name) ? Value(name, "fullName") : string.Empty;
        return new DirectoryUserSnapshot(Value(user, "primaryEmail"), fullName, StringArray(user, "aliases"), StringArray(user, "nonEditableAliases"), Boolean(user, "suspended"));
    }

    private static string[] StringArray(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out JsonElement values) || values.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        // Non-string elements are ignored and blank strings dropped, so ["a@x", 5, ""] gives
        // ["a@x"].
        return values.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.String).Select(value => value.GetString() ?? string.Empty).Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
    }

    private static string[] Values(JsonElement element, string arrayProperty, string childProperty)
    {
        if (!element.TryGetProperty(arrayProperty, out JsonElement values) || values.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        // Reads one string child from each array element; [{"value":"a@x"},{"type":"work"}] gives
        // ["a@x"].
        return values.EnumerateArray().Select(value => Value(value, childProperty)).Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
    }

    private static string FirstNestedValue(JsonElement element, string arrayProperty, string childProperty)
    {
        if (!element.TryGetProperty(arrayProperty, out JsonElement values) || values.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        foreach (JsonElement value in values.EnumerateArray())
        {
            string childValue = Value(value, childProperty);
            if (!string.IsNullOrWhiteSpace(childValue))
            {
                return childValue;
            }
        }

        return string.Empty;
    }

    private static string Value(JsonElement element, string property)
    {
        // Returns empty for a non-object element, a missing property or a non-string value such as
        // a number, so callers never need a null check.
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
    }

    private static bool Boolean(JsonElement element, string property)
    {
        // True only when the property exists and is the JSON literal true; missing, string or
        // numeric values give false.
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out JsonElement value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False && value.GetBoolean();
    }

    private static string NormalizeEmail(string value)
    {
        string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized) || !normalized.Contains('@'))
        {
            throw new InvalidOperationException("Enter a valid email address.");
        }

        return normalized;
    }

    private static string NormalizeName(string value)
    {
        // Lowercases and collapses runs of spaces to one, so "  A   B " becomes "a b"; only spaces
        // are split, so tabs stay as they are.
        return string.Join(' ', (value ?? string.Empty).Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static void ValidateGoogleApi(OrganizationProfile organization)
    {
        ArgumentNullException.ThrowIfNull(organization);
        // Only organizations using the Google API connector are accepted, and an administrator
        // email is required even for calls that do not impersonate it.
        if (organization.ConnectorType != ConnectorType.GoogleApi)
        {
            throw new InvalidOperationException("The temporary Daniel page is API-only. Select an organization configured with the Google API connector.");
        }

        if (string.IsNullOrWhiteSpace(organization.GoogleApi.AdministratorEmail))
        {
            throw new InvalidOperationException("The selected organization does not have a Directory API administrator email configured.");
        }
    }

    private static string FriendlyPeopleError(Exception exception)
    {
        string message = exception.Message;
        // Any message mentioning unauthorized_client, insufficient, scope or 403, ignoring case,
        // gets the two contact scopes appended as setup guidance.
        if (message.Contains("unauthorized_client", StringComparison.OrdinalIgnoreCase) || message.Contains("insufficient", StringComparison.OrdinalIgnoreCase) || message.Contains("scope", StringComparison.OrdinalIgnoreCase) || message.Contains("403", StringComparison.OrdinalIgnoreCase))
        {
            return message + Environment.NewLine + Environment.NewLine + "For this diagnostic page, authorize these domain-wide delegation scopes for the existing LANNEVEL service account:" + Environment.NewLine + ContactsScope + Environment.NewLine + OtherContactsReadScope;
        }

        return message;
    }

    private static string DetailedHttpError(HttpResponseMessage response, string content)
    {
        // A 404 with an empty body gives "HTTP 404 Not Found. No response body was returned.";
        // otherwise the raw body follows the status.
        return $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}. " + (string.IsNullOrWhiteSpace(content) ? "No response body was returned." : content);
    }
}
