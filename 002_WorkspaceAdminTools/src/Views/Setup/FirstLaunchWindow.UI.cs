/*
 * Renders the first setup step, where the user chooses between configuring a new workspace and
 * importing a deployment, or opens the demo. The chosen mode is kept in _selectedSetupMode. Each
 * mode button writes that field and calls the local RenderSelection, which re-highlights both
 * buttons and swaps the explanation from that one value. The demo button is not a mode and only
 * reports its launch outcome in StatusText.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Organizations;
namespace WorkspaceAdminTools.Views.Setup
{
    public partial class FirstLaunchWindow
    {
        private void RenderModeSelectionStep()
        {
            status.Text = "Configure or import workspace";
            description.Text =
                "Choose whether to configure a new local administrator workspace " +
                "or import an existing deployment package.";

            var panel = new StackPanel();

            var configureButton = new Button
            {
                Content = "Configure New Workspace",
                Width = 260
            };

            var importButton = new Button
            {
                Content = "Import Existing Deployment",
                Width = 260,
                Margin = new Avalonia.Thickness(0, 12, 0, 0)
            };
            var demoButton = new Button
            {
                Content = "Open Independent Demo",
                Width = 260,
                Margin = new Avalonia.Thickness(0, 12, 0, 0)
            };

            var selectionDescription = new TextBlock
            {
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = Brushes.DimGray,
                Margin = new Avalonia.Thickness(0, 14, 0, 0)
            };

            // A local function, so it can capture the buttons and text created above. Only the two
            // named modes highlight a button, and any mode other than NewInstallation shows the
            // import explanation.
            void RenderSelection()
            {
                ApplySetupModeAppearance(
                    configureButton,
                    _selectedSetupMode == SetupMode.NewInstallation);

                ApplySetupModeAppearance(
                    importButton,
                    _selectedSetupMode == SetupMode.ImportDeployment);

                selectionDescription.Text =
                    _selectedSetupMode == SetupMode.NewInstallation
                        ? "Organization identity is server-authoritative. " +
                          "If a primary domain already exists and this account is a member, the local profile links to it instead of creating another organization. " +
                          "If the organization exists but this account is not authorized, setup is blocked and an invitation or recovery is required."
                        : "Portable settings are restored from the package. " +
                          "Google sign-in and OS-protected credentials are established again on this computer.";
            }

            configureButton.Click += (_, _) =>
            {
                _selectedSetupMode = SetupMode.NewInstallation;

                RenderSelection();
                // Picking a mode clears any earlier message, such as a demo error.
                StatusText.Text = string.Empty;
            };

            importButton.Click += (_, _) =>
            {
                _selectedSetupMode = SetupMode.ImportDeployment;

                RenderSelection();
                StatusText.Text = string.Empty;
            };
            demoButton.Click += async (_, _) =>
            {
                try
                {
                    // A false result leaves StatusText as it was; only a thrown exception produces
                    // an error message.
                    if (await IndependentDemoLauncher.LaunchAsync())
                    {
                        StatusText.Text = "Workspace Admin Tools Demo opened.";
                    }
                }
                catch (Exception ex)
                {
                    StatusText.Text = $"The Demo could not be opened: {ex.Message}";
                }
            };

            // Run once before display so the initial highlight and text match the mode already
            // stored.
            RenderSelection();

            panel.Children.Add(configureButton);
            panel.Children.Add(importButton);
            panel.Children.Add(demoButton);
            panel.Children.Add(selectionDescription);

            // The new panel replaces whatever the scroll viewer held, which is how this step swaps
            // out earlier content.
            contentScroll.Content = panel;
        }

        private static void ApplySetupModeAppearance(
            Button button,
            bool selected)
        {
            // A selected button gets explicit brushes and a semi-bold weight; the early return
            // keeps the clearing code for unselected buttons only.
            if (selected)
            {
                button.Background = Brushes.DarkCyan;
                button.Foreground = Brushes.White;
                button.BorderBrush = Brushes.DarkCyan;
                button.FontWeight = Avalonia.Media.FontWeight.SemiBold;
                return;
            }

            // ClearValue removes the local values set above, so the button falls back to its
            // styled look and deselecting fully undoes the highlight.
            button.ClearValue(Button.BackgroundProperty);
            button.ClearValue(Button.ForegroundProperty);
            button.ClearValue(Button.BorderBrushProperty);
            button.ClearValue(Button.FontWeightProperty);
        }
    }
}
