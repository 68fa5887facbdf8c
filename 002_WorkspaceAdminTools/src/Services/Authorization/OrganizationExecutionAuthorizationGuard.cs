/*
 * Turns an organization and a permission into null (allowed) or a denial message, through a
 * resolver installed with Configure. Four AsyncLocal depth counters let callers open scopes that
 * change how Validate behaves within their async flow. A setup verification scope allows
 * everything while no resolver is configured. The diagnostics, sensitive-directory and report
 * scopes replace the requested permission with a fixed one. Each scope decrements its own counter
 * once when disposed.
 */
namespace WorkspaceAdminTools.Services.Authorization;

using WorkspaceAdminTools.Models.Organizations;

public static class OrganizationExecutionAuthorizationGuard
{
    private static readonly object Sync = new();
    private static Func<OrganizationProfile, OrganizationPermission, string?>? _authorizationResolver;
    private static Func<bool>? _interactiveSessionAvailable;
    /// <summary>
    /// These are counters rather than flags, so nested scopes of the same kind keep the override
    /// active until the outermost scope is disposed.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<int> SetupVerificationDepth = new();
    private static readonly System.Threading.AsyncLocal<int> ConnectionDiagnosticsDepth = new();
    private static readonly System.Threading.AsyncLocal<int> ReportReadDepth = new();
    private static readonly System.Threading.AsyncLocal<int> SensitiveUsersDirectoryDepth = new();

    public static IDisposable BeginSetupVerification()
    {
        SetupVerificationDepth.Value++;
        return new SetupVerificationScope();
    }

    public static IDisposable BeginConnectionDiagnostics()
    {
        ConnectionDiagnosticsDepth.Value++;
        return new ConnectionDiagnosticsScope();
    }

    public static IDisposable BeginReportRead()
    {
        ReportReadDepth.Value++;
        return new ReportReadScope();
    }

    public static IDisposable BeginSensitiveUsersDirectoryLookup()
    {
        SensitiveUsersDirectoryDepth.Value++;
        return new SensitiveUsersDirectoryScope();
    }

    /// <summary>
    /// Uses the session callback if one was supplied; otherwise, having a configured resolver
    /// counts as an interactive session. The fields are read under the lock, but the callback runs
    /// outside it.
    /// </summary>
    internal static bool HasInteractiveSession
    {
        get
        {
            Func<bool>? session;
            bool configured;
            lock (Sync)
            {
                session = _interactiveSessionAvailable;
                configured = _authorizationResolver is not null;
            }
            return session?.Invoke() ?? configured;
        }
    }
    public static void Configure(Func<OrganizationProfile, OrganizationPermission, string?> authorizationResolver, Func<bool>? interactiveSessionAvailable = null)
    {
        ArgumentNullException.ThrowIfNull(authorizationResolver);
        lock (Sync)
        {
            _authorizationResolver = authorizationResolver;
            _interactiveSessionAvailable = interactiveSessionAvailable;
        }
    }

    public static void Clear()
    {
        lock (Sync)
        {
            _authorizationResolver = null;
            _interactiveSessionAvailable = null;
        }
    }

    public static string? Validate(OrganizationProfile organization, OrganizationPermission permission = OrganizationPermission.PerformAdminActions)
    {
        // A null organization is denied before any resolver is looked up.
        if (organization is null)
        {
            return "An organization is required.";
        }

        Func<OrganizationProfile, OrganizationPermission, string?>? resolver;
        lock (Sync)
        {
            resolver = _authorizationResolver;
        }

        // Without a resolver, every request is denied, except inside a setup verification scope,
        // where null is returned.
        if (resolver is null)
        {
            return SetupVerificationDepth.Value > 0
                ? null
                : "Access denied: the authenticated Workspace Admin Tools organization session is not available.";
        }

        // When scopes nest, connection diagnostics takes priority over sensitive users directory,
        // which takes priority over report read. For example, inside a report-read scope a
        // PerformAdminActions check becomes a ViewReports check.
        return resolver(organization, ConnectionDiagnosticsDepth.Value > 0
            ? OrganizationPermission.ViewConnectionDiagnostics
            : SensitiveUsersDirectoryDepth.Value > 0 ? OrganizationPermission.ViewSensitiveUsersDirectory
            : ReportReadDepth.Value > 0 ? OrganizationPermission.ViewReports : permission);
    }

    private sealed class SetupVerificationScope : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The counter is never decremented below zero, and _disposed turns repeated Dispose
            // calls into no-ops. The other three scope classes follow the same pattern.
            if (SetupVerificationDepth.Value > 0)
            {
                SetupVerificationDepth.Value--;
            }
            _disposed = true;
        }
    }

    private sealed class ConnectionDiagnosticsScope : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            if (ConnectionDiagnosticsDepth.Value > 0)
            {
                ConnectionDiagnosticsDepth.Value--;
            }
            _disposed = true;
        }
    }

    private sealed class ReportReadScope : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            if (ReportReadDepth.Value > 0)
            {
                ReportReadDepth.Value--;
            }
            _disposed = true;
        }
    }

    private sealed class SensitiveUsersDirectoryScope : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            if (SensitiveUsersDirectoryDepth.Value > 0)
            {
                SensitiveUsersDirectoryDepth.Value--;
            }
            _disposed = true;
        }
    }
}
