namespace WorkspaceAdminTools.Services.Cloud;

/// <summary>
/// A product in the licensing catalog; CanBeAddOn marks products that stack on a base license.
/// </summary>
public sealed class CloudLicenseProduct
{
    public string ProductId { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public bool CanBeAddOn { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}

/// <summary>
/// A sellable plan of one product; its length is DurationValue plus DurationUnit, with DurationMonths
/// kept alongside.
/// </summary>
public sealed class CloudLicensePlan
{
    public string PlanId { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string SkuCode { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public string TermType { get; set; } = "";
    public string AssignmentModel { get; set; } = "";
    public int DurationMonths { get; set; }
    public int DurationValue { get; set; }
    public string DurationUnit { get; set; } = "";
    public int DefaultSeatCount { get; set; }
    public bool AllowsAddOns { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}

/// <summary>The fields sent when a product is created or updated.</summary>
public sealed class SaveCloudLicenseProduct
{
    public string ProductCode { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public bool CanBeAddOn { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>The fields sent when a plan is created or updated.</summary>
public sealed class SaveCloudLicensePlan
{
    public string ProductId { get; set; } = "";
    public string SkuCode { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public string TermType { get; set; } = "";
    public string AssignmentModel { get; set; } = "";
    public int DurationMonths { get; set; }
    public int DurationValue { get; set; }
    public string DurationUnit { get; set; } = "";
    public int DefaultSeatCount { get; set; }
    public bool AllowsAddOns { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// What an organization's license currently grants, as the cloud reports it; IsUsable is the
/// cloud's answer to whether the license may be used now.
/// </summary>
public sealed class CloudOrganizationEntitlement
{
    public string OrganizationId { get; set; } = "";
    public string LicenseId { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string PlanName { get; set; } = "";
    public string Status { get; set; } = "";
    public bool IsUsable { get; set; }
    public DateTime? StartsUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public string AssignmentModel { get; set; } = "";
    public int SeatCount { get; set; }
    public int UsedSeats { get; set; }
    public bool IsOverSeat { get; set; }
    public int SeatOverage { get; set; }
    public IReadOnlyList<CloudOrganizationAddOnEntitlement> AddOns { get; set; } = [];
    public IReadOnlyList<CloudOrganizationAvailableAddOn> AvailableAddOns { get; set; } = [];
}

/// <summary>An add-on assigned to the organization's license.</summary>
public sealed class CloudOrganizationAddOnEntitlement
{
    public string AddOnAssignmentId { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string PlanName { get; set; } = "";
    public string Status { get; set; } = "";
    public bool IsUsable { get; set; }
    public DateTime? StartsUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
}

/// <summary>An add-on product the organization could still take.</summary>
public sealed class CloudOrganizationAvailableAddOn
{
    public string ProductId { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>An organization as listed by the licensing console.</summary>
public sealed class CloudLicensingOrganization
{
    public string OrganizationId { get; set; } = "";
    public string OrganizationCode { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PrimaryDomain { get; set; } = "";
}

/// <summary>A licensing question sent from an organization, with the licensing team's status and note.</summary>
public sealed class CloudLicenseInquiry
{
    public string InquiryId { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string OrganizationName { get; set; } = "";
    public string OrganizationDomain { get; set; } = "";
    public string ContactEmail { get; set; } = "";
    public string RequesterEmail { get; set; } = "";
    public string InquiryType { get; set; } = "";
    public string Description { get; set; } = "";
    public string Status { get; set; } = "";
    public string InternalNote { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    /// <summary>
    /// Both times are stored in UTC and shown in local time with the short "g" pattern.
    /// </summary>
    public string SubmittedDisplay => CreatedUtc.ToLocalTime().ToString("g");
    public string UpdatedDisplay => UpdatedUtc.ToLocalTime().ToString("g");
}

/// <summary>A feedback report with its timeline of status changes and comments.</summary>
public sealed class CloudFeedbackReport
{
    public string ReportId { get; set; } = "";
    public string Type { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Description { get; set; } = "";
    public string Status { get; set; } = "";
    public string SubmittedByEmail { get; set; } = "";
    public string SubmittedByDisplayName { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string OrganizationName { get; set; } = "";
    public string OrganizationDomain { get; set; } = "";
    public string ApplicationVersion { get; set; } = "";
    public string Platform { get; set; } = "";
    public string Diagnostics { get; set; } = "";
    public DateTime SubmittedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public List<CloudFeedbackTimelineItem> Timeline { get; set; } = [];
    /// <summary>
    /// SubmittedUtc shown in local time with the short "g" pattern.
    /// </summary>
    public string SubmittedText => SubmittedUtc.ToLocalTime().ToString("g");
}
