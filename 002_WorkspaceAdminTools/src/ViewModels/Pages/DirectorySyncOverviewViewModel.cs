/*
 * Gathers the dashboard figures for a directory sync between a default source organization and a
 * default destination organization. Names, connectors and domains come from the shared
 * organization context. They arrive either through its ContextChanged event or when
 * RefreshOrganizationContextAsync pulls them. User and contact counts, connection status, the
 * never-sync total and the latest run come from RefreshAsync. It queries both connectors, the
 * never-sync list and the sync history in turn. After the connectors exist, each data source has
 * its own try/catch, so a failure in one leaves the other figures filled.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Organizations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.NeverSync;
using WorkspaceAdminTools.Services.History;

namespace WorkspaceAdminTools.ViewModels.Pages
{
    public sealed partial class DirectorySyncOverviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Builds a connector for each organization when RefreshAsync reaches the connector stage.
        /// </summary>
        private readonly DirectorySyncConnectorManager _connectorManager = new();
        /// <summary>
        /// Taken from the static Instance, so the context and its ContextChanged event are shared
        /// with any other code that uses that instance.
        /// </summary>
        private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;

        /// <summary>
        /// The toolkit generates a public property with change notification for each field; the
        /// initial texts are placeholders shown until a context or refresh fills them.
        /// </summary>
        [ObservableProperty] private int enabledOrganizationCount;
        [ObservableProperty] private string defaultSourceName = "Not selected";
        [ObservableProperty] private string defaultDestinationName = "Not selected";
        [ObservableProperty] private string defaultSyncDisplayName = "Select default organizations";
        [ObservableProperty] private string defaultSourceConnector = "Not available";
        [ObservableProperty] private string defaultDestinationConnector = "Not available";
        [ObservableProperty] private string defaultSourceDomain = "Not available";
        [ObservableProperty] private string defaultDestinationDomain = "Not available";
        /// <summary>
        /// These counts are reset to zero when defaults are missing or when the matching connector
        /// call throws.
        /// </summary>
        [ObservableProperty] private int defaultSourceUsers;
        [ObservableProperty] private int defaultDestinationUsers;
        [ObservableProperty] private int defaultSourceSharedContacts;
        [ObservableProperty] private int defaultDestinationSharedContacts;
        [ObservableProperty] private int neverSyncCount;
        /// <summary>
        /// These starting values match what the no-history branch of RefreshAsync writes.
        /// </summary>
        [ObservableProperty] private string lastSyncTime = "Never";
        [ObservableProperty] private string lastSyncDirection = "—";
        [ObservableProperty] private string lastSyncResult = "No synchronization history";
        [ObservableProperty] private int lastCreated;
        [ObservableProperty] private int lastUpdated;
        [ObservableProperty] private int lastFailed;
        /// <summary>
        /// Guards RefreshAsync against overlapping runs.
        /// </summary>
        [ObservableProperty] private bool isBusy;
        [ObservableProperty] private string statusText = "Loading overview...";
        /// <summary>
        /// These statuses stay unchanged when RefreshAsync returns before the connector stage, so
        /// they can still show the result of an earlier refresh.
        /// </summary>
        [ObservableProperty] private string defaultSourceStatus = "Not checked";
        [ObservableProperty] private string defaultDestinationStatus = "Not checked";

        private readonly ConfigurationService _configurationService = new();
        private readonly NeverSyncService _neverSyncService = new();
        private readonly SyncHistoryService _historyService = new();

        public DirectorySyncOverviewViewModel()
        {
            // Lets a context change made elsewhere update the name, connector and domain fields
            // without running a full refresh.
            _organizationContext.ContextChanged += (_, eventArgs) => ApplyOrganizationContext(eventArgs.Snapshot);
        }

        /// <summary>
        /// The attribute generates a bindable command that calls this method.
        /// </summary>
        [RelayCommand]
        public async Task RefreshAsync()
        {
            // A second call while a refresh is running returns at once and is not queued.
            if (IsBusy)
            {
                return;
            }

            try
            {
                IsBusy = true;
                StatusText = "Refreshing directory overview...";

                // Only the default pair is read from this snapshot; the name fields are updated
                // solely through ApplyOrganizationContext.
                var context = await _organizationContext.RefreshAsync();
                var sourceOrganization = context.DefaultSourceOrganization;
                var destinationOrganization = context.DefaultDestinationOrganization;

                // Returning here still runs the finally block. Statuses and last-run fields keep
                // their previous values.
                if (sourceOrganization is null || destinationOrganization is null)
                {
                    StatusText = "Default organizations have not been configured.";

                    DefaultSourceUsers = 0;
                    DefaultSourceSharedContacts = 0;
                    DefaultDestinationUsers = 0;
                    DefaultDestinationSharedContacts = 0;
                    return;
                }

                // A null result means the pair passed the policy check; any other value is the
                // message shown to the user.
                string? policyWarning = Services.Authorization.DirectorySyncPairPolicy.Validate(
                    _organizationContext.Current.ActiveOrganization,
                    sourceOrganization,
                    destinationOrganization);

                if (policyWarning is not null)
                {
                    StatusText = policyWarning;
                    return;
                }

                var sourceConnector = await _connectorManager.CreateConnectorAsync(sourceOrganization);
                var destinationConnector = await _connectorManager.CreateConnectorAsync(destinationOrganization);

                // If either connector is null, neither side is queried.
                if (sourceConnector is null || destinationConnector is null)
                {
                    StatusText = "Unable to create one or more connectors.";
                    return;
                }
                // Source and destination are in separate try blocks, so the destination is still
                // queried after the source throws. Users are read before contacts, so a contacts
                // failure also zeroes the user count.
                try
                {

                    var users = await sourceConnector.GetUsersAsync();
                    var contacts = await sourceConnector.GetSharedContactsAsync();

                    DefaultSourceUsers = users.Count;
                    DefaultSourceSharedContacts = contacts.Count;
                    DefaultSourceStatus = "Connected";
                }
                catch (Exception ex)
                {
                    DefaultSourceUsers = 0;
                    DefaultSourceSharedContacts = 0;
                    DefaultSourceStatus = "Error: " + ex.Message;
                }

                try
                {

                    var users = await destinationConnector.GetUsersAsync();
                    var contacts = await destinationConnector.GetSharedContactsAsync();

                    DefaultDestinationUsers = users.Count;
                    DefaultDestinationSharedContacts = contacts.Count;
                    DefaultDestinationStatus = "Connected";
                }
                catch (Exception ex)
                {
                    DefaultDestinationUsers = 0;
                    DefaultDestinationSharedContacts = 0;
                    DefaultDestinationStatus = "Error: " + ex.Message;
                }




                try
                {
                    // A load failure is shown as zero, which looks the same as an empty list.
                    var neverSyncEmails = await _neverSyncService.LoadEmailSetAsync();
                    NeverSyncCount = neverSyncEmails.Count;
                }
                catch
                {
                    NeverSyncCount = 0;
                }



                try
                {
                    var runs = await _historyService.LoadRunsAsync();

                    // Picks the run with the latest StartedAt; for runs started at 9:00 and 10:30,
                    // the 10:30 run wins. An empty list gives null.
                    var latestRun = runs
                        .OrderByDescending(run => run.StartedAt)
                        .FirstOrDefault();

                    if (latestRun is null)
                    {
                        LastSyncTime = "Never";
                        LastSyncDirection = "—";
                        LastSyncResult = "No synchronization history";
                        LastCreated = 0;
                        LastUpdated = 0;
                        LastFailed = 0;
                    }
                    else
                    {
                        LastSyncTime = latestRun.StartedDisplay;
                        LastSyncDirection = latestRun.Direction;
                        LastSyncResult = latestRun.Result;
                        LastCreated = latestRun.Created;
                        LastUpdated = latestRun.Updated;
                        LastFailed = latestRun.Failed;
                    }
                }
                catch
                {
                    // "Unavailable" separates a failed history load from having no history at all.
                    LastSyncTime = "Unavailable";
                    LastSyncDirection = "—";
                    LastSyncResult = "Unable to load synchronization history";
                    LastCreated = 0;
                    LastUpdated = 0;
                    LastFailed = 0;
                }


                // For example, this shows "Overview updated at 2:05 PM." It is reached only when
                // no earlier stage returned.
                StatusText = $"Overview updated at {DateTime.Now:h:mm tt}.";
            }
            finally
            {
                // Clears the guard after every early return and after exceptions from the context
                // refresh, the policy check or connector creation, which still reach the caller.
                IsBusy = false;
            }
        }



        /// <summary>
        /// Gives callers a way to pull the current context without waiting for ContextChanged.
        /// </summary>
        public async Task RefreshOrganizationContextAsync()
        {
            ApplyOrganizationContext(await _organizationContext.RefreshAsync());
        }

        private void ApplyOrganizationContext(OrganizationContextSnapshot context)
        {
            // The defaults are looked up by Id in DirectorySyncOrganizations, so a default missing
            // from that list shows the placeholders.
            var sourceOrganization = context.DirectorySyncOrganizations
                .FirstOrDefault(item => item.Id == context.DefaultSourceOrganization?.Id);

            var destinationOrganization = context.DirectorySyncOrganizations
                .FirstOrDefault(item => item.Id == context.DefaultDestinationOrganization?.Id);

            EnabledOrganizationCount = context.DirectorySyncOrganizations.Count;
            DefaultSourceName = sourceOrganization?.DisplayName ?? "Not selected";
            DefaultDestinationName = destinationOrganization?.DisplayName ?? "Not selected";
            // The pair name needs both organizations; if only one matched, the prompt text is
            // shown.
            DefaultSyncDisplayName = sourceOrganization is not null && destinationOrganization is not null
                ? $"{sourceOrganization.DisplayName} ↔ {destinationOrganization.DisplayName}"
                : "Select default organizations";
            DefaultSourceConnector = sourceOrganization?.ConnectorDisplayName ?? "Not available";
            DefaultDestinationConnector = destinationOrganization?.ConnectorDisplayName ?? "Not available";
            // A blank or whitespace domain counts as missing.
            DefaultSourceDomain = string.IsNullOrWhiteSpace(sourceOrganization?.Domain) ? "Not available" : sourceOrganization.Domain;
            DefaultDestinationDomain = string.IsNullOrWhiteSpace(destinationOrganization?.Domain) ? "Not available" : destinationOrganization.Domain;
        }
    }
}
