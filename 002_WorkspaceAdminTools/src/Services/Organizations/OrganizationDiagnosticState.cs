/*
 * Keeps per-organization diagnostic state, keyed by organization Guid, in one indented JSON file.
 * Load reads the file and turns any result still marked Running into a Warning, because a stored
 * run can no longer be in progress. Save writes to a temporary file and then moves it over the
 * real one. Neither method throws: a failed Load returns an empty dictionary, and a failed Save is
 * ignored. On non-Windows systems the folder and files are limited to the owning user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using WorkspaceAdminTools.Core.Connectors.Diagnostics;

namespace WorkspaceAdminTools.Services.Organizations;

public sealed class OrganizationDiagnosticState
{
    public string ConnectionStatus { get; set; } = "Not tested";
    public string LastTested { get; set; } = "Never";
    public List<ConnectorDiagnosticResult> Results { get; set; } = new();
}

public sealed class OrganizationDiagnosticStateStore
{
    private readonly string _path;
    private readonly JsonSerializerOptions _options = new() { WriteIndented = true };

    public OrganizationDiagnosticStateStore(string? path = null)
    {
        // An explicit path wins; otherwise, when demo isolation is active, the file goes under the
        // isolation root's diagnostics folder, and if not, under the user's ApplicationData
        // folder.
        _path = path ?? (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive
            ? Path.Combine(WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsolationRoot, "diagnostics", "organization-diagnostics.json")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WorkspaceAdminTools", "organization-diagnostics.json"));
    }

    public Dictionary<Guid, OrganizationDiagnosticState> Load()
    {
        try
        {
            if (!File.Exists(_path)) return new Dictionary<Guid, OrganizationDiagnosticState>();
            // A file holding JSON null deserializes to null, so it falls back to an empty
            // dictionary.
            var loaded = JsonSerializer.Deserialize<Dictionary<Guid, OrganizationDiagnosticState>>(File.ReadAllText(_path), _options) ?? new();
            foreach (var state in loaded.Values)
            {
                for (var i = 0; i < state.Results.Count; i++)
                {
                    var result = state.Results[i];
                    // A Running result is replaced with a new object that keeps its identity
                    // fields and IsRequired but carries a Warning and a rerun hint.
                    if (result.Status == ConnectorDiagnosticStatus.Running)
                    {
                        state.Results[i] = new ConnectorDiagnosticResult
                        {
                            Key = result.Key,
                            Name = result.Name,
                            Description = result.Description,
                            Status = ConnectorDiagnosticStatus.Warning,
                            Message = "The previous diagnostic run was interrupted when the application closed.",
                            SuggestedAction = "Run Test connection again.",
                            IsRequired = result.IsRequired,
                            CompletedAt = DateTimeOffset.Now
                        };
                        // One interrupted result is enough to overwrite the organization's overall
                        // status.
                        state.ConnectionStatus = "Previous test was interrupted.";
                    }
                }
            }
            return loaded;
        }
        catch
        {
            // A read or parse failure discards all saved state instead of stopping the caller.
            return new Dictionary<Guid, OrganizationDiagnosticState>();
        }
    }

    public void Save(Dictionary<Guid, OrganizationDiagnosticState> states)
    {
        try
        {
            var directory = Path.GetDirectoryName(_path)!;
            Directory.CreateDirectory(directory);
            Restrict(directory, directory: true);
            // Writing beside the target and then moving it means an interrupted write cannot leave
            // a truncated file at the real path.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(states, _options));
            // Permissions are tightened before the move, so the file appears at its final path
            // already restricted.
            Restrict(temp, directory: false);
            File.Move(temp, _path, overwrite: true);
            Restrict(_path, directory: false);
        }
        catch
        {
            // Diagnostic persistence is useful but must not interrupt the administrative task.
        }
    }

    private static void Restrict(string path, bool directory)
    {
        // Unix mode bits do not apply on Windows, so nothing is changed there.
        if (OperatingSystem.IsWindows()) return;
        try
        {
            // Directories get owner read, write and execute (0700), and files get owner read and
            // write (0600).
            File.SetUnixFileMode(path, directory
                ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                : UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
            // XDG or a custom volume may not support POSIX permissions. The file is still kept in the
            // user's private ApplicationData directory and the operation remains non-fatal.
        }
    }
}
