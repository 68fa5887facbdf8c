/*
 * Builds and holds the application-wide organization context. A lazily created singleton loads
 * stored organization profiles and keeps those the signed-in identity can map to a cloud
 * organization id. From the enabled ones it picks default source, destination and active
 * organizations, fetches each one's cloud entitlement in parallel, and replaces a snapshot that
 * callers read through Current. ConfigureIdentity and ConfigureCloudOrganizationIdResolver must
 * run before a refresh can yield any organizations, and the setter methods persist a choice before
 * refreshing. Demo isolation mode bypasses storage and the cloud and uses catalog profiles
 * instead. The file also persists per-organization diagnostic results as JSON and matches an
 * email's domain to a single source organization.
 */
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;
using System.Linq;


namespace WorkspaceAdminTools.Services.Organizations;

public sealed class OrganizationContextService
{
    /// <summary>
    /// Stays null until ConfigureIdentity is called. While it is null or has no current user,
    /// RefreshAsync yields no configured organizations and CreateAuthorizedCloudClient throws.
    /// </summary>
    private GoogleIdentityService? _identity;
    /// <summary>
    /// A null or whitespace result from this resolver means the signed-in account is not authorized
    /// for that organization. RefreshAsync and SetActiveOrganizationAsync both use it as their
    /// authorization filter.
    /// </summary>
    private Func<OrganizationProfile, string?>? _cloudOrganizationIdResolver;
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode creates the single instance thread-safely on first access
    /// of Instance.
    /// </summary>
    private static readonly Lazy<OrganizationContextService> LazyInstance = new(() => new OrganizationContextService());
    private readonly OrganizationProfileService _organizationService = new();
    /// <summary>
    /// Starts as an empty snapshot until the first RefreshAsync. Each refresh replaces the whole
    /// object rather than mutating it.
    /// </summary>
    private OrganizationContextSnapshot _current = new();

    private OrganizationContextService()
    {
    }

    public static OrganizationContextService Instance => LazyInstance.Value;

    public OrganizationContextSnapshot Current => _current;

