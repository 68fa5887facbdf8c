/*
 * Shows a modal dialog to rename the drive item selected in the view model, then passes a
 * non-blank new name to the view model's rename method. The buttons share a local result that only
 * Rename sets, so Cancel or closing the window leaves it null and nothing is renamed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class DriveExplorerView : UserControl
{
    private async void OpenRename_Click(object? sender, RoutedEventArgs e)
    {
        // Without a view model or a selection there is nothing to rename, so the click does
        // nothing.
        if (DataContext is not DriveExplorerViewModel viewModel || viewModel.SelectedItem is null)
        {
            return;
        }

        // ShowDialog needs an owning Window to centre on and block.
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        // Prefilled with the current name so small edits are easy.
        var input = new TextBox { Text = viewModel.SelectedItem.Name, MinWidth = 360 };
        string? result = null;

        var save = new Button { Content = "Rename", Classes = { "primary" }, MinWidth = 90 };
        var cancel = new Button { Content = "Cancel", MinWidth = 90 };

        var dialog = new Window
        {
            Title = "Rename Drive item",
            Width = 440,
            Height = 175,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new(18),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "New name", FontWeight = Avalonia.Media.FontWeight.SemiBold },
                    input,
                    new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 8,
                        Children = { cancel, save }
                    }
                }
            }
        };

        save.Click += (_, _) =>
        {
            result = input.Text;
            dialog.Close();
        };

        cancel.Click += (_, _) => dialog.Close();

        await dialog.ShowDialog(owner);
        // A whitespace-only entry such as "   " counts as cancelled, but an unchanged name is
        // still passed on.
        if (!string.IsNullOrWhiteSpace(result))
        {
            await viewModel.RenameSelectedItemAsync(result);
        }
    }
}
