using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace WorkspaceAdminTools.Views.Dialogs;

/// <summary>
/// Shared closing behaviour of the dialogs: Escape closes the dialog without a result.
/// </summary>
public static class DialogCloseBehavior
{
    public static void Attach(Window dialog)
    {
        dialog.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape && !e.Handled)
            {
                e.Handled = true;
                dialog.Close();
            }
        }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
    }
}
