namespace WorkspaceAdminTools.Services.Configuration;

/// <summary>
/// Shared application service endpoints.
/// </summary>
public static class ApplicationEndpoints
{
    public const string EnvironmentVariable = "WORKSPACE_ADMIN_TOOLS_AUDIT_API_URL";

    /// <summary>
    /// Stable canonical origin for the production audit API.
    /// Update this constant and release the application to change the target server.
    /// </summary>
    public const string ProductionAuditApiUrl =
        "https://audit-api.example";

    /// <summary>
    /// The loopback and HTTPS rule below applies whatever this flag says.
    /// </summary>
    public const bool IsProductionBuild = true;

    public static Uri AuditApiBaseUri
        => CreateAuditApiUri(Environment.GetEnvironmentVariable(EnvironmentVariable));

    /// <summary>
    /// Any HTTPS URL set in the environment variable overrides the built-in origin. The result
    /// always ends in "/" so relative paths append to the base instead of replacing its last
    /// segment.
    /// </summary>
    internal static Uri CreateAuditApiUri(string? configured)
    {
        string value = string.IsNullOrWhiteSpace(configured)
            ? ProductionAuditApiUrl
            : configured;
        if (!Uri.TryCreate(value.TrimEnd('/') + "/", UriKind.Absolute, out Uri? uri) ||
            uri.Scheme is not ("http" or "https"))
        {
            throw new InvalidOperationException(
                "WORKSPACE_ADMIN_TOOLS_AUDIT_API_URL must be an absolute HTTP(S) URL.");
        }
        // Only non-loopback HTTPS is accepted.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.IsLoopback)
        {
            throw new InvalidOperationException(
                "WORKSPACE_ADMIN_TOOLS_AUDIT_API_URL must use non-loopback HTTPS in a Release build.");
        }
        return uri;
    }
}
