/*
 * Gates a deployment package behind provider sign-ins and a chosen local organization, and keeps
 * that progress in state shared per package content. Each public method first reopens the package
 * with its password through DeploymentPackageService.InspectAsync. It then fetches the GuardState
 * keyed by the file's SHA-256 hash. SignInProviderAsync records accounts and
 * OpenConnectedOrganizationSelectionAsync records the selection. UnlockAsync throws until both are
 * present, then reports which of the package's organizations the signed-in accounts cover.
 */
using System.Security.Cryptography;
using Google.Apis.Util.Store;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Services;

/// <summary>The state of one identity-provider check of a guarded deployment package.</summary>
public sealed record DeploymentPackageProviderCheck(bool Satisfied, string Message);

/// <summary>A connected organization of this device that the package covers, chosen for restoration.</summary>
public sealed class DeploymentPackageOrganizationSelection
{
    public string DisplayName { get; init; } = "";
    public string FamilyDisplayName { get; init; } = "";
    public string ProviderDisplayName { get; init; } = "";
    public string MailboxDisplayName { get; init; } = "";
}

/// <summary>
/// AllowedApplicationIds holds the connector display names of the allowed organizations.
/// </summary>
public sealed class DeploymentPackageGuardUnlock
{
    public DateTimeOffset UnlockedAtUtc { get; init; }
    public int AllowedOrganizationCount { get; init; }
    public IReadOnlyList<string> AllowedApplicationIds { get; init; } = [];
    public string SelectedOrganizationName { get; init; } = "";
}

/// <summary>
/// The package change guard: a deployment package is unlocked only after it opens with its
/// password, every identity provider it expects has been signed in to in this process with an
/// account of one of its organizations, and a connected organization of this device that it covers
/// has been selected. The checks are kept per package file (by its SHA-256) for the life of the
/// process.
/// </summary>
public sealed class DeploymentPackageGuardService
{
    private const string GoogleProvider = "Google";
    /// <summary>
    /// Static, so all instances share it. Keys are hex SHA-256 hashes of package contents. Every
    /// read or write of a GuardState happens under a lock on this dictionary.
    /// </summary>
    private static readonly Dictionary<string, GuardState> States = new(StringComparer.Ordinal);

    private sealed class GuardState
    {
        /// <summary>
        /// Maps each provider name to its signed-in email. A later sign-in to the same provider
        /// replaces the earlier one.
        /// </summary>
        public Dictionary<string, string> SignedInAccounts { get; } = new(StringComparer.Ordinal);
        public OrganizationProfile? Selected { get; set; }
    }

    public async Task SignInProviderAsync(string source, string password, string provider, CancellationToken cancellationToken = default)
    {
        var manifest = (await new DeploymentPackageService().InspectAsync(source, password, cancellationToken)).Manifest;
        // The provider must be one the package lists, compared case-sensitively. InspectAsync
        // lists Google only when the package holds at least one organization.
        if (!manifest.Providers.Contains(provider, StringComparer.Ordinal))
            throw new InvalidOperationException($"This package does not expect a {provider} sign-in.");
        if (provider != GoogleProvider)
            throw new InvalidOperationException($"Workspace Admin Tools has no sign-in for {provider}, so this check cannot pass.");

        // A store of its own keeps the application's saved Google sign-in untouched.
        var user = await new GoogleIdentityService(new NullDataStore()).SignInAsync(cancellationToken);
        var domains = PackageDomains(manifest);
        if (domains.Count > 0 && !domains.Contains(EmailDomain(user.Email)))
            throw new InvalidOperationException($"{user.Email} does not belong to an organization of this package ({string.Join(", ", domains)}).");

        var state = await StateForAsync(source, cancellationToken);
        lock (States) state.SignedInAccounts[provider] = user.Email;
    }

