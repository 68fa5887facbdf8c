/*
 * Refreshes the organizations page. RefreshAsync reloads the organization list, either from the
 * demo catalog or from the organization service merged with cloud records and per-organization
 * license status. RefreshLicenseSectionAsync loads the entitlement and add-ons for the selected
 * organization. Both start with BeginOrganizationViewOperation and pass each await through
 * operation.Await. The outer catch swallows StaleOrganizationViewException, so a refresh that has
 * become stale ends without further state changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    [RelayCommand]
    public async Task RefreshAsync()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            // This check runs before any property is touched, so a stale refresh changes nothing.
            operation.ThrowIfStale();
            if (IsAccountActionCenterSection)
            {
                await operation.Await(RefreshAccountActionCenterAsync());
                return;
            }
            // The governance sections and the account action center have their own loaders, so
            // they skip the organization list reload.
            if (IsOrganizationalUnitsSection || IsGenericIdsSection || IsFreelancersSection)
            {
                await operation.Await(LoadCurrentGovernanceSectionAsync());
                return;
            }
            // The demo branch does not check IsBusy and makes no service calls. It reloads clones
            // of the catalog profiles, so edits in the grid do not alter the catalog.
            if (DemoIsolationGate.IsActive)
            {
                try
                {
                    this.IsBusy = true;
                    var selectedId = this.SelectedOrganization?.Id;
                    this.Organizations.Clear();
                    foreach (OrganizationProfile profile in DemoOrganizationCatalog.GetProfiles())
                        this.Organizations.Add(profile.Clone());
                    this.EnabledOrganizationCount = this.Organizations.Count(item => item.IsEnabled);
                    this.DisabledOrganizationCount = this.Organizations.Count - this.EnabledOrganizationCount;
                    // As in the live branch, the selection stays on the same organization, matched
                    // by Id, since the clones replace the instances the grid held.
                    this.SelectedOrganization = this.Organizations.FirstOrDefault(item => item.Id == selectedId)
                        ?? this.Organizations.FirstOrDefault();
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
            // A second live refresh that starts while one is running returns at once, without
            // reloading.
            if (IsBusy) return;
            try
            {
                IsBusy = true;
                StatusText = "Loading organizations...";
                // The context's active organization wins over the grid selection as the item to
                // reselect after the list is rebuilt.
                var selectedId = _organizationContext.Current.ActiveOrganization?.Id ?? SelectedOrganization?.Id;
                var organizations = await operation.Await(_organizationService.GetOrganizationsAsync(true));
                IReadOnlyList<CloudOrganization>? cloudOrganizations = null;
                // Cloud data is optional. Without it no profile finds a cloud match, so every
                // license status stays "Unknown".
                if (_cloudOrganizations is not null)
                    cloudOrganizations = await operation.Await(_cloudOrganizations.GetOrganizationsAsync());
                Organizations.Clear();
                foreach (var organization in VisibleOrganizationProfiles(organizations, cloudOrganizations))
                {
                    organization.LicenseStatusDisplay = "Unknown";
                    var cloud = cloudOrganizations?.FirstOrDefault(item => organization.MatchesCloudIdentity(item));
                    // The DisabledForAll fields are copied only when a licensing client exists and
                    // the cloud record has an OrganizationId. Otherwise the profile keeps its own
                    // values.
                    if (cloud is not null && _organizationLicensingClient is not null &&
                        !string.IsNullOrWhiteSpace(cloud.OrganizationId))
                    {
                        organization.DisabledForAll = cloud.DisabledForAll;
                        organization.DisabledForAllByEmail = cloud.DisabledForAllByEmail;
                        organization.DisabledForAllUtc = cloud.DisabledForAllUtc;
                        try
                        {
                            var entitlement = await operation.Await(_organizationLicensingClient.GetOrganizationEntitlementAsync(cloud.OrganizationId));
                            organization.LicenseStatusDisplay = entitlement.IsUsable ? "Active" : "Expired";
                        }
                        catch (Exception ex) when (ex is not StaleOrganizationViewException)
                        {
                            organization.LicenseStatusDisplay = "Unknown";
                        }
                    }
                    Organizations.Add(organization);
                }
                // Disabled-for-all outranks IsEnabled. For example, three organizations, one
                // enabled, one enabled but DisabledForAll, and one disabled, give Enabled 1 and
                // Disabled 2.
                EnabledOrganizationCount = 0;
                DisabledOrganizationCount = 0;
                foreach (var organization in Organizations)
                {
                    if (organization.IsEnabled && !organization.DisabledForAll) EnabledOrganizationCount++;
                    else DisabledOrganizationCount++;
                }
                // This falls back to the first item, or to null when the list is empty.
                SelectedOrganization = Organizations.FirstOrDefault(item => item.Id == selectedId)
                    ?? Organizations.FirstOrDefault();
                await operation.Await(RefreshDefaultSelectionStateAsync());
                StatusText = Organizations.Count == 0
                    ? "No organizations are configured."
                    : $"Loaded {Organizations.Count:N0} organization(s).";
                await operation.Await(_organizationContext.NotifyOrganizationsChangedAsync());
            }
            catch (Exception ex) when (ex is not StaleOrganizationViewException)
            {
                StatusText = "Unable to load organizations: " + ex.Message;
            }
            finally
            {
                // IsBusy is cleared only while this operation is still current, so a superseded
                // run does not clear the flag of the run that replaced it.
                if (operation.IsCurrent) IsBusy = false;
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    public async Task RefreshLicenseSectionAsync()
    {
        // Each call bumps the counter first, so any earlier license load still in flight sees a
        // mismatch and discards its result.
        var generation = ++_licenseLoadGeneration;
        var expectedOrganizationId = SelectedOrganization?.Id;
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
        // Each early exit clears the busy flag and the old entitlement, and explains in the status
        // why no details are shown.
        if (!CanAccessOwnerOrganizationSections || SelectedOrganization is null || _organizationLicensingClient is null)
        {
            IsLicenseSectionBusy = false;
            SelectedLicenseEntitlement = null;
            AvailableLicenseAddOns.Clear();
            LicenseSectionStatus = SelectedOrganization is null
                ? "Loading the selected organization. If this continues, use Refresh."
                : !CanAccessOwnerOrganizationSections ? "License details are available only to organization Owners."
                : "License services are unavailable. Sign in again and use Refresh.";
            return;
        }
        // One 30-second budget covers both the organization ID lookup and the entitlement call.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            IsLicenseSectionBusy = true;
            LicenseSectionStatus = "Loading license details...";
            var organizationId = await operation.Await(ResolveSelectedCloudOrganizationIdAsync(timeout.Token));
            var entitlement = await operation.Await(_organizationLicensingClient.GetOrganizationEntitlementAsync(organizationId, timeout.Token));
            // A result is dropped if a newer load started or the selection moved to another
            // organization while the calls were running.
            if (generation != _licenseLoadGeneration || SelectedOrganization?.Id != expectedOrganizationId) return;
            SelectedLicenseEntitlement = entitlement;
            AvailableLicenseAddOns.Clear();
            foreach (var addOn in entitlement.AvailableAddOns) AvailableLicenseAddOns.Add(addOn);
            LicenseSectionStatus = "License details are current.";
        }
        catch (Exception ex) when (ex is not StaleOrganizationViewException)
        {
            // Errors pass the same check, so a late failure cannot wipe details that a newer load
            // has already shown.
            if (generation != _licenseLoadGeneration || SelectedOrganization?.Id != expectedOrganizationId) return;
            SelectedLicenseEntitlement = null;
            AvailableLicenseAddOns.Clear();
            LicenseSectionStatus = "License details could not be loaded: " + ex.Message;
        }
        finally
        {
            // Only the latest load clears the busy flag, so an older load that finishes late does
            // not hide the progress of the newer one.
            if (generation == _licenseLoadGeneration) IsLicenseSectionBusy = false;
        }
        }
        catch (StaleOrganizationViewException) { }
    }
}
