/*
 * Shows a message window whose visual kind is picked from words in its title, with an optional
 * copy-to-clipboard button, and can also host a temporary archive access test for one group.
 * EnableAccessTest must run before the window opens, because the Opened handler uses the stored
 * organization to load any existing test record. The test and completion buttons call the shared
 * test service, and each async path checks _testDialogClosed after awaiting so late results leave
 * a closed window alone. _testBusy is shared by the buttons and the Closing handler, which cancels
 * closing while a service call runs.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Logging;

namespace WorkspaceAdminTools.Views.Dialogs;

/// <summary>Informational dialog with selectable text and clipboard copy.</summary>
public partial class MessageDialog : Window
{
    /// <summary>
    /// Holds the clone taken in EnableAccessTest; while it is null, the Opened handler and
    /// StartAccessTestAsync do nothing.
    /// </summary>
    private OrganizationProfile? _testOrganization;
    private GmailArchiveAccessTest? _testRecord;
    private bool _testBusy;
    /// <summary>
    /// Set by CloseForSessionEnd and by the Closed event, and checked after every await in the test
    /// paths.
    /// </summary>
    private bool _testDialogClosed;

    /// <summary>Called when the owning window is closing and may discard this modal.</summary>
    public void CloseForSessionEnd()
    {
        _testDialogClosed = true;
        // Clearing _testBusy before Close is required, since the Closing handler cancels any close
        // while it is true.
        _testBusy = false;
        Close();
    }
    private string _testGroup = "";
    private string _expectedGroupId = "";

    /// <summary>Initializes the dialog and its selectable-text and clipboard commands.</summary>
    public MessageDialog()
    {
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
        Opened += async (_, _) =>
        {
            if (_testOrganization is not null)
            {
                try
                {
                    // Loads a test already recorded for this group, so the status text and
                    // completed button reflect it on opening.
                    _testRecord = await GmailArchiveAccessTestService.Instance.FindAsync(_testOrganization, _testGroup);
                    if (_testDialogClosed) return;
                    RefreshTestStatus();
                }
                catch (Exception ex)
                {
                    if (!_testDialogClosed)
                        await ShowTestErrorAsync(ex);
                }
            }
        };
        // Applies to every close path, including the Close button and CloseForSessionEnd if the
        // flag were still set.
        Closing += (_, e) => { if (_testBusy) e.Cancel = true; };
        Closed += (_, _) => _testDialogClosed = true;
    }

    /// <summary>Initializes this instance with title, message and optional copy text.</summary>
    public MessageDialog(string title, string message, string? copyText = null) : this()
    {
        DataContext = new MessageDialogData { Title = title, Message = message, CopyText = copyText, Kind = ResolveKind(title) };
    }

    /// <summary>Enables verified temporary archive test access for one group.</summary>
    public void EnableAccessTest(OrganizationProfile organization, string group, string expectedGroupId = "")
    {
        _testOrganization = organization.Clone();
        _testGroup = group;
        _expectedGroupId = expectedGroupId;
        // Rebuilds the data with CanTestAccess set, copying the other four fields; if the dialog
        // was built without a MessageDialogData, the data is left unchanged.
        if (DataContext is MessageDialogData data)
            DataContext = new MessageDialogData
            {
                Title = data.Title,
                Message = data.Message,
                Kind = data.Kind,
                CopyText = data.CopyText,
                CanTestAccess = true
            };
    }

    private void RefreshTestStatus()
    {
        TestAccessStatus.Text = _testRecord?.Detail ?? "No test is active. Existing membership and owner roles are always preserved.";
        // The completed button is enabled only when no call is running, a record exists and its
        // status is not "Completed".
        TestCompletedButton.IsEnabled = !_testBusy && _testRecord is not null && _testRecord.Status != "Completed";
        TestCompletedButton.Content = _testRecord?.Status == "Completed" ? "Test completed ✓" : "Test completed";
        TestAccessButton.IsEnabled = !_testBusy;
    }

    private void SetTestBusy(bool value)
    {
        _testBusy = value;
        // The chained assignment disables both test buttons and Close during a call; when
        // clearing, RefreshTestStatus then recomputes the completed button from the record rather
        // than leaving it enabled.
        TestAccessButton.IsEnabled = TestCompletedButton.IsEnabled = !value;
        CloseButton.IsEnabled = !value;
        if (!value)
            RefreshTestStatus();
    }

    private async void TestAccess_Click(object? sender, RoutedEventArgs e)
        => await StartAccessTestAsync();

    private async Task StartAccessTestAsync()
    {
        if (_testOrganization is null || _testBusy || _testDialogClosed) return;
        SetTestBusy(true);
        TestAccessStatus.Text = "Verifying the signed-in administrator and existing membership…";
        try
        {
            _testRecord = await GmailArchiveAccessTestService.Instance.BeginAsync(
                _testOrganization, _testGroup, expectedGroupId: _expectedGroupId);
            if (_testDialogClosed) return;
            // Only the "Active" and "ExistingMembership" statuses open the group's archive address
            // with the system's default handler.
            if (_testRecord.Status is "Active" or "ExistingMembership")
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    { FileName = GmailArchiveUserGuide.ForGroup(_testGroup).ArchiveUrl, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Busy is cleared before showing the error so the buttons work again, and the return
            // keeps the refresh below from overwriting the error text.
            SetTestBusy(false);
            await ShowTestErrorAsync(ex);
            return;
        }
        SetTestBusy(false);
        RefreshTestStatus();
    }

    private async void TestCompleted_Click(object? sender, RoutedEventArgs e)
    {
        if (_testOrganization is null || _testRecord is null || _testBusy) return;
        SetTestBusy(true);
        TestAccessStatus.Text = "Removing only confirmed temporary test access…";
        try
        {
            // The returned record replaces the old one, so the refresh below shows its new status
            // and detail.
            _testRecord = await GmailArchiveAccessTestService.Instance.CompleteAsync(_testOrganization, _testRecord.Id);
        }
        catch (Exception ex)
        {
            SetTestBusy(false);
            await ShowTestErrorAsync(ex);
            return;
        }
        SetTestBusy(false);
        RefreshTestStatus();
    }

    private async Task ShowTestErrorAsync(Exception error)
    {
        if (_testDialogClosed) return;
        var help = GmailArchivePermissionHelp.From(error);
        // When no help is recognized for the error, the raw exception message is shown inline and
        // no help dialog opens.
        TestAccessStatus.Text = help?.Summary ?? error.Message;
        if (help is not null)
        {
            try
            {
                await Services.DialogService.ShowArchivePermissionErrorAsync(
                    help, _testOrganization!, this);
            }
            catch (Exception ex)
            {
                // The inline message above remains useful if the help dialog cannot be shown.
                ApplicationLog.Error("Archive test permission help could not be shown.", ex);
            }
        }
    }

    /// <summary>
    /// Checks run in order error, warning, success, and the first match wins; "Export not
    /// completed" contains "not " and becomes Warning before "complete" is tested.
    /// </summary>
    private static string ResolveKind(string title)
    {
        if (title.Contains("error", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("failed", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("unable", StringComparison.OrdinalIgnoreCase))
            return "Error";
        if (title.Contains("warning", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("not ", StringComparison.OrdinalIgnoreCase))
            return "Warning";
        if (title.Contains("complete", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("updated", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("success", StringComparison.OrdinalIgnoreCase))
            return "Success";
        return "Information";
    }

    private async void Copy_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing when the dialog was given no copy text.
        if (DataContext is not MessageDialogData data || data.CopyText is null) return;
        try
        {
            // A missing top level or clipboard is turned into an exception so the catch below
            // shows the fallback button text.
            var clipboard = GetTopLevel(this)?.Clipboard
                            ?? throw new InvalidOperationException("The clipboard is not available.");
            await clipboard.SetTextAsync(data.CopyText);
            if (sender is Button button) button.Content = "Copied";
        }
        catch
        {
            // Keep the message selectable even if the desktop blocks clipboard access.
            if (sender is Button button) button.Content = "Copy unavailable — select the text";
        }
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
        => Close();
}
