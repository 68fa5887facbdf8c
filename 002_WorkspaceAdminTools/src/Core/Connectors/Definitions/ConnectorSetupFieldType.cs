/*
 * Lists the input kinds a connector setup field can take: text, password, file, folder, flag or
 * URL.
 */
namespace WorkspaceAdminTools.Core.Connectors.Definitions;

public enum ConnectorSetupFieldType
{
    Text,
    Password,
    File,
    Folder,
    Boolean,
    Url
}
