/*
 * Window that shows an archive-group creation view model and closes with the model's created
 * result, or with null when cancelled.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Services.Admin;

namespace WorkspaceAdminTools.Views.Dialogs
{
    public partial class ArchiveGroupCreationDialog : Window
    {
        public ArchiveGroupCreationDialog()
        {
            InitializeComponent();
            DialogCloseBehavior.Attach(this);
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the components are initialized before the
        /// model is bound.
        /// </summary>
        public ArchiveGroupCreationDialog(ArchiveGroupCreationViewModel model) : this()
        {
            DataContext = model;
            model.Created += result => Close(result);
            // Runs on every close, including cancel, so the model is always told.
            Closed += (_, _) => model.Close();
        }

        private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);
    }
}
