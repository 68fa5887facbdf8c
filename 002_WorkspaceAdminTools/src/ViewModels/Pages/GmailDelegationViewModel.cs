namespace WorkspaceAdminTools.ViewModels.Pages;

/// <summary>
/// Mailbox delegation view.
/// </summary>
public sealed class GmailDelegationViewModel : GmailViewModel
{
    /// <summary>
    /// All behavior comes from the base view model; this type only gives the delegation page its
    /// own view model.
    /// </summary>
    public GmailDelegationViewModel()
    {
    }
}
