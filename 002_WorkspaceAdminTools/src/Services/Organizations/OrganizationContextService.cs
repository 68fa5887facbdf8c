/*
 * Builds and publishes the organization context: the organizations the signed-in account may use,
 * the default source and destination, the active organization and each one's entitlement.
 * RefreshAsync either builds a demo snapshot and raises both events directly, or loads stored
 * profiles, keeps those the cloud-id resolver maps to a non-blank id, looks up entitlements
 * concurrently and passes the result to PublishSnapshotAsync. Publication runs through the UI
 * publisher, drops results from superseded refreshes, and picks ContextUpdated, ContextChanged or
 * neither by comparing old and new snapshots. ConfigureIdentity and
 * ConfigureCloudOrganizationIdResolver must be called first, or non-demo refreshes publish no
 * organizations.
 */
using System.Text.Json;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Logging;

namespace WorkspaceAdminTools.Services.Organizations;

/// <summary>
/// Shared through Instance, which uses the default UI publisher; the internal constructor lets
/// callers supply their own publisher.
/// </summary>
public sealed class OrganizationContextService
{
    /// <summary>
    /// Stays null until ConfigureIdentity runs. While it is null or has no CurrentUser,
    /// CreateAuthorizedCloudClient throws, SetActiveOrganizationAsync refuses, and RefreshAsync
    /// treats every profile as unauthorized.
    /// </summary>
    private GoogleIdentityService? _identity;
    /// <summary>
    /// A null or whitespace result means the signed-in account may not manage that profile.
    /// RefreshAsync and SetActiveOrganizationAsync both use it this way.
    /// </summary>
    private Func<OrganizationProfile, string?>? _cloudOrganizationIdResolver;
    /// <summary>
    /// Incremented by each non-demo refresh and by each selection. A refresh captures the new
    /// value, and PublishSnapshotAsync discards it unless the value is still current. For example,
    /// if refresh A captures 5 and refresh B captures 6 before A publishes, A sees 6 and is
    /// dropped.
    /// </summary>
    private long _refreshRequestVersion;

    public void ConfigureIdentity(GoogleIdentityService identity)
        => _identity = identity ?? throw new ArgumentNullException(nameof(identity));

    public void ConfigureCloudOrganizationIdResolver(Func<OrganizationProfile, string?> resolver)
        => _cloudOrganizationIdResolver = resolver
            ?? throw new ArgumentNullException(nameof(resolver));

    private readonly OrganizationProfileService _organizationService = new();
    /// <summary>
    /// Always replaced with a new snapshot and never edited in place, so a reader holding Current
    /// keeps a consistent set of organizations, defaults and entitlements.
    /// </summary>
    private OrganizationContextSnapshot _current = new();
    private readonly LatestOrganizationSelection _selection = new();
    /// <summary>
    /// Every publication and restore runs its state change and event raising through this delegate,
    /// so _current is replaced and events fire in one ordered step.
    /// </summary>
    private readonly Func<Action, Task> _publishOnUi;

    private static readonly Lazy<OrganizationContextService> LazyInstance =
        new(() => new OrganizationContextService(null));

    internal OrganizationContextService(Func<Action, Task>? publishOnUi = null)
        => _publishOnUi = publishOnUi ?? (static async action =>
        {
            // Production remains marshalled to Avalonia's UI dispatcher. Unit tests that do not
            // start an Avalonia application apply the same ordered publication on the live
            // selection worker; there is no unordered or background Task.Run path.
            if (global::Avalonia.Application.Current is null)
            {
                action();
                return;
            }
            await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(action);
        });

    public static OrganizationContextService Instance => LazyInstance.Value;
    public OrganizationContextSnapshot Current => _current;
    public event EventHandler<OrganizationContextChangedEventArgs>? ContextChanged;
    public event EventHandler<OrganizationContextChangedEventArgs>? ContextUpdated;

    /// <summary>
    /// Returns null when no resolver is configured. A null organization is passed to the resolver
    /// unchanged.
    /// </summary>
    public string? ResolveCloudOrganizationId(OrganizationProfile? organization)
        => _cloudOrganizationIdResolver?.Invoke(organization!);

    /// <summary>
    /// Requires a signed-in user. The client is built from the shared identity service, so it
    /// follows whoever is signed in.
    /// </summary>
    public WorkspaceAuditApiClient CreateAuthorizedCloudClient()
    {
        if (_identity?.CurrentUser is null)
        {
            throw new InvalidOperationException(
                "Sign in to Workspace Admin Tools before accessing organization cloud data.");
        }

        return new WorkspaceAuditApiClient(_identity);
    }

