/*
 * Code-behind that hands page events to a BulkGroupDeleteViewModel taken from DataContext, and
 * does nothing when DataContext is another type. On load it asks the view model for groups. It
 * reads a user-picked CSV of group email addresses as text and passes it to the view model for
 * import. It also opens a row's details from either a button or a double-tap.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using System.IO;
using System.Linq;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class BulkGroupDeleteView : UserControl
{
    public BulkGroupDeleteView()
    {
        InitializeComponent();
        // This runs on every Loaded event, so EnsureGroupsAsync is called each time the control is
        // attached.
        Loaded += async (_, _) =>
        {
            if (DataContext is BulkGroupDeleteViewModel viewModel) await viewModel.EnsureGroupsAsync();
        };
    }

    private async void ImportCsv_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not BulkGroupDeleteViewModel vm || TopLevel.GetTopLevel(this) is not { } top)
            return;
        try
        {
            var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import group email addresses",
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("CSV files") { Patterns = ["*.csv"] }]
            });
            if (files.Count == 0) return;
            await using var stream = await files[0].OpenReadAsync();
            // The size is checked twice, as bytes when the stream can seek and as characters after
            // reading, because a non-seekable stream gives no length; the limit is 5 * 1024 * 1024
            // = 5,242,880.
            if (stream.CanSeek && stream.Length > 5 * 1024 * 1024)
                throw new InvalidDataException("CSV must be smaller than 5 MB.");
            using var reader = new StreamReader(stream);
            var text = await reader.ReadToEndAsync();
            if (text.Length > 5 * 1024 * 1024) throw new InvalidDataException("CSV must be smaller than 5 MB.");
            await vm.ImportCsvAsync(text);
        }
        catch (Exception ex)
        {
            vm.Status = "CSV could not be imported: " + ex.Message;
        }
    }
    private async void Details_Click(object? sender, RoutedEventArgs e) { if (DataContext is BulkGroupDeleteViewModel vm && sender is Button { DataContext: GroupDeletionRow row }) await vm.ShowDetailsAsync(row); }
    private async void Groups_DoubleTapped(object? sender, TappedEventArgs e)
    {
        var source = e.Source as Visual;
        // Double-taps on or inside a CheckBox are ignored, so quickly toggling a row's checkbox
        // does not open its details.
        if (source?.GetSelfAndVisualAncestors().OfType<CheckBox>().Any() == true) return;
        if (DataContext is BulkGroupDeleteViewModel vm && vm.SelectedRow is not null) await vm.ShowDetailsAsync(vm.SelectedRow);
    }
}
