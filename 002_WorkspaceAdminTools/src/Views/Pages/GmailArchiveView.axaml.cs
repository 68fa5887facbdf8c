/*
 * Opens a modal setup window for a new archive that shares this page's view model, and closes that
 * window when the view model raises ArchiveQueued. When the page loads, it asks the view model for
 * archive mailbox suggestions.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class GmailArchiveView : UserControl
{
    private async void OpenArchiveDialog(object? sender, RoutedEventArgs e)
    {
        // With no hosting Window there is no owner for a modal dialog, so nothing opens.
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        var dialog = new Window
        {
            Title = "New archive",
            Width = 860,
            Height = 760,
            MinWidth = 600,
            MinHeight = 460,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new GmailArchiveSetupView { DataContext = DataContext }
        };
        void CloseDialog()
        {
            dialog.Close();
        }

        // The dialog is only shown when the view model is a GmailArchiveViewModel.
        if (DataContext is GmailArchiveViewModel vm)
        {
            vm.ConvertAfterCompletion = false;
            vm.ArchiveQueued += CloseDialog;
            try
            {
                await dialog.ShowDialog(owner);
            }
            finally
            {
                // Unsubscribing in finally keeps later queue events from closing an already-closed
                // window.
                vm.ArchiveQueued -= CloseDialog;
            }
        }
    }

    public GmailArchiveView()
    {
        BuildLayout();
        // DataContext is read at load time rather than in the constructor.
        Loaded += delegate
        {
            if (DataContext is GmailArchiveViewModel vm)
            {
                vm.EnsureArchiveMailboxSuggestions();
            }
        };
    }
}
