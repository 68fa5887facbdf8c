/*
 * Holds the process-wide set of demo organization profiles behind one lock, starting from two
 * built-in defaults. Readers get cloned snapshots, Replace swaps in clones of a configuration
 * document's organizations, Reset restores the defaults, and CreateDocument packages the first two
 * current profiles as a configuration document.
 */
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Services.Demo;

public static class DemoOrganizationCatalog
{
    /// <summary>
    /// These fixed IDs belong to the default profiles and are also the default source and
    /// destination IDs in CreateDocument, whatever profiles are current.
    /// </summary>
    private static readonly Guid Demo1Id = Guid.Parse("11111111-1111-4111-8111-111111111111");
    private static readonly Guid Demo2Id = Guid.Parse("22222222-2222-4222-8222-222222222222");
    /// <summary>
    /// Every read and assignment of _profiles takes this lock.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Seeded with the defaults when the type initializes; Replace and Reset assign a new list
    /// instead of editing this one.
    /// </summary>
    private static List<OrganizationProfile> _profiles = CreateDefaults();

    public static IReadOnlyList<OrganizationProfile> GetProfiles()
    {
        lock (Sync)
        {
            // The array of Clone results is built inside the lock, so a later Replace or Reset
            // does not change what the caller holds.
            return _profiles.Select(item => item.Clone()).ToArray();
        }
    }

    public static void Replace(OrganizationConfigurationDocument document)
    {
        // Checked before the lock, so a null document throws ArgumentNullException and leaves the
        // current profiles in place.
        ArgumentNullException.ThrowIfNull(document);

        lock (Sync)
        {
            // Stores Clone results in a new list rather than the document's own items.
            _profiles = document.Organizations.Select(item => item.Clone()).ToList();
        }
    }

    public static void Reset()
    {
        lock (Sync)
        {
            // Builds fresh default objects on each call, discarding every earlier Replace.
            _profiles = CreateDefaults();
        }
    }

    /// <summary>
    /// Two profiles, one per connector type: the GoogleApi one fills only GoogleApi settings, the
    /// Gam one only Gam settings.
    /// </summary>
    private static List<OrganizationProfile> CreateDefaults() =>
    [
        new OrganizationProfile
        {
            Id = Demo1Id,
            Name = "Northwind Publishing",
            Domain = "demo.example",
            ConnectorType = ConnectorType.GoogleApi,
            IsEnabled = true,
            LicenseStatusDisplay = "Active",
            GoogleApi = new GoogleApiConnectorSettings
            {
                PrimaryServiceAccountPath = "/demo/northwind-service-account.json",
                AdministratorEmail = "alex.morgan@demo.example",
                DirectoryServiceAccountPath = "/demo/northwind-directory.json",
                GmailServiceAccountPath = "/demo/northwind-gmail.json",
                CalendarServiceAccountPath = "/demo/northwind-calendar.json",
                DriveServiceAccountPath = "/demo/northwind-drive.json",
                ReportsServiceAccountPath = "/demo/northwind-reports.json"
            }
        },
        new OrganizationProfile
        {
            Id = Demo2Id,
            Name = "Contoso Health",
            Domain = "demo2.example",
            ConnectorType = ConnectorType.Gam,
            IsEnabled = true,
            LicenseStatusDisplay = "Active",
            Gam = new GamConnectorSettings
            {
                ExecutablePath = "/demo/gam",
                ConfigurationDirectory = "/demo/contoso-gam",
                Section = "contoso-health"
            }
        }
    ];

    /// <summary>
    /// Takes at most the first two profiles from a single GetProfiles snapshot, so a concurrent
    /// Replace cannot mix two catalogs and fewer than two profiles yields a shorter list.
    /// The default source and destination IDs are always the built-in ones, even when the current
    /// profiles have other IDs.
    /// </summary>
    public static OrganizationConfigurationDocument CreateDocument() => new()
    {
        Organizations =
        [
            .. GetProfiles().Take(2)
        ],
        DefaultSourceOrganizationId = Demo1Id.ToString(),
        DefaultDestinationOrganizationId = Demo2Id.ToString()
    };
}