    public async Task<OrganizationContextSnapshot> RefreshAsync()
    {
        // The demo path skips persistence, authorization, entitlement lookups, the version counter
        // and PublishSnapshotAsync. It raises both events on the calling thread on every call, and
        // Revision keeps the snapshot's default value.
        if (DemoIsolationGate.IsActive)
        {
            // Every catalog profile is treated as enabled and authorized, so all four organization
            // lists share this one array.
            var demoOrganizations = DemoOrganizationCatalog.GetProfiles()
                .Select(item => item.Clone())
                .ToArray();
            var activeDomain = DemoModeRuntime.IsActive
                ? DemoModeRuntime.OrganizationKey
                : "demo.example";
            // Case-insensitive domain match against the demo runtime's organization key. Falls
            // back to the first profile, or null when the catalog is empty.
            var demoActive = demoOrganizations.FirstOrDefault(item =>
                    string.Equals(item.Domain, activeDomain, StringComparison.OrdinalIgnoreCase))
                ?? demoOrganizations.FirstOrDefault();
            var demoSource = demoOrganizations.FirstOrDefault(item =>
                    string.Equals(item.Domain, "demo.example", StringComparison.OrdinalIgnoreCase))
                ?? demoOrganizations.FirstOrDefault();
            // Falls back to the second profile, so with a single-profile catalog the destination
            // is null.
            var demoDestination = demoOrganizations.FirstOrDefault(item =>
                    string.Equals(item.Domain, "demo2.example", StringComparison.OrdinalIgnoreCase))
                ?? demoOrganizations.Skip(1).FirstOrDefault();
            // Every demo organization gets a null entitlement. ToDictionary throws if two profiles
            // share an Id.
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
            var demoEventArgs = new OrganizationContextChangedEventArgs(_current);
            // ContextUpdated is raised before ContextChanged here, the same order
            // PublishSnapshotAsync uses.
            ContextUpdated?.Invoke(this, demoEventArgs);
            ContextChanged?.Invoke(this, demoEventArgs);
            await Task.CompletedTask;
            return _current;
        }

        // Captured before the await, so any refresh or selection that starts while this one is
        // loading makes this result stale.
        var requestVersion = Interlocked.Increment(ref _refreshRequestVersion);
        var document = await _organizationService.LoadAsync();
        // Ordered by display name. IsEnabled is not checked yet, so disabled profiles are still in
        // this array.
        var enabled = document.Organizations.OrderBy(organization => organization.DisplayName).ToArray();
        // `Organizations` drives switching, filtering, and settings navigation. Only
        // organizations the signed-in account may manage belong there.
        OrganizationProfile[] authorizedConfiguredOrganizations = _identity?.CurrentUser is null
            || _cloudOrganizationIdResolver is null
                ? Array.Empty<OrganizationProfile>()
                : enabled.Where(organization =>
                    !string.IsNullOrWhiteSpace(_cloudOrganizationIdResolver(organization))).ToArray();
        // Authorized and enabled, still in display-name order. ConfiguredOrganizations keeps the
        // authorized disabled profiles as well.
        var enabledOrganizations = authorizedConfiguredOrganizations
            .Where(organization => organization.IsEnabled)
            .ToArray();
        // A missing or malformed id leaves Guid.Empty, which matches only a profile whose Id is
        // Guid.Empty. Otherwise the fallbacks below decide.
        Guid.TryParse(document.DefaultSourceOrganizationId, out var sourceId);
        Guid.TryParse(document.DefaultDestinationOrganizationId, out var destinationId);
        var source = enabledOrganizations.FirstOrDefault(organization => organization.Id == sourceId);
        var destination = enabledOrganizations.FirstOrDefault(organization => organization.Id == destinationId);

        // If a configuration names the same organization as source and destination,
        // preserve the source default and choose its first distinct enabled destination.
        if (source is null && enabledOrganizations.Length > 0)
        {
            // The first enabled organization by display name becomes the source when the stored
            // one is absent, disabled or unauthorized.
            source = enabledOrganizations[0];
        }

        // Example: with enabled [A, B, C] and both defaults stored as A, the source stays A and
        // the destination becomes B. With only [A], the destination ends up null.
        if (destination is null || destination.Id == source?.Id)
        {
            destination = enabledOrganizations.FirstOrDefault(
                organization => source is null || organization.Id != source.Id);
        }

        Guid.TryParse(document.DefaultOrganizationId, out var activeId);
        // Keep the operational active organization independent of the two manual-search defaults;
        // otherwise preserving source/destination would silently reset account selection.
        var active = enabledOrganizations.FirstOrDefault(organization => organization.Id == activeId)
            ?? source
            ?? enabledOrganizations.FirstOrDefault();

        // One lookup per enabled organization, run concurrently. Task.WhenAll returns results in
        // input order, and each pair is keyed by the profile Id, so map contents don't depend on
        // completion order.
        var entitlementPairs = await Task.WhenAll(enabledOrganizations.Select(async organization =>
        {
            CloudOrganizationEntitlement? entitlement = null;
            if (_identity?.CurrentUser is not null)
            {
                try
                {
                    var cloudId = _cloudOrganizationIdResolver?.Invoke(organization);
                    if (!string.IsNullOrWhiteSpace(cloudId))
                    {
                        // A new client is built for each organization, using the shared identity.
                        entitlement = await new WorkspaceAuditApiClient(_identity)
                            .GetOrganizationEntitlementAsync(cloudId);
                    }
                }
                catch (Exception exception)
                {
                    // Fail closed. A transient entitlement lookup error cannot preserve trusted
                    // access, but it also must not remove the organization from the selector.
                    ApplicationLog.Error(
                        "Organization license verification failed; access remains blocked until verification succeeds.",
                        exception);
                    // This replacement entitlement keeps the organization in the map and
                    // selectors, but with IsUsable false it does not pass the directory-sync
                    // filter below.
                    entitlement = new CloudOrganizationEntitlement { Status = "Unavailable", IsUsable = false };
                }
            }

            return new KeyValuePair<Guid, CloudOrganizationEntitlement?>(organization.Id, entitlement);
        }));

        // Keyed by Id. Duplicate Ids throw here and fail the whole refresh.
        var entitlementMap = entitlementPairs.ToDictionary(pair => pair.Key, pair => pair.Value);
        // Only propagate organizations that clear every organization-level
        // entitlement gate, so directory selectors only offer usable organizations.
        var directorySyncOrganizations = enabledOrganizations.Where(organization =>
            entitlementMap.TryGetValue(organization.Id, out var entitlement)
            && DirectorySyncEntitlementPolicy.IsUsable(entitlement)).ToArray();
        // The active organization always comes from enabledOrganizations, so it is found whenever
        // it is non-null. Its value is still null when no lookup ran.
        var resolvedActiveEntitlement = active is not null && entitlementMap.TryGetValue(active.Id, out var activeEntitlement)
            ? activeEntitlement
            : null;
        // Revision is not set here. PublishSnapshotAsync derives it from the previously published
        // snapshot.
        var snapshot = new OrganizationContextSnapshot
        {
            Organizations               = enabledOrganizations,
            EnabledOrganizations        = enabledOrganizations,
            DirectorySyncOrganizations  = directorySyncOrganizations,
            EntitlementsByOrganizationId = entitlementMap,
            ConfiguredOrganizations     = authorizedConfiguredOrganizations,
            DefaultSourceOrganization   = source,
            DefaultDestinationOrganization = destination,
            ActiveOrganization          = active,
            ActiveEntitlement           = resolvedActiveEntitlement,
        };
        return await PublishSnapshotAsync(requestVersion, snapshot);
    }

