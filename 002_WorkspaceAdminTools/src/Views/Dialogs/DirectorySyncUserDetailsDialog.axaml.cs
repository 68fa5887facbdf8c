using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WorkspaceAdminTools.Views.Dialogs
{
    public partial class DirectorySyncUserDetailsDialog : Window
    {
        /// <summary>
        /// Bindings are reflection-based; the DataContext must expose SelectedUser,
        /// SingleNeverSyncButtonText and ToggleSelectedNeverSyncCommand.
        /// </summary>
        public DirectorySyncUserDetailsDialog()
        {
            InitializeComponent();
            // Attach after InitializeComponent so the window's content exists.
            DialogCloseBehavior.Attach(this);
        }

        private void Close_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
