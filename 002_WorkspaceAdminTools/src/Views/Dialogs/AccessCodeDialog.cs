using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace WorkspaceAdminTools.Views.Dialogs;

/// <summary>
/// Asks for a password; ShowDialog&lt;bool&gt; yields true with <see cref="Password"/> set once a
/// non-empty password is confirmed.
/// </summary>
public sealed class AccessCodeDialog : Window
{
    private readonly TextBox _passwordBox = new() { PasswordChar = '•' };

    public string Password { get; private set; } = string.Empty;

    public AccessCodeDialog(string title, string message, string confirmText)
    {
        Title = title;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var confirm = new Button { Content = confirmText, MinWidth = 110, IsDefault = true };
        confirm.Classes.Add("primary");
        var cancel = new Button { Content = "Cancel", MinWidth = 90 };
        confirm.Click += (_, _) =>
        {
            var password = _passwordBox.Text ?? string.Empty;
            if (password.Length == 0) return;
            Password = password;
            Close(true);
        };
        cancel.Click += (_, _) => Close(false);

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = title, FontSize = 20, FontWeight = Avalonia.Media.FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                _passwordBox,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { cancel, confirm } }
            }
        };
        DialogCloseBehavior.Attach(this);
        Opened += (_, _) => _passwordBox.Focus();
    }
}
