using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WorkspaceAdminTools.Views.Dialogs;

/// <summary>
/// Collects the password that encrypts a deployment package for one organization.
/// ShowDialog&lt;bool&gt; yields true once both entries match and are not empty. No Google Drive
/// upload is chosen here, so the Drive token and address stay null.
/// </summary>
public sealed class DeploymentPackageEncryptionDialog : Window
{
    private readonly TextBox _passwordBox = new() { PasswordChar = '•' };
    private readonly TextBox _confirmBox = new() { PasswordChar = '•' };
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, IsVisible = false };

    public Guid OrganizationId { get; }
    public string Password { get; private set; } = string.Empty;
    public string? GoogleDriveAccessToken { get; private set; }
    public string? GoogleDriveEmailAddress { get; private set; }

    public DeploymentPackageEncryptionDialog(string organizationName, Guid organizationId)
    {
        OrganizationId = organizationId;
        Title = "Encrypt deployment package";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var export = new Button { Content = "Export package", MinWidth = 120, IsDefault = true };
        export.Classes.Add("primary");
        var cancel = new Button { Content = "Cancel", MinWidth = 90 };
        export.Click += (_, _) =>
        {
            var password = _passwordBox.Text ?? string.Empty;
            if (password.Length == 0)
            {
                _error.Text = "Enter a package password.";
                _error.IsVisible = true;
                return;
            }
            if (!string.Equals(password, _confirmBox.Text ?? string.Empty, StringComparison.Ordinal))
            {
                _error.Text = "The passwords do not match.";
                _error.IsVisible = true;
                return;
            }
            Password = password;
            Close(true);
        };
        cancel.Click += (_, _) => Close(false);

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Encrypt deployment package", FontSize = 20, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = $"The package for {organizationName} is encrypted with this password. Keep it in a secure location because it cannot be recovered.", TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = "Package password" },
                _passwordBox,
                new TextBlock { Text = "Confirm password" },
                _confirmBox,
                _error,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { cancel, export } }
            }
        };
        DialogCloseBehavior.Attach(this);
    }
}
