/*
 * Keeps a local SQLite history of administrative operations and forwards each recorded operation
 * to a command audit ledger and, when configured, to a cloud audit dispatcher. RecordAsync redacts
 * the result's output, error and command preview, inserts one row, appends to the ledger, and only
 * then tries the cloud dispatch, so a cloud failure never undoes the local row or the ledger
 * entry. Every database access goes through OpenAsync, which creates the directory and table, adds
 * any missing columns and tightens file permissions before handing back an open connection. The
 * cloud dispatcher and actor provider are static, so configuring them once affects every instance.
 */
using System.Data.Common;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Audit;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.History;

public sealed class AdministrativeHistoryService
{
    /// <summary>
    /// Defaults to a folder under the user's application data; the constructor may replace it, and
    /// OpenAsync creates the parent directory on demand.
    /// </summary>
    public string DatabasePath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WorkspaceAdminTools", "history.db");

    private readonly CommandAuditLedger _auditLedger;
    /// <summary>
    /// Static and nullable: RecordAsync skips cloud auditing until ConfigureCloudAudit has been
    /// called.
    /// </summary>
    private static AdministrativeCloudAuditDispatcher? _cloudAudit;
    private static Func<Models.Identity.AuthenticatedUser?>? _actorProvider;
    /// <summary>
    /// Yields an empty string when no provider is configured or the provider returns no user.
    /// </summary>
    internal static string CurrentActorEmail => _actorProvider?.Invoke()?.Email ?? "";

    /// <summary>
    /// Passing null for either argument keeps the default path or creates a new ledger.
    /// </summary>
    public AdministrativeHistoryService(string? databasePath = null, CommandAuditLedger? auditLedger = null)
    {
        if (databasePath != null) DatabasePath = databasePath;
        _auditLedger = auditLedger ?? new CommandAuditLedger();
    }

    public static void ConfigureCloudAudit(IAdministrativeCloudAuditWriter writer)
        => _cloudAudit = new AdministrativeCloudAuditDispatcher(writer);

    public static void ConfigureActorProvider(Func<Models.Identity.AuthenticatedUser?> provider)
        => _actorProvider = provider;

