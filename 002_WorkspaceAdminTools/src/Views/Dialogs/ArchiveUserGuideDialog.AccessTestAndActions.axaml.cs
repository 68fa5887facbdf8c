/*
 * Shows a Gmail archive user guide and, once EnableAccessTest supplies an organization and an
 * expected group id, lets an administrator start and finish a temporary access test through
 * GmailArchiveAccessTestService. Each async handler rechecks TestContextIsCurrent after every
 * await, so results are dropped if the dialog closed, the active organization changed or the
 * isolation generation moved on. _testBusy lets only one test call run at a time, disables the
 * buttons and cancels window closing while a call is pending. When the dialog opens, an existing
 * test record is looked up so the status shows earlier runs.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using System.Diagnostics;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Views.Dialogs;

public partial class ArchiveUserGuideDialog : Window
{
    private readonly GmailArchiveUserGuide _guide;
    private OrganizationProfile? _testOrganization;
    private string _expectedGroupId = "";
    private GmailArchiveAccessTest? _testRecord;
    private bool _testBusy;
    private bool _closed;
    /// <summary>
    /// Snapshot of OrganizationViewIsolation.Generation taken in EnableAccessTest.
    /// </summary>
    private long _organizationGeneration;


    /// <summary>
    /// Before EnableAccessTest runs, _testOrganization is null, so this is false and every test
    /// handler and the Opened lookup do nothing.
    /// </summary>
    private bool TestContextIsCurrent =>
        !_closed &&
        _testOrganization != null &&
        _organizationGeneration == OrganizationViewIsolation.Generation &&
        OrganizationContextService.Instance.Current.ActiveOrganization?.Id == _testOrganization.Id;

    public void CloseForSessionEnd()
    {
        // Clearing _testBusy first keeps the Closing handler from cancelling, so a session end
        // closes the dialog even mid-test; _closed makes pending awaits discard their results.
        _closed = true;
        _testBusy = false;
        Close();
    }

    public void EnableAccessTest(OrganizationProfile organization, string expectedGroupId)
    {
        // Later service calls use this clone, not the caller's instance.
        _testOrganization = organization.Clone();
        _expectedGroupId = expectedGroupId;
        _organizationGeneration = OrganizationViewIsolation.Generation;
        if (DataContext is ArchiveUserGuideDialogData context)
            DataContext = context with { CanTestAccess = true };
        RefreshTestStatus();
    }

    private void RefreshTestStatus()
    {
        TestAccessStatus.Text = _testRecord?.Detail ?? "No test is active. Existing memberships and owner roles are preserved.";
        TestAccessButton.IsEnabled = !_testBusy;
        // Stays disabled until a test record exists and while it is already completed, so
        // completion cannot be requested twice.
        TestCompletedButton.IsEnabled = !_testBusy && _testRecord != null && _testRecord.Status != "Completed";
        TestCompletedButton.Content = _testRecord?.Status == "Completed" ? "Test completed ✓" : "Test completed";
        CloseButton.IsEnabled = !_testBusy;
    }

    private async void TestAccess_Click(object? sender, RoutedEventArgs e)
    {
        // Guards against double clicks and a stale organization context.
        if (!TestContextIsCurrent || _testBusy) return;
        _testBusy = true;
        RefreshTestStatus();
        TestAccessStatus.Text = "Checking administrator access and existing membership…";
        try
        {
            _testRecord = await GmailArchiveAccessTestService.Instance.BeginAsync(
                _testOrganization!, _guide.GroupEmail, expectedGroupId: _expectedGroupId);
            // On a stale context this returns early; the finally block still clears _testBusy but
            // skips refreshing controls.
            if (!TestContextIsCurrent) return;
            // The group opens in the browser only when the service reports Active or
            // ExistingMembership.
            if (_testRecord.Status is "Active" or "ExistingMembership")
                OpenGroup_Click(sender, e);
        }
        catch (Exception error)
        {
            if (TestContextIsCurrent)
                await ShowTestErrorAsync(error);
        }
        finally
        {
            _testBusy = false;
            if (TestContextIsCurrent) RefreshTestStatus();
        }
    }

    private async void TestCompleted_Click(object? sender, RoutedEventArgs e)
    {
        if (!TestContextIsCurrent || _testBusy || _testRecord == null) return;
        _testBusy = true;
        RefreshTestStatus();
        TestAccessStatus.Text = "Removing only confirmed temporary test access…";
        try
        {
            // If CompleteAsync throws, the previous record is kept, so the Test completed button
            // is enabled again for a retry.
            _testRecord = await GmailArchiveAccessTestService.Instance.CompleteAsync(_testOrganization!, _testRecord.Id);
        }
        catch (Exception error)
        {
            if (TestContextIsCurrent)
                await ShowTestErrorAsync(error);
        }
        finally
        {
            _testBusy = false;
            if (TestContextIsCurrent) RefreshTestStatus();
        }
    }

    private async Task ShowTestErrorAsync(Exception error)
    {
        // When From returns null, the raw exception message is shown and no permission dialog
        // opens.
        var help = GmailArchivePermissionHelp.From(error);
        ActionStatus.Text = help?.Summary ?? error.Message;
        if (help != null)
            await DialogService.ShowArchivePermissionErrorAsync(help, _testOrganization, this);
    }

    public ArchiveUserGuideDialog() : this(GmailArchiveUserGuide.General())
    {
    }

    public ArchiveUserGuideDialog(GmailArchiveUserGuide guide)
    {
        _guide = guide;
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
        Closing += (_, args) =>
        {
            // Closing is refused while a test call is pending, so its result and cleanup are not
            // abandoned.
            if (_testBusy) args.Cancel = true;
        };
        Closed += (_, _) => _closed = true;
        Opened += async (_, _) =>
        {
            // If EnableAccessTest was not called before the window opened, no lookup happens.
            if (!TestContextIsCurrent) return;
            try
            {
                _testRecord = await GmailArchiveAccessTestService.Instance.FindAsync(
                    _testOrganization!, _guide.GroupEmail);
                if (TestContextIsCurrent)
                    RefreshTestStatus();
            }
            catch (Exception error)
            {
                if (TestContextIsCurrent)
                    await ShowTestErrorAsync(error);
            }
        };
        // An empty GroupEmail marks the general guide, which changes both the header text and the
        // open-button label.
        DataContext = new ArchiveUserGuideDialogData(
            guide.GroupEmail.Length > 0
                ? "Archive group: " + guide.GroupEmail
                : "General guide — you can read and share these steps before choosing a destination.",
            guide.GroupEmail.Length > 0 ? "Open archive group" : "Open Google Groups",
            guide.UserInstructions,
            guide.AdministratorNotes,
            CanTestAccess: false);
    }

    private void OpenGroup_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var uri = new Uri(_guide.ArchiveUrl);
            // Only https links on groups.google.com are launched; a malformed URL makes the Uri
            // constructor throw, and either failure is reported through the catch below.
            if (uri.Scheme != "https" || uri.Host != "groups.google.com")
                throw new InvalidOperationException("The group link could not be verified.");
            // UseShellExecute hands the URL to the system's default browser.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            ActionStatus.Text = "Could not open the browser. Open groups.google.com manually. " + error.Message;
        }
    }

    private async void Copy_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard == null)
            {
                ActionStatus.Text = "Clipboard is unavailable. Select the user instructions and copy them manually.";
                return;
            }
            // Only the user instructions go to the clipboard; the administrator notes are left
            // out.
            await clipboard.SetTextAsync(_guide.UserInstructions);
            ActionStatus.Text = "User instructions copied. Admin notes were not included. No message was sent or access granted.";
        }
        catch (Exception)
        {
            ActionStatus.Text = "Could not copy automatically. Select the user instructions and copy them manually.";
        }
    }

    /// <summary>
    /// The Closing handler still cancels this while a test call is busy.
    /// </summary>
    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
