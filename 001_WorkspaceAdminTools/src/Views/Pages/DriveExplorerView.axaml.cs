/*
 * Code-behind for an Avalonia page that lists Drive items and shared drives through a
 * DriveExplorerViewModel. Whenever the data context changes or the control joins the visual tree,
 * it subscribes to the view model's property changes, gives it a callback that opens the
 * permissions dialog, and syncs two item-grid columns with view-model flags. Grid and button
 * events are forwarded to the view model or toggle grid columns by fixed index.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Dialogs;

namespace WorkspaceAdminTools.Views.Pages;

public partial class DriveExplorerView : UserControl
{
    /// <summary>
    /// Kept so the handler can be detached from this instance when the data context moves to
    /// another view model.
    /// </summary>
    private DriveExplorerViewModel? _subscribedViewModel;

    public DriveExplorerView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            ConfigureViewModel();
            ApplyItemColumnVisibility();
        };
        // Both events run the same setup; for an unchanged view model the reference check prevents
        // a second subscription.
        AttachedToVisualTree += (_, _) =>
        {
            ConfigureViewModel();
            ApplyItemColumnVisibility();
        };
    }

    private void ConfigureViewModel()
    {
        if (DataContext is not DriveExplorerViewModel viewModel)
            return;

        // Each instance gets exactly one subscription, and the previous view model is detached
        // first so it no longer drives this view.
        if (!ReferenceEquals(_subscribedViewModel, viewModel))
        {
            if (_subscribedViewModel is not null)
                _subscribedViewModel.PropertyChanged -= ViewModelPropertyChanged;

            _subscribedViewModel = viewModel;
            _subscribedViewModel.PropertyChanged += ViewModelPropertyChanged;
        }

        // Reassigned on every call so the callback always captures the current view model.
        viewModel.ShowPermissionsDialogAsync = () => ShowPermissionsDialogAsync(viewModel);
    }

    private void ViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three property changes trigger a resync of the column flags.
        if (e.PropertyName is nameof(DriveExplorerViewModel.CanViewPermissions)
            or nameof(DriveExplorerViewModel.ShowLimitedAccessControls)
            or nameof(DriveExplorerViewModel.IsGoogleApiOrganization))
        {
            ApplyItemColumnVisibility();
        }
    }

    private async Task ShowPermissionsDialogAsync(DriveExplorerViewModel viewModel)
    {
        // Without an owning Window, no dialog is shown and the task completes at once.
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return;

        // The dialog binds to the same view model as the page, so it works on the page's current
        // state.
        var dialog = new DrivePermissionsDialog
        {
            DataContext = viewModel
        };

        await dialog.ShowDialog(owner);
    }

    private void ColumnVisibility_Click(object? sender, RoutedEventArgs e)
    {
        // The CheckBox Tag names the column, and unknown tags match no case and change nothing.
        // Column 0 of either grid has no toggle.
        if (sender is not CheckBox checkBox || checkBox.Tag is not string column)
            return;

        var isVisible = checkBox.IsChecked == true;

        switch (column)
        {
            case "ItemType":
                ItemsGrid.Columns[1].IsVisible = isVisible;
                break;
            case "ItemOwner":
                ItemsGrid.Columns[2].IsVisible = isVisible;
                break;
            case "ItemModified":
                ItemsGrid.Columns[3].IsVisible = isVisible;
                break;
            case "ItemRestricted":
                ItemsGrid.Columns[4].IsVisible = isVisible;
                break;
            case "ItemLimitedAccess":
                ItemsGrid.Columns[5].IsVisible = isVisible;
                break;
            case "ItemTrashed":
                ItemsGrid.Columns[6].IsVisible = isVisible;
                break;
            case "ItemId":
                ItemsGrid.Columns[7].IsVisible = isVisible;
                break;
            case "ItemMime":
                ItemsGrid.Columns[8].IsVisible = isVisible;
                break;
            case "ItemLink":
                ItemsGrid.Columns[9].IsVisible = isVisible;
                break;
            case "SharedCreated":
                SharedDriveResultsGrid.Columns[1].IsVisible = isVisible;
                break;
            case "SharedHidden":
                SharedDriveResultsGrid.Columns[2].IsVisible = isVisible;
                break;
            case "SharedId":
                SharedDriveResultsGrid.Columns[3].IsVisible = isVisible;
                break;
        }
    }

    private void ApplyItemColumnVisibility()
    {
        // Requiring ten columns keeps the fixed indexes below, up to 9, in range before the grid
        // is fully built.
        if (DataContext is not DriveExplorerViewModel viewModel || ItemsGrid.Columns.Count < 10)
            return;

        // These flags override any manual checkbox choice for the restricted and limited-access
        // columns whenever they are reapplied.
        ItemsGrid.Columns[4].IsVisible = viewModel.CanViewPermissions;
        ItemsGrid.Columns[5].IsVisible = viewModel.ShowLimitedAccessControls;
    }

    private void ItemsGrid_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is DriveExplorerViewModel viewModel && sender is DataGrid dataGrid)
        {
            // Only WorkspaceDriveBrowserItem entries from the selection reach the view model.
            viewModel.SetSelectedItems(dataGrid.SelectedItems.OfType<Models.Admin.WorkspaceDriveBrowserItem>());
        }
    }

    private async void ItemsGrid_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not DriveExplorerViewModel viewModel || viewModel.SelectedItem is null)
            return;

        // A double tap opens folders and sends any other item to edit.
        if (viewModel.SelectedItem.IsFolder)
            await viewModel.OpenSelectedCommand.ExecuteAsync(null);
        else
            await viewModel.EditSelectedCommand.ExecuteAsync(null);
    }

    private async void SharedDriveResultsGrid_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not DriveExplorerViewModel viewModel || viewModel.SelectedSharedDrive is null)
            return;

        await viewModel.OpenSharedDriveCommand.ExecuteAsync(null);
    }

    private void DriveUserSuggestion_Click(object? sender, RoutedEventArgs e)
    {
        // The suggestion comes from the clicked button's Tag.
        if (sender is Button { Tag: ViewModels.Pages.DriveUserSuggestion suggestion } &&
            DataContext is DriveExplorerViewModel viewModel)
        {
            viewModel.ApplyUserSuggestion(suggestion);
        }
    }
}
