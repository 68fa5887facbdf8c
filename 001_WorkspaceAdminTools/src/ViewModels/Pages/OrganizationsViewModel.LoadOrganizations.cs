/*
 * Loads the organization list for the organizations page by one of several paths, chosen by the
 * active section. The account action center and governance sections hand off to their own refresh
 * methods. Demo mode fills the list from a catalog of simulated profiles. Otherwise, profiles come
 * from the organization service; when a cloud source exists, they are filtered to its domains and
 * given a license status. The live path then recounts enabled and disabled organizations, restores
 * the earlier selection by Id and notifies the shared organization context.
 */
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    public async Task LoadOrganizationsAsync()
    {
        // These section checks come before the busy guard, so the delegated refreshes run even
        // while a live load is in progress.
        if (IsAccountActionCenterSection)
        {
            await RefreshAccountActionCenterAsync().ConfigureAwait(true);
            return;
        }

        if (IsOrganizationalUnitsSection || IsGenericIdsSection || IsFreelancersSection)
        {
            await LoadCurrentGovernanceSectionAsync().ConfigureAwait(true);
            return;
        }
        if (DemoIsolationGate.IsActive)
        {
            try
            {
                this.IsBusy = true;
                this.Organizations.Clear();
                foreach (OrganizationProfile profile in DemoOrganizationCatalog.GetProfiles())
                    this.Organizations.Add(profile.Clone());
                this.EnabledOrganizationCount = this.Organizations.Count(item => item.IsEnabled);
                this.DisabledOrganizationCount = this.Organizations.Count - this.EnabledOrganizationCount;
                this.SelectedOrganization ??= this.Organizations.FirstOrDefault();
                this.StatusText = $"Loaded {this.Organizations.Count:N0} simulated organization(s).";
                this.ConnectionStatus = "Connected (simulated)";
                this.LastTested = "Demo";
            }
            finally
            {
                this.IsBusy = false;
            }
            return;
        }
        // Only the live path checks IsBusy; a second call during a load returns at once and leaves
        // the list as it is.
        if (this.IsBusy)
        {
            return;
        }
        try
        {
            this.IsBusy = true;
            this.StatusText = "Loading organizations...";
            // The selection is captured before the list is cleared, preferring the context's
            // active organization over the page selection.
            Guid? previousSelection = this._organizationContext.Current.ActiveOrganization?.Id ?? this.SelectedOrganization?.Id;
            IReadOnlyList<OrganizationProfile> organizations = await this._organizationService.GetOrganizationsAsync(true).ConfigureAwait(true);
            IReadOnlyList<CloudOrganization>? cloudOrganizations = null;
            // With no cloud source, cloudOrganizations stays null, so every profile is kept and
            // its license status stays "Unknown".
            if (this._cloudOrganizations != null)
            {
                cloudOrganizations = await this._cloudOrganizations
                    .GetOrganizationsAsync().ConfigureAwait(true);
            }

            this.Organizations.Clear();
            foreach (OrganizationProfile organization in organizations)
            {
                // Domains match case-insensitively, so "Example.com" matches "example.com". A
                // profile whose domain has no cloud match is dropped.
                if (cloudOrganizations != null && !cloudOrganizations.Any(match =>
                        string.Equals(match.Domain, organization.Domain, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // "Unknown" stays when there is no licensing client, when the matched cloud entry
                // has a blank OrganizationId, or when the lookup throws.
                organization.LicenseStatusDisplay = "Unknown";
                if (cloudOrganizations != null && this._organizationLicensingClient != null)
                {
                    CloudOrganization? attachedCloudOrganization = cloudOrganizations.FirstOrDefault(match =>
                        string.Equals(match.Domain, organization.Domain, StringComparison.OrdinalIgnoreCase));

                    if (attachedCloudOrganization != null
                        && !string.IsNullOrWhiteSpace(attachedCloudOrganization.OrganizationId))
                    {
                        // Entitlements are fetched one kept profile at a time, and a failed lookup
                        // affects only that profile.
                        try
                        {
                            WorkspaceAdminTools.Services.Cloud.CloudOrganizationEntitlement entitlement =
                                await this._organizationLicensingClient.GetOrganizationEntitlementAsync(attachedCloudOrganization.OrganizationId)
                                    .ConfigureAwait(true);
                            organization.LicenseStatusDisplay = entitlement.IsUsable ? "Active" : "Expired";
                        }
                        catch
                        {
                            organization.LicenseStatusDisplay = "Unknown";
                        }
                    }
                }

                this.Organizations.Add(organization);
            }
            // The counts are reset and then tallied, so 5 profiles with 3 enabled give 3 and 2.
            this.EnabledOrganizationCount = 0;
            this.DisabledOrganizationCount = 0;
            foreach (OrganizationProfile organization in this.Organizations)
            {
                if (organization.IsEnabled)
                    this.EnabledOrganizationCount++;
                else
                    this.DisabledOrganizationCount++;
            }
            // If the previous Id is no longer in the list, the selection falls back to the first
            // item, or to null for an empty list.
            this.SelectedOrganization = null;
            if (previousSelection is Guid previous)
            {
                foreach (OrganizationProfile organization in this.Organizations)
                {
                    if (organization.Id == previous)
                    {
                        this.SelectedOrganization = organization;
                        break;
                    }
                }
            }

            this.SelectedOrganization ??= this.Organizations.Count > 0 ? this.Organizations[0] : null;
            // The selection is settled before the default-selection refresh and the context
            // notification, so both see the final state.
            await this.RefreshDefaultSelectionStateAsync().ConfigureAwait(true);
            this.StatusText = this.Organizations.Count == 0
                ? "No organizations are configured."
                : $"Loaded {this.Organizations.Count:N0} " + "organization(s).";
            await this._organizationContext.NotifyOrganizationsChangedAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // Any failure shows its message in the status text, and the finally block clears
            // IsBusy so a later call can load again.
            this.StatusText = $"Unable to load organizations: {exception.Message}";
        }
        finally
        {
            this.IsBusy = false;
        }
    }
}
