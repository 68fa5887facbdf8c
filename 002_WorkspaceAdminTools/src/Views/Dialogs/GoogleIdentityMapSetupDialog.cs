/*
 * The dialog keeps two views of the same drive list: _options holds the drive records and the
 * combo box shows only their names, in the same order. Opening the window lists the drives and
 * preselects one. Connect then uses the selected index to pick the drive record, builds and saves
 * the spreadsheet configuration, and closes with true only after every step has finished. A
 * failure at any step leaves the dialog open with the error in the status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.Views.Dialogs;

/// <summary>
/// Chooses the Google Shared Drive that holds an organization's Identity Map: lists the drives the
/// storage subject can see, finds or creates the Identity Map spreadsheet in the chosen one and
/// saves it as the organization's Identity Map storage (which migrates the local map into it).
/// When a cloud organization and client are given, the cloud is told where the map is kept.
/// ShowDialog&lt;bool&gt; yields true once the storage is connected.
/// </summary>
public sealed class GoogleIdentityMapSetupDialog : Window
{
    private readonly OrganizationProfile _organization;
    private readonly string _subjectEmail;
    private readonly string? _cloudOrganizationId;
    private readonly WorkspaceAuditApiClient? _cloudClient;
    private readonly GoogleSharedDriveIdentityMapStore _store = new();
    private readonly ComboBox _drives = new() { HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "Loading Shared Drives…" };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Connect stays disabled until a drive list with at least one entry has loaded.
    /// </summary>
    private readonly Button _connect = new() { Content = "Connect Shared Drive", MinWidth = 150, IsDefault = true, IsEnabled = false };
    /// <summary>
    /// The combo box items are built from this list in the same order, so a selected index of the
    /// combo box is also an index into it. The list starts empty, so Connect does nothing before
    /// the drives have loaded.
    /// </summary>
    private IReadOnlyList<GoogleSharedDriveOption> _options = [];

    public GoogleIdentityMapSetupDialog(
        OrganizationProfile organization,
        string subjectEmail,
        string? cloudOrganizationId = null,
        WorkspaceAuditApiClient? cloudClient = null)
    {
        _organization = organization;
        _subjectEmail = subjectEmail;
        _cloudOrganizationId = cloudOrganizationId;
        _cloudClient = cloudClient;
        Title = "Identity Map storage";
        Width = 540;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _connect.Classes.Add("primary");
        var cancel = new Button { Content = "Cancel", MinWidth = 90 };
        // ConnectAsync catches its own failures and shows them in the status line, so nothing
        // escapes this handler.
        _connect.Click += async (_, _) => await ConnectAsync();
        // Cancel closes with false. Escape, handled by DialogCloseBehavior, closes with no result,
        // so ShowDialog<bool> then gives the default false.
        cancel.Click += (_, _) => Close(false);

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Identity Map storage", FontSize = 20, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = $"Choose the Google Shared Drive that keeps the Identity Map of {organization.DisplayName}. Workspace Admin Tools finds or creates its spreadsheet there, managed as {subjectEmail}, and moves the local Identity Map into it.", TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = "Shared Drive" },
                _drives,
                _status,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { cancel, _connect } }
            }
        };
        DialogCloseBehavior.Attach(this);
        // The drives load after the window has opened, so the dialog is already visible while the
        // request runs.
        Opened += async (_, _) => await LoadDrivesAsync();
    }

    private async Task LoadDrivesAsync()
    {
        try
        {
            // A blank subject is turned into an exception so that the catch below reports it in
            // the same way as a listing failure.
            if (string.IsNullOrWhiteSpace(_subjectEmail))
                throw new InvalidOperationException("No Google administrator is known for this organization. Set its administrator email first.");
            _options = await _store.ListSharedDrivesAsync(_organization, _subjectEmail);
            _drives.ItemsSource = _options.Select(item => item.Name).ToArray();
            // With no drives, Connect stays disabled and the user has to reopen the dialog.
            if (_options.Count == 0)
            {
                _status.Text = $"{_subjectEmail} sees no Shared Drive. Create one in Google Drive, then open this dialog again.";
                return;
            }
            // The drive already holding the map is chosen first when there is one.
            var current = await WatIdentityMapService.Current.GetGoogleSheetConfigurationAsync(_organization.Id);
            // FindIndex gives -1 when no drive matches the saved drive id, and Math.Max then picks
            // the first drive. For example, with drives A, B and C and the map kept in C, index 2
            // is selected.
            var index = _options.ToList().FindIndex(item => item.Id == current?.SharedDriveId);
            _drives.SelectedIndex = Math.Max(0, index);
            _status.Text = "";
            _connect.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // After a failure here Connect stays disabled, so the dialog can only be cancelled.
            _status.Text = "Shared Drives could not be listed: " + ex.Message;
        }
    }

    private async Task ConnectAsync()
    {
        // This guards against a click made with no selection or before the list is filled.
        if (_drives.SelectedIndex < 0 || _drives.SelectedIndex >= _options.Count) return;
        var drive = _options[_drives.SelectedIndex];
        // Connect is disabled while the work runs so that a second click cannot start it again. It
        // is enabled again only on failure.
        _connect.IsEnabled = false;
        _status.Text = $"Connecting {drive.Name}…";
        try
        {
            var configuration = await _store.FindOrCreateAsync(_organization, _subjectEmail, drive);
            // The local configuration is saved before the cloud is told. If the cloud call throws,
            // the saved configuration stays, and the dialog stays open showing the error.
            await WatIdentityMapService.Current.SaveGoogleSheetConfigurationAsync(_organization.Id, configuration);
            // The cloud pointer is updated only when both a client and a non-blank cloud
            // organization id were given.
            if (_cloudClient is not null && !string.IsNullOrWhiteSpace(_cloudOrganizationId))
                await _cloudClient.UpdateIdentityMapStoragePointerAsync(_cloudOrganizationId, configuration.SharedDriveId, configuration.SpreadsheetId, "WAT_IDENTITY_SHEET_V1");
            Close(true);
        }
        catch (Exception ex)
        {
            _status.Text = "The Identity Map storage was not connected: " + ex.Message;
            _connect.IsEnabled = true;
        }
    }
}
