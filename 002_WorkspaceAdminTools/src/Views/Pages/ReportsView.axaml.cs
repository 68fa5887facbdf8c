/*
 * Code-behind for a reports page that applies saved column preferences to two grids and turns
 * report results into CSV for a file or the clipboard. The column chooser, export and copy all
 * pick the groups grid or the user results grid from the view model's IsGroupsReport flag. For
 * group reports only visible column headers are passed on, so the CSV follows the user's column
 * choice. Export and copy failures are shown in a dialog instead of escaping these async void
 * handlers.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.ViewModels.Pages;
using System.Text;

namespace WorkspaceAdminTools.Views.Pages;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
        // Runs on every Loaded event, so preferences are applied again each time the view is
        // attached.
        Loaded += (_, _) =>
        {
            Services.Configuration.ColumnPreferenceService.Apply(ResultsGrid);
            Services.Configuration.ColumnPreferenceService.Apply(GroupsGrid);
        };
    }

    private void Columns_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control target)
            Services.Configuration.ColumnPreferenceService.ShowChooser(target, DataContext is ReportsViewModel vm && vm.IsGroupsReport ? GroupsGrid : ResultsGrid);
    }

    /// <summary>
    /// Columns keep their grid order, and a null header becomes an empty string.
    /// </summary>
    private IEnumerable<string> VisibleGroupColumns() => GroupsGrid.Columns.Where(column => column.IsVisible).Select(column => column.Header?.ToString() ?? "");

    private async void Export_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ReportsViewModel vm || TopLevel.GetTopLevel(this) is not Window window || !vm.HasResults)
            return;

        try
        {
            // The CSV is built before the picker opens, so it holds the results as they were at
            // click time; user reports pass null for columns.
            var csv = vm.ExportCsv(vm.IsGroupsReport ? VisibleGroupColumns() : null);
            var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export Report CSV",
                SuggestedFileName = $"{vm.SelectedReport.Replace(' ', '-')}-{DateTime.Now:yyyyMMdd-HHmm}.csv",
                DefaultExtension = "csv",
                FileTypeChoices = new[] { new FilePickerFileType("CSV") { Patterns = new[] { "*.csv" } } }
            });

            // A cancelled picker gives null, and results are checked again because they may have
            // cleared while the picker was open.
            if (file is null || !vm.HasResults)
                return;

            await using var stream = await file.OpenWriteAsync();
            // Passing true writes a UTF-8 byte order mark at the start of the file.
            await using var writer = new StreamWriter(stream, new UTF8Encoding(true));
            await writer.WriteAsync(csv);
            NotificationService.ShowSuccess("Report exported", file.Name);
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Could not Export Report", ex.Message);
        }
    }

    private async void Copy_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ReportsViewModel vm || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard || !vm.HasResults)
            return;

        try
        {
            if (vm.IsGroupsReport)
            {
                // With nothing selected, every group row is copied instead.
                var selectedGroups = GroupsGrid.SelectedItems.Cast<Models.Admin.GroupReportRow>().ToArray();
                await clipboard.SetTextAsync(GroupReportService.ToCsv(selectedGroups.Length == 0 ? vm.GroupResults : selectedGroups, VisibleGroupColumns()));
                NotificationService.ShowSuccess("Report copied", "Group details copied.");
                return;
            }

            var selected = ResultsGrid.SelectedItems.Cast<Models.Admin.UserReportRow>().ToArray();
            await clipboard.SetTextAsync(vm.ReportService.ToCsv(selected.Length == 0 ? vm.Results : selected, vm.CurrentReportType));
            // Selecting 3 rows reports "Copied 3 selected row(s).", while with no selection the
            // full result count is used.
            NotificationService.ShowSuccess("Report copied", selected.Length > 0 ? $"Copied {selected.Length} selected row(s)." : $"Copied {vm.Results.Count} row(s).");
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Could not Copy Report", ex.Message);
        }
    }
}
