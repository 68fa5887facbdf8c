/*
 * Holds the state of a license gate page: organization and license details supplied by Configure,
 * a title and expiry text derived from them, and an inquiry form sent through a delegate the
 * caller assigns. Configure should run before the page is shown. SubmitInquiry checks the form,
 * awaits SubmitInquiryAction, and reports the outcome through StatusText while IsBusy blocks a
 * second submission.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class ExpiredLicenseViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _organizationId = "";

    [ObservableProperty]
    private string _organizationName = "";

    [ObservableProperty]
    private string _organizationDomain = "";

    [ObservableProperty]
    private string _licenseStatus = "Expired";

    [ObservableProperty]
    private DateTime? _expiresUtc;

    [ObservableProperty]
    private string _contactEmail = "";

    [ObservableProperty]
    private string _inquiryType = "Renewal";

    [ObservableProperty]
    private string _description = "";

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// The default InquiryType "Renewal" is the first entry here.
    /// </summary>
    public string[] InquiryTypes { get; } = ["Renewal", "New license", "Billing", "License issue", "Other"];
    /// <summary>
    /// Argument order is contact email, inquiry type, description, organization id, cancellation
    /// token; while this is null, SubmitInquiry returns without doing anything.
    /// </summary>
    public Func<string, string, string, string, CancellationToken, Task>? SubmitInquiryAction { get; set; }
    public string GateTitle => LicenseStatus == "Unavailable"
        ? $"License verification unavailable - {OrganizationName}"
        : $"Domain License Required - {OrganizationName}";
    /// <summary>
    /// The time is converted to local time and formatted with the current culture's long date
    /// pattern.
    /// </summary>
    public string ExpirationDisplay => ExpiresUtc.HasValue
        ? ExpiresUtc.Value.ToLocalTime().ToString("D")
        : "Not available";

    public void Configure(
        string organizationId,
        string organizationName,
        string organizationDomain,
        string licenseStatus,
        DateTime? expiresUtc,
        string contactEmail)
    {
        // The comparison ignores case, so "ORG1" and "org1" count as the same organization and a
        // draft description is kept.
        var organizationChanged = !string.Equals(OrganizationId, organizationId, StringComparison.OrdinalIgnoreCase);
        if (organizationChanged)
        {
            Description = "";
            InquiryType = "Renewal";
            IsBusy = false;
        }
        OrganizationId = organizationId;
        OrganizationName = organizationName;
        OrganizationDomain = organizationDomain;
        LicenseStatus = string.IsNullOrWhiteSpace(licenseStatus) ? "Expired" : licenseStatus;
        ExpiresUtc = expiresUtc;
        ContactEmail = contactEmail;
        StatusText = LicenseStatus == "Unavailable"
            ? "WAT could not verify the license. Your license has not been marked expired. Reconnect and sign in again; if this follows an API update, ask the administrator to check its entitlement endpoint and deployment configuration."
            : "";
        // The generated setters don't notify these computed properties, so bindings refresh only
        // because of these calls.
        OnPropertyChanged(nameof(GateTitle));
        OnPropertyChanged(nameof(ExpirationDisplay));
    }

    [RelayCommand]
    private async Task SubmitInquiry()
    {
        if (IsBusy || SubmitInquiryAction is null) return;
        // This checks only for an '@', so "a@" passes.
        if (string.IsNullOrWhiteSpace(ContactEmail) || !ContactEmail.Contains('@'))
        {
            StatusText = "Enter a valid contact email.";
            return;
        }
        if (string.IsNullOrWhiteSpace(Description))
        {
            StatusText = "Enter a description of the licensing request.";
            return;
        }
        try
        {
            IsBusy = true;
            StatusText = "Submitting license inquiry...";
            // Form values are trimmed but the organization id is passed unchanged, and the call
            // can't be cancelled.
            await SubmitInquiryAction(
                ContactEmail.Trim(),
                InquiryType.Trim(),
                Description.Trim(),
                OrganizationId,
                CancellationToken.None);
            StatusText = "License inquiry submitted. License inquiries are normally answered within 12 hours.";
            // The description is cleared only on success, so after a failure the text stays for a
            // retry.
            Description = "";
        }
        catch (Exception exception)
        {
            StatusText = $"License inquiry could not be submitted: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
