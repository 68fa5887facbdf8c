using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Core.Sync;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;

namespace WorkspaceAdminTools.Core.Connectors;

/// <summary>
/// The GAM connector: every call runs one command of the organization's local GAM installation
/// through GamCommandRunner, which checks the caller's permission first, and reads GAM's CSV
/// output. A failed command throws with GAM's error text, except for TestConnectionAsync and the
/// calendar calls, which report it in their result.
/// </summary>
public sealed class GamConnector(Organization organization) : IOrganizationConnector, ISharedContactTransport, ICalendarSharingConnector
{
    private readonly Organization _organization = organization;
    private readonly SharedContactSyncEngine _syncEngine = new();
    private readonly GamCommandRunner _gam = new();

    public bool SupportsCalendarAcl => true;

    /// <summary>
    /// The profile GamCommandRunner expects, rebuilt from the connector configuration.
    /// </summary>
    private OrganizationProfile Profile
    {
        get
        {
            // Rebuilt on every command, so configuration changes apply to the next call. Missing
            // directories and bundle paths become empty strings.
            var config = _organization.Configuration;
            return new OrganizationProfile
            {
                Id = config.OrganizationId,
                Name = config.Name,
                Domain = config.Domain,
                ConnectorType = ConnectorType.Gam,
                Gam = new GamConnectorSettings
                {
                    ExecutablePath = config.GamExecutable,
                    ConfigurationDirectory = config.GamConfigurationDirectory ?? string.Empty,
                    Section = config.GamSection,
                    ManagedConfigurationBundlePath = config.GamManagedConfigurationBundlePath ?? string.Empty
                }
            };
        }
    }

    /// <summary>
    /// Every command, reads included, requires PerformAdminActions and runs with no cancellation
    /// token.
    /// </summary>
    private Task<AdministrativeOperationResult> RunAsync(params string[] arguments) =>
        _gam.RunAsync(Profile, arguments, default, OrganizationPermission.PerformAdminActions);

    private async Task<IReadOnlyList<Dictionary<string, string>>> RunForRowsAsync(params string[] arguments)
    {
        var result = await RunAsync(arguments);
        EnsureSucceeded(result);
        // Materialized so callers can enumerate the rows more than once.
        return Services.Admin.GroupReportService.ParseCsv(result.StandardOutput).ToArray();
    }

    private static void EnsureSucceeded(AdministrativeOperationResult result)
    {
        if (!result.Success)
        {
            // Falls back to standard output when GAM writes nothing to standard error.
            throw new InvalidOperationException(
                $"GAM returned {result.ExitCode}: {(string.IsNullOrWhiteSpace(result.StandardError) ? result.StandardOutput : result.StandardError)}");
        }
    }

