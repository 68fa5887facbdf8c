/*
 * Builds the main window's ad-hoc dialogs in code: a GAM detection handler, an idle-session
 * security notice, a PIN gate for licensing roles in demo mode, and a feedback form. Handlers that
 * await a view-model call disable their trigger button first. The detect and unlock buttons are
 * enabled again in a finally block. The feedback buttons come back only on failure, because
 * success closes the form. The security notice is non-modal and single-instance through
 * _inactivityWarningWindow, while the PIN and feedback dialogs are modal and awaited.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.Views.Dialogs;

namespace WorkspaceAdminTools.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs the view model's GAM detection command and copies its status text into the window; the
    /// extra ready line is appended only when detection left a non-blank executable path.
    /// </summary>
    private async void OnDetectClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs? e)
    {
        try
        {
            // Disabled so a second click cannot start an overlapping detection; the finally block
            // restores it even if the command throws.
            detectButton.IsEnabled = false;
            status.Text = "Detecting GAM and its configuration...";
            await viewModel.DetectWelcomeGamCommand.ExecuteAsync(null);
            status.Text = viewModel.WelcomeGamDetectionStatus;
            if (!string.IsNullOrWhiteSpace(viewModel.WelcomeGamExecutablePath))
            {
                status.Text += "\n\nGAM is ready for the Connector step.";
            }
        }
        finally
        {
            detectButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds and shows the Security Notice for an idle session, using countdown length, message
    /// and lockout flags held in window fields.
    /// </summary>
    private void ShowInactivityWarning()
    {
        // Only one warning may exist at a time, so a call while one is open returns without
        // building a second dialog.
        if (_inactivityWarningWindow is not null)
        {
            return;
        }

        var seconds = new TextBlock { FontSize = 64, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#B42318"), HorizontalAlignment = HorizontalAlignment.Center };
        var instruction = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush.Parse("#344054"),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 370
        };
        var explanation = new TextBlock
        {
            FontSize = 13,
            Foreground = Brush.Parse("#667085"),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 350,
            Text = "Try Locally will remain disabled after You are still there?. You can still choose Sign Out."
        };
        var activityButton = new Button { Content = "You are still there?", MinWidth = 230, MinHeight = 44, HorizontalAlignment = HorizontalAlignment.Center };
        // Records the click as the latest activity time, then closes the warning.
        activityButton.Click += (_, _) =>
        {
            _lastActivityUtc = DateTime.UtcNow;
            CloseInactivityWarning();
        };

        var dialogHeightWhenSignOutIsShown = 265d;
        var signOutButton = new Button
        {
            Content = "Sign Out",
            MinWidth = 230,
            MinHeight = 44,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsVisible = true,
            Height = double.NaN,
            Margin = new Thickness(0),
            Opacity = 1
        };
        signOutButton.Click += async (_, _) =>
        {
            // The flag stops repeated clicks from starting several sign-outs while the first is
            // still awaited.
            if (_isSigningOutForInactivity)
            {
                return;
            }

            _isSigningOutForInactivity = true;
            // Closed before the await so the notice does not stay on screen during sign-out.
            CloseInactivityWarning();
            try
            {
                await viewModel.SignOutForInactivityAsync();
            }
            finally
            {
                // Runs in finally so both flags are reset even when sign-out throws.
                _wasMainAccess = false;
                _isSigningOutForInactivity = false;
            }
        };

        var buttonPanel = new StackPanel { Spacing = 15, Children = { activityButton, signOutButton } };

        var dialog = new Window
        {
            Title = "Security Notice",
            Width = 460,
            Height = dialogHeightWhenSignOutIsShown,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                Padding = new Thickness(28),
                Child = new StackPanel { Spacing = 16, Children = { seconds, instruction, explanation, buttonPanel } }
            }
        };

        // Stored before the dialog is shown, so any call made while it is open hits the early
        // return above.
        _inactivityWarningWindow = dialog;
        dialog.Closed += (_, _) =>
        {
            // Cleared only if the field still points at this dialog, so an older dialog closing
            // late cannot wipe a newer one's reference.
            if (ReferenceEquals(_inactivityWarningWindow, dialog))
            {
                _inactivityWarningWindow = null;
            }
        };
        // The warning length is held as a string and parsed here for the countdown; for example
        // "30" gives a starting value of 30.
        _inactivityCountdownValue = int.Parse(_inactivityWarningSeconds);

        // Lockout state is read once before Show, so the explanation and button label below agree
        // with each other.
        var sessionLocked = _isInactivityLockoutActive;
        dialog.Show(this);

        instruction.Text = _inactivityMessage;
        seconds.Text = _inactivityCountdownValue.ToString();
        explanation.IsVisible = !sessionLocked;
        // The activity button is disabled whenever the Try-Locally requirement flag is set.
        activityButton.IsEnabled = !_inactivityTryLocallyRequired;
        // A locked session offers Try Locally; otherwise a length of exactly "5" gives the
        // still-there prompt, and any other value, such as "30", gives Return to WAT.
        activityButton.Content = sessionLocked
            ? "Try Locally"
            : _inactivityWarningSeconds == "5" ? "You are still there?" : "Return to WAT";

        dialog.Height = signOutButton.IsVisible ? dialogHeightWhenSignOutIsShown : dialog.Height;
    }

    /// <summary>
    /// Returns true at once for roles the demo gate does not lock; otherwise shows a modal PIN
    /// dialog and returns true only when the gate accepts the PIN, or false on Cancel or when the
    /// window is closed without a result.
    /// </summary>
    private async Task<bool> ConfirmDemoPrivilegedRoleAccessAsync(string? role)
    {
        if (!DemoLicensingAccessGate.RequiresUnlock(role))
        {
            return true;
        }

        // MaxLength caps input at six characters; whether the PIN is valid is decided by the gate,
        // not here.
        var pinBox = new TextBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left, PasswordChar = '●', MaxLength = 6, PlaceholderText = "6-character PIN" };
        var status = new TextBlock { Foreground = Brush.Parse("#B42318"), TextWrapping = TextWrapping.Wrap };
        var cancel = new Button { Content = "Cancel", MinWidth = 90 };
        var unlockButton = new Button { Content = "Unlock licensing demo", MinWidth = 180, Background = Brush.Parse("#1565C0"), Foreground = Brushes.White };
        var dialog = new Window
        {
            Title = "Licensing Demo Locked",
            Width = 500,
            Height = 330,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(28),
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = "Unlock licensing roles", FontSize = 22, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = "Enter the provided PIN to make License Admin, Auditor + License, and Administrator + License available for this Demo session.", Foreground = Brush.Parse("#475467"), TextWrapping = TextWrapping.Wrap },
                    pinBox,
                    status,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { cancel, unlockButton } }
                }
            }
        };
        cancel.Click += (_, _) => dialog.Close(false);
        unlockButton.Click += async (_, _) =>
        {
            unlockButton.IsEnabled = false;
            status.Text = "Checking PIN…";
            // Starts false so a thrown service error falls through to the not-unlocked path below.
            var unlocked = false;
            try
            {
                unlocked = await DemoLicensingAccessGate.TryUnlockAsync(pinBox.Text);
            }
            catch (Exception pinServiceException)
            {
                status.Text = $"The licensing PIN service is unavailable. {pinServiceException.Message}";
            }
            finally
            {
                // Re-enabled in finally so a failed or rejected check still allows another
                // attempt.
                unlockButton.IsEnabled = true;
            }

            if (!unlocked)
            {
                // The prefix check keeps the service-unavailable message set in the catch block
                // instead of overwriting it with the invalid-PIN text.
                if (!status.Text!.StartsWith("The licensing PIN service", StringComparison.Ordinal))
                {
                    status.Text = "That PIN is not valid. Licensing simulation remains locked.";
                }

                // The dialog stays open, and the text is selected and refocused so the user can
                // retype at once.
                pinBox.SelectAll();
                pinBox.Focus();
                return;
            }

            // Closing with true makes the awaited ShowDialog below return true to the caller.
            dialog.Close(true);
        };
        dialog.Opened += (_, _) => pinBox.Focus();

        return await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Shows the feedback form only when the DataContext is a signed-in MainViewModel; this local
    /// viewModel is that DataContext, and it shadows any member of the same name.
    /// </summary>
    private async void OpenFeedbackDialogAsync()
    {
        if (DataContext is not MainViewModel viewModel || !viewModel.IsSignedIn)
        {
            return;
        }

        var typeComboBox = new ComboBox
        {
            ItemsSource = new[] { "Bug", "Feedback", "Feature Request" },
            SelectedIndex = 0,
            Width = 190
        };
        var subjectTextBox = new TextBox { PlaceholderText = "Short summary" };
        var descriptionTextBox = new TextBox
        {
            PlaceholderText = "Describe what happened, what you expected, or what you would like changed.",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 125
        };
        var diagnosticsCheckBox = new CheckBox
        {
            Content = "Include basic diagnostics (WAT version, OS, organization, connector)",
            IsChecked = true
        };
        var diagnosticsDescription = new TextBlock
        {
            Text = "Example: WAT 2.0.2 • macOS 26.5.2 (Arm64) • Example Company • GAM",
            FontSize = 10,
            Foreground = Brush.Parse("#98A2B3"),
            Margin = new Thickness(22, -5, 0, 0),
            TextWrapping = TextWrapping.NoWrap
        };
        var errorText = new TextBlock
        {
            Foreground = Brushes.Firebrick,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };
        var cancelButton = new Button { Content = "Cancel", MinWidth = 90 };
        var submitButton = new Button { Content = "Submit", MinWidth = 100 };
        var dialog = new Window
        {
            Title = "Feedback / Report Bug",
            Width = 590,
            Height = 560,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                Padding = new Thickness(26),
                Child = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        new TextBlock { Text = "Feedback / Report Bug", FontSize = 23, FontWeight = FontWeight.SemiBold },
                        new TextBlock
                        {
                            Text = "Feedback is sent securely to the Workspace Admin Tools platform team. Do not include passwords, OAuth tokens, service-account private keys, or other secrets.",
                            Foreground = Brush.Parse("#667085"),
                            TextWrapping = TextWrapping.Wrap
                        },
                        new TextBlock { Text = "Type" },
                        typeComboBox,
                        new TextBlock { Text = "Subject" },
                        subjectTextBox,
                        new TextBlock { Text = "Description" },
                        descriptionTextBox,
                        diagnosticsCheckBox,
                        diagnosticsDescription,
                        errorText,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Spacing = 10,
                            Children = { cancelButton, submitButton }
                        }
                    }
                }
            }
        };

        DialogCloseBehavior.Attach(dialog);

        cancelButton.Click += (_, _) => dialog.Close();
        submitButton.Click += async (_, _) =>
        {
            // Falls back to Feedback if nothing is selected; the texts are trimmed, so
            // whitespace-only input fails the check below.
            var selectedType = typeComboBox.SelectedItem?.ToString() ?? "Feedback";
            var subject = subjectTextBox.Text?.Trim() ?? string.Empty;
            var description = descriptionTextBox.Text?.Trim() ?? string.Empty;
            if (subject.Length == 0 || description.Length == 0)
            {
                errorText.Text = "Enter both a subject and description.";
                errorText.IsVisible = true;
                return;
            }

            // Both buttons are disabled during submission so the form cannot be cancelled or sent
            // twice; they come back only in the catch block, because success closes the form.
            submitButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            errorText.IsVisible = false;
            try
            {
                // The diagnostics flag is true only when the box is checked, so an indeterminate
                // or null state counts as not checked.
                var reportId = await viewModel.SubmitFeedbackAsync(
                    selectedType,
                    subject,
                    description,
                    diagnosticsCheckBox.IsChecked == true);
                // In demo mode the confirmation is a larger, resizable preview showing
                // LastFeedbackPreview and the demo report ID; otherwise it is a short success note
                // with the report ID.
                var confirmation = new Window
                {
                    Title = DemoModeRuntime.IsActive ? "Demo Feedback Preview — nothing was submitted" : "Feedback submitted",
                    Width = DemoModeRuntime.IsActive ? 720 : 430,
                    Height = DemoModeRuntime.IsActive ? 620 : 210,
                    CanResize = DemoModeRuntime.IsActive,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = new Border
                    {
                        Padding = new Thickness(24),
                        Child = new StackPanel
                        {
                            Spacing = 14,
                            Children =
                            {
                                new TextBlock { Text = "Thank you.", FontSize = 21, FontWeight = FontWeight.SemiBold },
                                new TextBlock
                                {
                                    Text = DemoModeRuntime.IsActive
                                        ? $"{viewModel.LastFeedbackPreview}\n\nDemo report ID: {reportId}"
                                        : $"Your report was submitted successfully.\nReport ID: {reportId}",
                                    TextWrapping = TextWrapping.Wrap
                                }
                            }
                        }
                    }
                };
                // The confirmation is owned by the form, so the form is closed only after the
                // confirmation is dismissed.
                await confirmation.ShowDialog(dialog);
                dialog.Close();
            }
            catch (Exception ex)
            {
                // The error text is shown inside the form, which stays open with its fields intact
                // so the user can retry.
                errorText.Text = $"Feedback could not be submitted: {ex.Message}";
                errorText.IsVisible = true;
                submitButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
            }
        };

        // Awaited modally, so this method returns only after the form is closed.
        await dialog.ShowDialog(this);
    }
}
