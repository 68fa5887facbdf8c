/*
 * Code-behind for a drive browsing page that links its view model to two DataGrids, suggestion
 * lists and a permissions dialog. Whenever the data context changes or the control enters the
 * visual tree, it hooks the view model's property changes, gives the view model a callback that
 * opens the permissions dialog, and reapplies column visibility. Item-grid column visibility comes
 * from view model flags, stored preferences or built-in defaults, and checkbox clicks. Selection,
 * double-taps, breadcrumbs and suggestion clicks are passed on to view model methods and commands.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Dialogs;
using System.ComponentModel;

namespace WorkspaceAdminTools.Views.Pages;

public partial class DriveExplorerView : UserControl
{
    /// <summary>
    /// The view model whose PropertyChanged is hooked now, kept so the same instance is not hooked
    /// twice and a replaced one is unhooked first.
    /// </summary>
    private DriveExplorerViewModel? _subscribedViewModel;

    public DriveExplorerView()
    {
        InitializeComponent();
        UserSuggestionList.ItemTemplate = CreateDriveUserSuggestionTemplate();
        SearchUserSuggestionList.ItemTemplate = CreateDriveUserSuggestionTemplate();
        // Column preferences run last, so for columns 4 and 5 their stored values or defaults
        // override the permission-based visibility set just before.
        DataContextChanged += (_, _) =>
        {
            ConfigureViewModel();
            ApplyItemColumnVisibility();
            ApplyDriveColumnPreferences();
        };
        // Repeats the data-context steps; the reference check in ConfigureViewModel keeps this
        // from adding a second subscription.
        AttachedToVisualTree += (_, _) =>
        {
            ConfigureViewModel();
            ApplyItemColumnVisibility();
            ApplyDriveColumnPreferences();
        };
    }

    private void ConfigureViewModel()
    {
        if (DataContext is not DriveExplorerViewModel viewModel)
            return;

        if (!ReferenceEquals(_subscribedViewModel, viewModel))
        {
            if (_subscribedViewModel is not null)
                _subscribedViewModel.PropertyChanged -= ViewModelPropertyChanged;

            _subscribedViewModel = viewModel;
            _subscribedViewModel.PropertyChanged += ViewModelPropertyChanged;
        }

        // Reassigned on every call so the callback always captures the current view model, which
        // invokes it to open the dialog.
        viewModel.ShowPermissionsDialogAsync = () => ShowPermissionsDialogAsync(viewModel);
    }

    private void ViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // IsGoogleApiOrganization also triggers a refresh, though ApplyItemColumnVisibility reads
        // only the other two flags.
        if (e.PropertyName is nameof(DriveExplorerViewModel.CanViewPermissions)
            or nameof(DriveExplorerViewModel.ShowLimitedAccessControls)
            or nameof(DriveExplorerViewModel.IsGoogleApiOrganization))
        {
            ApplyItemColumnVisibility();
        }
    }

    private async Task ShowPermissionsDialogAsync(DriveExplorerViewModel viewModel)
    {
        // Without an owning Window the task completes and no dialog is shown.
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return;

        var dialog = new DrivePermissionsDialog
        {
            DataContext = viewModel,
        };

        await dialog.ShowDialog(owner);
    }

    private void Breadcrumb_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not DriveExplorerViewModel viewModel)
            return;

        // Each breadcrumb button carries its breadcrumb in Tag; setting CurrentBreadcrumb is what
        // navigates.
        if (sender is Button { Tag: DriveBreadcrumb breadcrumb })
        {
            viewModel.CurrentBreadcrumb = breadcrumb;
        }
    }

    private void ClearDriveSelection_Click(object? sender, RoutedEventArgs e)
    {
        // Clearing the grid alone is not relied on; the view model is also told the selection is
        // empty.
        ItemsGrid.SelectedItem = null;
        if (DataContext is DriveExplorerViewModel viewModel)
            viewModel.SetSelectedItems(Array.Empty<WorkspaceDriveBrowserItem>());
    }

    private void ApplyDriveColumnPreferences()
    {
        // Fewer than ten columns means the grid is not fully built, so the index-based defaults
        // cannot be applied.
        if (ItemsGrid.Columns.Count < 10)
            return;

        // Only columns 0 and 3 (the ItemModified column) start visible when no preference is
        // stored.
        bool[] defaults = [true, false, false, true, false, false, false, false, false, false];
        for (var i = 0; i < ItemsGrid.Columns.Count && i < defaults.Length; i++)
        {
            var column = ItemsGrid.Columns[i];
            // Apply restores every stored preference for the whole grid, not just this column;
            // columns without one fall back to the default for their index.
            if (ColumnPreferenceService.HasPreference(ItemsGrid, column))
                ColumnPreferenceService.Apply(ItemsGrid);
            else
                column.IsVisible = defaults[i];
        }
    }

    private void ColumnVisibility_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox || checkBox.Tag is not string tag)
            return;

        var visible = checkBox.IsChecked == true;
        // Tags starting with Item target ItemsGrid and tags starting with Shared target
        // SharedDriveResultsGrid; an unknown tag changes nothing.
        switch (tag)
        {
            case "ItemType": ItemsGrid.Columns[1].IsVisible = visible; break;
            case "ItemOwner": ItemsGrid.Columns[2].IsVisible = visible; break;
            case "ItemModified": ItemsGrid.Columns[3].IsVisible = visible; break;
            case "ItemRestricted": ItemsGrid.Columns[4].IsVisible = visible; break;
            case "ItemLimitedAccess": ItemsGrid.Columns[5].IsVisible = visible; break;
            case "ItemTrashed": ItemsGrid.Columns[6].IsVisible = visible; break;
            case "ItemId": ItemsGrid.Columns[7].IsVisible = visible; break;
            case "ItemMime": ItemsGrid.Columns[8].IsVisible = visible; break;
            case "ItemLink": ItemsGrid.Columns[9].IsVisible = visible; break;
            case "SharedCreated": SharedDriveResultsGrid.Columns[1].IsVisible = visible; break;
            case "SharedHidden": SharedDriveResultsGrid.Columns[2].IsVisible = visible; break;
            case "SharedId": SharedDriveResultsGrid.Columns[3].IsVisible = visible; break;
        }

        // Only item-grid changes are saved; shared-drive column changes last only while this view
        // exists.
        if (!tag.StartsWith("Item", StringComparison.Ordinal) || ItemsGrid.Columns.Count < 10)
            return;

        // Must use the same tag-to-index mapping as the switch above, or a different column's
        // preference would be saved.
        var columnIndex = tag switch
        {
            "ItemType" => 1,
            "ItemOwner" => 2,
            "ItemModified" => 3,
            "ItemRestricted" => 4,
            "ItemLimitedAccess" => 5,
            "ItemTrashed" => 6,
            "ItemId" => 7,
            "ItemMime" => 8,
            "ItemLink" => 9,
            _ => -1,
        };
        if (columnIndex >= 0)
            ColumnPreferenceService.Set(ItemsGrid, ItemsGrid.Columns[columnIndex], visible);
    }

    private void ApplyItemColumnVisibility()
    {
        if (DataContext is not DriveExplorerViewModel viewModel || ItemsGrid.Columns.Count < 10)
            return;

        // Column 4 (ItemRestricted) follows CanViewPermissions and column 5 (ItemLimitedAccess)
        // follows ShowLimitedAccessControls.
        ItemsGrid.Columns[4].IsVisible = viewModel.CanViewPermissions;
        ItemsGrid.Columns[5].IsVisible = viewModel.ShowLimitedAccessControls;
    }

    private void ItemsGrid_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is DriveExplorerViewModel viewModel && sender is DataGrid grid)
            viewModel.SetSelectedItems(grid.SelectedItems.OfType<WorkspaceDriveBrowserItem>());
    }

    private async void ItemsGrid_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (this.DataContext is not DriveExplorerViewModel viewModel || viewModel.SelectedItem is null)
            return;

        // Acts on the view model's SelectedItem: folders open and other items go to edit.
        if (viewModel.SelectedItem.IsFolder)
            await viewModel.OpenSelectedCommand.ExecuteAsync(null);
        else
            await viewModel.EditSelectedCommand.ExecuteAsync(null);
    }

    private async void SharedDriveResultsGrid_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (this.DataContext is not DriveExplorerViewModel viewModel || viewModel.SelectedSharedDrive is null)
            return;

        await viewModel.OpenSharedDriveCommand.ExecuteAsync(null);
    }

    private void DriveUserSuggestion_Click(object? sender, RoutedEventArgs e)
    {
        // Suggestion buttons carry their DriveUserSuggestion in Tag; clicks without one or without
        // the view model are ignored.
        if (sender is Button { Tag: DriveUserSuggestion suggestion } &&
            DataContext is DriveExplorerViewModel viewModel)
        {
            viewModel.ApplyUserSuggestion(suggestion);
        }
    }
}