    internal async Task<OrganizationContextSnapshot> PublishSnapshotAsync(
        long requestVersion,
        OrganizationContextSnapshot refreshed)
    {
        // Staleness checks, comparisons and replacing _current all happen inside the publisher
        // delegate, so two refreshes can't interleave their read of previous with their write of
        // _current.
        await _publishOnUi(() =>
        {
            // Only the newest refresh that still belongs to the selected organization
            // reaches the UI. Active organization, defaults, authorized organizations,
            // and their entitlements are published together as one snapshot.
            if (requestVersion != Volatile.Read(ref _refreshRequestVersion) ||
                !OrganizationViewIsolation.AcceptsContext(
                    refreshed.ActiveOrganization?.Id))
            {
                // A dropped result leaves _current untouched and raises no event. The caller still
                // gets whatever _current holds.
                return;
            }

            var previous = _current;
            // A reload bumps Revision and raises ContextChanged. Any difference at all, reload
            // included, raises ContextUpdated. Identical state raises nothing.
            var reloadRequired = RequiresPageReload(previous, refreshed);
            var publishUpdate = reloadRequired
                || !HasEquivalentOrganizationState(previous, refreshed);

            // Revision is carried forward from the previous snapshot, so it counts reload-level
            // changes only, not every publication.
            _current = new OrganizationContextSnapshot
            {
                Revision = reloadRequired ? previous.Revision + 1 : previous.Revision,
                Organizations = refreshed.Organizations,
                EnabledOrganizations = refreshed.EnabledOrganizations,
                DirectorySyncOrganizations = refreshed.DirectorySyncOrganizations,
                EntitlementsByOrganizationId = refreshed.EntitlementsByOrganizationId,
                ConfiguredOrganizations = refreshed.ConfiguredOrganizations,
                DefaultSourceOrganization = refreshed.DefaultSourceOrganization,
                DefaultDestinationOrganization = refreshed.DefaultDestinationOrganization,
                ActiveOrganization = refreshed.ActiveOrganization,
                ActiveEntitlement = refreshed.ActiveEntitlement
            };
            var organizationId = _current.ActiveOrganization?.Id;
            // True when a reload was needed but the active organization Id did not change, for
            // example when only the defaults or the authorized list changed.
            var selectionUserOnlyChange = reloadRequired
                && previous.ActiveOrganization?.Id == _current.ActiveOrganization?.Id;
            OrganizationViewIsolation.CommitContext(organizationId, selectionUserOnlyChange);
            var eventArgs = new OrganizationContextChangedEventArgs(_current);
            if (publishUpdate)
            {
                ContextUpdated?.Invoke(this, eventArgs);
            }
            if (reloadRequired)
            {
                ContextChanged?.Invoke(this, eventArgs);
            }
        });
        // May return a newer snapshot from another refresh, or the unchanged one when this result
        // was dropped.
        return _current;
    }

