/*
 * Window whose dialog result is the trimmed recovery code entered, while Cancel returns null.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Dialogs;

public partial class RecoveryCodeDialog : Window
{
    public RecoveryCodeDialog()
    {
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
        Opened += (_, _) => RecoveryCodeBox.Focus();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close(null);

    private void Redeem_Click(object sender, RoutedEventArgs e)
    {
        var code = RecoveryCodeBox.Text?.Trim() ?? "";
        // Blank input keeps the dialog open, so no empty code is returned.
        if (code.Length > 0) Close(code);
    }
}
