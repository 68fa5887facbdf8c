/*
 * Validates the license inquiry form and submits it for the selected organization through the
 * licensing client, reporting progress and outcome in LicenseInquiryStatus. The submission runs
 * inside an organization view scope. A StaleOrganizationViewException skips the generic error
 * message and ends the command silently in the outer catch.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task SubmitLicenseInquiry()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();

            // A busy flag that is already set makes the command return with no message, which
            // blocks double submission.
            if (IsLicenseInquiryBusy || !CanAccessOwnerOrganizationSections || SelectedOrganization is null || _organizationLicensingClient is null)
            {
                return;
            }

            // Only a non-blank value containing '@' passes, so "a@b" is accepted and "ab" is
            // rejected.
            if (string.IsNullOrWhiteSpace(LicenseInquiryEmail) || !LicenseInquiryEmail.Contains('@', StringComparison.Ordinal))
            {
                LicenseInquiryStatus = "Enter a valid contact email.";
                return;
            }

            if (string.IsNullOrWhiteSpace(LicenseInquiryDescription))
            {
                LicenseInquiryStatus = "Enter a description.";
                return;
            }

            try
            {
                IsLicenseInquiryBusy = true;
                LicenseInquiryStatus = "Submitting license inquiry...";
                // The ID is resolved after the busy flag is set, so its InvalidOperationException
                // messages appear in the status text.
                var organizationId = await orgScope.Await(ResolveSelectedCloudOrganizationIdAsync());
                await orgScope.Await(_organizationLicensingClient.SubmitLicenseInquiryAsync(
                    organizationId,
                    LicenseInquiryEmail.Trim(),
                    LicenseInquiryType.Trim(),
                    LicenseInquiryDescription.Trim()));
                LicenseInquiryStatus = "License inquiry submitted. License inquiries are normally answered within 12 hours.";
            }
            catch (StaleOrganizationViewException)
            {
                // Rethrown so the generic handler below does not report it and the outer empty
                // catch ends the command.
                throw;
            }
            catch (Exception ex)
            {
                LicenseInquiryStatus = $"License inquiry could not be submitted: {ex.Message}";
            }
            finally
            {
                // The busy flag is cleared only while the scope is current.
                if (orgScope.IsCurrent)
                {
                    IsLicenseInquiryBusy = false;
                }
            }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Resolves synchronously and returns a completed task. As a side effect, a null
    /// SelectedOrganization is replaced by the context's active organization.
    /// </summary>
    private Task<string> ResolveSelectedCloudOrganizationIdAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedOrganization is null)
        {
            SelectedOrganization = _organizationContext.Current.ActiveOrganization;
        }

        if (SelectedOrganization is null)
        {
            throw new InvalidOperationException("Select an organization first.");
        }

        if (_organizationLicensingClient is null)
        {
            throw new InvalidOperationException("Cloud organization services are unavailable.");
        }

        var organizationId = _organizationContext.ResolveCloudOrganizationId(SelectedOrganization);
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            throw new InvalidOperationException($"WAT does not currently have a cloud organization mapping for {SelectedOrganization.DisplayName}.");
        }

        return Task.FromResult(organizationId);
    }

    /// <summary>
    /// A null value gives "No expiration". Otherwise the time is converted to local time and
    /// formatted with the culture's long date pattern "D".
    /// </summary>
    private static string FormatDate(DateTime? value)
        => value.HasValue ? value.Value.ToLocalTime().ToString("D") : "No expiration";
}
