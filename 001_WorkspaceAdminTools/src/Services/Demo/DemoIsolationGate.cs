/*
 * Sets up process-wide isolation before the demo starts. Activate creates a unique temporary home
 * tree and points home, config, data, cache, PATH and git settings into it. It clears cloud and
 * tool credential variables and sends all proxied HTTP to a loopback port. Other demo code calls
 * AssertActive to refuse to run without this setup. The domain checks limit the demo to the two
 * demo domains and hosts ending in .invalid.
 */
using System.Net;

namespace WorkspaceAdminTools.Services.Demo;

public static class DemoIsolationGate
{
    /// <summary>
    /// Lock object for Activate; readers of the fields below do not take it.
    /// </summary>
    private static readonly object Sync = new();
    private static bool _active;
    private static string _requestedRole = "Owner";
    private static string _isolationRoot = string.Empty;

    public static bool IsActive => _active;
    public static string RequestedRole => _requestedRole;
    public static string IsolationRoot => _isolationRoot;

    /// <summary>
    /// Runs only once per process; calls after success return at once, even if they pass a
    /// different role.
    /// </summary>
    public static void Activate(string? requestedRole = null)
    {
        lock (Sync)
        {
            if (_active) return;
            // Runs before anything is created or changed, so an unknown role throws and leaves the
            // process untouched and the gate inactive.
            _requestedRole = NormalizeRole(requestedRole);
            // Combining the process id with a new Guid gives each activation its own folder under
            // the system temp path.
            _isolationRoot = Path.Combine(
                Path.GetTempPath(),
                "workspace-admin-tools-standalone-demo",
                $"{Environment.ProcessId}-{Guid.NewGuid():N}");
            Directory.CreateDirectory(_isolationRoot);
            var bin = Path.Combine(_isolationRoot, "bin");
            var config = Path.Combine(_isolationRoot, "config");
            var data = Path.Combine(_isolationRoot, "data");
            var cache = Path.Combine(_isolationRoot, "cache");
            Directory.CreateDirectory(bin);
            Directory.CreateDirectory(config);
            Directory.CreateDirectory(data);
            Directory.CreateDirectory(cache);
            Set("WAT_STANDALONE_DEMO", "1");
            Set("WAT_DEMO_ROLE", _requestedRole);
            Set("HOME", _isolationRoot);
            Set("USERPROFILE", _isolationRoot);
            Set("APPDATA", data);
            Set("LOCALAPPDATA", data);
            Set("XDG_CONFIG_HOME", config);
            Set("XDG_DATA_HOME", data);
            Set("XDG_CACHE_HOME", cache);
            Set("DOTNET_CLI_HOME", _isolationRoot);
            Set("GIT_CONFIG_GLOBAL", Path.Combine(config, "gitconfig"));
            // PATH lists only the new, empty bin folder, so commands are looked up only there.
            Set("PATH", bin);
            // Removes cloud credentials, project ids and tool configuration paths inherited from
            // the parent environment.
            Clear("GOOGLE_APPLICATION_CREDENTIALS");
            Clear("GOOGLE_CLOUD_PROJECT");
            Clear("GCLOUD_PROJECT");
            Clear("CLOUDSDK_CONFIG");
            Clear("GAMCFGDIR");
            Clear("GAMUSERCONFIGDIR");
            Clear("GAMADVANCEDCONFIGFILE");
            Clear("GAM_OAUTHFILE");
            Clear("GAM_SERVICE_ACCOUNT_JSON");
            Clear("FIRESTORE_EMULATOR_HOST");
            // .invalid is a reserved top-level domain that never resolves, so calls to this audit
            // URL cannot connect.
            Set("WORKSPACE_ADMIN_TOOLS_AUDIT_API_URL", "https://blocked.demo.invalid");
            // Both upper- and lower-case proxy variables are set, because tools differ in which
            // spelling they read; they all point at loopback port 9.
            Set("HTTP_PROXY", "http://127.0.0.1:9");
            Set("HTTPS_PROXY", "http://127.0.0.1:9");
            Set("ALL_PROXY", "http://127.0.0.1:9");
            Set("http_proxy", "http://127.0.0.1:9");
            Set("https_proxy", "http://127.0.0.1:9");
            Set("all_proxy", "http://127.0.0.1:9");
            // An empty no-proxy list means no host is exempt from the proxy.
            Set("NO_PROXY", string.Empty);
            Set("no_proxy", string.Empty);
            // BypassProxyOnLocal is false, so local addresses also go through the proxy. The proxy
            // becomes the default for both HttpClient and WebRequest.
            var noProxy = new WebProxy(new Uri("http://127.0.0.1:9")) { BypassProxyOnLocal = false };
            System.Net.Http.HttpClient.DefaultProxy = noProxy;
            WebRequest.DefaultWebProxy = noProxy;
            // Set last, so if an earlier step throws, the gate stays inactive and a later Activate
            // runs the whole setup again with a new folder.
            _active = true;
        }
    }

