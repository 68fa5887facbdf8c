/*
 * Runs one GAM invocation per call and reports the outcome as an AdministrativeOperationResult.
 * Authorization is checked before either demo check, so demo use still needs the permission. The
 * real path builds the argument list, borrows a managed configuration directory for the run when
 * needed, starts the process with both streams redirected, and waits using the caller's token plus
 * an optional timeout. Caller cancellation propagates as an exception, while other failures inside
 * the run become a failed result.
 */
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;

namespace WorkspaceAdminTools.Services.Connectors;

/// <summary>
/// Authorizes GAM commands, then runs the organization's configured gam executable (GAMCFGDIR set to
/// its configuration folder, "select" of its section, its additional arguments, then the command).
/// Demo mode returns simulated output instead, and the standalone Demo never starts a process.
/// </summary>
public sealed class GamCommandRunner
{
    public async Task<AdministrativeOperationResult> RunAsync(
        OrganizationProfile organization,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken = default,
        OrganizationPermission? requiredPermission = null,
        TimeSpan? timeout = null)
    {
        string? failure = OrganizationExecutionAuthorizationGuard.Validate(
            organization,
            requiredPermission ?? ConnectorOperationPermissionClassifier.Gam(arguments));
        if (failure != null) return new AdministrativeOperationResult(false, -1, string.Empty, failure, "GAM command blocked", "GAM");
        if (Demo.DemoModeRuntime.IsActive)
            return new AdministrativeOperationResult(true, 0, BuildDemoOutput(arguments), string.Empty,
                "Demo Mode — no GAM command was executed.", "Demo simulation");
        if (Demo.DemoIsolationGate.IsActive)
            return new AdministrativeOperationResult(false, -1, string.Empty,
                "GAM execution is permanently disabled in the standalone Demo.", "demo-only", "Demo");

        var settings = organization.Gam;
        var commandLine = new List<string>();
        // For example, section " sales " with no additional arguments and [print, users, query,
        // orgUnitPath=/A B] gives select, sales, print, users, query, orgUnitPath=/A B.
        if (!string.IsNullOrWhiteSpace(settings.Section)) commandLine.AddRange(["select", settings.Section.Trim()]);
        // A null separator array splits the extra arguments on any whitespace, so none of them can
        // contain a space.
        commandLine.AddRange(settings.AdditionalArguments.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        commandLine.AddRange(arguments);
        // The preview quotes arguments that contain spaces for display only. The process receives
        // them unquoted through ArgumentList.
        string preview = "gam " + string.Join(' ', commandLine.Select(argument => argument.Contains(' ') ? "\"" + argument + "\"" : argument));
        if (string.IsNullOrWhiteSpace(settings.ExecutablePath) || !File.Exists(settings.ExecutablePath))
            return new AdministrativeOperationResult(false, -1, string.Empty, "The GAM executable configured for this organization was not found.", preview, "GAM");

        Security.ManagedGamConfigurationLease? lease = null;
        try
        {
            string configurationDirectory = settings.ConfigurationDirectory;
            // A managed bundle is materialized only when no configuration directory is set, and
            // its lease is released in finally once the run ends or fails.
            if (string.IsNullOrWhiteSpace(configurationDirectory) && !string.IsNullOrWhiteSpace(settings.ManagedConfigurationBundlePath))
            {
                lease = await new Security.ManagedGamConfigurationService(null).MaterializeAsync(settings.ManagedConfigurationBundlePath, cancellationToken);
                configurationDirectory = lease.DirectoryPath;
            }

            var start = new System.Diagnostics.ProcessStartInfo(settings.ExecutablePath)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var argument in commandLine) start.ArgumentList.Add(argument);
            if (!string.IsNullOrWhiteSpace(configurationDirectory)) start.Environment["GAMCFGDIR"] = configurationDirectory;

            using var process = System.Diagnostics.Process.Start(start)
                ?? throw new InvalidOperationException("The GAM process could not be started.");
            // Both streams start reading before the wait so the child cannot stall on a full pipe.
            // They use CancellationToken.None so the buffered text can still be awaited after a
            // kill.
            var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
            // The linked source fires on either caller cancellation or the optional timeout. With
            // no timeout, only the caller can cancel.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (timeout is { } span) limit.CancelAfter(span);
            try
            {
                await process.WaitForExitAsync(limit.Token);
            }
            catch (OperationCanceledException)
            {
                // Kill throws InvalidOperationException if the process has already exited, and
                // that is ignored.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                // Caller cancellation is rethrown, so reaching the next line means the timeout
                // fired and timeout has a value.
                cancellationToken.ThrowIfCancellationRequested();
                return new AdministrativeOperationResult(false, -1, await output, $"GAM did not finish within {timeout!.Value.TotalSeconds:0} seconds and was stopped.", preview, "GAM");
            }

            // Success means exit code 0, and the exit code is passed through together with both
            // streams.
            return new AdministrativeOperationResult(process.ExitCode == 0, process.ExitCode, await output, await error, preview, "GAM");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Errors such as a failed process start or a failed bundle materialization become a
            // failed result carrying the exception message.
            return new AdministrativeOperationResult(false, -1, string.Empty, exception.Message, preview, "GAM");
        }
        finally
        {
            if (lease is not null) await lease.DisposeAsync();
        }
    }

    private static string BuildDemoOutput(IReadOnlyList<string> arguments)
    {
        string text = string.Join(' ', arguments).ToLowerInvariant();
        if (text.Contains(" show pop", StringComparison.Ordinal)) return "POP: disabled";
        if (text.Contains(" show imap", StringComparison.Ordinal)) return "IMAP: enabled\nAuto Expunge: true\nExpunge Behavior: archive";
        if (text.Contains(" show sendas", StringComparison.Ordinal) || text.Contains(" info sendas", StringComparison.Ordinal))
        {
            // The second argument is echoed back as the send-as address.
            string? address = arguments.Count > 1 ? arguments[1] : "demo.admin@demo.invalid";
            return $"SendAs Address: {address}\nIsPrimary: True\nDefault: True\nSignature:";
        }
        if (text.Contains(" show filters", StringComparison.Ordinal)) return "[]";
        if (text.Contains("print filelist", StringComparison.Ordinal) || text.Contains("show fileinfo", StringComparison.Ordinal)
            || text.Contains("print drivefileacls", StringComparison.Ordinal)) return string.Empty;
        return "Demo Mode — simulated GAM command completed successfully.";
    }
}
