/*
 * Root of the saved organization settings: the profiles, default organization ids held as nullable
 * strings, and free/busy pairs that refer to profiles by Guid.
 */
namespace WorkspaceAdminTools.Models.Organizations;

public sealed class OrganizationConfigurationDocument
{
    /// <summary>
    /// A newly constructed document starts at 3; deserialization overwrites it with the stored
    /// value when one is present.
    /// </summary>
    public int FormatVersion { get; set; } = 3;
    public List<OrganizationProfile> Organizations { get; set; } = new();
    public string? DefaultSourceOrganizationId { get; set; }
    public string? DefaultDestinationOrganizationId { get; set; }
    public List<CalendarFreeBusyPairSetting> CalendarFreeBusyPairs { get; set; } = new();
    public string? DefaultOrganizationId { get; set; }
}

public sealed class CalendarFreeBusyPairSetting
{
    public Guid SourceOrganizationId { get; set; }
    public Guid DestinationOrganizationId { get; set; }
    public bool Enabled { get; set; }
}