    public void ConfigureIdentity(GoogleIdentityService identity) =>
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));

    public void ConfigureCloudOrganizationIdResolver(Func<OrganizationProfile, string?> resolver) =>
        _cloudOrganizationIdResolver = resolver ?? throw new ArgumentNullException(nameof(resolver));

    /// <summary>
    /// Returns null when no resolver has been configured, which callers cannot distinguish from an
    /// unauthorized organization.
    /// </summary>
    public string? ResolveCloudOrganizationId(OrganizationProfile organization) =>
        _cloudOrganizationIdResolver?.Invoke(organization);

    public WorkspaceAuditApiClient CreateAuthorizedCloudClient()
    {
        if (_identity?.CurrentUser is null)
        {
            throw new InvalidOperationException("Sign in to Workspace Admin Tools before accessing organization cloud data.");
        }

        return new WorkspaceAuditApiClient(_identity);
    }

    public event EventHandler<OrganizationContextChangedEventArgs>? ContextChanged;

    public async Task<OrganizationContextSnapshot> RefreshAsync()
    {
        // Demo path: every catalog profile counts as enabled, configured and directory-sync
        // capable, no entitlements are fetched, and ContextChanged is raised on every refresh.
        if (DemoIsolationGate.IsActive)
        {
            // Works on clones of the catalog profiles rather than the catalog's own instances.
            var demoOrganizations = DemoOrganizationCatalog.GetProfiles()
                .Select(item => item.Clone())
                .ToArray();
            var activeDomain = DemoModeRuntime.IsActive
                ? DemoModeRuntime.OrganizationKey
                : "demo.example";
            // The active organization matches the demo runtime's organization key by domain,
            // ignoring case, and otherwise falls back to the first profile. It is null only when
            // the catalog is empty.
            var demoActive = demoOrganizations.FirstOrDefault(item =>
                    string.Equals(item.Domain, activeDomain, StringComparison.OrdinalIgnoreCase))
                ?? demoOrganizations.FirstOrDefault();
            var demoSource = demoOrganizations.FirstOrDefault(item =>
                    string.Equals(item.Domain, "demo.example", StringComparison.OrdinalIgnoreCase))
                ?? demoOrganizations.FirstOrDefault();
            // Falls back to the second profile, so with a single catalog profile the destination
            // is null.
            var demoDestination = demoOrganizations.FirstOrDefault(item =>
                    string.Equals(item.Domain, "demo2.example", StringComparison.OrdinalIgnoreCase))
                ?? demoOrganizations.Skip(1).FirstOrDefault();
            // Maps every profile id to a null entitlement. ToDictionary throws if two catalog
            // profiles share an Id.
            var demoEntitlementMap = demoOrganizations.ToDictionary(item => item.Id, _ => (CloudOrganizationEntitlement?)null);
            _current = new OrganizationContextSnapshot
            {
                Organizations = demoOrganizations,
                EnabledOrganizations = demoOrganizations,
                DirectorySyncOrganizations = demoOrganizations,
                ConfiguredOrganizations = demoOrganizations,
                EntitlementsByOrganizationId = demoEntitlementMap,
                DefaultSourceOrganization = demoSource,
                DefaultDestinationOrganization = demoDestination,
                ActiveOrganization = demoActive,
                ActiveEntitlement = null
            };
            ContextChanged?.Invoke(this, new OrganizationContextChangedEventArgs(_current));
            await Task.CompletedTask;
            return _current;
        }

        // Captured before _current is replaced so that the event below fires only when the active
        // organization actually changes.
        var previousActiveOrganizationId = _current.ActiveOrganization?.Id;
        var document = await _organizationService.LoadAsync();
        // Sorting by display name makes every "first enabled" fallback below pick the
        // alphabetically first organization.
        var organizations = document.Organizations
            .OrderBy(organization => organization.DisplayName)
            .ToArray();
        // Without a signed-in user or a resolver this is empty, so every list in the resulting
        // snapshot is empty and every default is null.
        var authorizedConfiguredOrganizations = _identity?.CurrentUser is null || _cloudOrganizationIdResolver is null
            ? Array.Empty<OrganizationProfile>()
            : organizations.Where(organization => !string.IsNullOrWhiteSpace(_cloudOrganizationIdResolver(organization)))
                .ToArray();
        var enabledOrganizations = authorizedConfiguredOrganizations.Where(organization => organization.IsEnabled).ToArray();
        // A missing or unparsable id leaves Guid.Empty, which normally matches no profile, so
        // selection falls through to the fallbacks.
        Guid.TryParse(document.DefaultSourceOrganizationId, out var sourceId);
        Guid.TryParse(document.DefaultDestinationOrganizationId, out var destinationId);
        var source = enabledOrganizations.FirstOrDefault(organization => organization.Id == sourceId);
        var destination = enabledOrganizations.FirstOrDefault(organization => organization.Id == destinationId);
        source ??= enabledOrganizations.FirstOrDefault();
        // Keeps source and destination distinct. For example, with enabled organizations [A, B, C]
        // and both stored defaults pointing at B, source stays B and destination becomes A. With
        // only A enabled, source is A and destination is null.
        if (destination is null || destination.Id == source?.Id)
        {
            destination = enabledOrganizations.FirstOrDefault(organization => source is null || organization.Id != source.Id);
        }

        Guid.TryParse(document.DefaultOrganizationId, out var activeId);
        // Fallback order for the active organization is the stored default, then the source, then
        // the first enabled organization.
        var active = enabledOrganizations.FirstOrDefault(organization => organization.Id == activeId)
            ?? source
            ?? enabledOrganizations.FirstOrDefault();

        // Fetches entitlements for all enabled organizations concurrently, with one client per
        // organization. Any exception is swallowed and leaves that organization's entitlement
        // null, so one failed lookup does not fail the refresh.
        var entitlementResults = await Task.WhenAll(enabledOrganizations.Select(async organization =>
        {
            CloudOrganizationEntitlement? entitlement = null;
            if (_identity?.CurrentUser is not null)
            {
                try
                {
                    var cloudId = _cloudOrganizationIdResolver?.Invoke(organization);
                    if (!string.IsNullOrWhiteSpace(cloudId))
                    {
                        var client = new WorkspaceAuditApiClient(_identity);
                        entitlement = await client.GetOrganizationEntitlementAsync(cloudId);
                    }
                }
                catch
                {
                    entitlement = null;
                }
            }

            return new KeyValuePair<Guid, CloudOrganizationEntitlement?>(
                organization.Id,
                entitlement);
        }));

        // Throws if two enabled profiles share an Id.
        var entitlementMap = entitlementResults.ToDictionary(
            pair => pair.Key,
            pair => pair.Value);
        // Only organizations whose entitlement passes DirectorySyncEntitlementPolicy.IsUsable are
        // offered for directory sync.
        var directorySyncOrganizations = enabledOrganizations.Where(organization =>
            entitlementMap.TryGetValue(organization.Id, out var entitlement) &&
            DirectorySyncEntitlementPolicy.IsUsable(entitlement)).ToArray();

        var activeCloudEntitlement = active is not null &&
            entitlementMap.TryGetValue(active.Id, out var entitlement) ? entitlement : null;

        // Organizations and EnabledOrganizations are the same array here, while
        // ConfiguredOrganizations also includes authorized organizations that are disabled.
        _current = new OrganizationContextSnapshot
        {
            Organizations = enabledOrganizations,
            EnabledOrganizations = enabledOrganizations,
            DirectorySyncOrganizations = directorySyncOrganizations,
            EntitlementsByOrganizationId = entitlementMap,
            ConfiguredOrganizations = authorizedConfiguredOrganizations,
            DefaultSourceOrganization = source,
            DefaultDestinationOrganization = destination,
            ActiveOrganization = active,
            ActiveEntitlement = activeCloudEntitlement
        };
        // Changes to the lists or entitlements alone raise no event. Only a change of active
        // organization id does, including a change to or from null.
        if (previousActiveOrganizationId != active?.Id)
        {
            ContextChanged?.Invoke(this, new OrganizationContextChangedEventArgs(_current));
        }

        return _current;
    }

    public async Task SetActiveOrganizationAsync(OrganizationProfile organization)
    {
        ArgumentNullException.ThrowIfNull(organization);
        // In demo mode the enabled and authorization checks are skipped, nothing is persisted, and
        // the demo runtime is started or switched using the organization's domain.
        if (DemoIsolationGate.IsActive)
        {
            if (!DemoModeRuntime.IsActive)
            {
                DemoModeRuntime.Start(DemoIsolationGate.RequestedRole, organization.Domain);
            }
            else
            {
                DemoModeRuntime.SetOrganization(organization.Domain);
            }
            await RefreshAsync();
            return;
        }

        if (!organization.IsEnabled)
        {
            throw new InvalidOperationException("The active organization must be enabled.");
        }

        // Checks run in this order: enabled, then signed in, then authorized. A disabled
        // organization is therefore rejected even when no one is signed in.
        if (_identity?.CurrentUser is null)
        {
            throw new InvalidOperationException("An authenticated WAT session is required before an organization can become active.");
        }

        var cloudOrganizationId = _cloudOrganizationIdResolver?.Invoke(organization);
        if (string.IsNullOrWhiteSpace(cloudOrganizationId))
        {
            throw new UnauthorizedAccessException(
                $"The signed-in WAT account is not authorized for {organization.DisplayName}.");
        }

        // The choice is persisted before refreshing so that RefreshAsync reads it back as the
        // stored default. RefreshAsync also raises ContextChanged when the active id differs.
        await _organizationService.SetDefaultOrganizationAsync(organization.Id);
        await RefreshAsync();
    }

    public async Task SetDefaultsAsync(OrganizationProfile source, OrganizationProfile destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);

        if (source.Id == destination.Id)
        {
            throw new InvalidOperationException("The default source and destination must be different organizations.");
        }

        // Authorization is not checked here. If either organization is not authorized,
        // RefreshAsync will not find it and falls back to other enabled organizations.
        if (!source.IsEnabled || !destination.IsEnabled)
        {
            throw new InvalidOperationException("Default organizations must be enabled.");
        }

        await _organizationService.SetDefaultsAsync(source.Id, destination.Id);
        await RefreshAsync();
    }

    public async Task NotifyOrganizationsChangedAsync() => await RefreshAsync();

    /// <summary>
    /// Searches only the last snapshot's Organizations, which outside demo mode holds just the
    /// enabled, authorized ones. It returns null before the first refresh.
    /// </summary>
    public OrganizationProfile? Find(Guid organizationId) =>
        _current.Organizations.FirstOrDefault(organization => organization.Id == organizationId);
}