    /// <summary>
    /// "info domain" needs a working executable, configuration and authorization, and reads no
    /// user data.
    /// </summary>
    public async Task<ConnectionResult> TestConnectionAsync()
    {
        try
        {
            // A thrown exception, for example a refused permission, becomes an Error result
            // instead of propagating.
            var result = await RunAsync("info", "domain");
            return new ConnectionResult
            {
                State = result.Success ? ConnectionState.Connected : ConnectionState.Error,
                Message = result.Success ? "Connected" : (string.IsNullOrWhiteSpace(result.StandardError) ? result.StandardOutput : result.StandardError),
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
    /// GAM flattens lists into numbered columns ("organizations.0.department", "aliases.1"). The
    /// primary organization and phone are preferred, then a "work" phone, then the first one.
    /// </summary>
    public async Task<IReadOnlyList<DirectoryUser>> GetUsersAsync()
    {
        // Fields are requested in lowercase but read back under GAM's output names, such as
        // primaryEmail and name.givenName.
        var rows = await RunForRowsAsync(
            "print", "users", "fields",
            "id,primaryemail,name,suspended,orgunitpath,lastlogintime,isenrolledin2sv,organizations,phones,aliases,noneditablealiases");
        var users = new List<DirectoryUser>();
        foreach (var row in rows)
        {
            var email = G(row, "primaryEmail");
            // Rows without a primary email are skipped.
            if (email.Length == 0) continue;
            // Only the primary organization is preferred. A phone falls back to the primary one,
            // then "work", then the first.
            var organization = Pick(row, "organizations", item => G(row, item + "primary").Equals("true", StringComparison.OrdinalIgnoreCase));
            var phone = Pick(row, "phones", item => G(row, item + "primary").Equals("true", StringComparison.OrdinalIgnoreCase))
                ?? Pick(row, "phones", item => G(row, item + "type").Equals("work", StringComparison.OrdinalIgnoreCase));
            var firstOrganization = organization ?? Pick(row, "organizations", _ => true);
            var firstPhone = phone ?? Pick(row, "phones", _ => true);
            // Aliases merge the numbered aliases.N and nonEditableAliases.N cells with a
            // space-separated aliases cell, dropping duplicates ignoring case and sorting them.
            // LastLogin and the 2SV flag stay null when their cell does not parse. Suspended is
            // true only for "true".
            users.Add(new DirectoryUser
            {
                Id = G(row, "id"),
                Email = email,
                FirstName = G(row, "name.givenName"),
                LastName = G(row, "name.familyName"),
                DisplayName = G(row, "name.fullName"),
                Department = firstOrganization is null ? string.Empty : G(row, firstOrganization + "department"),
                Title = firstOrganization is null ? string.Empty : G(row, firstOrganization + "title"),
                Phone = firstPhone is null ? string.Empty : G(row, firstPhone + "value"),
                OrganizationalUnit = G(row, "orgUnitPath"),
                Aliases = row
                    .Where(cell => cell.Key.StartsWith("aliases.", StringComparison.OrdinalIgnoreCase) ||
                                   cell.Key.StartsWith("nonEditableAliases.", StringComparison.OrdinalIgnoreCase))
                    .Select(cell => cell.Value)
                    .Concat(G(row, "aliases").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    .Where(alias => !string.IsNullOrWhiteSpace(alias))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(alias => alias, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                LastLogin = DateTimeOffset.TryParse(G(row, "lastLoginTime"), out var lastLogin) ? lastLogin : null,
                IsEnrolledInTwoStepVerification = bool.TryParse(G(row, "isEnrolledIn2Sv"), out var enrolled) ? enrolled : null,
                Suspended = G(row, "suspended").Equals("true", StringComparison.OrdinalIgnoreCase)
            });
        }
        return users;
    }

    /// <summary>
    /// The domain's shared contacts ("print contacts"); Id holds GAM's contact id, which update
    /// and delete take back. Contacts without an email are skipped.
    /// </summary>
    public async Task<IReadOnlyList<SharedContact>> GetSharedContactsAsync()
    {
        var rows = await RunForRowsAsync("print", "contacts");
        var contacts = new List<SharedContact>();
        foreach (var row in rows)
        {
            // Requiring '@' passes over type or label columns that share the "email" prefix.
            var email = Column(row, header => header.StartsWith("email", StringComparison.OrdinalIgnoreCase), value => value.Contains('@'));
            if (email.Length == 0) continue;
            // Each field tries several header spellings, because the contact columns vary.
            contacts.Add(new SharedContact
            {
                Id = G(row, "ContactID", "id"),
                Email = email,
                DisplayName = G(row, "Name", "fullName", "Full Name"),
                FirstName = G(row, "Given Name", "givenName"),
                LastName = G(row, "Family Name", "familyName"),
                Company = Column(row, header => header.StartsWith("organization", StringComparison.OrdinalIgnoreCase) && header.EndsWith("name", StringComparison.OrdinalIgnoreCase)),
                Department = Column(row, header => header.StartsWith("organization", StringComparison.OrdinalIgnoreCase) && header.EndsWith("department", StringComparison.OrdinalIgnoreCase)),
                Title = Column(row, header => header.StartsWith("organization", StringComparison.OrdinalIgnoreCase) && header.EndsWith("title", StringComparison.OrdinalIgnoreCase)),
                Phone = Column(row, header => header.StartsWith("phone", StringComparison.OrdinalIgnoreCase) && (header.EndsWith("value", StringComparison.OrdinalIgnoreCase) || header.EndsWith("number", StringComparison.OrdinalIgnoreCase)))
            });
        }
        return contacts;
    }

    public Task<IReadOnlyList<SharedContact>> GetContactsAsync() => GetSharedContactsAsync();

    public async Task CreateContactAsync(SharedContact contact)
        => EnsureSucceeded(await RunAsync(["create", "contact", .. ContactAttributes(contact)]));

    public async Task UpdateContactAsync(SharedContact existingContact, SharedContact requestedContact)
    {
        // Checked before GAM runs, so a contact without an id never reaches the command line.
        if (string.IsNullOrWhiteSpace(existingContact.Id))
        {
            throw new InvalidOperationException("The shared contact does not have a GAM contact id.");
        }
        // Blank fields of the requested contact are left out of the command rather than sent as
        // empty values.
        EnsureSucceeded(await RunAsync(["update", "contacts", existingContact.Id, .. ContactAttributes(requestedContact)]));
    }

    public async Task DeleteContactAsync(SharedContact contact)
    {
        if (string.IsNullOrWhiteSpace(contact.Id))
        {
            throw new InvalidOperationException("The shared contact does not have a GAM contact id.");
        }
        EnsureSucceeded(await RunAsync("delete", "contacts", contact.Id));
    }

    /// <summary>
    /// Only non-blank fields are written; email, organization and phone are marked work and
    /// primary, which the reader above prefers.
    /// </summary>
    private static List<string> ContactAttributes(SharedContact contact)
    {
        var arguments = new List<string>();
        void Add(string value, params string[] attribute)
        {
            // The whole attribute group is skipped when its value is blank.
            if (!string.IsNullOrWhiteSpace(value)) arguments.AddRange(attribute);
        }
        Add(contact.FirstName, "givenname", contact.FirstName);
        Add(contact.LastName, "familyname", contact.LastName);
        Add(contact.DisplayName, "name", contact.DisplayName);
        Add(contact.Email, "email", "work", contact.Email, "primary");
        // For example, the company becomes "organization work <company> primary".
        Add(contact.Company, "organization", "work", contact.Company, "primary");
        Add(contact.Department, "department", contact.Department);
        Add(contact.Title, "jobtitle", contact.Title);
        Add(contact.Phone, "phone", "work", contact.Phone, "primary");
        return arguments;
    }

    public Task<SharedContactWriteResult> ApplySharedContactChangesAsync(
        IReadOnlyList<SharedContactWriteRequest> changes,
        IProgress<SharedContactSyncProgress>? progress = null)
        => _syncEngine.ApplyChangesAsync(this, changes, progress);

    public Task DeleteSharedContactAsync(SharedContact contact) => DeleteContactAsync(contact);

    /// <summary>
    /// Every contact is sent as an Update, and the errors the sync engine collects are joined into
    /// one exception after all changes have been tried.
    /// </summary>
    public async Task PushSharedContactsAsync(IReadOnlyList<SharedContact> contacts)
    {
        // No progress reporter is passed, so this call reports nothing until it finishes.
        var result = await _syncEngine.ApplyChangesAsync(
            this,
            contacts.Select(contact => new SharedContactWriteRequest
            {
                Operation = SharedContactOperation.Update,
                Contact = contact
            }).ToArray());
        if (result.Errors.Count > 0)
        {
            // One line per collected error.
            throw new InvalidOperationException(string.Join(Environment.NewLine, result.Errors));
        }
    }

    /// <summary>
    /// Each command is a separate GAM run, so there is no session to close.
    /// </summary>
    public Task DisconnectAsync() => Task.CompletedTask;

    public async Task<CalendarFreeBusyResult> GetFreeBusyAccessAsync(string userEmail, string destinationDomain)
    {
        try
        {
            // A failed listing throws and becomes a Failed result, even though this call only
            // reads.
            var existing = await FindDomainRuleAsync(userEmail, destinationDomain);
            return existing is null
                ? new CalendarFreeBusyResult { Status = CalendarFreeBusyStatus.NotConfigured, Message = "Calendar Free/Busy is not configured." }
                : ResultForExistingRule(existing.Value, userEmail);
        }
        catch (Exception exception)
        {
            return FailedCalendarResult(exception);
        }
    }

    /// <summary>
    /// As with the Google API connector, an existing domain rule at freeBusyReader or higher is left
    /// alone; a weaker one is updated, a missing one added. The rule id is read back afterwards.
    /// </summary>
    public async Task<CalendarFreeBusyResult> EnsureFreeBusyAccessAsync(
        string userEmail,
        string destinationDomain,
        bool suppressNotifications = true)
    {
        try
        {
            // The domain is trimmed and lowercased before it is passed to GAM.
            var domain = destinationDomain.Trim().ToLowerInvariant();
            var existing = await FindDomainRuleAsync(userEmail, domain);
            // reader, writer and owner all include free/busy access, so these are kept unchanged.
            if (existing is { } rule && rule.Role is "freeBusyReader" or "reader" or "writer" or "owner")
            {
                return ResultForExistingRule(rule, userEmail);
            }

            // "update" replaces the weaker existing rule. "add" creates one. sendnotifications is
            // false when suppressing.
            EnsureSucceeded(await RunAsync(
                "calendar", userEmail, existing is null ? "add" : "update", "freebusyreader", "domain", domain,
                "sendnotifications", suppressNotifications ? "false" : "true"));
            // If the read-back finds no rule, AclRuleId stays empty.
            // RemoveManagedFreeBusyAccessAsync then skips the delete.
            var created = await FindDomainRuleAsync(userEmail, domain);
            return new CalendarFreeBusyResult
            {
                Status = CalendarFreeBusyStatus.Enabled,
                AclRuleId = created?.Id ?? string.Empty,
                Role = created?.Role ?? "freeBusyReader",
                ManagedByWorkspaceAdminTools = true,
                CalendarId = userEmail,
                Message = "Created Free/Busy ACL"
            };
        }
        catch (Exception exception)
        {
            return FailedCalendarResult(exception);
        }
    }

    /// <summary>
    /// A blank rule id means the rule was not created here, so nothing is deleted. GAM deletes by
    /// scope: the id "domain:example.com" names its scope type and value.
    /// </summary>
    public async Task<CalendarFreeBusyResult> RemoveManagedFreeBusyAccessAsync(
        string userEmail,
        string destinationDomain,
        string aclRuleId)
    {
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
            // An id without a colon, or starting with one, falls back to the domain scope with the
            // trimmed destination domain.
            var separator = aclRuleId.IndexOf(':');
            var (type, value) = separator > 0
                ? (aclRuleId[..separator], aclRuleId[(separator + 1)..])
                : ("domain", destinationDomain.Trim());
            EnsureSucceeded(await RunAsync("calendar", userEmail, "delete", type, value));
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
            return FailedCalendarResult(exception);
        }
    }

    private async Task<(string Id, string Role)?> FindDomainRuleAsync(string userEmail, string destinationDomain)
    {
        // Only the first domain-scope rule matching the trimmed domain, ignoring case, is
        // returned.
        var rows = await RunForRowsAsync("user", userEmail, "print", "calendaracls", userEmail);
        var row = rows.FirstOrDefault(item =>
            G(item, "scope.type", "type").Equals("domain", StringComparison.OrdinalIgnoreCase) &&
            G(item, "scope.value", "value").Equals(destinationDomain.Trim(), StringComparison.OrdinalIgnoreCase));
        // Id and role are empty strings when their cells are missing.
        return row is null ? null : (G(row, "id"), G(row, "role"));
    }

    private static CalendarFreeBusyResult ResultForExistingRule((string Id, string Role) rule, string calendarId)
    {
        // Any role other than freeBusyReader, ignoring case, counts as broader. The rule predates
        // this call, so it is not marked as managed.
        var broaderPreserved = !string.Equals(rule.Role, "freeBusyReader", StringComparison.OrdinalIgnoreCase);
        return new CalendarFreeBusyResult
        {
            Status = broaderPreserved ? CalendarFreeBusyStatus.ExistingBroaderAccess : CalendarFreeBusyStatus.AlreadyEnabled,
            AclRuleId = rule.Id,
            CalendarId = calendarId,
            Role = rule.Role,
            ManagedByWorkspaceAdminTools = false,
            Message = broaderPreserved ? "Existing broader ACL preserved" : "Already configured"
        };
    }

    /// <summary>
    /// The same message is used for every calendar call, including lookups and removals.
    /// </summary>
    private static CalendarFreeBusyResult FailedCalendarResult(Exception exception) => new()
    {
        Status = CalendarFreeBusyStatus.Failed,
        Error = exception.Message,
        Message = "Failed to create or update Calendar Free/Busy ACL"
    };

    /// <summary>The first non-blank cell among the given column names.</summary>
    private static string G(IReadOnlyDictionary<string, string> row, params string[] names)
    {
        foreach (var name in names)
        {
            // Whitespace-only cells count as missing. Values are returned trimmed.
            if (row.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return string.Empty;
    }

    /// <summary>The first non-blank cell whose header and value pass the tests.</summary>
    private static string Column(IReadOnlyDictionary<string, string> row, Func<string, bool> header, Func<string, bool>? value = null) =>
        row.FirstOrDefault(cell => header(cell.Key) && !string.IsNullOrWhiteSpace(cell.Value) && (value is null || value(cell.Value))).Value?.Trim() ?? string.Empty;

    /// <summary>
    /// The prefix ("phones.2.") of the first numbered list entry that passes the test, or null.
    /// </summary>
    private static string? Pick(IReadOnlyDictionary<string, string> row, string list, Func<string, bool> test)
    {
        // Stops at the first index with no column. If phones.0 and phones.2 exist but phones.1
        // does not, phones.2 is never seen.
        for (var index = 0; row.Keys.Any(key => key.StartsWith($"{list}.{index}.", StringComparison.OrdinalIgnoreCase)); index++)
        {
            if (test($"{list}.{index}.")) return $"{list}.{index}.";
        }
        return null;
    }
}
