/*
 * Shows a dialog explaining that an organization's existing JSON credential cannot do delegated
 * Calendar ACL work, with buttons that open Google Cloud and Admin console pages in the default
 * browser. The Calendar API and service-account links carry the project id when one was given.
 * Choose closes the dialog with true and Cancel with false.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;

namespace WorkspaceAdminTools.Views.Dialogs;

public partial class CalendarCredentialSetupDialog : Window
{
    /// <summary>
    /// Empty when no project is known, so WithProject leaves URLs unchanged.
    /// </summary>
    private readonly string _projectId;

    public CalendarCredentialSetupDialog()
    {
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
        _projectId = string.Empty;
    }

    public CalendarCredentialSetupDialog(string organization, string projectId)
        : this()
    {
        _projectId = projectId;
        // A null, empty or whitespace-only project id selects the shorter wording.
        SummaryText.Text = string.IsNullOrWhiteSpace(projectId)
            ? organization + "'s existing JSON cannot perform delegated Calendar ACL operations."
            : organization + "'s existing JSON belongs to Cloud project “" + projectId + "”, but it is not a delegated service-account key.";
    }

    private string WithProject(string url)
    {
        return string.IsNullOrWhiteSpace(_projectId)
            ? url
            : url + "?project=" + Uri.EscapeDataString(_projectId);
    }

    private static void Open(string url)
    {
        // UseShellExecute lets the OS open the URL with its default handler, normally the browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true,
        });
    }

    private void OpenCalendarApi_Click(object sender, RoutedEventArgs e)
    {
        Open(WithProject("https://console.cloud.google.com/apis/library/calendar-json.googleapis.com"));
    }

    private void OpenServiceAccounts_Click(object sender, RoutedEventArgs e)
    {
        Open(WithProject("https://console.cloud.google.com/iam-admin/serviceaccounts"));
    }

    private void OpenKeyDocs_Click(object sender, RoutedEventArgs e)
    {
        Open("https://cloud.google.com/iam/docs/keys-create-delete#creating");
    }

    private void OpenAdminDelegation_Click(object sender, RoutedEventArgs e)
    {
        Open("https://admin.google.com/ac/owl/domainwidedelegation");
    }

    private void Choose_Click(object sender, RoutedEventArgs e)
    {
        // The value passed to Close is the result the caller's ShowDialog receives.
        Close(true);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