    /// <summary>
    /// The active organization and the authorized list are compared by their full JSON
    /// serialization, so any serialized property change counts. The defaults are compared by Id
    /// only. Changes to EnabledOrganizations, DirectorySyncOrganizations or entitlements alone
    /// return false.
    /// </summary>
    internal static bool RequiresPageReload(
        OrganizationContextSnapshot left,
        OrganizationContextSnapshot right)
    {
        if (JsonSerializer.Serialize(left.ActiveOrganization) !=
                JsonSerializer.Serialize(right.ActiveOrganization)
            || left.ActiveOrganization?.DisabledForAll !=
                right.ActiveOrganization?.DisabledForAll
            || left.DefaultSourceOrganization?.Id != right.DefaultSourceOrganization?.Id
            || left.DefaultDestinationOrganization?.Id !=
                right.DefaultDestinationOrganization?.Id
            || JsonSerializer.Serialize(left.ConfiguredOrganizations) !=
                JsonSerializer.Serialize(right.ConfiguredOrganizations))
        {
            return true;
        }

        // Changes limited to the enabled projection and entitlement map are applied as
        // an in-place update without reloading the page.
        return false;
    }

    /// <summary>
    /// Sequences are compared in order, so a reordered list of the same profiles counts as a
    /// change. Entitlement maps are sorted by key first, so dictionary enumeration order does not
    /// matter.
    /// </summary>
    private static bool HasEquivalentOrganizationState(
        OrganizationContextSnapshot left,
        OrganizationContextSnapshot right)
    {
        // Builds one string per profile from its key fields plus its full JSON, so two profiles
        // match only when their serialized state matches.
        static string ProfileState(OrganizationProfile organization)
            => $"{organization.Id:D}|{organization.DisplayName}|{organization.Domain}|" +
               $"{organization.IsEnabled}|{organization.ConnectorType}|" +
               JsonSerializer.Serialize(organization);

        return left.ActiveOrganization?.Id == right.ActiveOrganization?.Id
            && left.DefaultSourceOrganization?.Id == right.DefaultSourceOrganization?.Id
            && left.DefaultDestinationOrganization?.Id == right.DefaultDestinationOrganization?.Id
            && left.ConfiguredOrganizations.Select(ProfileState)
                .SequenceEqual(right.ConfiguredOrganizations.Select(ProfileState))
            && left.EnabledOrganizations.Select(ProfileState)
                .SequenceEqual(right.EnabledOrganizations.Select(ProfileState))
            && left.EntitlementsByOrganizationId
                .OrderBy(pair => pair.Key)
                .Select(EntitlementState)
                .SequenceEqual(right.EntitlementsByOrganizationId
                    .OrderBy(pair => pair.Key)
                    .Select(EntitlementState));
    }

