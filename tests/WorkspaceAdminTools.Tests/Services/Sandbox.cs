using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Demo;
using Xunit;

namespace WorkspaceAdminTools.Tests.Services;

// Tests that change process-wide state (environment, demo mode, authorization) run alone.
[CollectionDefinition("Process state", DisableParallelization = true)]
public sealed class ProcessStateCollection;

/// <summary>
/// A throw-away machine for one test: the application data folder (XDG_CONFIG_HOME) in a temp
/// folder, and on PATH a file-backed `secret-tool` (the OS keychain this machine lacks) and a `gam`
/// that logs its arguments to $GAMCFGDIR/calls and prints the first reply whose pattern the
/// arguments contain (files $GAMCFGDIR/reply-N: pattern line, then the output). The program's
/// process-wide state (AppState, the demo runtime, the signed-in session) is put back afterwards.
/// </summary>
public sealed class Sandbox : IDisposable
{
    private readonly AppState _state = new();
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private int _replies;
    public string Root { get; } = Directory.CreateTempSubdirectory("wat-test-").FullName;
    public string GamFolder => Path.Combine(Root, "gamcfg");
    public List<OrganizationPermission> Asked { get; } = [];

    public Sandbox()
    {
        var bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName;
        Directory.CreateDirectory(GamFolder);
        // GetFolderPath answers "" for a folder that does not exist, so the data folder's parent must.
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Script(Path.Combine(bin, "secret-tool"), """
            d="$XDG_CONFIG_HOME/secrets"; mkdir -p "$d"; op=$1; for a; do k=$a; done
            case $op in lookup) cat "$d/$k" 2>/dev/null || exit 1;; store) cat > "$d/$k";; clear) rm -f "$d/$k";; esac
            """);
        Script(Path.Combine(bin, "gam"), """
            echo "$*" >> "$GAMCFGDIR/calls"
            [ -f "$GAMCFGDIR/sleep" ] && sleep "$(cat "$GAMCFGDIR/sleep")"
            for f in "$GAMCFGDIR"/reply-*; do
              [ -f "$f" ] || continue; p=$(head -n 1 "$f")
              case "$*" in *"$p"*) tail -n +2 "$f"; exit 0;; esac
            done
            """);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + _path);
    }

    private static void Script(string path, string body)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>Signs a session in whose resolver records each permission asked and refuses those not allowed.</summary>
    public void SignIn(Func<OrganizationPermission, bool>? allow = null) =>
        OrganizationExecutionAuthorizationGuard.Configure((_, permission) =>
        {
            lock (Asked) Asked.Add(permission);
            return allow is null || allow(permission) ? null : "Denied: " + permission;
        });

    public OrganizationProfile GamOrganization(string domain = "example.com") => new()
    {
        Name = domain, Domain = domain, ConnectorType = ConnectorType.Gam,
        Gam = new GamConnectorSettings { ExecutablePath = Path.Combine(Root, "bin", "gam"), ConfigurationDirectory = GamFolder }
    };

    public void Reply(string pattern, string output) =>
        File.WriteAllText(Path.Combine(GamFolder, "reply-" + _replies++), pattern + "\n" + output + "\n");

    public string[] GamCalls => File.Exists(Path.Combine(GamFolder, "calls")) ? File.ReadAllLines(Path.Combine(GamFolder, "calls")) : [];

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        OrganizationExecutionAuthorizationGuard.Clear();
        DemoModeRuntime.Reset();
        _state.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
