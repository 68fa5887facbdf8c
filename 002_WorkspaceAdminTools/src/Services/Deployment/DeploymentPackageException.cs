namespace WorkspaceAdminTools.Services.Deployment;

/// <summary>A deployment package could not be created, read or restored; the message is meant for the user.</summary>
public sealed class DeploymentPackageException : Exception
{
    public DeploymentPackageException(string message) : base(message) { }

    public DeploymentPackageException(string message, Exception innerException) : base(message, innerException) { }
}
