/*
 * Records for issued base licenses and for the add-ons stacked onto them. An add-on points to its
 * base through BaseLicenseId and repeats the organization, product and plan identifiers and names.
 * Both record types carry a StoredStatus alongside an EffectiveStatus, plus a nullable ExpiresUtc.
 * Unlike the governance models, nothing here is marked JsonIgnore.
 */
using System.Text.Json.Serialization;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed class CloudIssuedLicense
{
    public string LicenseId { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string OrganizationName { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string PlanId { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string SkuCode { get; set; } = "";
    public string PlanName { get; set; } = "";
    public string TermType { get; set; } = "";
    public string AssignmentModel { get; set; } = "";
    public int DurationMonths { get; set; }
    public int SeatCount { get; set; }
    public bool AllowsAddOns { get; set; }
    public DateTime StartsUtc { get; set; }
    /// <summary>
    /// Null when no expiry date is recorded for the license.
    /// </summary>
    public DateTime? ExpiresUtc { get; set; }
    public string StoredStatus { get; set; } = "";
    public string EffectiveStatus { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}

public sealed class CloudIssuedLicenseAddOn
{
    public string AddOnAssignmentId { get; set; } = "";
    public string BaseLicenseId { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string PlanId { get; set; } = "";
    public string SkuCode { get; set; } = "";
    public string PlanName { get; set; } = "";
    public string TermType { get; set; } = "";
    public string AssignmentModel { get; set; } = "";
    /// <summary>
    /// An add-on measures its term with a DurationUnit and DurationValue pair, while the base
    /// license uses a whole DurationMonths count.
    /// </summary>
    public string DurationUnit { get; set; } = "";
    public int DurationValue { get; set; }
    public int SeatCount { get; set; }
    public DateTime StartsUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public string StoredStatus { get; set; } = "";
    public string EffectiveStatus { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
