/*
 * Part of MainWindow: static page factories plus one hand-built card layout. Each Create…Page
 * method returns a newly constructed view on every call, so nothing is cached or shared between
 * calls. CreateItemCard builds a bordered card in code. Its text blocks bind by name to Title,
 * Status, Description, Warning and HasWarning on whatever DataContext the card receives from its
 * caller or parent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using WorkspaceAdminTools.Views.Pages;

namespace WorkspaceAdminTools.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A new view is built on every call rather than reused, so a caller that wants a page to
        /// keep its state between visits must hold on to the returned control itself.
        /// </summary>
        private static Control CreateDirectorySyncUsersPage() => new DirectorySyncUsersView();

        private static Control CreateDirectorySyncHistoryPage() => new DirectorySyncHistoryView();

        private static Control CreateDirectorySyncSettingsPage() => new DirectorySyncSettingsView();

        private static Control CreateComparePage() => new CompareView();

        private static Control CreateOrganizationsPage() => new OrganizationsView();

        private static Control CreateUsersPage() => new UsersView();

        private static Control CreateIxmelixPage() => new IxmelixView();

        private static Control CreateContactsPage() => new ContactsView();

        private static Control CreateNeverSyncPage() => new NeverSyncView();

        private static Control CreateHistoryPage() => new HistoryView();

        private static Control CreateOrganizationMembersPage() => new OrganizationMembersView();

        private static Control CreateSensitiveUsersPage() => new SensitiveUsersView();

        private static Control CreateLicenseManagementPage() => new LicenseManagementView();

        private static Control CreateExpiredLicensePage() => new ExpiredLicenseView();

        private static Control CreateOverSeatLicensePage() => new OverSeatLicenseView();

        private static Control CreateSettingsPage() => new SettingsView();

        private static Control CreateToolLandingPage() => new ToolLandingView();

        private static Control CreateGmailHubPage() => new GmailHubView();

        private static Control CreateGmailVacationPage() => new GmailVacationView();

        private static Control CreateGmailForwardingPage() => new GmailForwardingView();

        private static Control CreateGmailSendAsPage() => new GmailSendAsView();

        private static Control CreateGmailSignaturePage() => new GmailSignatureView();

        private static Control CreateGmailFiltersPage() => new GmailFiltersView();

        private static Control CreateGmailProtocolsPage() => new GmailProtocolsView();

        private static Control CreateGmailPage() => new GmailView();

        private static Control CreateGroupsHubPage() => new GroupsHubView();

        private static Control CreateGroupDirectoryPage() => new GroupDirectoryView();

        private static Control CreateGroupMembershipPage() => new GroupMembershipView();

        private static Control CreateGroupSettingsPage() => new GroupSettingsView();

        private static Control CreateGroupBulkMembershipPage() => new GroupBulkMembershipView();

        private static Control CreateCalendarHubPage() => new CalendarHubView();

        private static Control CreateCalendarAdminPage() => new CalendarAdminView();

        private static Control CreateBulkToolsHubPage() => new BulkToolsHubView();

        private static Control CreateBulkOperationsPage() => new BulkOperationsView();

        private static Control CreateReportsPage() => new ReportsView();

        /// <summary>
        /// The bindings have no explicit source, so they resolve against the DataContext the card
        /// inherits or is given. This suits a per-item template where each card gets one bound
        /// object.
        /// </summary>
        private static Control CreateItemCard()
        {
            var titleText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            // The title has no column set, so it sits in column 0, the star column, and takes
            // whatever width the status leaves.
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));

            var statusText = new TextBlock
            {
                Foreground = Brush.Parse("#667085")
            };
            // Column 1 is Auto-sized, so the status is only as wide as its text and stays pinned
            // to the right edge of the header.
            Grid.SetColumn(statusText, 1);
            statusText.Bind(TextBlock.TextProperty, new Binding("Status"));

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            // Adding order does not affect layout here, because each child's column is set
            // explicitly.
            header.Children.Add(titleText);
            header.Children.Add(statusText);

            var descriptionText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush.Parse("#475467")
            };
            // Wrapping lets long descriptions grow the card downward instead of being clipped at
            // the card width.
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));

            var warningText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = Brush.Parse("#B42318")
            };
            warningText.Bind(TextBlock.TextProperty, new Binding("Warning"));
            // Visibility follows HasWarning, not whether Warning has text. The bound object must
            // keep the two consistent, or an empty warning line shows, or a set warning stays
            // hidden. When hidden, the block takes no space in the StackPanel.
            warningText.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));

            // Spacing puts 4 pixels between the header, description and warning rows.
            var content = new StackPanel
            {
                Spacing = 4
            };
            content.Children.Add(header);
            content.Children.Add(descriptionText);
            content.Children.Add(warningText);

            // Only the bottom margin is set, 8, so cards stacked in a vertical list are spaced
            // apart without extra space above the first one.
            return new Border
            {
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(10),
                BorderBrush = Brush.Parse("#D9E2EC"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Background = Brushes.White,
                Child = content
            };
        }
    }
}
