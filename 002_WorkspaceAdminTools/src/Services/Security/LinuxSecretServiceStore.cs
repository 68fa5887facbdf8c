/*
 * Stores secrets through the secret-tool program, tagging each entry with
 * application=WorkspaceAdminTools plus the caller's key. Each public method runs one secret-tool
 * subcommand via RunAsync, which returns the exit code, stdout and stderr. Values travel as Base64
 * text: they are written on stdin for store and read from stdout for lookup. Unexpected exits
 * become InvalidOperationException through Failure, a missing program becomes
 * PlatformNotSupportedException, and a hang past 15 seconds becomes TimeoutException.
 */
using System.Diagnostics;

namespace WorkspaceAdminTools.Services.Security;

internal sealed class LinuxSecretServiceStore : ILocalSecretStore
{
    private static readonly TimeSpan ProcessTimeout = TimeSpan.FromSeconds(15);

    public async Task<byte[]?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        var (code, stdout, stderr) = await RunAsync(["lookup", "application", "WorkspaceAdminTools", "key", key], null, cancellationToken);
        // Exit code 1 is read as no stored value, so the method returns null instead of failing.
        if (code == 1) return null;
        if (code != 0) throw Failure("read", code, stderr);
        // Trim drops the trailing newline before Base64 decoding; output that is not valid Base64
        // throws FormatException.
        return Convert.FromBase64String(stdout.Trim());
    }

    public async Task SetAsync(string key, byte[] value, CancellationToken cancellationToken = default)
    {
        var (code, _, stderr) = await RunAsync(
            ["store", "--label=Workspace Admin Tools", "application", "WorkspaceAdminTools", "key", key],
            Convert.ToBase64String(value), cancellationToken);
        if (code != 0) throw Failure("store", code, stderr);
    }

    public async Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        var (code, _, stderr) = await RunAsync(["clear", "application", "WorkspaceAdminTools", "key", key], null, cancellationToken);
        // Exit 1 is tolerated here too, so clearing a key that was never stored does not throw.
        if (code is not 0 and not 1) throw Failure("delete", code, stderr);
    }

    private static InvalidOperationException Failure(string operation, int code, string stderr)
    {
        var detail = string.IsNullOrWhiteSpace(stderr) ? "No diagnostic was returned." : stderr.Trim();
        return new InvalidOperationException($"Linux Secret Service could not {operation} secure data (exit {code}). {detail}");
    }

    private static async Task<(int Code, string Stdout, string Stderr)> RunAsync(
        string[] arguments, string? input, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo("secret-tool")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // ArgumentList passes each argument separately and without shell quoting, so a key
        // containing spaces or quotes stays one argument.
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);

        Process process;
        try { process = Process.Start(startInfo) ?? throw new PlatformNotSupportedException("secret-tool is required for secure token storage on Linux."); }
        catch (System.ComponentModel.Win32Exception exception)
        { throw new PlatformNotSupportedException("secret-tool is required for secure token storage on Linux.", exception); }
        using (process)
        using (var timeout = new CancellationTokenSource(ProcessTimeout))
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token))
        {
            // Both output streams start draining before stdin is written and before the wait, so a
            // child that fills a pipe buffer cannot stall the exit wait.
            var stdout = process.StandardOutput.ReadToEndAsync(linked.Token);
            var stderr = process.StandardError.ReadToEndAsync(linked.Token);
            if (input is not null) await process.StandardInput.WriteAsync(input);
            process.StandardInput.Close();
            try
            {
                await process.WaitForExitAsync(linked.Token);
                return (process.ExitCode, await stdout, await stderr);
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                // Only the internal timeout, and not the caller's token, maps to TimeoutException;
                // the kill is best effort and its errors are ignored.
                try { process.Kill(entireProcessTree: true); } catch { }
                throw new TimeoutException($"Linux Secret Service did not respond within {ProcessTimeout.TotalSeconds:N0} seconds.");
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation also kills the child process and then rethrows the original
                // cancellation.
                try { process.Kill(entireProcessTree: true); } catch { }
                throw;
            }
        }
    }
}
