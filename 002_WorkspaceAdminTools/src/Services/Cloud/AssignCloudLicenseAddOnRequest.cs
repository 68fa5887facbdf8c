namespace WorkspaceAdminTools.Services.Cloud;

/// <summary>User request to assign a stackable add-on to an issued base license.</summary>
public sealed class AssignCloudLicenseAddOnRequest
{
    public string ProductId { get; set; } = "";
    public string PlanId { get; set; } = "";
    /// <summary>
    /// Start date and seat count are optional in the request.
    /// </summary>
    public DateTime? StartsUtc { get; set; }
    public int? SeatCount { get; set; }
}
