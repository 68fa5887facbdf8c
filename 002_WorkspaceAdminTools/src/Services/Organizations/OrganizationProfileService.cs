/*
 * Reads and writes the organization document as JSON, with one static semaphore guarding every
 * read and write of it. LoadAsync and SaveAsync read or replace the whole document, while each
 * edit method passes a lambda to ChangeAsync, which reads, applies it and writes back while
 * holding the gate, so two edits cannot lose each other's changes. ReadAsync fills in missing
 * parts of a stored document, and WriteAsync replaces the file through a temporary copy.
 * PurgeOrganizationManagedData works on files directly and does not take the gate.
 */
using System.Text.Json;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Organizations;

/// <summary>
/// The local organization store: organizations.json in the application data folder, holding the
/// profiles, the default organizations and the calendar free/busy pairs. All instances share one
/// gate, so writes from different pages never interleave. In the standalone Demo the store starts
/// from the demo catalog and every save is handed back to it.
/// </summary>
public sealed class OrganizationProfileService
{
    /// <summary>
    /// Static, so it serializes access across all instances in the process; the gate is not
    /// reentrant, so code already holding it must use ReadAsync and WriteAsync rather than
    /// LoadAsync, SaveAsync or ChangeAsync.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Case-insensitive property names let documents whose keys differ only in case still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static string DocumentPath => Path.Combine(LocalStoragePermissions.ApplicationDataDirectory, "organizations.json");

