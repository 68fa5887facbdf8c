using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WorkspaceAdminTools.Services.Demo;

/// <summary>
/// Modal one-time code prompt for the simulated License Admin role. ShowDialog returns true only
/// after the entered code matches DemoCode; Cancel or closing the window returns false.
/// </summary>
public sealed class DemoOtpWindow : Window
{
    private readonly TextBox _code = new() { Watermark = "One-time code", MaxLength = 12 };
    private readonly TextBlock _hint = new() { Foreground = Brush.Parse("#667085"), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, IsVisible = false };

    public DemoOtpWindow()
    {
        Title = "Verify License Admin access";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var cancel = new Button { Content = "Cancel", MinWidth = 90 };
        var verify = new Button { Content = "Verify", MinWidth = 90, IsDefault = true };
        cancel.Click += (_, _) => Close(false);
        verify.Click += (_, _) => Verify();

        Content = new Border
        {
            Padding = new Thickness(24),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Enter the one-time code", FontSize = 20, FontWeight = FontWeight.SemiBold },
                    _hint,
                    _code,
                    _error,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { cancel, verify } }
                }
            }
        };
        Opened += (_, _) => _code.Focus();
    }

    /// <summary>
    /// The simulated code the Demo sends; it is shown in the prompt because no message is sent.
    /// </summary>
    public string DemoCode
    {
        get => _demoCode;
        set
        {
            _demoCode = value ?? "";
            _hint.Text = $"The License Admin role needs a one-time code. In Demo Mode the code is {_demoCode}.";
        }
    }

    private string _demoCode = "";

    private void Verify()
    {
        // Surrounding spaces from pasting are ignored; the code itself must match exactly.
        if (_demoCode.Length > 0 && string.Equals(_code.Text?.Trim(), _demoCode, StringComparison.Ordinal))
        {
            Close(true);
            return;
        }

        _error.Text = "The code does not match.";
        _error.IsVisible = true;
    }
}
