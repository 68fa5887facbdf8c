using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace WorkspaceAdminTools.Services.Updates;

/// <summary>
/// Checks the release manifest of the chosen channel for a newer version of this platform's
/// package, optionally downloads it and verifies its size and SHA-256 (against the manifest and
/// the published checksum file), and raises UpdateReady when a background check finds one.
/// </summary>
public sealed class GitHubUpdateService
{
    private const string ReleaseRepository = "WorkspaceAdminTools/WorkspaceAdminTools";
    /// <summary>
    /// Redirects are not followed. A redirect response is not a success status, so the request
    /// fails instead of moving elsewhere. The ten-minute timeout also covers the whole package
    /// download.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };
    private readonly object _sync = new();
    private CancellationTokenSource? _schedule;
    private UpdateChannel _channel = UpdateChannel.Stable;
    private bool _downloadAutomatically;
    private UpdateCheckResult? _lastResult;
    private DateTimeOffset _lastCheckUtc;
    private TimeSpan _interval = TimeSpan.FromHours(12);

    public static GitHubUpdateService Instance { get; } = new();

    public static string CurrentVersion =>
        (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version is { } version
            ? $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}"
            : "0.0.0";

    public event EventHandler<UpdateCheckResult>? UpdateReady;

    public void SetChannel(UpdateChannel channel)
    {
        lock (_sync)
        {
            // A result from another channel must not be returned, so changing channel drops it.
            if (_channel != channel) _lastResult = null;
            _channel = channel;
        }
    }

    /// <summary>Restarts the background schedule with the given preferences; checking off stops it.</summary>
    public void Start(bool checkAutomatically, bool downloadAutomatically, int intervalHours, UpdateChannel channel = UpdateChannel.Stable)
    {
        CancellationTokenSource schedule;
        lock (_sync)
        {
            // The previous loop is cancelled before a new one can start.
            _schedule?.Cancel();
            _schedule = null;
            _downloadAutomatically = downloadAutomatically;
            // Clamped to one hour through one week: 0 becomes 1 and 500 becomes 168.
            _interval = TimeSpan.FromHours(Math.Clamp(intervalHours, 1, 168));
            if (_channel != channel) _lastResult = null;
            _channel = channel;
            // Returning here leaves no schedule, so turning automatic checks off stops them.
            if (!checkAutomatically) return;
            schedule = _schedule = new CancellationTokenSource();
        }

        // Not awaited; the loop catches every exception itself.
        _ = RunScheduleAsync(schedule.Token);
    }

