namespace WorkspaceAdminTools.ViewModels.Pages;

/// <summary>
/// Per-user breakdown of matching sources and delegation status.
/// </summary>
public sealed record IxmelixAffectedUser(
    string UserEmail,
    int BatchNumber,
    string MatchingSources,
    string DelegationStatus);