    public async Task<OrganizationConfigurationDocument> LoadAsync()
    {
        await Gate.WaitAsync();
        try { return await ReadAsync(); }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Replaces the whole stored document with the given one; no validation or duplicate check runs
    /// here.
    /// </summary>
    public async Task SaveAsync(OrganizationConfigurationDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        await Gate.WaitAsync();
        try { await WriteAsync(document); }
        finally { Gate.Release(); }
    }

    /// <summary>Enabled organizations only, unless disabled ones are asked for too.</summary>
    public async Task<IReadOnlyList<OrganizationProfile>> GetOrganizationsAsync(bool includeDisabled = false)
    {
        var document = await LoadAsync();
        return document.Organizations.Where(organization => includeDisabled || organization.IsEnabled).ToArray();
    }

    /// <summary>Throws when the profile is invalid or its domain or name is already stored.</summary>
    public async Task ValidateAddAsync(OrganizationProfile organization)
    {
        ArgumentNullException.ThrowIfNull(organization);
        ThrowIfInvalid(organization);
        // These checks run against a document read under the gate and then released; AddAsync
        // repeats them inside its own change, so an organization added in between is still caught
        // there.
        ThrowIfDuplicate(await LoadAsync(), organization);
    }

    public Task AddAsync(OrganizationProfile organization) => ChangeAsync(document =>
    {
        ArgumentNullException.ThrowIfNull(organization);
        ThrowIfInvalid(organization);
        ThrowIfDuplicate(document, organization);
        // Stores a Clone rather than the caller's instance, so later edits to the caller's object
        // do not reach the document until it is saved again.
        document.Organizations.Add(organization.Clone());
    });

    public Task UpdateAsync(OrganizationProfile organization) => ChangeAsync(document =>
    {
        ArgumentNullException.ThrowIfNull(organization);
        // Matches by Id only; a changed domain or name is not checked for duplicates here.
        var index = document.Organizations.FindIndex(item => item.Id == organization.Id);
        if (index < 0) throw new InvalidOperationException($"The organization {organization.DisplayName} is not stored on this computer.");
        document.Organizations[index] = organization.Clone();
    });

    /// <summary>Removes the profile with the defaults and free/busy pairs that name it.</summary>
    public Task RemoveAsync(Guid organizationId) => ChangeAsync(document =>
    {
        // The defaults are stored as strings, so the id is compared in its text form, ignoring
        // case.
        var id = organizationId.ToString();
        document.Organizations.RemoveAll(item => item.Id == organizationId);
        // Pairs are removed whether the organization is their source or their destination.
        document.CalendarFreeBusyPairs.RemoveAll(pair => pair.SourceOrganizationId == organizationId || pair.DestinationOrganizationId == organizationId);
        if (string.Equals(document.DefaultSourceOrganizationId, id, StringComparison.OrdinalIgnoreCase)) document.DefaultSourceOrganizationId = null;
        if (string.Equals(document.DefaultDestinationOrganizationId, id, StringComparison.OrdinalIgnoreCase)) document.DefaultDestinationOrganizationId = null;
        if (string.Equals(document.DefaultOrganizationId, id, StringComparison.OrdinalIgnoreCase)) document.DefaultOrganizationId = null;
    });

    public Task SetDefaultOrganizationAsync(Guid organizationId) => ChangeAsync(document =>
        document.DefaultOrganizationId = organizationId.ToString());

    public Task SetDefaultsAsync(Guid sourceOrganizationId, Guid destinationOrganizationId) => ChangeAsync(document =>
    {
        document.DefaultSourceOrganizationId = sourceOrganizationId.ToString();
        document.DefaultDestinationOrganizationId = destinationOrganizationId.ToString();
    });

    /// <summary>
    /// A pair that exists but is disabled counts the same as no pair, and direction matters: source
    /// A to destination B does not enable B to A.
    /// </summary>
    public async Task<bool> IsCalendarFreeBusyEnabledAsync(Guid sourceOrganizationId, Guid destinationOrganizationId) =>
        (await LoadAsync()).CalendarFreeBusyPairs.Any(pair =>
            pair.SourceOrganizationId == sourceOrganizationId &&
            pair.DestinationOrganizationId == destinationOrganizationId &&
            pair.Enabled);

    public Task SetCalendarFreeBusyEnabledAsync(Guid sourceOrganizationId, Guid destinationOrganizationId, bool enabled) => ChangeAsync(document =>
    {
        var pair = document.CalendarFreeBusyPairs.FirstOrDefault(item =>
            item.SourceOrganizationId == sourceOrganizationId && item.DestinationOrganizationId == destinationOrganizationId);
        // The first call for a direction creates the pair and later calls only change Enabled, so
        // this method never adds a second pair for the same direction.
        if (pair is null)
        {
            pair = new CalendarFreeBusyPairSetting { SourceOrganizationId = sourceOrganizationId, DestinationOrganizationId = destinationOrganizationId };
            document.CalendarFreeBusyPairs.Add(pair);
        }

        pair.Enabled = enabled;
    });

    /// <summary>
    /// Deletes the credential files and GAM configuration that WAT keeps in managed storage for the
    /// organization, except those another remaining organization still points to. Files outside
    /// managed storage belong to the user and are never touched.
    /// </summary>
    public void PurgeOrganizationManagedData(OrganizationProfile organization, IEnumerable<OrganizationProfile> remainingOrganizations)
    {
        ArgumentNullException.ThrowIfNull(organization);
        // Windows paths compare ignoring case and other systems compare exactly, matching
        // ManagedResourcePathService.
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        // Full paths of every managed location of the remaining organizations; for example, if two
        // organizations point at the same credential file and one is removed, that file is kept.
        var stillUsed = remainingOrganizations.SelectMany(ManagedPaths).Select(Path.GetFullPath).ToHashSet(comparer);
        foreach (var path in ManagedPaths(organization).Select(Path.GetFullPath).Distinct(comparer))
        {
            // Paths outside the application data folder are skipped, so files the user chose
            // elsewhere are left alone.
            if (stillUsed.Contains(path) || !ManagedResourcePathService.IsManagedPath(path)) continue;
            if (File.Exists(path))
            {
                File.Delete(path);
                // A file's ".origin" companion beside it is removed together with it.
                if (File.Exists(path + ".origin")) File.Delete(path + ".origin");
            }
            else if (Directory.Exists(path))
            {
                // Directories such as the GAM configuration folder are removed with all their
                // contents.
                Directory.Delete(path, recursive: true);
            }
        }
    }

    /// <summary>
    /// Blank settings are dropped so only set paths reach Path.GetFullPath.
    /// </summary>
    private static IEnumerable<string> ManagedPaths(OrganizationProfile organization) =>
        new[]
        {
            organization.GoogleApi.CredentialsPath,
            organization.GoogleApi.PrimaryServiceAccountPath,
            organization.GoogleApi.DirectoryServiceAccountPath,
            organization.GoogleApi.GmailServiceAccountPath,
            organization.GoogleApi.DriveServiceAccountPath,
            organization.GoogleApi.ReportsServiceAccountPath,
            organization.GoogleApi.CalendarServiceAccountPath,
            organization.Gam.ConfigurationDirectory,
            organization.Gam.ManagedConfigurationBundlePath
        }.Where(path => !string.IsNullOrWhiteSpace(path));

    private async Task ChangeAsync(Action<OrganizationConfigurationDocument> change)
    {
        await Gate.WaitAsync();
        try
        {
            // Reading, changing and writing happen under one hold of the gate; if the change
            // throws, nothing is written and the stored document stays as it was.
            var document = await ReadAsync();
            change(document);
            await WriteAsync(document);
        }
        finally { Gate.Release(); }
    }

    private static async Task<OrganizationConfigurationDocument> ReadAsync()
    {
        if (!File.Exists(DocumentPath))
        {
            // Without a file, Demo mode starts from its catalog and otherwise from an empty
            // document; nothing is written until the first save.
            return DemoIsolationGate.IsActive ? DemoOrganizationCatalog.CreateDocument() : new OrganizationConfigurationDocument();
        }

        var document = JsonSerializer.Deserialize<OrganizationConfigurationDocument>(
            await File.ReadAllTextAsync(DocumentPath), JsonOptions) ?? new OrganizationConfigurationDocument();
        // Lists absent from the JSON are set to empty, so callers can add and search without null
        // checks.
        document.Organizations ??= [];
        document.CalendarFreeBusyPairs ??= [];
        return document;
    }

    /// <summary>Writes beside the file and moves it over, so an interrupted save keeps the old document.</summary>
    private static async Task WriteAsync(OrganizationConfigurationDocument document)
    {
        // Creates the folder when it is missing, before the temporary file is written into it.
        LocalStoragePermissions.RestrictDirectory(LocalStoragePermissions.ApplicationDataDirectory);
        var temporary = DocumentPath + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(document, JsonOptions));
        // Permissions are set on the temporary file before the move, so the document is owner-only
        // as soon as it appears under its final name.
        LocalStoragePermissions.RestrictFile(temporary);
        File.Move(temporary, DocumentPath, overwrite: true);
        if (DemoIsolationGate.IsActive) DemoOrganizationCatalog.Replace(document);
    }

    private static void ThrowIfInvalid(OrganizationProfile organization)
    {
        var errors = OrganizationProfileValidator.Validate(organization);
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
    }

    private static void ThrowIfDuplicate(OrganizationConfigurationDocument document, OrganizationProfile organization)
    {
        // Domains on both sides go through the validator's normalization and are then compared
        // ignoring case.
        var domain = OrganizationProfileValidator.NormalizeDomain(organization.Domain);
        // Checked in order: same id, then same domain, then same trimmed name ignoring case; the
        // first match decides the message.
        if (document.Organizations.Any(item => item.Id == organization.Id))
            throw new InvalidOperationException($"{organization.DisplayName} is already stored on this computer.");
        if (document.Organizations.Any(item => string.Equals(OrganizationProfileValidator.NormalizeDomain(item.Domain), domain, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"An organization for {organization.Domain} already exists.");
        // A blank name skips the name check, so several unnamed organizations may be stored.
        if (!string.IsNullOrWhiteSpace(organization.Name) &&
            document.Organizations.Any(item => string.Equals(item.Name?.Trim(), organization.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"An organization named {organization.Name.Trim()} already exists.");
    }
}