/// <summary>
/// Defaults describe an organization whose connection has never been tested.
/// </summary>
public sealed class OrganizationDiagnosticState
{
    public string ConnectionStatus { get; set; } = "Not tested";
    public string LastTested { get; set; } = "Never";
    public List<WorkspaceAdminTools.Core.Connectors.Diagnostics.ConnectorDiagnosticResult> Results { get; set; } = [];
}

public sealed class OrganizationDiagnosticStateStore
{
    private readonly string _path;
    private readonly System.Text.Json.JsonSerializerOptions _options = new() { WriteIndented = true };

    public OrganizationDiagnosticStateStore(string? path = null)
    {
        // An explicit path wins. Otherwise demo isolation keeps diagnostics under the isolation
        // root, apart from real application data.
        _path = path ?? (DemoIsolationGate.IsActive
            ? Path.Combine(DemoIsolationGate.IsolationRoot, "diagnostics", "organization-diagnostics.json")
            : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WorkspaceAdminTools", "organization-diagnostics.json"));
    }

    /// <summary>
    /// Returns an empty map when the file is missing, unreadable or invalid. Results still marked
    /// Running from a previous process are rewritten as Warning before being returned.
    /// </summary>
    public Dictionary<Guid, OrganizationDiagnosticState> Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return [];
            }

