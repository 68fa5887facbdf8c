using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Views.Setup
{
    public partial class FirstLaunchWindow
    {
        private (Panel Panel, StackPanel SignInPanel) BuildSignInPanel()
        {
            var panel = new StackPanel();

            var identityText = new TextBlock
            {
                Text = _setupIdentityStatus,
                Foreground = _setupSignedIn
                    ? Brushes.PaleGreen
                    : Brushes.Firebrick
            };
            panel.Children.Add(identityText);

            // The progress bar appears only while an attempt is running and the user is not yet
            // signed in.
            if (!_setupSignedIn
                && _setupSignInInProgress)
            {
                var progress = new ProgressBar
                {
                    Height = 8,
                    Margin = new Thickness(0, 12, 0, 0),
                    IsIndeterminate = true,
                    MinWidth = 320
                };
                panel.Children.Add(progress);
            }

            var cancelButton = new Button
            {
                Content = "Cancel Sign-In",
                Margin = new Thickness(0, 10, 0, 0),
                IsEnabled = _setupSignInInProgress
            };

            cancelButton.Click += (_, _) =>
            {
                _setupSignInCancellation?.Cancel();
            };

            panel.Children.Add(cancelButton);

            // The same panel fills both tuple slots, so callers that add to the sign-in panel are
            // adding to the returned panel.
            return (panel, panel);
        }
    }
}
