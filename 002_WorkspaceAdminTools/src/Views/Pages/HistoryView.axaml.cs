/*
 * Code-behind for a history page that passes actions from two data grids, an audit export button
 * and an audit comment editor to a HistoryViewModel and to shared services. Each column button
 * opens the chooser for its own grid, and the connection-tests grid gets its saved column
 * preferences once the control has loaded. The export asks for a save location first and then
 * overwrites the chosen file with JSON. The handlers that need the view model do nothing when the
 * DataContext is not a HistoryViewModel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using System;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        InitializeComponent();
        Loaded += (_, _) => ColumnPreferenceService.Apply(ConnectionTestsGrid);
    }
    private void AdminColumns_Click(object? sender, RoutedEventArgs e) => Show(sender, AdministrativeGrid);
    private void ConnectionColumns_Click(object? sender, RoutedEventArgs e) => Show(sender, ConnectionTestsGrid);
    private async void ExportCloudAudit_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HistoryViewModel viewModel ||
            TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }
        var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Cloud Audit History",
            SuggestedFileName = $"workspace-admin-tools-audit-{DateTime.Now:yyyyMMdd-HHmmss}.json",
            DefaultExtension = "json",
            FileTypeChoices = [new FilePickerFileType("JSON") { Patterns = ["*.json"] }]
        });
        // A cancelled picker returns null, so the export content is never built.
        if (file is null)
        {
            return;
        }
        try
        {
            var content = await viewModel.ExportCloudAuditAsync();
            await using var stream = await file.OpenWriteAsync();
            // Truncating first means a shorter export leaves no trailing bytes from an older,
            // longer file.
            stream.SetLength(0);
            await stream.WriteAsync(content);
            NotificationService.ShowSuccess("Audit export saved", file.Name);
        }
        catch (Exception ex)
        {
            // Failures while building or writing become an error notification rather than escaping
            // this async void handler.
            NotificationService.ShowError("Audit export failed", ex.Message);
        }
    }

    private static void Show(object? sender, DataGrid grid)
    {
        if (sender is Control control) ColumnPreferenceService.ShowChooser(control, grid);
    }
    private void AuditMentionSuggestion_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListBox listBox || listBox.SelectedItem is not WorkspaceAdminTools.Services.Cloud.CloudAuditMentionCandidate candidate ||
            DataContext is not HistoryViewModel viewModel)
        {
            return;
        }
        viewModel.ApplyAuditMentionSuggestion(candidate);
        // Clearing the selection lets the same candidate be picked again; the resulting
        // SelectionChanged sees a null item and returns early.
        listBox.SelectedItem = null;
        AuditCommentEditor.Focus();
        // Puts the caret at the end of the editor text, or at 0 when the text is null.
        AuditCommentEditor.CaretIndex = AuditCommentEditor.Text?.Length ?? 0;
    }

    private async void PostAuditComment_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HistoryViewModel viewModel) await viewModel.PostAuditCommentAsync();
    }

    private async void EditAuditComment_Click(object? sender, RoutedEventArgs e)
    {
        // Forwards only when the clicked button's data item is a CloudAuditComment and the page
        // has a HistoryViewModel.
        if (sender is Button { DataContext: WorkspaceAdminTools.Services.Cloud.CloudAuditComment comment } &&
            DataContext is HistoryViewModel viewModel)
        {
            OnCommentEditRequested(sender, e);
        }
    }
}
