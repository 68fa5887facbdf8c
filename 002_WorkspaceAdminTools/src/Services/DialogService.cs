/*
 * Opens the application's dialogs and windows, each parented to the desktop main window found
 * through the current application lifetime. Prompts return null or false when there is no main
 * window, while informational dialogs fall back to a non-modal Show. The archive paths re-check
 * the in-memory organization context and view isolation state before showing job evidence. The
 * failure export captures the isolation generation before its save picker and checks it again
 * before every Gmail request and before moving the finished ZIP into place.
 */
using System.Net.Http;
using System.Text;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Views.Dialogs;

namespace WorkspaceAdminTools.Services;

/// <summary>
/// Centralized dialog orchestration. Dialog views remain responsible for presentation;
/// all credential, consent, and mutation policy remains in services and ViewModels.
/// </summary>
public static class DialogService
{
    /// <summary>
    /// Returns null when the app is not running under a classic desktop lifetime or has no main
    /// window yet; every method below branches on that null.
    /// </summary>
    private static Window? GetMainWindow()
        => (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    public static async Task<ArchiveGroupCreation?> CreateArchiveGroupAsync(ArchiveGroupCreationViewModel model)
    {
        var owner = GetMainWindow();
        // Without an owner no dialog opens, and the caller gets the same null it would get from a
        // dialog that returned null.
        if (owner is null) return null;

        var dialog = new ArchiveGroupCreationDialog(model);
        return await dialog.ShowDialog<ArchiveGroupCreation?>(owner);
    }

    public static async Task ShowArchiveUserGuideAsync(string groupEmail)
    {
        // The guide is built for a destination address here, whereas ShowArchiveAccessTestAsync
        // builds it for the job's group address.
        var dialog = new ArchiveUserGuideDialog(GmailArchiveUserGuide.ForDestination(groupEmail));
        var owner = GetMainWindow();
        // Informational dialogs still appear without a main window, but non-modally, so the
        // returned task then completes without waiting for the dialog to close.
        if (owner is not null) await dialog.ShowDialog(owner);
        else dialog.Show();
    }

    public static async Task ShowArchiveAccessTestAsync(OrganizationProfile organization, GmailArchiveJobState job)
    {
        // Returns silently when the job's organization id differs from the organization's Guid in
        // "D" form (hyphenated, no braces) or when the job has no group target.
        if (job.OrganizationId != organization.Id.ToString("D") || string.IsNullOrWhiteSpace(job.GroupTarget)) return;
        // A restored access grant and an app verification code are not enough by themselves.
        // Re-check the live in-memory context so a blocked active organization cannot reveal
        // an archive job or one-time assertion, including through a retained Details dialog.
        if (OrganizationContextService.Instance.Current.ActiveOrganization?.Id != organization.Id
            || OrganizationViewIsolation.HasPendingSelection
            || OrganizationViewIsolation.SelectedId != organization.Id) return;
        var dialog = new ArchiveUserGuideDialog(GmailArchiveUserGuide.ForGroup(job.GroupAddressForAccess));
        // The access test is switched on only when CanTest accepts the job; the directory id is
        // passed with the null-forgiving operator, so no null check happens here.
        if (GmailArchiveHistoryAccess.CanTest(job)) dialog.EnableAccessTest(organization, job.GroupDirectoryId!);
        var owner = GetMainWindow();
        if (owner is not null) await dialog.ShowDialog(owner);
        else dialog.Show();
    }

    public static async Task ShowArchivePermissionErrorAsync(
        GmailArchivePermissionHelp help,
        Models.Organizations.OrganizationProfile organization,
        Window? owner = null)
    {
        var dialog = new ArchivePermissionDialog(help, organization);
        // An owner passed by the caller wins; the main window is looked up only when none was
        // given.
        owner ??= GetMainWindow();
        if (owner is not null) await dialog.ShowDialog(owner);
        else dialog.Show();
    }

    public static async Task ShowArchiveDetailsAsync(GmailArchiveJobState job)
    {
        // A fresh row is updated from the job so its MailboxText and GroupText can be reused in
        // the summary.
        var row = new ArchiveGroupRunRow(job.JobId);
        row.Update(job, false);
        // The summary is built in order: source, an optional MAILBOX section, an optional GROUP
        // section, the retention sentence, then an optional conversion line.
        var status = $"{job.Source}{Environment.NewLine}{Environment.NewLine}";
        if (job.MailboxEnabled)
        {
            // Failed messages come from GmailArchiveJobMetrics, while pending ids are counted
            // separately as awaiting confirmation, not as failures.
            status += $"MAILBOX{Environment.NewLine}{job.Target}{Environment.NewLine}" +
                      row.MailboxText + $"{Environment.NewLine}" +
                      $"{GmailArchiveJobMetrics.MailboxFailed(job):N0} failed · {job.PendingMessageIds.Count:N0} awaiting confirmation{Environment.NewLine}{Environment.NewLine}";
        }
        // An empty GroupTarget means no group part, so the GROUP section is left out.
        if (job.GroupTarget.Length > 0)
        {
            status += $"GROUP{Environment.NewLine}{job.GroupAddressForAccess}{Environment.NewLine}" +
                      row.GroupText + $"{Environment.NewLine}{Environment.NewLine}";
        }
        status += (job.SourceUserDeleted
            ? "Source user deleted by approved conversion. Archived copies are retained."
            : "Copied messages are retained. The source account and original messages are unchanged.") + Environment.NewLine;
        if (job.ConvertAfterCompletion)
            status += $"Account conversion: {job.ConversionState} · {job.ConversionDetail}{Environment.NewLine}";
        // Holds the Errors tab text; it is filled inside the try so a partly built list can be
        // thrown away.
        var concise = new StringBuilder();
        try
        {
        // Snapshot mutable evidence before rendering. A live archive can transfer/remove a
        // pending id while the operator inspects the action list, invalidating an enumerator.
        var failures = job.Failures.ToArray()
            .Where(pair => !job.PendingMessageIds.Contains(pair.Key)).ToArray();
        // Group failures are snapshotted but not filtered against PendingMessageIds, which only
        // applies to mailbox failures.
        var groupFailures = job.Group.Failures.ToArray();
        // Recovered items and recovery warnings come first, then the failure counts and lists.
        foreach (var recovery in job.Group.RecoveredMessages.ToArray())
            concise.AppendLine("Recovered group item: " + recovery.Key + "\n" +
                "Generic archive details substituted because " + recovery.Value +
                ". Original content and attachments are preserved in original.eml." + "\n");
        foreach (var entry in job.UncertaintyWarnings.ToArray())
            concise.AppendLine("Mailbox recovery: " + entry.Key + "\n" + entry.Value + "\n");
        foreach (var entry in job.Group.UncertaintyWarnings.ToArray())
            concise.AppendLine("Group recovery: " + entry.Key + "\n" + entry.Value + "\n");
        // Counts the filtered array, so a message both failed and pending is listed only under
        // confirmation; for example 5 recorded failures with 2 pending print "Mailbox failures:
        // 3".
        concise.AppendLine($"Mailbox failures: {failures.Length:N0}");
        foreach (var failure in failures) concise.AppendLine(failure.Key + "\n" + failure.Value + "\n");
        concise.AppendLine($"Group failures: {groupFailures.Length:N0}");
        foreach (var failure in groupFailures) concise.AppendLine(failure.Key + "\n" + failure.Value + "\n");
        if (job.PendingMessageIds.Count > 0)
        {
            concise.AppendLine($"Awaiting mailbox confirmation: {job.PendingMessageIds.Count:N0} (not confirmed failures)");
            // The ids are copied before enumeration, so the count printed above can differ from
            // the listed ids if the set changes in between.
            foreach (var id in job.PendingMessageIds.ToArray()) concise.AppendLine(id);
        }
        }
        catch (InvalidOperationException)
        {
            // Any InvalidOperationException from the snapshots discards everything gathered so
            // far, so the tab never shows half a list, only a request to reopen.
            concise.Clear();
            concise.AppendLine("Message results are updating. Reopen Details in a moment for the latest error list.");
        }

        // Visibility is decided once when the window is built and does not update as the job
        // records more failures.
        var exportButton = new Button
        {
            Content = "Export failed emails (.zip)",
            Margin = new(12),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            IsVisible = GmailArchiveFailureExport.MessageIds(job).Length > 0
        };
        // The button stays disabled for the whole export so repeated clicks cannot start
        // overlapping exports; cancellation, including an organization change, ends silently, and
        // other errors appear in a message dialog.
        exportButton.Click += async (_, _) =>
        {
            exportButton.IsEnabled = false;
            try { await ExportArchiveFailuresAsync(job); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { await ShowAsync("Email export failed", ex.Message); }
            finally { exportButton.IsEnabled = true; }
        };
        var failurePageBody = new DockPanel();
        // The button is docked to the top, and the text added last fills the remaining space,
        // since a DockPanel fills its last child by default.
        DockPanel.SetDock(exportButton, Avalonia.Controls.Dock.Top);
        failurePageBody.Children.Add(exportButton);
        failurePageBody.Children.Add(ScrollableText(concise.ToString()));
        var tabs = new TabControl
        {
            ItemsSource = new TabItem[]
            {
                new(){Header="Summary", Content = ScrollableText(status)},
                new(){Header="Errors and confirmation", Content = failurePageBody},
                new(){Header="Technical details", Content = ScrollableText(GmailArchiveJobHistory.Details(job))}
            }
        };
        // CenterOwner only takes effect when the window is shown with an owner below.
        var window = new Window
        {
            Title = "Archive details",
            Width = 800,
            Height = 620,
            MinWidth = 540,
            MinHeight = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = tabs
        };
        var owner = GetMainWindow();
        if (owner is not null) await window.ShowDialog(owner);
        else window.Show();
    }

    public static async Task ExportArchiveFailuresAsync(GmailArchiveJobState job)
    {
        var owner = GetMainWindow();
        // The active organization is read once; later context changes are caught by the generation
        // checks, not by reading it again.
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        // Export remains active while OAuth/many Gmail reads can wait. A retained details
        // window must not serialize another organization's evidence after a context switch.
        if (owner is null || org is null || job.OrganizationId != org.Id.ToString("D")) return;
        // Throws rather than returning, so the Click handler above surfaces the message to the
        // operator.
        if (!OrganizationPermissionService.HasActivePermission(OrganizationPermission.GmailProtocolsView))
            throw new UnauthorizedAccessException("Email archive access is required.");
        // Recomputed here rather than trusted from the button's visibility, because the job may
        // have changed since the window opened.
        var ids = GmailArchiveFailureExport.MessageIds(job);
        if (ids.Length == 0) { await ShowAsync("Export failed emails", "This job has no recorded failed or uncertain messages."); return; }
        // Captured before the picker opens; a different generation at any later check cancels the
        // export.
        var exportGeneration = OrganizationViewIsolation.Generation;
        var files = await owner.StorageProvider.SaveFilePickerAsync(new()
        {
            Title = "Export failed and uncertain emails", SuggestedFileName = $"archive-{job.JobId}-failed-emails.zip",
            DefaultExtension = "zip",
            FileTypeChoices = [new FilePickerFileType("Email ZIP") { Patterns = ["*.zip"] }]
        });
        // A null result means the operator dismissed the save picker.
        if (files is null) return;
        var destination = files.TryGetLocalPath();
        // Storage items without a file system path are rejected, since the export writes through
        // FileStream.
        if (destination is null) throw new InvalidOperationException("Choose a local destination for the ZIP.");
        // The save dialog can remain modal while another context is selected. Re-check the
        // in-memory session only at the instant all provider snapshots are captured; never
        // reauthenticate merely because a normal browser session has an idle access grant.
        if (exportGeneration != OrganizationViewIsolation.Generation
            || !OrganizationPermissionService.HasActivePermission(OrganizationPermission.GmailProtocolsView))
            throw new OperationCanceledException("The session or organization changed.");
        // Write locally, then re-check the captured generation / per-call token / resulting
        // scopes before exposing any ZIP path. Deleting the complete partial never leaves
        // another organization's evidence at the destination chosen for this operator.
        var temporary = $"{destination}.{Guid.NewGuid():N}.partial";
        // The temporary name appends a 32-hex-digit GUID and ".partial" to the chosen path, e.g.
        // out.zip becomes out.zip.<guid>.partial in the same folder, so the final move stays in
        // that directory.
        try
        {
            GmailArchiveFailureExportResult result;
            // CreateNew fails instead of overwriting an existing file, FileShare.None keeps other
            // openers out, and the await using closes the stream before the generation re-check
            // and move.
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Access is restricted right after creation, before any message data is written.
                LocalStoragePermissions.RestrictFile(temporary);
                // The exporter gets a request delegate instead of a client, so every Gmail call
                // first repeats the generation and permission check and throws
                // OperationCanceledException from inside the delegate on any change.
                result = await new GmailArchiveFailureExport(async (o, user, method, path, scope, body, ct) =>
                {
                    if (exportGeneration != OrganizationViewIsolation.Generation
                        || !OrganizationPermissionService.HasActivePermission(OrganizationPermission.GmailProtocolsView))
                        throw new OperationCanceledException("Session or organization changed. Export stopped.");
                    // A new GoogleGmailApiClient is created for each request the exporter makes.
                    return await new GoogleGmailApiClient().SendAsync(o, user, method, path, scope, body, ct);
                })
                    .ExportAsync(org, job, output);
            }
            // This final check covers only the generation; the permission was last checked by the
            // request delegate.
            if (exportGeneration != OrganizationViewIsolation.Generation)
                throw new OperationCanceledException("The session or organization changed.");
            // Replaces any existing file at the chosen path; after a successful move the temporary
            // path is gone, so the finally block only deletes after failure or cancellation.
            File.Move(temporary, destination, overwrite: true);
            await ShowAsync("Email export complete",
                $"Exported {result.Exported:N0} of {result.Requested:N0} emails. {result.Unavailable:N0} could not be retrieved. " +
                "The ZIP contains .eml files and a README listing every result.\n\n" + destination);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// All text shown through this helper passes through SensitiveDataSanitizer.Redact, and the
    /// selectable block lets operators copy it.
    /// </summary>
    internal static Avalonia.Controls.Control ScrollableText(string text) => new ScrollViewer
    {
        Margin = new(16),
        Content = new SelectableTextBlock
        {
            Text = SensitiveDataSanitizer.Redact(text),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 14
        }
    };

    public static async Task ShowAsync(string title, string message)
    {
        // Also used by the export for completion and error reports, falling back to a non-modal
        // window without a main window.
        var dialog = new MessageDialog(title, message);
        var owner = GetMainWindow();
        if (owner is not null) await dialog.ShowDialog(owner);
        else dialog.Show();
    }

    public static async Task<ApplyChangesDialogResult?> ConfirmApplyChangesAsync(string destination, int createCount, int updateCount, int deleteCount)
    {
        var owner = GetMainWindow();
        // No main window yields null, the same value as a dialog that returns null.
        if (owner is null) return null;

        var dialog = new ApplyChangesDialog(destination, createCount, updateCount, deleteCount);
        return await dialog.ShowDialog<ApplyChangesDialogResult?>(owner);
    }

    /// <summary>Requires exactly three ordered choices: destructive, informative, safe default.</summary>
    public static async Task<string?> ShowChoiceAsync(string title, string message, string[] choices)
    {
        // List archiving has exactly three outcomes by design: destructive removal,
        // leave everything, and the safe default. Do not expose a fourth raw action.
        if (choices.Length != 3) throw new ArgumentException("ShowChoiceAsync requires exactly three choices.", nameof(choices));
        // The length check runs before the window lookup, so a wrong array throws even when no
        // main window exists.
        var owner = GetMainWindow();
        if (owner is null) return null;
        // The array order decides which dialog slot each choice fills: destructive, informative,
        // then safe default.
        var dialog = new ThreeChoiceDialog(title, message, choices[0], choices[1], choices[2]);
        return await dialog.ShowDialog<string?>(owner);
    }

    /// <summary>Requires the operator to name org, exact target, and effect before destructive work.</summary>
    public static async Task<bool> ConfirmHighImpactAsync(string title, string organization, string target, string effect, string confirmText, string? warning = null)
    {
        var owner = GetMainWindow();
        // Without a window this returns false, so callers treat it as no confirmation and never
        // proceed without a visible dialog.
        if (owner is null) return false;
        var dialog = new HighImpactConfirmationDialog(title, organization, target, effect, confirmText, warning);
        return await dialog.ShowDialog<bool>(owner);
    }

    public static async Task<bool> ConfirmAsync(string title, string message, string confirmText = "Continue")
    {
        var owner = GetMainWindow();
        // Like the high-impact variant, a missing main window counts as not confirmed.
        if (owner is null) return false;
        var dialog = new ConfirmationDialog(title, message, confirmText);
        return await dialog.ShowDialog<bool>(owner);
    }

    public static async Task<string?> PromptForNeverSyncReasonAsync(int selectedCount)
    {
        var owner = GetMainWindow();
        // Null here means no reason was collected, since no dialog could open.
        if (owner is null) return null;
        var dialog = new NeverSyncReasonDialog(selectedCount);
        return await dialog.ShowDialog<string?>(owner);
    }


    public static async Task<string?> PromptForRecoveryCodeAsync()
    {
        var owner = GetMainWindow();
        if (owner is null) return null;
        // Returns null without a main window, the same as a dialog that returns null.
        var d = new RecoveryCodeDialog();
        return await d.ShowDialog<string?>(owner);
    }

    public static async Task<string?> PromptForRestoreAccessRoleAsync(string email, string currentRole, string[] roles)
    {
        // The current role and the offered roles are passed straight to the dialog; null means
        // nothing was chosen or no window existed.
        var owner = GetMainWindow(); if (owner is null) return null;
        var d = new RestoreAccessDialog(email, currentRole, roles); return await d.ShowDialog<string?>(owner);
    }

    public static async Task<string?> PickCalendarServiceAccountJsonAsync()
    {
        var owner = GetMainWindow();
        if (owner is null) return null;
        // Only one JSON file can be picked, filtered by the *.json pattern.
        var files = await owner.StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "Select Delegated Calendar Service Account JSON",
            AllowMultiple = false,
            FileTypeFilter = [new("Google Service Account"){ Patterns = ["*.json"] }]
        });
        // Yields null when the picker returns no files or the chosen file has no local path.
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    public static async Task<bool> ShowCalendarCredentialSetupAsync(string organization, string projectId)
    {
        // Returns false with no main window, otherwise whatever the setup dialog returns when it
        // closes.
        var owner = GetMainWindow(); if (owner is null) return false;
        return await new CalendarCredentialSetupDialog(organization, projectId).ShowDialog<bool>(owner);
    }
}
