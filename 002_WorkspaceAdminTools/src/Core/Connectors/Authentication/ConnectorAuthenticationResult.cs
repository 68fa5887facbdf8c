/*
 * Result of a connector authentication attempt. Success fills in Account and Failure fills in
 * Details; the field not set by either factory stays empty.
 */
namespace WorkspaceAdminTools.Core.Connectors.Authentication;

public sealed class ConnectorAuthenticationResult
{
    public bool Succeeded { get; init; }

    public string Message { get; init; } = string.Empty;

    public string Account { get; init; } = string.Empty;

    public string Details { get; init; } = string.Empty;

    public static ConnectorAuthenticationResult Success(
        string message,
        string account = "")
    {
        return new ConnectorAuthenticationResult
        {
            Succeeded = true,
            Message = message,
            Account = account
        };
    }

    public static ConnectorAuthenticationResult Failure(
        string message,
        string details = "")
    {
        return new ConnectorAuthenticationResult
        {
            Succeeded = false,
            Message = message,
            Details = details
        };
    }
}
