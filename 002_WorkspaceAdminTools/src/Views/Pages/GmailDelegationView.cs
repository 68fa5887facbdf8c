namespace WorkspaceAdminTools.Views.Pages;

/// <summary>
/// The delegation page (GmailDelegationViewModel) shows the Gmail delegation markup of GmailView.
/// </summary>
public class GmailDelegationView : GmailView
{
}
