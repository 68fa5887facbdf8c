namespace WorkspaceAdminTools.Services.Organizations;

/// <summary>Carries the organization context snapshot that was just published.</summary>
public sealed class OrganizationContextChangedEventArgs(OrganizationContextSnapshot snapshot) : EventArgs
{
    public OrganizationContextSnapshot Snapshot { get; } = snapshot;
}