            var states = System.Text.Json.JsonSerializer.Deserialize<Dictionary<Guid, OrganizationDiagnosticState>>(
                File.ReadAllText(_path), _options) ?? [];
            foreach (var state in states.Values)
            {
                for (var index = 0; index < state.Results.Count; index++)
                {
                    var item = state.Results[index];
                    if (item.Status == WorkspaceAdminTools.Core.Connectors.Diagnostics.ConnectorDiagnosticStatus.Running)
                    {
                        // A process outage can never leave a test visibly busy after restart.
                        state.Results[index] = new WorkspaceAdminTools.Core.Connectors.Diagnostics.ConnectorDiagnosticResult
                        {
                            Key = item.Key,
                            Name = item.Name,
                            Description = item.Description,
                            Status = WorkspaceAdminTools.Core.Connectors.Diagnostics.ConnectorDiagnosticStatus.Warning,
                            Message = "The previous diagnostic run was interrupted when the application closed.",
                            SuggestedAction = "Run Test connection again.",
                            IsRequired = item.IsRequired,
                            CompletedAt = DateTimeOffset.Now
                        };
                        // Overwrites the organization's connection status once for each
                        // interrupted result; the text is the same each time.
                        state.ConnectionStatus = "Previous test was interrupted.";
                    }
                }
            }

            return states;
        }
        catch
        {
            return [];
        }
    }

    public void Save(Dictionary<Guid, OrganizationDiagnosticState> states)
    {
        try
        {
            // Any failure in the steps below is swallowed, so a failed save leaves the previous
            // file in place without telling the caller.
            var directory = Path.GetDirectoryName(_path)!;
            Directory.CreateDirectory(directory);
            Restrict(directory, directory: true);
            // Writing to a temporary file and then moving it over the target means a reader sees
            // either the old or the new content, never a partially written file.
            var temporaryPath = _path + ".tmp";
            File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(states, _options));
            Restrict(temporaryPath, directory: false);
            File.Move(temporaryPath, _path, overwrite: true);
            Restrict(_path, directory: false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// On non-Windows systems, limits access to the owning user: read, write and execute for
    /// directories, read and write for files. Failures are ignored.
    /// </summary>
    private static void Restrict(string path, bool directory)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            File.SetUnixFileMode(
                path,
                directory
                    ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                    : UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
        }
    }
}

public static class OrganizationDomainResolver
{
    public static OrganizationProfile? ResolveSourceForEmail(
        string email,
        Guid destinationOrganizationId,
        IEnumerable<OrganizationProfile> organizations)
    {
        ArgumentNullException.ThrowIfNull(organizations);
        var separator = email?.LastIndexOf('@') ?? -1;
        if (separator < 1 || separator >= email!.Length - 1)
        {
            return null;
        }

        // Uses the text after the last '@', normalized the same way as organization domains so the
        // comparison below is like for like.
        var emailDomain = OrganizationProfileValidator.NormalizeDomain(email[(separator + 1)..]);
        if (string.IsNullOrWhiteSpace(emailDomain))
        {
            return null;
        }

        // Excludes disabled organizations and the destination itself. Take(2) is enough to detect
        // ambiguity: one match is returned, while zero or two or more give null.
        var matches = organizations
            .Where(item => item.IsEnabled && item.Id != destinationOrganizationId)
            .Where(item => string.Equals(
                OrganizationProfileValidator.NormalizeDomain(item.Domain),
                emailDomain,
                StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToArray();

        return matches.Length == 1 ? matches[0] : null;
    }
}
