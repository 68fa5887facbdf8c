/*
 * Stores saved settings for two domains plus the GAM executable path and section.
 */
namespace WorkspaceAdminTools.Models.Configuration;

public sealed class SavedConfiguration
{
    public string LannevelDomain { get; set; } = string.Empty;
    public string LannevelCredentialsPath { get; set; } = "";
    public string UnboundDomain { get; set; } = string.Empty;
    public string GamExecutablePath { get; set; } = @"";
    /// <summary>
    /// GamSection starts as "DEFAULT", while every other setting starts empty.
    /// </summary>
    public string GamSection { get; set; } = "DEFAULT";
}
