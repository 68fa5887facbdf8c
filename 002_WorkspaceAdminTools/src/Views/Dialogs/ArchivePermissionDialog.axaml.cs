/*
 * Window that presents Gmail archive permission help, with the help object as its DataContext and
 * an optional organization profile. Its buttons open the domain-wide delegation page in the Google
 * Admin console, open the Google API setup guide, copy the fix instructions to the clipboard, or
 * close the window. Each action reports a failure in ActionStatus instead of throwing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Diagnostics;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;

namespace WorkspaceAdminTools.Views.Dialogs
{
    public partial class ArchivePermissionDialog : Window
    {
        private readonly OrganizationProfile? _organization;

        public ArchivePermissionDialog()
        {
            InitializeComponent();
            DialogCloseBehavior.Attach(this);
        }

        public ArchivePermissionDialog(
            GmailArchivePermissionHelp help,
            OrganizationProfile? organization) : this()
        {
            DataContext = help;
            // Keeps the result of Clone rather than the caller's instance; a null organization
            // leaves the field null.
            _organization = organization?.Clone();
            OrganizationName.Text = organization?.DisplayName ?? "";
        }

        private void OpenAdmin_Click(object? sender, RoutedEventArgs e)
        {
            var url = "https://admin.google.com/ac/owl/domainwidedelegation";
            if (!string.IsNullOrWhiteSpace(_organization?.GoogleApi.AdministratorEmail))
            {
                url += "?authuser=" + Uri.EscapeDataString(
                    _organization!.GoogleApi.AdministratorEmail);
            }

            try
            {
                // UseShellExecute hands the address to the system's default handler; if that
                // fails, the address is shown so the user can open it by hand.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                ActionStatus.Text = "Open this address in your browser: " + url;
            }
        }

        private async void OpenSetup_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Without a stored organization, the guide opens through its parameterless
                // constructor.
                var dialog = _organization is null
                    ? new GoogleApiSetupHelpDialog()
                    : new GoogleApiSetupHelpDialog(_organization);

                await dialog.ShowDialog(this);
            }
            catch
            {
                ActionStatus.Text = "Open Organization in WAT and choose " +
                                    "the Google API setup guide.";
            }
        }

        private async void Copy_Click(object? sender, RoutedEventArgs e)
        {
            // Does nothing when the window was built without help data.
            if (DataContext is not GmailArchivePermissionHelp help) return;
            try
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                // A missing clipboard is thrown so it reaches the same catch and message as a
                // failed copy.
                if (clipboard is null) throw new InvalidOperationException();
                await Avalonia.Input.Platform.ClipboardExtensions
                    .SetTextAsync(clipboard, help.CopyText);
                ActionStatus.Text = "Fix instructions copied.";
            }
            catch
            {
                ActionStatus.Text = "Copy is unavailable. You can select the instructions above.";
            }
        }

        private void Close_Click(object? sender, RoutedEventArgs e) => Close();
    }
}
