namespace WorkspaceAdminTools.ViewModels.Licensing;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;

/// <summary>
/// Provides metrics, recent activity, and navigation callbacks for the licensing overview surface.
/// </summary>
public sealed partial class LicensingOverviewViewModel : ViewModelBase
{
    private readonly GoogleIdentityService _identity;

    [ObservableProperty]
    private int _registeredOrganizationCount;

    [ObservableProperty]
    private int _activeLicenseCount;

    [ObservableProperty]
    private int _totalSeatCount;

    [ObservableProperty]
    private int _expiringSoonCount;

    [ObservableProperty]
    private int _openInquiryCount;

    [ObservableProperty]
    private int _licenseAdminCount;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasLoaded;

    [ObservableProperty]
    private string _statusText = "Loading licensing overview…";

    /// <summary>
    /// Optional callback used to navigate to the license-admin surface.
    /// </summary>
    public Func<Task>? OpenLicenseAdminsAction { get; set; }

    /// <summary>
    /// Optional callback used to navigate to the issued-licensing surface.
    /// </summary>
    public Func<Task>? OpenLicensesAction { get; set; }

    /// <summary>
    /// Optional callback used to navigate to the registration surface.
    /// </summary>
    public Func<Task>? OpenOrganizationsAction { get; set; }

    /// <summary>
    /// Optional callback used to navigate to the inquiries surface.
    /// </summary>
    public Func<Task>? OpenInquiriesAction { get; set; }

    /// <summary>
    /// Gets the recent activity shown on the overview.
    /// </summary>
    public ObservableCollection<LicensingOverviewActivityItem> RecentActivity { get; } = [];

    /// <summary>
    /// Gets a value indicating whether any urgent or open items exist.
    /// </summary>
    public bool HasAttentionItems => this.ExpiringSoonCount > 0 || this.OpenInquiryCount > 0;

