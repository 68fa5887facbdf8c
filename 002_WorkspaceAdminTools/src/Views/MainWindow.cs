/*
 * Part of the main window that builds its secondary dialogs in code and handles shell-level
 * keyboard shortcuts and polling. Each dialog handler first reads the MainViewModel from
 * DataContext and stops quietly if it is absent. It then builds the controls, attaches click
 * handlers and only then awaits ShowDialog(this), so the main window owns the dialog and the
 * handler resumes once the dialog closes. The policy notice keeps a stored signature and expiry so
 * the user can suppress it. Shell jobs are polled on a UI-thread timer for as long as the window
 * stays open.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using WorkspaceAdminTools.Services.About;
using WorkspaceAdminTools.Services.Updates;
using WorkspaceAdminTools.Services.Gam;
using WorkspaceAdminTools.Services.Interop;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Registry;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.ViewModels;
using Avalonia.Media;
using Avalonia;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Layout;
using Avalonia.Threading;
using WorkspaceAdminTools.Services.Presentation;
using WorkspaceAdminTools.Services.SharedDrives;
using WorkspaceAdminTools.Services.Domains;
using WorkspaceAdminTools.Services.IE;
using WorkspaceAdminTools.Services.Groups;
using WorkspaceAdminTools.Services.LicenseAudit;
using WorkspaceAdminTools.Services.Support;
using WorkspaceAdminTools.Services.RoleProfiles;
using WorkspaceAdminTools.Services.PrimaryDomains;
using WorkspaceAdminTools.Services.Accounts.Templates;
using WorkspaceAdminTools.Services.Accounts;
using WorkspaceAdminTools.Services.Accounts.Aliases;
using WorkspaceAdminTools.Services.BatchPlanning;
using WorkspaceAdminTools.Services.BatchOperations;
using WorkspaceAdminTools.Services.Contacts;
using WorkspaceAdminTools.Services.Contacts.Folders;

namespace WorkspaceAdminTools.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows the inactivity-policy notice only when a custom policy applies and the user has not
    /// suppressed this exact policy. Because it awaits the modal dialog, a caller that awaits this
    /// method continues only after the user dismisses it.
    /// </summary>
    private async Task ShowPolicyNoticeAsync(MainViewModel viewModel)
    {
        if (!viewModel.HasCustomInactivityPolicy)
            return;

        // Suppression is tied to a signature of the current policy rather than to a plain flag, so
        // a changed policy produces a new signature and the notice appears again even inside an
        // earlier suppression window.
        var signature = ComputePolicySignature(viewModel.InactivityPolicySignature);
        var state = LoadPolicyNoticeState();
        // Both conditions must hold to skip the notice: the stored signature must match exactly
        // (ordinal, case-sensitive), and the stored expiry must still be in the future. An expired
        // record with a matching signature shows the notice again.
        if (string.Equals(state.Signature, signature, StringComparison.Ordinal) &&
            state.SuppressUntilUtc > DateTime.UtcNow)
            return;

        var suppress = new CheckBox { Content = "Don't show this again for 30 days" };
        var ok = new Button { Content = "OK", Padding = new Avalonia.Thickness(20, 9) };
        var dialog = new Window
        {
            Title = "Organization inactivity policy",
            Width = 520,
            Height = 300,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(28), Spacing = 16,
                Children =
                {
                    new TextBlock { Text = "Organization inactivity policy", FontSize = 22, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = $"Your effective Workspace Admin Tools inactivity timeout is {viewModel.EffectiveInactivityTimeoutMinutes} minutes. The shortest policy across organizations you can access is enforced.", TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new TextBlock { Text = "Clicks, scrolling, and keyboard input count as activity. Mouse movement alone does not.", Foreground = Avalonia.Media.Brush.Parse("#667085"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    suppress,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok } }
                }
            }
        };
        // State is saved only through OK, so closing the dialog any other way leaves the stored
        // state as it was and the notice can appear next time.
        ok.Click += (_, _) =>
        {
            // IsChecked is a nullable bool; comparing with true treats an indeterminate (null) box
            // the same as an unchecked one.
            if (suppress.IsChecked == true)
                SavePolicyNoticeState(new PolicyNoticeState { Signature = signature, SuppressUntilUtc = DateTime.UtcNow.AddDays(PolicyNoticeSuppressionDays) });
            dialog.Close();
        };
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Does nothing unless the view model exists and the user is signed in, because submitting
    /// feedback goes through the signed-in view model.
    /// </summary>
    private async void OnFeedbackClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel || !viewModel.IsSignedIn) return;

        var typeComboBox = new ComboBox { ItemsSource = new[] { "Bug", "Feedback", "Feature Request" }, SelectedIndex = 0, Width = 190 };
        var subjectTextBox = new TextBox { PlaceholderText = "Short summary" };
        var descriptionTextBox = new TextBox { PlaceholderText = "Describe what happened, what you expected, or what you would like changed.", AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 125 };
        var diagnosticsCheckBox = new CheckBox { Content = "Include basic diagnostics (WAT version, OS, organization, connector)", IsChecked = true };
        // This preview is fixed sample text showing the format of the diagnostics line; it is not
        // built from the real values that will be sent.
        var supportPreview = new TextBlock { Text = "Example: WAT 2.0.2 • macOS 26.5.2 (Arm64) • Example Company • GAM", FontSize = 10, Foreground = Avalonia.Media.Brush.Parse("#98A2B3"), Margin = new Avalonia.Thickness(22, -5, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.NoWrap };
        var errorText = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
        var cancelButton = new Button { Content = "Cancel", MinWidth = 90 };
        var submitButton = new Button { Content = "Submit", MinWidth = 100 };

        var dialog = new Window
        {
            Title = "Feedback / Report Bug", Width = 590, Height = 560, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border { Padding = new Thickness(26), Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Feedback / Report Bug", FontSize = 23, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = "Feedback is sent securely to the Workspace Admin Tools platform team. Do not include passwords, OAuth tokens, service-account private keys, or other secrets.", Foreground = Avalonia.Media.Brush.Parse("#667085"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new TextBlock { Text = "Type" }, typeComboBox,
                    new TextBlock { Text = "Subject" }, subjectTextBox,
                    new TextBlock { Text = "Description" }, descriptionTextBox,
                    diagnosticsCheckBox, supportPreview, errorText,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { cancelButton, submitButton } }
                }
            } }
        };
        WorkspaceAdminTools.Views.Dialogs.DialogCloseBehavior.Attach(dialog);

        cancelButton.Click += (_, _) => dialog.Close();
        submitButton.Click += async (_, _) =>
        {
            // Falls back to "Feedback" when nothing is selected, so the type passed on is never
            // null.
            var type = typeComboBox.SelectedItem?.ToString() ?? "Feedback";
            var subject = subjectTextBox.Text?.Trim() ?? string.Empty;
            var description = descriptionTextBox.Text?.Trim() ?? string.Empty;
            // Both fields are trimmed first, so whitespace-only input counts as empty and the
            // dialog stays open with an inline error instead of sending.
            if (subject.Length == 0 || description.Length == 0)
            {
                errorText.Text = "Enter both a subject and description.";
                errorText.IsVisible = true;
                return;
            }

            // Both buttons are disabled while the request runs, so a second click cannot send a
            // duplicate report and Cancel cannot close the dialog mid-request.
            submitButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            errorText.IsVisible = false;

            try
            {
                // The diagnostics flag uses the same null-as-false rule as the checkbox test
                // above.
                var reportId = await viewModel.SubmitFeedbackAsync(type, subject, description, diagnosticsCheckBox.IsChecked == true);
                var confirmation = new Window
                {
                    Title = "Feedback submitted",
                    Width = 430,
                    Height = 210,
                    CanResize = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = new Border
                    {
                        Padding = new Avalonia.Thickness(24),
                        Child = new StackPanel
                        {
                            Spacing = 14,
                            Children =
                            {
                                new TextBlock { Text = "Thank you.", FontSize = 21, FontWeight = FontWeight.SemiBold },
                                new TextBlock { Text = $"Your report was submitted successfully.\nReport ID: {reportId}", TextWrapping = Avalonia.Media.TextWrapping.Wrap }
                            }
                        }
                    }
                };
                // The confirmation is owned by the feedback dialog, and the feedback dialog closes
                // only after the confirmation is dismissed. On success the buttons are never
                // re-enabled because the dialog goes away.
                await confirmation.ShowDialog(dialog);
                dialog.Close();
            }
            catch (Exception exception)
            {
                // On failure the exception message is shown inline and both buttons are
                // re-enabled, so the user can retry without retyping the subject and description.
                errorText.Text = $"Feedback could not be submitted: {exception.Message}";
                errorText.IsVisible = true;
                submitButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
            }
        };

        await dialog.ShowDialog(this);
    }
    /// <summary>
    /// Unlike feedback, this dialog needs only a view model and not a signed-in user, because it is
    /// how GAM gets set up in the first place.
    /// </summary>
    private async void OnGamSetupClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel) return;

        var status = new TextBlock
        {
            Text = "Workspace Admin Tools can help you install and configure GAM7. GAM requires Google authorization before it can manage your Workspace domain.",
            Foreground = Brush.Parse("#475467"), TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        // Only the button label depends on the platform; the click below calls the same view-model
        // command on every OS.
        var installButton = new Button { Content = OperatingSystem.IsWindows() ? "Download and install GAM7" : "Install latest GAM7", Padding = new Avalonia.Thickness(16, 9) };
        var detectButton = new Button { Content = "I've finished GAM setup — detect it", Padding = new Avalonia.Thickness(16, 9) };
        var closeButton = new Button { Content = "Close", Padding = new Avalonia.Thickness(16, 9) };

        var dialog = new Window
        {
            Title = "Install and Set Up GAM", Width = 650, Height = 570, MinWidth = 560,
            CanResize = true, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = new StackPanel
                {
                    Margin = new Avalonia.Thickness(28), Spacing = 15,
                    Children =
                    {
                        new TextBlock { Text = "Install and Set Up GAM", FontSize = 23, FontWeight = FontWeight.SemiBold },
                        status,
                        new Border
                        {
                            Padding = new Avalonia.Thickness(14), Background = Brush.Parse("#F8FAFC"),
                            BorderBrush = Brush.Parse("#D9E2EC"), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(8),
                            Child = new TextBlock
                            {
                                Text = OperatingSystem.IsMacOS() ?
                                    "macOS setup:\n\n1. Click Install latest GAM7. WAT opens Terminal and runs the current official GAM7 installer command.\n2. Use a Google Workspace Super Admin when GAM asks which administrator will configure the organization.\n3. Complete GAM's browser-based project and OAuth setup prompts.\n4. Complete GAM's service-account authorization prompts.\n5. Return to WAT and click I've finished GAM setup — detect it.\n6. Continue organization setup. WAT will show the required Domain-Wide Delegation scopes for the primary Client ID and any configured overrides.\n\nYour Google password is entered only into Google's sign-in pages, never into Workspace Admin Tools." :
                                    "What will happen:\n\n1. Install GAM7 on this computer.\n2. GAM will guide you through creating or selecting its Google Cloud project.\n3. Sign in with a Google Workspace Super Admin when GAM opens browser authorization.\n4. Complete GAM's client and service-account authorization.\n5. Return here and let WAT detect the finished installation.\n\nWAT does not need your Google password and never asks you to enter it into Workspace Admin Tools.",
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Brush.Parse("#475467")
                            }
                        },
                        installButton, detectButton, closeButton
                    }
                }
            }
        };

        // Install leaves the dialog open so the user can finish GAM's own prompts and then use the
        // detect button in the same window.
        installButton.Click += (_, _) => viewModel.BeginInstallGamCommand();
        // Detect refreshes organizations before closing, so the main view reflects any newly
        // configured GAM once the dialog is gone.
        detectButton.Click += (_, _) => { viewModel.RefreshOrganizations(); dialog.Close(); };
        closeButton.Click += (_, _) => dialog.Close();

        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Ctrl+K or Cmd+K moves focus to shell search, but only when the user has main access. Escape
    /// clears the search text when a shell search exists. Setting Handled stops the key from
    /// reaching other handlers.
    /// </summary>
    private void OnShellShortcut(object? sender, KeyEventArgs e)
    {
        // Accepting either Meta or Control makes the same shortcut work with Cmd on macOS and Ctrl
        // elsewhere.
        if (e.Key == Key.K &&
            (e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Control)) &&
            DataContext is MainViewModel viewModel &&
            viewModel.HasMainAccess)
        {
            FocusShellSearch();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape &&
                 DataContext is MainViewModel searchViewModel &&
                 searchViewModel.HasShellSearch)
        {
            // Escape clears the query instead of closing anything, and it is handled only when
            // shell search exists, so Escape still behaves normally elsewhere.
            searchViewModel.ShellToolSearch = string.Empty;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Polls shell jobs every two seconds for as long as the window stays open.
    /// </summary>
    private void StartShellJobsRefresh()
    {
        // A DispatcherTimer raises Tick on the UI thread, so the view model can update bound
        // properties without marshalling back to the UI.
        var refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        refresh.Tick += (_, _) =>
        {
            // DataContext and access are checked again on every tick, because either can change
            // after the timer starts. Ticks without main access do nothing but keep the timer
            // running.
            if (DataContext is MainViewModel viewModel && viewModel.HasMainAccess)
                viewModel.RefreshShellJobs();
        };
        refresh.Start();
        // Stopping on Closed ends the polling once the window is gone; without it the timer would
        // keep firing against a closed window.
        Closed += (_, _) => refresh.Stop();
    }
}
