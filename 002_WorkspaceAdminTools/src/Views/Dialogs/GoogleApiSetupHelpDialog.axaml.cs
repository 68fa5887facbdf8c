/*
 * Shows setup guidance for a Google API service account, with scope lists from
 * GoogleWorkspaceScopeCatalog and buttons that open console and documentation pages. The
 * parameterless constructor fills catalog-wide defaults, and the organization constructor chains
 * to it, then replaces them with that organization's configured scopes and override summary. Every
 * link button goes through Open, which reports launch failures as an error notification.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Diagnostics;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Notifications;

namespace WorkspaceAdminTools.Views.Dialogs;

public partial class GoogleApiSetupHelpDialog : Window
{
    public GoogleApiSetupHelpDialog()
    {
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
        PrimaryScopesTextBox.Text = GoogleWorkspaceScopeCatalog.AllCommaSeparated;
        AllScopesTextBox.Text = GoogleWorkspaceScopeCatalog.AllCommaSeparated;
        // Without an organization there are no configured overrides to show, so the override box
        // gets a literal placeholder.
        OverrideScopesTextBox.Text = "None";
    }

    /// <summary>
    /// Chaining to the parameterless constructor runs InitializeComponent first, so the named
    /// controls exist before they are overwritten here.
    /// </summary>
    public GoogleApiSetupHelpDialog(Models.Organizations.OrganizationProfile organization) : this()
    {
        SummaryText.Text = $"Configure the default Google API service account for {organization.DisplayName}. Complete every step in order, then retest the organization.";
        OverrideSummaryText.Text = GoogleWorkspaceScopeCatalog.GetConfiguredOverrideSummary(organization.GoogleApi);
        PrimaryScopesTextBox.Text = GoogleWorkspaceScopeCatalog.GetPrimaryScopesCommaSeparated(organization.GoogleApi);
        AllScopesTextBox.Text = GoogleWorkspaceScopeCatalog.AllCommaSeparated;
        OverrideScopesTextBox.Text = GoogleWorkspaceScopeCatalog.GetConfiguredOverrideScopesText(organization.GoogleApi);
    }

    private static void Open(string url)
    {
        // UseShellExecute set to true lets the operating system choose the handler for the
        // address. Any exception is caught, so the dialog stays open and the user still gets the
        // address to open by hand.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch (Exception ex) { NotificationService.ShowError("Unable to open link", $"Open this address in a browser: {url}\n\nReason: {ex.Message}"); }
    }
    /// <summary>
    /// Each handler passes one fixed address to Open, so all of them share its failure handling.
    /// </summary>
    private void OpenCloudConsole_Click(object? s, RoutedEventArgs e) => Open("https://console.cloud.google.com/");
    private void OpenAdminSdk_Click(object? s, RoutedEventArgs e) => Open("https://console.cloud.google.com/apis/library/admin.googleapis.com");
    private void OpenGmailApi_Click(object? s, RoutedEventArgs e) => Open("https://console.cloud.google.com/apis/library/gmail.googleapis.com");
    private void OpenCalendarApi_Click(object? s, RoutedEventArgs e) => Open("https://console.cloud.google.com/apis/library/calendar-json.googleapis.com");
    private void OpenDriveApi_Click(object? s, RoutedEventArgs e) => Open("https://console.cloud.google.com/apis/library/drive.googleapis.com");
    private void OpenGroupsMigrationApi_Click(object? s, RoutedEventArgs e) => Open("https://console.cloud.google.com/apis/library/groupsmigration.googleapis.com");
    private void OpenGroupsSettingsApi_Click(object? s, RoutedEventArgs e) => Open("https://console.cloud.google.com/apis/library/groupssettings.googleapis.com");
    private void OpenServiceAccounts_Click(object? s, RoutedEventArgs e) => Open("https://console.cloud.google.com/iam-admin/serviceaccounts");
    private void OpenKeyDocs_Click(object? s, RoutedEventArgs e) => Open("https://cloud.google.com/iam/docs/keys-create-delete#creating");
    private void OpenAdminDelegation_Click(object? s, RoutedEventArgs e) => Open("https://admin.google.com/ac/owl/domainwidedelegation");
    /// <summary>
    /// Closes the dialog without a result value.
    /// </summary>
    private void Close_Click(object? s, RoutedEventArgs e) => Close();
}