    /// <summary>
    /// The EventId and timestamp stored in the row are the same values passed to the cloud
    /// dispatcher, so the local and cloud records can be matched.
    /// </summary>
    public async Task RecordAsync(string action, OrganizationProfile organization, string target, string? secondaryTarget, AdministrativeOperationResult result)
    {
        // This redacted copy is what gets stored and forwarded; the success flag, exit code and
        // connector pass through unchanged.
        var safeResult = new AdministrativeOperationResult(result.Success, result.ExitCode, SensitiveDataSanitizer.Redact(result.StandardOutput),
            SensitiveDataSanitizer.Redact(result.StandardError), SensitiveDataSanitizer.Redact(result.CommandPreview), result.ConnectorMethod);
        var eventId = Guid.NewGuid().ToString("D");
        var occurredUtc = DateTimeOffset.UtcNow;
        // The actor is read once so the three actor columns describe the same user; with no
        // provider or no user they are stored as empty strings.
        var actor = _actorProvider?.Invoke();
        await using var connection = await OpenAsync(); await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO AdministrativeOperations
(EventId,Timestamp,Organization,ActorUserId,ActorDisplayName,ActorEmail,Action,Target,SecondaryTarget,Connector,Success,Summary,Command,ExitCode,StandardOutput,StandardError,OrganizationId)
VALUES ($eventId,$time,$organization,$actorId,$actorName,$actorEmail,$action,$target,$secondary,$connector,$success,$summary,$command,$exit,$stdout,$stderr,$orgId);
""";
        command.Parameters.AddWithValue("$eventId", eventId);
        // Round-trip "O" text of a UTC time always carries a +00:00 offset, so for rows written
        // here LoadAsync's text ORDER BY matches chronological order.
        command.Parameters.AddWithValue("$time", occurredUtc.ToString("O"));
        command.Parameters.AddWithValue("$organization", organization.DisplayName);
        // Hyphenated "D" form, the same form LoadAsync filters on.
        command.Parameters.AddWithValue("$orgId", organization.Id.ToString("D"));
        command.Parameters.AddWithValue("$actorId", actor?.GoogleSubject ?? "");
        command.Parameters.AddWithValue("$actorName", actor?.DisplayName ?? "");
        command.Parameters.AddWithValue("$actorEmail", actor?.Email ?? "");
        command.Parameters.AddWithValue("$action", action); command.Parameters.AddWithValue("$target", target);
        command.Parameters.AddWithValue("$secondary", secondaryTarget ?? "");
        command.Parameters.AddWithValue("$connector", safeResult.ConnectorMethod);
        command.Parameters.AddWithValue("$success", safeResult.Success ? 1 : 0);
        // The summary is a fixed phrase chosen by the flag, not taken from the output.
        command.Parameters.AddWithValue("$summary", safeResult.Success ? "Completed successfully." : "Operation failed.");
        command.Parameters.AddWithValue("$command", safeResult.CommandPreview);
        command.Parameters.AddWithValue("$exit", safeResult.ExitCode);
        command.Parameters.AddWithValue("$stdout", safeResult.StandardOutput);
        command.Parameters.AddWithValue("$stderr", safeResult.StandardError);
        // If the insert throws, no ledger entry is appended and no cloud record is attempted.
        await command.ExecuteNonQueryAsync();
        await _auditLedger.AppendAsync(action, organization, target, secondaryTarget, safeResult);
        // Runs last and only once a dispatcher is configured; any exception it throws is
        // swallowed.
        if (_cloudAudit is not null)
        {
            try { await _cloudAudit.RecordIfMutationAsync(eventId, occurredUtc, action, organization, target,
                secondaryTarget, safeResult); }
            catch { /* administrative execution and durable local audit must not fail after Google sync */ }
        }
    }

    /// <summary>
    /// With a null organizationId, $orgId is bound to NULL and the first OR branch matches every
    /// row; otherwise only rows whose OrganizationId text equals the GUID in "D" form are returned.
    /// Rows that received the migrated default '' appear only in the unfiltered result. Results are
    /// newest first.
    /// </summary>
    public async Task<IReadOnlyList<AdministrativeHistoryRecord>> LoadAsync(Guid? organizationId = null)
    {
        await using var connection = await OpenAsync(); await using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id,EventId,Timestamp,Organization,ActorUserId,ActorDisplayName,ActorEmail,Action,Target,SecondaryTarget,Connector,Success,Summary,Command,ExitCode,StandardOutput,StandardError,OrganizationId FROM AdministrativeOperations WHERE ($orgId IS NULL OR OrganizationId=$orgId) ORDER BY Timestamp DESC;";
        command.Parameters.AddWithValue("$orgId", organizationId?.ToString("D") ?? (object)DBNull.Value);
        var records = new List<AdministrativeHistoryRecord>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) records.Add(new AdministrativeHistoryRecord { Id = reader.GetInt64(0), EventId = reader.GetString(1), Timestamp = DateTimeOffset.Parse(reader.GetString(2)), Organization = reader.GetString(3), ActorUserId = reader.GetString(4), ActorDisplayName = reader.GetString(5), ActorEmail = reader.GetString(6), Action = reader.GetString(7), Target = reader.GetString(8), SecondaryTarget = reader.GetString(9), Connector = reader.GetString(10), Success = reader.GetInt32(11) == 1, Summary = reader.GetString(12), Command = reader.GetString(13), ExitCode = reader.GetInt32(14), StandardOutput = reader.GetString(15), StandardError = reader.GetString(16), OrganizationId = reader.GetString(17) });
        return records;
    }

    /// <summary>
    /// Used for every read and write; the caller owns and disposes the returned connection.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        var connection = new SqliteConnection($"Data Source={DatabasePath}"); await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // A freshly created table lacks OrganizationId; the loop below adds it.
        command.CommandText = "CREATE TABLE IF NOT EXISTS AdministrativeOperations\n(Id INTEGER PRIMARY KEY AUTOINCREMENT, EventId TEXT NOT NULL DEFAULT '', Timestamp TEXT NOT NULL, Organization TEXT NOT NULL,\n ActorUserId TEXT NOT NULL DEFAULT '', ActorDisplayName TEXT NOT NULL DEFAULT '', ActorEmail TEXT NOT NULL DEFAULT '', Action TEXT NOT NULL,\n Target TEXT NOT NULL, SecondaryTarget TEXT NOT NULL, Connector TEXT NOT NULL, Success INTEGER NOT NULL,\n Summary TEXT NOT NULL, Command TEXT NOT NULL, ExitCode INTEGER NOT NULL, StandardOutput TEXT NOT NULL, StandardError TEXT NOT NULL);";
        await command.ExecuteNonQueryAsync();
        command.CommandText = "PRAGMA table_info(AdministrativeOperations);";
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var columnReader = await command.ExecuteReaderAsync())
            while (await columnReader.ReadAsync()) columns.Add(columnReader.GetString(1));
        // Each listed column missing from a table created before it existed is added as TEXT NOT
        // NULL DEFAULT '', so existing rows get empty strings and the INSERT and SELECT column
        // lists work against any such table.
        foreach (var column in new[] { "EventId", "ActorUserId", "ActorDisplayName", "ActorEmail", "OrganizationId" })
            if (!columns.Contains(column))
            {
                // The column name comes from the fixed array above, not from input.
                command.CommandText = $"ALTER TABLE AdministrativeOperations ADD COLUMN {column} TEXT NOT NULL DEFAULT '';";
                await command.ExecuteNonQueryAsync();
            }
        RestrictLocalAuditStorage();
        return connection;
    }

    /// <summary>
    /// On non-Windows systems, limits the database folder to owner read, write and execute and the
    /// database and its sidecar files to owner read and write; any failure is ignored so opening
    /// still succeeds.
    /// </summary>
    private void RestrictLocalAuditStorage()
    {
        if (OperatingSystem.IsWindows()) return;
        try
        {
            File.SetUnixFileMode(Path.GetDirectoryName(DatabasePath)!,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.SetUnixFileMode(DatabasePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // SQLite's -wal and -shm files are not always present, so each one is changed only if
            // it exists.
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                var sibling = DatabasePath + suffix;
                if (File.Exists(sibling)) File.SetUnixFileMode(sibling, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch { }
    }
}
