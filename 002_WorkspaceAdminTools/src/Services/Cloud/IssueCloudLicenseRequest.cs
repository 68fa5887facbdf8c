namespace WorkspaceAdminTools.Services.Cloud;

/// <summary>User request to assign and issue a plan or a standalone product to an organization.</summary>
public sealed class IssueCloudLicenseRequest
{
    public string OrganizationId { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string PlanId { get; set; } = "";
    /// <summary>
    /// Optional start, expiry and seat count are left null when the user gives no value.
    /// </summary>
    public DateTime? StartsUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public int? SeatCount { get; set; }
}
