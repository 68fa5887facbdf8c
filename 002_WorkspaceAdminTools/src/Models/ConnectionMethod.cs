/*
 * Names the connection kinds; IOrganizationConnector exposes one as its Method.
 */
namespace WorkspaceAdminTools.Models;

public enum ConnectionMethod
{
    GoogleApi,
    Gam
}
