/*
 * Connects one configured organization to Google Workspace. It reads directory users through the
 * Admin Directory API, reads and writes domain shared contacts by sending Atom XML over raw HTTP,
 * and grants, reads or removes domain-scoped free/busy ACL rules on user calendars. Directory and
 * contact calls go through AuthorizeAsync, which checks the execution permission, builds a
 * service-account credential impersonating the configured administrator, fetches a token and, once
 * per instance, probes the configured domain. Calendar calls instead build a credential per user
 * from the resolved calendar key path. Contact methods throw on failure, while calendar methods
 * turn API errors into result objects.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Core.Sync;

namespace WorkspaceAdminTools.Core.Connectors;

/// <summary>
/// One instance serves one organization. The tenant-validation flag and the sync engine live as
/// long as the instance, so a new instance repeats the domain probe on its first authorized call.
/// </summary>
public sealed class GoogleApiConnector(Organization organization) : IOrganizationConnector, ISharedContactTransport, ICalendarSharingConnector
{
    /// <summary>
    /// The feed base URL doubles as the OAuth scope string for the contacts API. Request URLs are
    /// built by appending the escaped domain, and ValidateSharedContactsUrl accepts only URLs under
    /// this host and path.
    /// </summary>
    private const string SharedContactsScope = "https://www.google.com/m8/feeds/contacts/";
    /// <summary>
    /// Scopes for the directory and contacts credential: read-only users plus the contacts feed.
    /// The calendar ACL scope is absent because calendar calls build their own credential.
    /// </summary>
    private static readonly string[] ServiceAccountScopes =
    [
        DirectoryService.Scope.AdminDirectoryUserReadonly,
        SharedContactsScope
    ];

    private readonly Organization _organization = organization;
    private readonly SharedContactSyncEngine _syncEngine = new();
    /// <summary>
    /// Set only after a successful domain probe and never reset, so later authorizations on this
    /// instance skip the extra Directory request.
    /// </summary>
    private bool _tenantValidated;

    /// <summary>
    /// Calendar support depends only on the resolver returning a non-blank path. The path is
    /// recomputed on each access. When it is blank, every calendar method returns an Unsupported
    /// result without contacting Google.
    /// </summary>
    public bool SupportsCalendarAcl => !string.IsNullOrWhiteSpace(CalendarCredentialPath);
    private string CalendarCredentialPath => WorkspaceAdminTools.Core.Configuration.ServiceAccountCredentialPathResolver.Resolve(_organization.Configuration);


    /// <summary>
    /// Copies the configuration into a profile and asks the authorization guard about the
    /// admin-actions permission. A non-null denial string becomes the exception message.
    /// AuthorizeAsync and CreateDelegatedCalendarService both call this first, so each Google
    /// request in this class passes the gate.
    /// </summary>
    private void EnsureExecutionAuthorized()
    {
        var config = _organization.Configuration;
        var organization = new WorkspaceAdminTools.Models.Organizations.OrganizationProfile
        {
            Id = config.OrganizationId,
            Name = config.Name,
            Domain = config.Domain,
            ConnectorType = ConnectorType.GoogleApi
        };

        var denial = Services.Authorization.OrganizationExecutionAuthorizationGuard.Validate(
            organization,
            Services.Authorization.OrganizationPermission.PerformAdminActions);
        if (denial is not null)
        {
            throw new UnauthorizedAccessException(denial);
        }
    }


    /// <summary>
    /// Lists at most one user, with Basic projection, filtered by the configured domain. Only
    /// whether the call succeeds matters, and its result is discarded. Any failure is rethrown as
    /// UnauthorizedAccessException with the original exception kept as the inner exception.
    /// </summary>
    private async Task EnsureServiceAccountTenantMatchesConfiguredOrganizationAsync(GoogleCredential credential)
    {
        if (_tenantValidated)
        {
            return;
        }

        // Trims whitespace and trailing dots, so "example.com." and "example.com" probe the same
        // domain. A null domain becomes empty and is rejected just below.
        var expectedDomain = _organization.Configuration.Domain?.Trim().TrimEnd('.') ?? string.Empty;
        if (string.IsNullOrWhiteSpace(expectedDomain))
        {
            throw new InvalidOperationException("The WAT organization domain is not configured.");
        }

        using var directory = CreateDirectoryService(credential);
        var probe = directory.Users.List();
        probe.Domain = expectedDomain;
        probe.MaxResults = 1;
        probe.Projection = UsersResource.ListRequest.ProjectionEnum.Basic;
        try
        {
            await probe.ExecuteAsync();
        }
        catch (Exception exception)
        {
            throw new UnauthorizedAccessException(
                $"The Directory Sync service account could not verify WAT organization domain '{expectedDomain}'. Confirm the service account has domain-wide delegation and that the configured administrator belongs to the same Workspace tenant.",
                exception);
        }

        // Reached only when the probe succeeds. A failure leaves the flag false, so the next
        // authorization probes again.
        _tenantValidated = true;
    }

    /// <summary>
    /// Steps run in order: permission gate, key path non-blank, key file exists, administrator
    /// email present, credential build, eager token fetch, tenant probe. Because the token is
    /// fetched here, key or delegation problems throw before any API request is made.
    /// </summary>
    private async Task<GoogleCredential> AuthorizeAsync()
    {
        EnsureExecutionAuthorized();
        var config = _organization.Configuration;

        // The trimmed path is used both for the existence check and for loading the key.
        var serviceAccountPath = config.ServiceAccountPath?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(serviceAccountPath))
        {
            throw new InvalidOperationException("No Google service-account JSON has been configured for Directory Sync.");
        }
        if (!File.Exists(serviceAccountPath))
        {
            throw new FileNotFoundException("The Google service-account JSON was not found.", serviceAccountPath);
        }

        if (string.IsNullOrWhiteSpace(config.AdministratorEmail))
        {
            throw new InvalidOperationException("An administrator email is required for Google Workspace service-account impersonation.");
        }

        // Loads the service-account key, limits it to ServiceAccountScopes and impersonates the
        // administrator through domain-wide delegation.
        var credential = CredentialFactory.FromFile<ServiceAccountCredential>(serviceAccountPath)
            .ToGoogleCredential()
            .CreateScoped(ServiceAccountScopes)
            .CreateWithUser(config.AdministratorEmail);
        await credential.UnderlyingCredential.GetAccessTokenForRequestAsync();
        await EnsureServiceAccountTenantMatchesConfiguredOrganizationAsync(credential);
        return credential;
    }

    /// <summary>
    /// Each caller disposes the returned service with a using declaration.
    /// </summary>
    private static DirectoryService CreateDirectoryService(GoogleCredential credential) =>
        new(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "WorkspaceAdminTools"
        });

    /// <summary>
    /// Catches every exception, including permission denials and missing configuration, and reports
    /// it as an Error state carrying the exception message instead of throwing. The first
    /// successful call also performs the tenant probe inside AuthorizeAsync.
    /// </summary>
    public async Task<ConnectionResult> TestConnectionAsync()
    {
        try
        {
            var credential = await AuthorizeAsync();
            using var directory = CreateDirectoryService(credential);
            var request = directory.Users.List();
            // "my_customer" is the Directory API alias for the account of the authenticated
            // administrator. The list therefore covers the whole account rather than only the
            // configured domain.
            request.Customer = "my_customer";
            request.MaxResults = 1;
            await request.ExecuteAsync();

            return new ConnectionResult
            {
                State = ConnectionState.Connected,
                Message = "Connected",
                AuthenticatedUser = _organization.Configuration.AdministratorEmail,
                Domain = _organization.Configuration.Domain
            };
        }
        catch (Exception exception)
        {
            return new ConnectionResult
            {
                State = ConnectionState.Error,
                Message = exception.Message,
                Domain = _organization.Configuration.Domain
            };
        }
    }

    /// <summary>
    /// Pages through every user 500 at a time, ordered by email, and collects all pages in memory.
    /// Full projection is needed because organizations, phones and aliases are read from each user.
    /// </summary>
    public async Task<IReadOnlyList<DirectoryUser>> GetUsersAsync()
    {
        var credential = await AuthorizeAsync();
        using var directory = CreateDirectoryService(credential);
        var users = new List<DirectoryUser>();

        var request = directory.Users.List();
        request.Customer = "my_customer";
        request.MaxResults = 500;
        request.Projection = UsersResource.ListRequest.ProjectionEnum.Full;
        request.OrderBy = UsersResource.ListRequest.OrderByEnum.Email;

        do
        {
            var response = await request.ExecuteAsync();
            if (response.UsersValue is not null)
            {
                foreach (var user in response.UsersValue)
                {
                    // Uses the primary organization entry if there is one, otherwise the first.
                    // With no entries the organization is null and department and title become
                    // empty.
                    var organization = user.Organizations?.FirstOrDefault(item => item.Primary == true)
                        ?? user.Organizations?.FirstOrDefault();
                    // Phone priority is the primary number, then the first number whose type is
                    // "work" (compared case-insensitively), then the first number of any type.
                    var phone = user.Phones?.FirstOrDefault(item => item.Primary == true)
                        ?? user.Phones?.FirstOrDefault(item => string.Equals(item.Type, "work", StringComparison.OrdinalIgnoreCase))
                        ?? user.Phones?.FirstOrDefault();

                    // Editable and non-editable aliases are merged, blanks are dropped, duplicates
                    // are removed case-insensitively keeping the first spelling, and the result is
                    // sorted. For example, ["B@x","a@x"] plus ["b@x"] gives ["a@x","B@x"].
                    users.Add(new DirectoryUser
                    {
                        Id = user.Id ?? string.Empty,
                        Email = user.PrimaryEmail ?? string.Empty,
                        FirstName = user.Name?.GivenName ?? string.Empty,
                        LastName = user.Name?.FamilyName ?? string.Empty,
                        DisplayName = user.Name?.FullName ?? string.Empty,
                        Department = organization?.Department ?? string.Empty,
                        Title = organization?.Title ?? string.Empty,
                        Phone = phone?.Value ?? string.Empty,
                        OrganizationalUnit = user.OrgUnitPath ?? string.Empty,
                        Aliases = (user.Aliases ?? Array.Empty<string>())
                            .Concat(user.NonEditableAliases ?? Array.Empty<string>())
                            .Where(alias => !string.IsNullOrWhiteSpace(alias))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(alias => alias, StringComparer.OrdinalIgnoreCase)
                            .ToList(),
                        LastLogin = user.LastLoginTimeDateTimeOffset,
                        IsEnrolledInTwoStepVerification = user.IsEnrolledIn2Sv,
                        Suspended = user.Suspended == true
                    });
                }
            }
            // The next token is written back onto the same request object. The loop ends when
            // Google returns no token.
            request.PageToken = response.NextPageToken;
        }
        while (!string.IsNullOrWhiteSpace(request.PageToken));

        return users;
    }

    /// <summary>
    /// Authorizes first, so permission and tenant errors arise before the domain check. It then
    /// follows the feed's rel="next" links page by page, validating each URL and fetching a token
    /// for it before sending the bearer header.
    /// </summary>
    public async Task<IReadOnlyList<SharedContact>> GetSharedContactsAsync()
    {
        var credential = await AuthorizeAsync();

        var domain = _organization.Configuration.Domain;
        if (string.IsNullOrWhiteSpace(domain))
        {
            throw new InvalidOperationException("The Google Workspace domain is not configured.");
        }

        var nextUrl = $"{SharedContactsScope}{Uri.EscapeDataString(domain)}/full?max-results=1000";
        var contacts = new List<SharedContact>();
        // Redirects are not followed. A 3xx response therefore fails the success check below
        // instead of sending the bearer token to another location.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        while (!string.IsNullOrWhiteSpace(nextUrl))
        {
            // Also applies to the next-page links taken from the response body, before a token is
            // attached to them.
            var url = ValidateSharedContactsUrl(nextUrl);
            var accessToken = await credential.UnderlyingCredential.GetAccessTokenForRequestAsync(url);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // Asks for version 3.0 of the feed format, which the parsing below reads.
            request.Headers.TryAddWithoutValidation("GData-Version", "3.0");

            using var response = await http.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // The error message carries the raw response body.
                throw new InvalidOperationException($"Shared Contacts API returned {(int)response.StatusCode}: {content}");
            }

            // A malformed body makes XDocument.Parse throw, which ends the whole read.
            var feed = XDocument.Parse(content);
            var atom = XNamespace.Get("http://www.w3.org/2005/Atom");
            var gd = XNamespace.Get("http://schemas.google.com/g/2005");

            // A missing root yields no entries. Entries are matched in the Atom namespace and
            // contact fields in the gd namespace.
            foreach (var entry in feed.Root?.Elements(atom + "entry") ?? Enumerable.Empty<XElement>())
            {
                var nameElement = entry.Element(gd + "name");
                var givenName = nameElement?.Element(gd + "givenName")?.Value ?? string.Empty;
                var familyName = nameElement?.Element(gd + "familyName")?.Value ?? string.Empty;
                // Name fallback order is fullName, then the Atom title, then given and family
                // names joined and trimmed. For example, an entry with only givenName "Ana" gets
                // "Ana". An element that exists but is empty returns "" and does not fall through.
                var name = nameElement?.Element(gd + "fullName")?.Value
                    ?? entry.Element(atom + "title")?.Value
                    ?? $"{givenName} {familyName}".Trim();
                // Takes the email whose primary attribute is "true" (compared case-insensitively),
                // otherwise the first email.
                var emailElement = entry.Elements(gd + "email").FirstOrDefault(item =>
                        string.Equals((string?)item.Attribute("primary"), "true", StringComparison.OrdinalIgnoreCase))
                    ?? entry.Elements(gd + "email").FirstOrDefault();
                var organizationElement = entry.Elements(gd + "organization").FirstOrDefault(item =>
                        string.Equals((string?)item.Attribute("primary"), "true", StringComparison.OrdinalIgnoreCase))
                    ?? entry.Elements(gd + "organization").FirstOrDefault();
                // Phone priority is primary, then a rel ending in "#work", then the first number.
                var phoneElement = entry.Elements(gd + "phoneNumber").FirstOrDefault(item =>
                        string.Equals((string?)item.Attribute("primary"), "true", StringComparison.OrdinalIgnoreCase))
                    ?? entry.Elements(gd + "phoneNumber").FirstOrDefault(item =>
                        ((string?)item.Attribute("rel"))?.EndsWith("#work", StringComparison.OrdinalIgnoreCase) == true)
                    ?? entry.Elements(gd + "phoneNumber").FirstOrDefault();
                var email = (string?)emailElement?.Attribute("address") ?? string.Empty;

                // Entries without an address are left out of the result, so they can't be updated
                // or deleted through it.
                if (string.IsNullOrWhiteSpace(email))
                {
                    continue;
                }

                // Id holds the entry's rel="edit" link, or empty when there is none.
                // UpdateContactAsync and DeleteContactAsync use it as their request URL and reject
                // an empty Id.
                contacts.Add(new SharedContact
                {
                    Id = entry.Elements(atom + "link")
                        .FirstOrDefault(link => string.Equals((string?)link.Attribute("rel"), "edit", StringComparison.OrdinalIgnoreCase))
                        ?.Attribute("href")?.Value ?? string.Empty,
                    Email = email,
                    DisplayName = name,
                    FirstName = givenName,
                    LastName = familyName,
                    Company = organizationElement?.Element(gd + "orgName")?.Value ?? string.Empty,
                    Department = organizationElement?.Element(gd + "orgDepartment")?.Value ?? string.Empty,
                    Title = organizationElement?.Element(gd + "orgTitle")?.Value ?? string.Empty,
                    Phone = phoneElement?.Value ?? string.Empty
                });
            }

            // The feed-level next link. When it is absent the value is null and the loop ends.
            nextUrl = feed.Root?.Elements(atom + "link")
                .FirstOrDefault(link => string.Equals((string?)link.Attribute("rel"), "next", StringComparison.OrdinalIgnoreCase))
                ?.Attribute("href")?.Value;
        }

        return contacts;
    }

    public Task<IReadOnlyList<SharedContact>> GetContactsAsync() => GetSharedContactsAsync();

    /// <summary>
    /// POSTs the contact to the domain's /full feed. The URL is built locally from the constant and
    /// the escaped domain, so it does not go through ValidateSharedContactsUrl.
    /// </summary>
    public async Task CreateContactAsync(SharedContact contact)
    {
        var credential = await AuthorizeAsync();

        var url = SharedContactsScope +
            Uri.EscapeDataString(_organization.Configuration.Domain) + "/full";
        var document = BuildContactDocument(contact);
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var accessToken = await credential.UnderlyingCredential.GetAccessTokenForRequestAsync(url);
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.TryAddWithoutValidation("GData-Version", "3.0");
        // Serialized on one line. The content type is replaced afterwards because this
        // StringContent constructor defaults to text/plain.
        request.Content = new StringContent(document.ToString(SaveOptions.DisableFormatting), Encoding.UTF8);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/atom+xml");
        using var response = await http.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Google returned {(int)response.StatusCode}:\n\n{content}");
        }
    }

    /// <summary>
    /// Builds an Atom entry that declares the gd prefix and carries a category marking it as a
    /// contact. Only non-blank fields are written. For example, a contact with just Email and Title
    /// yields the category, a primary work email, and an organization holding only orgTitle.
    /// </summary>
    private static XDocument BuildContactDocument(SharedContact contact)
    {
        var atom = XNamespace.Get("http://www.w3.org/2005/Atom");
        var gd = XNamespace.Get("http://schemas.google.com/g/2005");
        var entry = new XElement(atom + "entry",
            new XAttribute(XNamespace.Xmlns + "gd", gd.NamespaceName),
            new XElement(atom + "category",
                new XAttribute("scheme", "http://schemas.google.com/g/2005#kind"),
                new XAttribute("term", "http://schemas.google.com/contact/2008#contact")));
        var name = new XElement(gd + "name");
        if (!string.IsNullOrWhiteSpace(contact.FirstName))
        {
            name.Add(new XElement(gd + "givenName", contact.FirstName));
        }
        if (!string.IsNullOrWhiteSpace(contact.LastName))
        {
            name.Add(new XElement(gd + "familyName", contact.LastName));
        }
        if (!string.IsNullOrWhiteSpace(contact.DisplayName))
        {
            name.Add(new XElement(gd + "fullName", contact.DisplayName));
        }
        // The name element is added only when at least one name part was set.
        if (name.HasElements) entry.Add(name);

        if (!string.IsNullOrWhiteSpace(contact.Email))
        {
            entry.Add(new XElement(gd + "email",
                new XAttribute("rel", "http://schemas.google.com/g/2005#work"),
                new XAttribute("address", contact.Email),
                new XAttribute("primary", "true")));
        }

        // The organization block is written if any one of company, department or title is set.
        if (!string.IsNullOrWhiteSpace(contact.Company) ||
            !string.IsNullOrWhiteSpace(contact.Department) ||
            !string.IsNullOrWhiteSpace(contact.Title))
        {
            var organization = new XElement(gd + "organization",
                new XAttribute("rel", "http://schemas.google.com/g/2005#work"),
                new XAttribute("primary", "true"));
            if (!string.IsNullOrWhiteSpace(contact.Company))
            {
                organization.Add(new XElement(gd + "orgName", contact.Company));
            }
            if (!string.IsNullOrWhiteSpace(contact.Department))
            {
                organization.Add(new XElement(gd + "orgDepartment", contact.Department));
            }
            if (!string.IsNullOrWhiteSpace(contact.Title))
            {
                organization.Add(new XElement(gd + "orgTitle", contact.Title));
            }
            entry.Add(organization);
        }
        if (!string.IsNullOrWhiteSpace(contact.Phone))
        {
            entry.Add(new XElement(gd + "phoneNumber",
                new XAttribute("rel", "http://schemas.google.com/g/2005#work"),
                new XAttribute("primary", "true"),
                contact.Phone));
        }
        return new XDocument(entry);
    }

    /// <summary>
    /// The request URL comes from existingContact.Id (the edit link). It is validated before
    /// authorizing, so a bad Id fails without any Google call. The body is built only from
    /// requestedContact, so fields blank there are absent from what is sent.
    /// </summary>
    public async Task UpdateContactAsync(SharedContact existingContact, SharedContact requestedContact)
    {
        if (string.IsNullOrWhiteSpace(existingContact.Id))
        {
            throw new InvalidOperationException("The shared contact does not have an edit URL.");
        }

        var url = ValidateSharedContactsUrl(existingContact.Id);

        var credential = await AuthorizeAsync();

        var document = BuildContactDocument(requestedContact);
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var accessToken = await credential.UnderlyingCredential.GetAccessTokenForRequestAsync();
        using var request = new HttpRequestMessage(HttpMethod.Put, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.TryAddWithoutValidation("GData-Version", "3.0");
        // In HTTP, If-Match "*" matches any current version of the resource, so the write goes
        // ahead whatever the entry's ETag is.
        request.Headers.TryAddWithoutValidation("If-Match", "*");
        // This overload sets the atom+xml media type directly.
        request.Content = new StringContent(
            document.ToString(SaveOptions.DisableFormatting),
            Encoding.UTF8,
            "application/atom+xml");
        using var response = await http.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Google Shared Contacts update returned {(int)response.StatusCode}:\n\n{content}");
        }
    }

    /// <summary>
    /// Follows the same order as the update: require an edit URL, validate it, authorize, then send
    /// a DELETE with If-Match "*".
    /// </summary>
    public async Task DeleteContactAsync(SharedContact contact)
    {
        if (string.IsNullOrWhiteSpace(contact.Id))
        {
            throw new InvalidOperationException("The shared contact does not have an edit URL.");
        }

        var url = ValidateSharedContactsUrl(contact.Id);

        var credential = await AuthorizeAsync();

        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var accessToken = await credential.UnderlyingCredential.GetAccessTokenForRequestAsync();
        using var request = new HttpRequestMessage(HttpMethod.Delete, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.TryAddWithoutValidation("GData-Version", "3.0");
        request.Headers.TryAddWithoutValidation("If-Match", "*");
        using var response = await http.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Google Shared Contacts delete returned {(int)response.StatusCode}:\n\n{content}");
        }
    }

    /// <summary>
    /// Passes the batch to the sync engine with this connector as the transport.
    /// </summary>
    public Task<SharedContactWriteResult> ApplySharedContactChangesAsync(
        IReadOnlyList<SharedContactWriteRequest> changes,
        IProgress<SharedContactSyncProgress>? progress = null)
        => _syncEngine.ApplyChangesAsync(this, changes, progress);

    public Task DeleteSharedContactAsync(SharedContact contact) => DeleteContactAsync(contact);

    /// <summary>
    /// Wraps every contact as an Update request without progress reporting. If the engine reports
    /// any errors, it throws a single exception listing them one per line.
    /// </summary>
    public async Task PushSharedContactsAsync(IReadOnlyList<SharedContact> contacts)
    {
        var result = await _syncEngine.ApplyChangesAsync(
            this,
            contacts.Select(contact => new SharedContactWriteRequest
            {
                Operation = SharedContactOperation.Update,
                Contact = contact
            }).ToArray());
        if (result.Errors.Count > 0)
        {
            throw new InvalidOperationException(string.Join(Environment.NewLine, result.Errors));
        }
    }

    /// <summary>
    /// No connection state is held, so there is nothing to release.
    /// </summary>
    public Task DisconnectAsync() => Task.CompletedTask;


    /// <summary>
    /// Read-only. It lists every ACL rule on the calendar whose id is the user's email and looks
    /// for a domain rule. Input validation throws ArgumentException outside the try block, while
    /// API errors come back as Failed results.
    /// </summary>
    public async Task<CalendarFreeBusyResult> GetFreeBusyAccessAsync(string userEmail, string destinationDomain)
    {
        ValidateCalendarInputs(userEmail, destinationDomain);
        if (!SupportsCalendarAcl)
        {
            return UnsupportedCalendarResult();
        }

        try
        {
            using var service = CreateDelegatedCalendarService(userEmail);
            var existing = FindDomainRule(await ListAclRulesAsync(service, userEmail), destinationDomain);
            return existing is null
                ? new CalendarFreeBusyResult { Status = CalendarFreeBusyStatus.NotConfigured, Message = "Calendar Free/Busy is not configured." }
                : ResultForExistingRule(existing, "freeBusyReader", userEmail);
        }
        catch (Exception exception)
        {
            return FailedCalendarResult(exception);
        }
    }

    /// <summary>
    /// If a domain rule already has a role covering free/busy, it is reported without any write.
    /// Otherwise a weaker rule, such as role "none", is updated, or a new rule is inserted. By
    /// default suppressNotifications is true, which sends SendNotifications = false.
    /// </summary>
    public async Task<CalendarFreeBusyResult> EnsureFreeBusyAccessAsync(
        string userEmail,
        string destinationDomain,
        bool suppressNotifications = true)
    {
        ValidateCalendarInputs(userEmail, destinationDomain);
        if (!SupportsCalendarAcl)
        {
            return UnsupportedCalendarResult();
        }

        try
        {
            using var service = CreateDelegatedCalendarService(userEmail);
            var existing = FindDomainRule(await ListAclRulesAsync(service, userEmail), destinationDomain);
            if (existing is not null && IsAtLeastFreeBusy(existing.Role))
            {
                return ResultForExistingRule(existing, "freeBusyReader", userEmail);
            }

            // The scope value is trimmed and lowercased. FindDomainRule compares trimmed and
            // case-insensitively, so " Partner.ORG " matches an existing "partner.org" rule.
            var rule = new AclRule
            {
                Role = "freeBusyReader",
                Scope = new AclRule.ScopeData
                {
                    Type = "domain",
                    Value = destinationDomain.Trim().ToLowerInvariant()
                }
            };
            AclRule result;
            if (existing is null)
            {
                var request = service.Acl.Insert(rule, userEmail);
                request.SendNotifications = !suppressNotifications;
                result = await request.ExecuteAsync();
            }
            else
            {
                // Updating under the existing rule id keeps a single rule for the domain instead
                // of adding a second one.
                var request = service.Acl.Update(rule, userEmail, existing.Id);
                request.SendNotifications = !suppressNotifications;
                result = await request.ExecuteAsync();
            }

            // Marked as managed, with the new rule id. That id is what
            // RemoveManagedFreeBusyAccessAsync needs later.
            return new CalendarFreeBusyResult
            {
                Status = CalendarFreeBusyStatus.Enabled,
                AclRuleId = result.Id ?? string.Empty,
                Role = result.Role ?? "freeBusyReader",
                ManagedByWorkspaceAdminTools = true,
                CalendarId = userEmail,
                Message = "Created Free/Busy ACL"
            };
        }
        catch (Exception exception)
        {
            return FailedCalendarResult(exception, userEmail);
        }
    }

    /// <summary>
    /// Deletes strictly by rule id on the user's calendar. destinationDomain is only validated, not
    /// used to find the rule. A blank id reports Removed without calling Google.
    /// </summary>
    public async Task<CalendarFreeBusyResult> RemoveManagedFreeBusyAccessAsync(
        string userEmail,
        string destinationDomain,
        string aclRuleId)
    {
        ValidateCalendarInputs(userEmail, destinationDomain);
        if (!SupportsCalendarAcl)
        {
            return UnsupportedCalendarResult();
        }

        if (string.IsNullOrWhiteSpace(aclRuleId))
        {
            return new CalendarFreeBusyResult
            {
                Status = CalendarFreeBusyStatus.Removed,
                Message = "ACL removal skipped because permission was not created by WorkspaceAdminTools."
            };
        }

        try
        {
            using var service = CreateDelegatedCalendarService(userEmail);
            await service.Acl.Delete(userEmail, aclRuleId).ExecuteAsync();
            return new CalendarFreeBusyResult
            {
                Status = CalendarFreeBusyStatus.Removed,
                AclRuleId = aclRuleId,
                ManagedByWorkspaceAdminTools = true,
                CalendarId = userEmail,
                Message = "Removed WorkspaceAdminTools-managed ACL"
            };
        }
        catch (Exception exception)
        {
            return FailedCalendarResult(exception, userEmail);
        }
    }

    /// <summary>
    /// Builds a new credential on each call. It loads the key from the resolved calendar path,
    /// scopes it to calendar ACLs and impersonates the calendar owner, not the administrator. The
    /// permission gate runs, but the tenant probe does not.
    /// </summary>
    private CalendarService CreateDelegatedCalendarService(string userEmail)
    {
        EnsureExecutionAuthorized();
        var credential = CredentialFactory.FromFile<ServiceAccountCredential>(CalendarCredentialPath)
            .ToGoogleCredential()
            .CreateScoped(CalendarService.Scope.CalendarAcls)
            .CreateWithUser(userEmail);

        return new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "WorkspaceAdminTools"
        });
    }

    /// <summary>
    /// Returns the first domain-type rule whose value equals the trimmed domain, compared
    /// case-insensitively. A null rule list gives null.
    /// </summary>
    private static AclRule? FindDomainRule(IEnumerable<AclRule>? rules, string destinationDomain) => rules?.FirstOrDefault(rule =>
        string.Equals(rule.Scope?.Type, "domain", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(rule.Scope?.Value, destinationDomain.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds a fresh List request per page, carrying the previous page token, until Google returns
    /// none.
    /// </summary>
    private static async Task<IReadOnlyList<AclRule>> ListAclRulesAsync(CalendarService service, string calendarId)
    {
        var results = new List<AclRule>();
        string? pageToken = null;
        do
        {
            var request = service.Acl.List(calendarId);
            request.PageToken = pageToken;
            var response = await request.ExecuteAsync();
            if (response.Items is not null) results.AddRange(response.Items);
            pageToken = response.NextPageToken;
        }
        while (!string.IsNullOrWhiteSpace(pageToken));
        return results;
    }

    /// <summary>
    /// Only these four roles count as already granting free/busy. Null, "none" or any other role
    /// returns false, which makes EnsureFreeBusyAccessAsync update the rule.
    /// </summary>
    private static bool IsAtLeastFreeBusy(string? role) =>
        role is not null &&
        (string.Equals(role, "freeBusyReader", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(role, "reader", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(role, "writer", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(role, "owner", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The status depends only on whether the rule's role string differs from requestedRole,
    /// ignoring case. For example, "reader" gives ExistingBroaderAccess and "FreeBusyReader" gives
    /// AlreadyEnabled. The rule is reported as not managed by this tool.
    /// </summary>
    private static CalendarFreeBusyResult ResultForExistingRule(AclRule rule, string requestedRole = "freeBusyReader", string calendarId = "primary")
    {
        var broaderPreserved = !string.Equals(rule.Role, requestedRole, StringComparison.OrdinalIgnoreCase);
        return new CalendarFreeBusyResult
        {
            Status = broaderPreserved ? CalendarFreeBusyStatus.ExistingBroaderAccess : CalendarFreeBusyStatus.AlreadyEnabled,
            AclRuleId = rule.Id ?? string.Empty,
            CalendarId = calendarId,
            Role = rule.Role ?? string.Empty,
            ManagedByWorkspaceAdminTools = false,
            Message = broaderPreserved ? "Existing broader ACL preserved" : "Already configured"
        };
    }

    private static void ValidateCalendarInputs(string userEmail, string destinationDomain)
    {
        if (string.IsNullOrWhiteSpace(userEmail) || !userEmail.Contains('@'))
            throw new ArgumentException("A source user email is required.", nameof(userEmail));
        if (string.IsNullOrWhiteSpace(destinationDomain) ||
            destinationDomain.Contains('/', StringComparison.Ordinal) ||
            destinationDomain.Contains('@', StringComparison.Ordinal))
            throw new ArgumentException("A configured destination domain is required.", nameof(destinationDomain));
    }

    private static CalendarFreeBusyResult UnsupportedCalendarResult() => new()
    {
        Status = CalendarFreeBusyStatus.Unsupported,
        Message = "Calendar ACL management requires a domain-wide delegated service account."
    };

    /// <summary>
    /// A 404 from the Google API gets guidance naming the user email, which is empty when none is
    /// passed. Any other exception keeps its own message. Message is the same fixed text for every
    /// failing operation.
    /// </summary>
    private static CalendarFreeBusyResult FailedCalendarResult(Exception exception, string? userEmail = null)
    {
        var message = exception is Google.GoogleApiException apiException && apiException.HttpStatusCode == System.Net.HttpStatusCode.NotFound
            ? $"Google could not find a primary Calendar for {userEmail}. Verify that this is the user's primary email, the user has an active Google Calendar license, has opened Calendar at least once, and the service account's numeric Client ID is authorized for https://www.googleapis.com/auth/calendar.acls in this user's Workspace domain."
            : exception.Message;
        return new CalendarFreeBusyResult
        {
            Status = CalendarFreeBusyStatus.Failed,
            Error = message,
            Message = "Failed to create or update Calendar Free/Busy ACL"
        };
    }

    private static string ValidateSharedContactsUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(uri.Host, "www.google.com", StringComparison.OrdinalIgnoreCase) ||
            !uri.AbsolutePath.StartsWith("/m8/feeds/contacts/", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The Shared Contacts API returned an untrusted URL.");
        }
        return uri.AbsoluteUri;
    }
}