    /// <summary>
    /// Add-ons are sorted by ProductCode, and dates use the round-trip "O" format. With a null
    /// entitlement, only the key is filled in and every other field is empty.
    /// </summary>
    internal static string EntitlementState(
        KeyValuePair<Guid, CloudOrganizationEntitlement?> pair)
    {
        var addOns = string.Join(",", (pair.Value?.AddOns
                ?? Array.Empty<CloudOrganizationAddOnEntitlement>())
            .OrderBy(item => item.ProductCode)
            .Select(item =>
                $"{item.ProductCode}:{item.Status}:{item.IsUsable}:{item.ExpiresUtc:O}"));
        return $"{pair.Key:D}|{pair.Value?.Status}|{pair.Value?.IsUsable}|" +
               $"{pair.Value?.IsOverSeat}|{pair.Value?.SeatCount}|" +
               $"{pair.Value?.UsedSeats}|{pair.Value?.ExpiresUtc:O}|{addOns}";
    }

    /// <summary>
    /// The demo path performs none of the enabled or authorization checks. It starts the demo
    /// runtime on the chosen domain, or switches it if already running, then rebuilds the demo
    /// snapshot.
    /// </summary>
    public async Task SetActiveOrganizationAsync(OrganizationProfile organization)
    {
        ArgumentNullException.ThrowIfNull(organization);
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

        // This check comes before the identity check, so a disabled organization is rejected even
        // when signed out.
        if (!organization.IsEnabled)
        {
            throw new InvalidOperationException("The active organization must be enabled.");
        }

        if (_identity?.CurrentUser is null)
        {
            throw new InvalidOperationException(
                "An authenticated WAT session is required before an organization can become active.");
        }

        // Authorization remains server-enforced, but failing early prevents an
        // unmanaged local selection and an otherwise avoidable 403 response.
        var cloudOrganizationId = _cloudOrganizationIdResolver?.Invoke(organization);
        if (string.IsNullOrWhiteSpace(cloudOrganizationId))
        {
            throw new UnauthorizedAccessException(
                $"The signed-in WAT account is not authorized for {organization.DisplayName}.");
        }

        // The pending selection is recorded before the counter moves. Incrementing the counter
        // makes any refresh already in flight stale, so it can't publish the previous organization
        // over this selection.
        OrganizationViewIsolation.BeginSelection(organization.Id);
        Interlocked.Increment(ref _refreshRequestVersion);
        try
        {
            // The id-based callback persists the new default organization. The second callback
            // rebuilds and publishes the context through RefreshAsync.
            await _selection.ApplyAsync(organization.Id, id =>
            {
                return _organizationService.SetDefaultOrganizationAsync(id);
            }, () =>
            {
                return RefreshAsync();
            });
        }
        catch
        {
            // The original exception is rethrown after the view selection has been restored to the
            // published context.
            await RestorePublishedContextAsync(organization.Id);
            throw;
        }
    }

    /// <summary>
    /// Does nothing unless the failed organization is still the pending selection, which leaves a
    /// newer selection alone. Otherwise it points the view back at the published active
    /// organization and raises both events so views rebind. _current and Revision stay unchanged.
    /// </summary>
    internal Task RestorePublishedContextAsync(Guid failedOrganizationId)
        => _publishOnUi(() =>
        {
            if (!OrganizationViewIsolation.HasPendingSelection
                || OrganizationViewIsolation.SelectedId != failedOrganizationId)
            {
                return;
            }
            OrganizationViewIsolation.Select(_current.ActiveOrganization?.Id);
            var eventArgs = new OrganizationContextChangedEventArgs(_current);
            ContextUpdated?.Invoke(this, eventArgs);
            ContextChanged?.Invoke(this, eventArgs);
        });

    public async Task SetDefaultsAsync(OrganizationProfile source, OrganizationProfile destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        // Both checks use the arguments only. Authorization is not checked, so the following
        // refresh can still replace a stored default that is unauthorized.
        if (source.Id == destination.Id)
        {
            throw new InvalidOperationException("The default source and destination must be different organizations.");
        }

        if (!source.IsEnabled || !destination.IsEnabled)
        {
            throw new InvalidOperationException("Default organizations must be enabled.");
        }

        // Persists both ids first, then rebuilds the context so the fallback rules in RefreshAsync
        // apply to the stored values.
        await _organizationService.SetDefaultsAsync(source.Id, destination.Id);
        await RefreshAsync();
    }

    /// <summary>
    /// Re-reads stored profiles and republishes. Events fire only if the published state actually
    /// differs.
    /// </summary>
    public async Task NotifyOrganizationsChangedAsync() => await RefreshAsync();

    /// <summary>
    /// Searches only the published Organizations list. Outside demo mode, disabled or unauthorized
    /// profiles return null.
    /// </summary>
    public OrganizationProfile? Find(Guid organizationId)
        => _current.Organizations.FirstOrDefault(organization => organization.Id == organizationId);
}
