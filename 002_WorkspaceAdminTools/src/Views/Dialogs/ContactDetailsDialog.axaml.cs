/*
 * Shows a contact's details and closes itself once the bound ContactsViewModel's SelectedContact
 * becomes null. Each DataContext change moves the PropertyChanged handler from the old view model
 * to the new one, and OnClosed removes both subscriptions so the view model no longer references
 * the closed window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia;

namespace WorkspaceAdminTools.Views.Dialogs
{
    public partial class ContactDetailsDialog : Window
    {
        /// <summary>
        /// Kept so the handler can later be detached from the same instance; null whenever
        /// DataContext is not a ContactsViewModel.
        /// </summary>
        private ViewModels.Pages.ContactsViewModel? _viewModel;

        public ContactDetailsDialog()
        {
            InitializeComponent();
            DialogCloseBehavior.Attach(this);
            
            // Subscribe to DataContext changes to monitor SelectedContact
            this.DataContextChanged += ContactDetailsDialog_DataContextChanged;
        }

        private void ContactDetailsDialog_DataContextChanged(object? sender, EventArgs e)
        {
            // Unsubscribe from old ViewModel
            if (_viewModel != null)
            {
                // Detaching first stops a replaced view model from still closing this window.
                _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }

            // Subscribe to new ViewModel
            _viewModel = DataContext as ViewModels.Pages.ContactsViewModel;
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
        }

        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewModels.Pages.ContactsViewModel.SelectedContact))
            {
                // Only a cleared selection closes the dialog; selecting a different contact leaves
                // it open.
                if (_viewModel?.SelectedContact == null)
                {
                    Close();
                }
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cleanup subscriptions
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }
            
            // Cleared here because closing does not undo the constructor's subscription.
            this.DataContextChanged -= ContactDetailsDialog_DataContextChanged;
            
            base.OnClosed(e);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
