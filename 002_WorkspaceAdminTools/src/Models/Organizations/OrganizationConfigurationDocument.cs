/*
 * Root of the saved organization configuration: a format version starting at 3, optional default
 * organization ids held as strings, and lists of organization profiles and calendar free/busy
 * pairs, both starting empty.
 */
using System.Collections.Generic; 
using System.Text.Json.Serialization; 
namespace WorkspaceAdminTools.Models.Organizations; 
public sealed class OrganizationConfigurationDocument 
{ 
    public int FormatVersion { get; set; } = 3; 
    public string? DefaultSourceOrganizationId { get; set; }
    public string? DefaultDestinationOrganizationId { get; set; }

    public string? DefaultOrganizationId { get; set; }

    public List<OrganizationProfile> Organizations { get; set; } = []; 
    public List<CalendarFreeBusyPairSetting> CalendarFreeBusyPairs { get; set; } = []; 
}