    private async Task RunScheduleAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var result = await CheckAsync(false, cancellationToken);
                if (result.UpdateAvailable) UpdateReady?.Invoke(this, result);
                await Task.Delay(_interval, cancellationToken);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception exception)
            {
                Logging.ApplicationLog.Error("The automatic update check failed.", exception);
                // A failed check waits the full interval before trying again.
                try { await Task.Delay(_interval, cancellationToken); } catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>Without force, a result younger than the check interval is returned again.</summary>
    public async Task<UpdateCheckResult> CheckAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        UpdateChannel channel;
        bool download;
        lock (_sync)
        {
            // With a 12-hour interval, for example, a result from 3 hours ago is returned without
            // any request.
            if (!force && _lastResult is not null && DateTimeOffset.UtcNow - _lastCheckUtc < _interval) return _lastResult;
            channel = _channel;
            download = _downloadAutomatically;
        }

        var current = CurrentVersion;
        var platform = UpdateReleasePolicy.DetectCurrentPlatform();
        var manifestUri = new Uri($"{UpdateReleasePolicy.EvtetixDownloadBase}/{channel.ToString().ToLowerInvariant()}/manifest.json");
        ValidatedBoxUpdateManifest manifest;
        try
        {
            using var document = JsonDocument.Parse(await Client.GetStringAsync(manifestUri, cancellationToken));
            // The manifest is checked against this repository, platform and running version. A
            // manifest offering nothing newer surfaces as UpdateRollbackException.
            manifest = UpdateReleasePolicy.ParseBoxManifest(document.RootElement, ReleaseRepository, platform, Version.Parse(current));
        }
        catch (UpdateRollbackException rollback)
        {
            // A version that is not newer is remembered as an ordinary "no update" result. Any
            // other failure propagates and is not remembered.
            return Remember(new UpdateCheckResult(false, current, rollback.Version,
                rollback.SameVersion ? $"Workspace Admin Tools {current} is up to date." : $"The {channel} channel offers no newer version than {current}."));
        }

        var releaseUrl = $"{UpdateReleasePolicy.EvtetixDownloadBase}/releases/{manifest.VersionText}/";
        if (!download)
            return Remember(new UpdateCheckResult(true, current, manifest.VersionText,
                $"Workspace Admin Tools {manifest.VersionText} is available.", null, releaseUrl));

        var path = await DownloadAsync(manifest, cancellationToken);
        return Remember(new UpdateCheckResult(true, current, manifest.VersionText,
            $"Workspace Admin Tools {manifest.VersionText} is downloaded and verified.", path, releaseUrl));
    }

    private UpdateCheckResult Remember(UpdateCheckResult result)
    {
        lock (_sync)
        {
            _lastResult = result;
            _lastCheckUtc = DateTimeOffset.UtcNow;
        }

        return result;
    }

    private static async Task<string> DownloadAsync(ValidatedBoxUpdateManifest manifest, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(Path.GetTempPath(), "WorkspaceAdminTools", "updates", manifest.VersionText);
        Directory.CreateDirectory(folder);
        var checksumUri = new Uri(manifest.DownloadUri, manifest.Sha256FileName);
        var checksumText = await Client.GetStringAsync(checksumUri, cancellationToken);
        // The published checksum must agree with the manifest before the package is fetched, so a
        // mismatch costs no package download.
        if (checksumText.Length > UpdateReleasePolicy.MaximumChecksumBytes ||
            UpdateReleasePolicy.ParseChecksum(checksumText, manifest.PackageName) != manifest.Sha256)
            throw new InvalidDataException("The published checksum does not match the release manifest.");

        var path = Path.Combine(folder, manifest.PackageName);
        // The package takes its final name only after size and hash pass, so this method never
        // leaves an unverified download under that name.
        var partial = path + ".partial";
        using (var response = await Client.GetAsync(manifest.DownloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            // Checked early when the server sends a length. Without that header, the size check on
            // disk below still applies.
            if (response.Content.Headers.ContentLength is { } length && length != manifest.PackageSize)
                throw new InvalidDataException("The update package size does not match the release manifest.");
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var output = File.Create(partial);
            await input.CopyToAsync(output, cancellationToken);
        }

        string digest;
        await using (var stream = File.OpenRead(partial))
        {
            if (stream.Length != manifest.PackageSize)
            {
                // Closed first because an open file cannot be deleted on Windows.
                stream.Close();
                File.Delete(partial);
                throw new InvalidDataException("The update package size does not match the release manifest.");
            }

            // Lowercase hex, compared ordinally with the manifest value.
            digest = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
        }

        if (digest != manifest.Sha256)
        {
            File.Delete(partial);
            throw new InvalidDataException("The downloaded update failed SHA-256 verification.");
        }

        // Replaces an earlier download of the same version.
        File.Move(partial, path, overwrite: true);
        return path;
    }

    public static string InstallationInstructions(string downloadedPath, string version) =>
        $"Workspace Admin Tools {version} is downloaded and verified:\n{downloadedPath}\n\n" +
        (OperatingSystem.IsMacOS()
            ? "Quit Workspace Admin Tools, open the disk image and drag the application to Applications, replacing the current one."
            : "Quit Workspace Admin Tools, then run the setup program to install the update.");

    /// <summary>Shows the downloaded package in the system file manager.</summary>
    public static void OpenInstallerLocation(string downloadedPath)
    {
        var folder = Path.GetDirectoryName(downloadedPath) ?? downloadedPath;
        // Shell execute opens the folder in the system file manager rather than starting it as a
        // program.
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }
}