    public async Task<DeploymentPackageOrganizationSelection?> OpenConnectedOrganizationSelectionAsync(string source, string password, CancellationToken cancellationToken = default)
    {
        var manifest = (await new DeploymentPackageService().InspectAsync(source, password, cancellationToken)).Manifest;
        var state = await StateForAsync(source, cancellationToken);
        string? email;
        lock (States) state.SignedInAccounts.TryGetValue(GoogleProvider, out email);
        // Without a recorded Google sign-in for this package, no selection is offered and the
        // state is left unchanged.
        if (email is null) return null;

        var domain = EmailDomain(email);
        // A local organization qualifies when its domain equals the signed-in account's domain and
        // the package holds an organization with the same id or the same domain.
        var covered = (await new OrganizationProfileService().GetOrganizationsAsync())
            .Where(local => string.Equals(local.Domain, domain, StringComparison.OrdinalIgnoreCase)
                            && manifest.Organizations.Any(packaged => packaged.Id == local.Id
                                || string.Equals(packaged.Domain, local.Domain, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var activeId = OrganizationContextService.Instance.Current.ActiveOrganization?.Id;
        // The active organization is preferred when it qualifies. Otherwise the first qualifying
        // one is taken. If none qualifies, null is returned without touching the state.
        var selected = covered.FirstOrDefault(item => item.Id == activeId) ?? covered.FirstOrDefault();
        if (selected is null) return null;

        lock (States) state.Selected = selected;
        return new DeploymentPackageOrganizationSelection
        {
            DisplayName = selected.DisplayName,
            FamilyDisplayName = selected.ConnectorDisplayName,
            ProviderDisplayName = GoogleProvider,
            MailboxDisplayName = email
        };
    }

    public async Task<DeploymentPackageGuardUnlock> UnlockAsync(string source, string password, CancellationToken cancellationToken = default)
    {
        // Opening the package again verifies the password before anything is unlocked.
        var manifest = (await new DeploymentPackageService().InspectAsync(source, password, cancellationToken)).Manifest;
        var state = await StateForAsync(source, cancellationToken);
        string[] accounts;
        OrganizationProfile? selected;
        string[] missing;
        lock (States)
        {
            // Every provider the package lists must have a recorded sign-in. A package with no
            // organizations lists no providers, so only the selection check applies to it.
            missing = manifest.Providers.Where(provider => !state.SignedInAccounts.ContainsKey(provider)).ToArray();
            accounts = state.SignedInAccounts.Values.ToArray();
            selected = state.Selected;
        }

        if (missing.Length > 0)
            throw new InvalidOperationException($"The guard stays locked until the expected account signs in to: {string.Join(", ", missing)}.");
        if (selected is null)
            throw new InvalidOperationException("The guard stays locked until a connected organization access state is selected.");

        var signedInDomains = accounts.Select(EmailDomain).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Allowed organizations are those in the package whose domain matches the domain of any
        // signed-in account. This can be fewer than the package holds.
        var allowed = manifest.Organizations.Where(item => signedInDomains.Contains(item.Domain)).ToArray();
        return new DeploymentPackageGuardUnlock
        {
            UnlockedAtUtc = DateTimeOffset.UtcNow,
            AllowedOrganizationCount = allowed.Length,
            AllowedApplicationIds = allowed.Select(item => item.ConnectorDisplayName).Distinct().ToArray(),
            SelectedOrganizationName = selected.DisplayName
        };
    }

    /// <summary>
    /// Trimmed, non-empty domains in a case-insensitive set. An empty set disables the domain check
    /// in SignInProviderAsync.
    /// </summary>
    private static HashSet<string> PackageDomains(DeploymentPackageInspectionManifest manifest) =>
        manifest.Organizations.Select(item => item.Domain.Trim()).Where(item => item.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static string EmailDomain(string email)
    {
        // Takes the part after the last @ and trims it. An address without @ yields an empty
        // domain.
        var at = email.LastIndexOf('@');
        return at < 0 ? "" : email[(at + 1)..].Trim();
    }

    private static async Task<GuardState> StateForAsync(string source, CancellationToken cancellationToken)
    {
        // The whole file is hashed on every call. The same bytes at another path share one state,
        // and any change to the file starts a fresh state.
        await using var stream = File.OpenRead(source);
        var key = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        lock (States)
        {
            // The state is created on first use under the lock, so concurrent callers for the same
            // package get the same object.
            if (!States.TryGetValue(key, out var state)) States[key] = state = new GuardState();
            return state;
        }
    }
}
