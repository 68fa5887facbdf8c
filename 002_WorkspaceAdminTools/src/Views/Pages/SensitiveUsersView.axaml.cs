/*
 * Code-behind for a page that hands clicks on suggestion buttons to its view model, passing the
 * option held in each button's Tag.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class SensitiveUsersView : UserControl
{
    public SensitiveUsersView()
    {
        InitializeComponent();
    }

    private void EmailSuggestion_Click(object? sender, RoutedEventArgs e)
    {
        // Clicks are ignored when the Tag holds no SensitiveUserDirectoryOption or the DataContext
        // isn't a SensitiveUsersViewModel.
        if (sender is Button { Tag: SensitiveUserDirectoryOption option } &&
            DataContext is SensitiveUsersViewModel viewModel)
        {
            viewModel.ApplyEmailSuggestion(option);
        }
    }

    private void DisplayNameSuggestion_Click(object? sender, RoutedEventArgs e)
    {
        // This uses the same guard as the email handler; only the view-model method called
        // differs.
        if (sender is Button { Tag: SensitiveUserDirectoryOption option } &&
            DataContext is SensitiveUsersViewModel viewModel)
        {
            viewModel.ApplyDisplayNameSuggestion(option);
        }
    }
}