    /// <summary>
    /// Checks both the in-memory flag and the environment marker, so the flag alone is not enough.
    /// </summary>
    public static void AssertActive()
    {
        if (!_active || !string.Equals(Environment.GetEnvironmentVariable("WAT_STANDALONE_DEMO"), "1", StringComparison.Ordinal))
            throw new InvalidOperationException("Standalone Demo isolation was not activated before application startup.");
    }

    /// <summary>
    /// Trims and ignores case: " Demo.Example " and "host.INVALID" pass, "example.com" fails and
    /// null returns false.
    /// </summary>
    public static bool IsAllowedDemoDomain(string? domain)
    {
        return string.Equals(domain?.Trim(), "demo.example", StringComparison.OrdinalIgnoreCase)
            || string.Equals(domain?.Trim(), "demo2.example", StringComparison.OrdinalIgnoreCase)
            || (domain?.Trim().EndsWith(".invalid", StringComparison.OrdinalIgnoreCase) ?? false);
    }

    public static void AssertAllowedDemoDomain(string? domain)
    {
        if (!IsAllowedDemoDomain(domain))
            throw new InvalidOperationException($"Standalone Demo rejected non-demo domain '{domain}'.");
    }

    /// <summary>
    /// Checks that Activate's effects are in place and that the domain guard rejects a non-demo
    /// domain.
    /// </summary>
    internal static void SelfTest()
    {
        AssertActive();
        if (string.IsNullOrWhiteSpace(_isolationRoot) || !Directory.Exists(_isolationRoot))
            throw new InvalidOperationException("Demo isolation root was not created.");
        if (!string.Equals(Environment.GetEnvironmentVariable("HOME"), _isolationRoot, StringComparison.Ordinal))
            throw new InvalidOperationException("HOME is not isolated.");
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS")))
            throw new InvalidOperationException("GOOGLE_APPLICATION_CREDENTIALS was not cleared.");
        var audit = Environment.GetEnvironmentVariable("WORKSPACE_ADMIN_TOOLS_AUDIT_API_URL") ?? string.Empty;
        if (!audit.Contains("blocked.demo.invalid", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Audit endpoint was not blocked.");
        // Both sides go through GetFullPath, so the same folder written in different forms still
        // compares equal.
        if (!string.Equals(Path.GetFullPath(Environment.GetEnvironmentVariable("PATH") ?? string.Empty), Path.GetFullPath(Path.Combine(_isolationRoot, "bin")), StringComparison.Ordinal))
            throw new InvalidOperationException("PATH is not isolated.");
        AssertAllowedDemoDomain("demo.example");
        AssertAllowedDemoDomain("demo2.example");
        try
        {
            AssertAllowedDemoDomain("example.com");
            // This exception's message does not match the filter below, so it reaches the caller.
            // Only the guard's own rejection is caught.
            throw new InvalidOperationException("A production-like domain passed the Demo domain guard.");
        }
        catch (InvalidOperationException ex) when (ex.Message.StartsWith("Standalone Demo rejected non-demo domain", StringComparison.Ordinal))
        {
        }
    }

    /// <summary>
    /// Maps aliases to the canonical role and returns its canonical casing. Null or blank gives
    /// "Owner", "admin" gives "Administrator", "license-admin" gives "License Admin", "AUDITOR"
    /// gives "Auditor", and "Guest" throws.
    /// </summary>
    private static string NormalizeRole(string? role)
    {
        var normalized = string.IsNullOrWhiteSpace(role) ? "Owner" : role.Trim();
        if (normalized.Equals("Admin", StringComparison.OrdinalIgnoreCase))
            normalized = "Administrator";
        if (normalized.Equals("LicenseAdmin", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("License-Admin", StringComparison.OrdinalIgnoreCase))
            normalized = "License Admin";
        var allowed = new[] { "Owner", "Administrator", "Auditor", "License Admin" };
        foreach (var value in allowed)
        {
            if (string.Equals(value, normalized, StringComparison.OrdinalIgnoreCase))
                return value;
        }
        throw new ArgumentOutOfRangeException(nameof(role), role, "Demo role must be Owner, Administrator, Auditor, or License Admin.");
    }

    private static void Set(string name, string value) => Environment.SetEnvironmentVariable(name, value);
    /// <summary>
    /// Setting the value to null removes the variable from this process's environment.
    /// </summary>
    private static void Clear(string name) => Environment.SetEnvironmentVariable(name, null);
}