    /// <summary>
    /// Gets a descriptive line about items that likely require admin attention.
    /// </summary>
    public string AttentionText
    {
        get
        {
            // For example, 2 expiring licenses and 0 open inquiries gives "2 license(s) expire
            // within 30 days and 0 inquiry(s) are open."
            if (this.HasAttentionItems)
            {
                return $"{this.ExpiringSoonCount:N0} license(s) expire within 30 days and {this.OpenInquiryCount:N0} inquiry(s) are open.";
            }

            return "No immediate licensing items need attention.";
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LicensingOverviewViewModel"/> class.
    /// </summary>
    /// <param name="identity">The Google identity service.</param>
    public LicensingOverviewViewModel(GoogleIdentityService identity)
    {
        this._identity = identity;
    }

    /// <summary>
    /// Refreshes the overview dashboard.
    /// </summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        // A refresh that starts while another is running returns at once, so overlapping loads
        // never interleave their updates.
        if (this.IsBusy)
        {
            return;
        }

        try
        {
            this.IsBusy = true;
            this.StatusText = "Refreshing licensing overview…";
            WorkspaceAuditApiClient client = new(this._identity);
            Task<IReadOnlyList<CloudRegisteredLicensingOrganization>> organizationsTask = client.GetRegisteredLicensingOrganizationsAsync();
            Task<IReadOnlyList<CloudIssuedLicense>> licensesTask = client.GetIssuedLicensesAsync();
            Task<IReadOnlyList<CloudLicenseInquiry>> inquiriesTask = client.GetLicenseInquiriesAsync();
            Task<IReadOnlyList<CloudLicenseAdmin>> adminsTask = client.GetLicenseAdminsAsync();
            // All four requests run concurrently; if any one fails, WhenAll faults and no count or
            // activity row is updated for this refresh.
            await Task.WhenAll(organizationsTask, licensesTask, inquiriesTask, adminsTask).ConfigureAwait(true);
            // The tasks have already completed, so these awaits only unwrap the results without
            // waiting again.
            IReadOnlyList<CloudRegisteredLicensingOrganization> organizations = await organizationsTask.ConfigureAwait(true);
            IReadOnlyList<CloudIssuedLicense> licenses = await licensesTask.ConfigureAwait(true);
            IReadOnlyList<CloudLicenseInquiry> inquiries = await inquiriesTask.ConfigureAwait(true);
            IReadOnlyList<CloudLicenseAdmin> admins = await adminsTask.ConfigureAwait(true);

            DateTime now = DateTime.UtcNow;
            DateTime soon = now.AddDays(30);
            this.RegisteredOrganizationCount = organizations.Count;
            // Status comparisons ignore case, so "active" and "ACTIVE" both count as active.
            this.ActiveLicenseCount = licenses.Count(item => string.Equals(item.EffectiveStatus, "Active", StringComparison.OrdinalIgnoreCase));
            // Seats are summed over active licenses only; a license with any other status
            // contributes no seats.
            this.TotalSeatCount = licenses.Where(item => string.Equals(item.EffectiveStatus, "Active", StringComparison.OrdinalIgnoreCase)).Sum(item => item.SeatCount);
            // Only active licenses with a known expiry count here, and only when the expiry falls
            // in the inclusive window from now to 30 days ahead, so one already expired is
            // excluded.
            this.ExpiringSoonCount = licenses.Count(item =>
                string.Equals(item.EffectiveStatus, "Active", StringComparison.OrdinalIgnoreCase)
                && item.ExpiresUtc is not null
                && item.ExpiresUtc >= now
                && item.ExpiresUtc <= soon);
            // Any inquiry whose status is not "Resolved", including an empty status, counts as
            // open.
            this.OpenInquiryCount = inquiries.Count(item => !string.Equals(item.Status, "Resolved", StringComparison.OrdinalIgnoreCase));
            this.LicenseAdminCount = admins.Count;

            // ToDictionary throws on a duplicate OrganizationId, which lands in the catch and
            // leaves the previous figures in place; an organization with a blank display name
            // falls back to its primary domain.
            Dictionary<string, string> organizationNames = organizations.ToDictionary(item => item.OrganizationId, item => string.IsNullOrWhiteSpace(item.DisplayName) ? item.PrimaryDomain : item.DisplayName, StringComparer.Ordinal);
            List<LicensingOverviewActivityItem> all =
            [
                .. licenses.Select(item => new LicensingOverviewActivityItem(
                    item.UpdatedUtc,
                    "License",
                    organizationNames.GetValueOrDefault(item.OrganizationId, item.OrganizationName),
                    $"{item.ProductName} / {item.PlanName} — {item.EffectiveStatus}")),
                .. inquiries.Select(item => new LicensingOverviewActivityItem(
                    item.UpdatedUtc == DateTime.MinValue ? item.CreatedUtc : item.UpdatedUtc,
                    "Inquiry",
                    string.IsNullOrWhiteSpace(item.OrganizationName) ? item.OrganizationDomain : item.OrganizationName,
                    item.InquiryType + " — " + item.Status))
            ];

            // The list is cleared and refilled in place rather than replaced, because bindings
            // hold on to this one collection instance.
            this.RecentActivity.Clear();
            // Licenses and inquiries are merged and only the 8 most recent entries are shown,
            // newest first.
            foreach (LicensingOverviewActivityItem item in all.OrderByDescending(item => item.OccurredUtc).Take(8))
            {
                this.RecentActivity.Add(item);
            }

            this.HasLoaded = true;
            // Numbers are computed in UTC, while this timestamp is shown in local time for the
            // user.
            this.StatusText = $"Updated {DateTime.Now:g}.";
        }
        catch (Exception ex)
        {
            // On failure HasLoaded and the earlier figures stay as they were; only the status line
            // reports the error.
            this.StatusText = "Unable to load licensing overview: " + ex.Message;
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    /// <summary>
    /// Opens the license-admin navigation target.
    /// </summary>
    [RelayCommand]
    private Task OpenLicenseAdmins()
    {
        // With no navigation callback set, the command finishes as a completed task and does
        // nothing.
        return this.OpenLicenseAdminsAction?.Invoke() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Opens the issued-license navigation target.
    /// </summary>
    [RelayCommand]
    private Task OpenLicenses()
    {
        return this.OpenLicensesAction?.Invoke() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Opens the registration navigation target.
    /// </summary>
    [RelayCommand]
    private Task OpenOrganizations()
    {
        return this.OpenOrganizationsAction?.Invoke() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Opens the inquiries navigation target.
    /// </summary>
    [RelayCommand]
    private Task OpenInquiries()
    {
        return this.OpenInquiriesAction?.Invoke() ?? Task.CompletedTask;
    }

    /// <summary>
    /// HasAttentionItems and AttentionText are computed from this count, so their change notices
    /// have to be raised here for bound views to refresh.
    /// </summary>
    partial void OnExpiringSoonCountChanged(int value)
    {
        this.OnPropertyChanged(nameof(this.HasAttentionItems));
        this.OnPropertyChanged(nameof(this.AttentionText));
    }

    /// <summary>
    /// Same reason as above, for the open inquiry count.
    /// </summary>
    partial void OnOpenInquiryCountChanged(int value)
    {
        this.OnPropertyChanged(nameof(this.HasAttentionItems));
        this.OnPropertyChanged(nameof(this.AttentionText));
    }
}

/// <summary>
/// Represents a single recent-activity item on the licensing overview.
/// </summary>
/// <param name="OccurredUtc">The event time in UTC.</param>
/// <param name="Kind">The event kind.</param>
/// <param name="Organization">The organization name.</param>
/// <param name="Summary">The summary text.</param>
public sealed record LicensingOverviewActivityItem(DateTime OccurredUtc, string Kind, string Organization, string Summary)
{
    /// <summary>
    /// Gets the local-time formatted event text.
    /// </summary>
    public string OccurredDisplay => this.OccurredUtc.ToLocalTime().ToString("g");
}
