using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;

namespace WorkspaceAdminTools.Services.Connectors;

/// <summary>
/// Authorizes GAM commands but never starts a process; it either returns simulated output in demo
/// mode or a failed result.
/// </summary>
public sealed class GamCommandRunner
{
    public Task<AdministrativeOperationResult> RunAsync(
        OrganizationProfile organization,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken = default,
        OrganizationPermission? requiredPermission = null)
    {
        string? failure = OrganizationExecutionAuthorizationGuard.Validate(
            organization,
            requiredPermission ?? ConnectorOperationPermissionClassifier.Gam(arguments));
        // Authorization failures use exit code -1 with the message in the error field.
        if (failure != null) return Task.FromResult(new AdministrativeOperationResult(false, -1, string.Empty, failure, "Demo GAM command blocked", "Demo"));
        if (Demo.DemoModeRuntime.IsActive)
            return Task.FromResult(new AdministrativeOperationResult(true, 0, BuildDemoOutput(arguments), string.Empty,
                "Demo Mode — no GAM command was executed.", "Demo simulation"));
        return Task.FromResult(new AdministrativeOperationResult(false, -1, string.Empty,
            "GAM execution is permanently disabled in the standalone Demo.", "demo-only", "Demo"));
    }

    /// <summary>
    /// Picks canned output by substring; the patterns start with a space, so "show"/"info" is never
    /// matched as the first argument.
    /// </summary>
    private static string BuildDemoOutput(IReadOnlyList<string> arguments)
    {
        string text = string.Join(' ', arguments).ToLowerInvariant();
        if (text.Contains(" show pop", StringComparison.Ordinal)) return "POP: disabled";
        if (text.Contains(" show imap", StringComparison.Ordinal)) return "IMAP: enabled\nAuto Expunge: true\nExpunge Behavior: archive";
        if (text.Contains(" show sendas", StringComparison.Ordinal) || text.Contains(" info sendas", StringComparison.Ordinal))
        {
            // Assumes the second argument is the address; with one argument a fixed demo address
            // is used.
            string? address = arguments.Count > 1 ? arguments[1] : "demo.admin@demo.invalid";
            return $"SendAs Address: {address}\nIsPrimary: True\nDefault: True\nSignature:";
        }
        if (text.Contains(" show filters", StringComparison.Ordinal)) return "[]";
        if (text.Contains("print filelist", StringComparison.Ordinal) || text.Contains("show fileinfo", StringComparison.Ordinal)
            || text.Contains("print drivefileacls", StringComparison.Ordinal)) return string.Empty;
        return "Demo Mode — simulated GAM command completed successfully.";
    }
}
