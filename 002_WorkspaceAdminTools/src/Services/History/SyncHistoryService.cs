/*
 * Keeps a local SQLite history of contact synchronization runs, their per-contact changes and
 * per-user calendar sharing states, along with an append-only log of calendar actions. Each public
 * method calls InitializeAsync first, so the tables exist before any read or write, and then opens
 * its own connection through CreateConnection. Runs are written first; their generated Id then
 * keys the change rows written by AddChangesAsync. Calendar states are upserted by source
 * organization, user email and destination organization, and each save also appends an action row.
 * On non-Windows systems the folder and database file are limited to the current user's
 * permissions.
 */
using Microsoft.Data.Sqlite;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Services.Logging;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.History;

/// <summary>
/// Stores history and calendar sync state in a single database file whose location is fixed at
/// construction; every method works through DatabasePath.
/// </summary>
public sealed class SyncHistoryService : ICalendarSyncStateStore
{
    /// <summary>
    /// Always a full path. It is either the caller's path expanded by Path.GetFullPath, or
    /// history.db inside a WorkspaceAdminTools folder under the user's application data folder.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// A null, empty or whitespace path selects the default location. Any other path is made
    /// absolute, and its directory is created if missing. A path with no parent directory, such as
    /// a bare filesystem root, throws ArgumentException because GetDirectoryName returns null.
    /// </summary>
    public SyncHistoryService(string? databasePath = null)
    {
        var directory = string.IsNullOrWhiteSpace(databasePath)
            ? Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                "WorkspaceAdminTools")
            : Path.GetDirectoryName(
                Path.GetFullPath(databasePath))
              ?? throw new ArgumentException(
                  "The history database path must include a directory.",
                  nameof(databasePath));

        // CreateDirectory does nothing if the folder already exists. The permission change still
        // runs on every construction, so an existing folder is also reset to owner-only access on
        // Unix-like systems.
        Directory.CreateDirectory(directory);
        RestrictDirectoryPermissions(directory);

        // The default and custom branches must agree with the directory chosen above; a relative
        // custom path such as data/h.db is resolved against the current working directory in both
        // places.
        DatabasePath = string.IsNullOrWhiteSpace(databasePath)
            ? Path.Combine(directory, "history.db")
            : Path.GetFullPath(databasePath);

        // The file may not exist yet, because SQLite creates it on the first open. InitializeAsync
        // therefore applies the same restriction again after that open.
        if (File.Exists(DatabasePath))
        {
            RestrictFilePermissions(DatabasePath);
        }
    }

    /// <summary>
    /// Safe to call repeatedly: every statement uses IF NOT EXISTS, so existing tables, indexes and
    /// rows are left untouched. All public methods call it before their own work, which means each
    /// operation opens a connection twice.
    /// </summary>
    public async Task InitializeAsync()
    {
        await using var connection =
            CreateConnection();
        await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        // All DDL statements run as one batch. SyncChanges rows point at SyncRuns through
        // SyncRunId, and CalendarSyncStates allows one row per source organization, source email
        // and destination organization. CreatedAt is the only nullable column. Timestamps are
        // stored as text and booleans as 0 or 1 integers.
        command.CommandText = """
                              CREATE TABLE IF NOT EXISTS SyncRuns
                              (
                                  Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                  StartedAt TEXT NOT NULL,
                                  FinishedAt TEXT NOT NULL,
                                  Direction TEXT NOT NULL,
                                  Result TEXT NOT NULL,
                                  Created INTEGER NOT NULL,
                                  Updated INTEGER NOT NULL,
                                  Skipped INTEGER NOT NULL,
                                  Verified INTEGER NOT NULL,
                                  Failed INTEGER NOT NULL,
                                  Errors TEXT NOT NULL,
                                  DurationMilliseconds INTEGER NOT NULL
                              );

                              CREATE TABLE IF NOT EXISTS SyncChanges
                              (
                                  Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                  SyncRunId INTEGER NOT NULL,
                                  Email TEXT NOT NULL,
                                  DisplayName TEXT NOT NULL,
                                  Action TEXT NOT NULL,
                                  ChangedFields TEXT NOT NULL,
                                  PreviousValues TEXT NOT NULL,
                                  NewValues TEXT NOT NULL,
                                  Verified INTEGER NOT NULL,
                                  Error TEXT NOT NULL,
                                  FOREIGN KEY (SyncRunId)
                                      REFERENCES SyncRuns(Id)
                                      ON DELETE CASCADE
                              );

                              CREATE INDEX IF NOT EXISTS
                                  IX_SyncChanges_SyncRunId
                              ON SyncChanges(SyncRunId);

                              CREATE TABLE IF NOT EXISTS CalendarSyncStates
                              (
                                  Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                  SourceOrganizationId TEXT NOT NULL,
                                  SourceOrganizationName TEXT NOT NULL,
                                  SourceUserEmail TEXT NOT NULL,
                                  DestinationOrganizationId TEXT NOT NULL,
                                  DestinationOrganizationName TEXT NOT NULL,
                                  DestinationDomain TEXT NOT NULL,
                                  CalendarId TEXT NOT NULL,
                                  AclRuleId TEXT NOT NULL,
                                  Role TEXT NOT NULL,
                                  ManagedByWorkspaceAdminTools INTEGER NOT NULL,
                                  Status TEXT NOT NULL,
                                  CreatedAt TEXT NULL,
                                  LastVerifiedAt TEXT NOT NULL,
                                  LastError TEXT NOT NULL,
                                  LastResult TEXT NOT NULL,
                                  UNIQUE(SourceOrganizationId, SourceUserEmail, DestinationOrganizationId)
                              );

                              CREATE TABLE IF NOT EXISTS CalendarSyncActions
                              (
                                  Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                  SourceOrganizationId TEXT NOT NULL,
                                  SourceOrganizationName TEXT NOT NULL,
                                  SourceUserEmail TEXT NOT NULL,
                                  DestinationOrganizationId TEXT NOT NULL,
                                  DestinationOrganizationName TEXT NOT NULL,
                                  DestinationDomain TEXT NOT NULL,
                                  CalendarId TEXT NOT NULL,
                                  AclRuleId TEXT NOT NULL,
                                  Result TEXT NOT NULL,
                                  Error TEXT NOT NULL,
                                  Timestamp TEXT NOT NULL
                              );

                              CREATE INDEX IF NOT EXISTS IX_CalendarSyncStates_Status
                              ON CalendarSyncStates(Status);
                              """;
        // Opening the connection creates the database file if it is missing, so the owner-only
        // file mode is applied after the schema exists rather than before.
        await command.ExecuteNonQueryAsync();
        RestrictFilePermissions(DatabasePath);
    }

    /// <summary>
    /// Inserts one run and returns its new row Id. Pass that Id to AddChangesAsync and
    /// LoadChangesAsync to attach and read the run's changes.
    /// </summary>
    public async Task<long> AddRunAsync(
        SyncRunRecord run)
    {
        await InitializeAsync();

        await using var connection =
            CreateConnection();
        await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        // The INSERT and the SELECT share one command and one connection. last_insert_rowid()
        // therefore reports this insert's Id, and ExecuteScalarAsync returns it because the INSERT
        // produces no result rows.
        command.CommandText = """
                              INSERT INTO SyncRuns
                              (
                                  StartedAt,
                                  FinishedAt,
                                  Direction,
                                  Result,
                                  Created,
                                  Updated,
                                  Skipped,
                                  Verified,
                                  Failed,
                                  Errors,
                                  DurationMilliseconds
                              )
                              VALUES
                              (
                                  $startedAt,
                                  $finishedAt,
                                  $direction,
                                  $result,
                                  $created,
                                  $updated,
                                  $skipped,
                                  $verified,
                                  $failed,
                                  $errors,
                                  $duration
                              );

                              SELECT last_insert_rowid();
                              """;

        // "O" writes the round-trip ISO 8601 form including the offset. LoadRunsAsync relies on
        // this when it parses the value with DateTimeOffset.Parse.
        command.Parameters.AddWithValue(
            "$startedAt",
            run.StartedAt.ToString("O"));
        command.Parameters.AddWithValue(
            "$finishedAt",
            run.FinishedAt.ToString("O"));
        command.Parameters.AddWithValue(
            "$direction",
            run.Direction);
        command.Parameters.AddWithValue(
            "$result",
            run.Result);
        command.Parameters.AddWithValue(
            "$created",
            run.Created);
        command.Parameters.AddWithValue(
            "$updated",
            run.Updated);
        command.Parameters.AddWithValue(
            "$skipped",
            run.Skipped);
        command.Parameters.AddWithValue(
            "$verified",
            run.Verified);
        command.Parameters.AddWithValue(
            "$failed",
            run.Failed);
        command.Parameters.AddWithValue(
            "$errors",
            run.Errors);
        command.Parameters.AddWithValue(
            "$duration",
            run.DurationMilliseconds);

        // SQLite returns the row id as a boxed 64-bit integer. Convert.ToInt64 unboxes it into the
        // long that callers use as SyncRunId.
        var value = await command.ExecuteScalarAsync();
        // The log line is written only after the insert succeeds. It includes the direction,
        // result and counts, but not the Errors text.
        ApplicationLog.Information(
            "Recorded synchronization run: " +
            $"{run.Direction}; result={run.Result}; " +
            $"created={run.Created}; updated={run.Updated}; " +
            $"failed={run.Failed}.");
        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Returns every run, newest first, without its change rows; those are loaded per run by
    /// LoadChangesAsync.
    /// </summary>
    public async Task<IReadOnlyList<SyncRunRecord>> LoadRunsAsync()
    {
        await InitializeAsync();

        await using var connection =
            CreateConnection();
        await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        // ORDER BY compares the stored ISO 8601 strings as text, not as parsed dates.
        command.CommandText = """
                              SELECT
                                  Id,
                                  StartedAt,
                                  FinishedAt,
                                  Direction,
                                  Result,
                                  Created,
                                  Updated,
                                  Skipped,
                                  Verified,
                                  Failed,
                                  Errors,
                                  DurationMilliseconds
                              FROM SyncRuns
                              ORDER BY StartedAt DESC;
                              """;

        var runs = new List<SyncRunRecord>();
        await using var reader =
            await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            // Reader ordinals follow the SELECT column order, so adding or reordering a column
            // means updating both places. The count columns are read as 32-bit values, and the
            // duration is read as 64-bit.
            runs.Add(new SyncRunRecord
            {
                Id = reader.GetInt64(0),
                StartedAt = DateTimeOffset.Parse(
                    reader.GetString(1)),
                FinishedAt = DateTimeOffset.Parse(
                    reader.GetString(2)),
                Direction = reader.GetString(3),
                Result = reader.GetString(4),
                Created = reader.GetInt32(5),
                Updated = reader.GetInt32(6),
                Skipped = reader.GetInt32(7),
                Verified = reader.GetInt32(8),
                Failed = reader.GetInt32(9),
                Errors = reader.GetString(10),
                DurationMilliseconds =
                    reader.GetInt64(11)
            });
        }

        return runs;
    }

    /// <summary>
    /// Returns the calendar action log, newest first, and attaches a display name taken from
    /// contact sync history.
    /// </summary>
    public async Task<IReadOnlyList<CalendarSyncActionRecord>>
        LoadCalendarActionsAsync()
    {
        await InitializeAsync();

        await using var connection =
            CreateConnection();
        await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        // The subquery picks the DisplayName of the SyncChanges row with the highest Id whose
        // Email matches the action's email, ignoring case. COALESCE turns a miss into an empty
        // string, so column 2 is never NULL when GetString reads it.
        command.CommandText = """
            SELECT a.Id, a.SourceOrganizationName,
                   COALESCE(
                       (SELECT c.DisplayName
                        FROM SyncChanges c
                        WHERE c.Email = a.SourceUserEmail COLLATE NOCASE
                        ORDER BY c.Id DESC
                        LIMIT 1),
                       ''),
                   a.SourceUserEmail, a.DestinationOrganizationName,
                   a.DestinationDomain, a.CalendarId, a.AclRuleId,
                   a.Result, a.Error, a.Timestamp
            FROM CalendarSyncActions a
            ORDER BY a.Timestamp DESC;
            """;

        var actions = new List<CalendarSyncActionRecord>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            actions.Add(new CalendarSyncActionRecord
            {
                Id = reader.GetInt64(0),
                SourceOrganizationName = reader.GetString(1),
                SourceUserDisplayName = reader.GetString(2),
                SourceUserEmail = reader.GetString(3),
                DestinationOrganizationName = reader.GetString(4),
                DestinationDomain = reader.GetString(5),
                CalendarId = reader.GetString(6),
                AclRuleId = reader.GetString(7),
                Result = reader.GetString(8),
                Error = reader.GetString(9),
                Timestamp = DateTimeOffset.Parse(reader.GetString(10))
            });
        }

        // Detailed logging records only the number of actions, not their contents.
        ApplicationLog.Detailed(
            $"Loaded {actions.Count} Calendar audit actions.");
        return actions;
    }

    /// <summary>
    /// Builds one search string per run from its change rows, keyed by SyncRunId. A run with no
    /// change rows has no entry in the dictionary.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, string>>
        LoadRunContactSearchTermsAsync()
    {
        await InitializeAsync();

        await using var connection =
            CreateConnection();
        await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        // Each change contributes DisplayName, Email, Action, ChangedFields and Error joined by
        // single spaces, and GROUP_CONCAT joins the changes with a space. For example, two changes
        // on run 7 give one string holding both groups of five fields. SQLite does not guarantee
        // the order of the changes within that string.
        command.CommandText = """
            SELECT SyncRunId,
                   GROUP_CONCAT(
                       DisplayName || ' ' || Email || ' ' || Action || ' ' ||
                       ChangedFields || ' ' || Error,
                       ' ')
            FROM SyncChanges
            GROUP BY SyncRunId;
            """;

        var terms = new Dictionary<long, string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Indexer assignment rather than Add is used because GROUP BY already yields one row
            // per run. The DBNull check maps a NULL aggregate to an empty string.
            terms[reader.GetInt64(0)] =
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
        }

        return terms;
    }

    /// <summary>
    /// Writes all changes for one run inside a single transaction. If any insert throws,
    /// CommitAsync is never reached, and disposing the uncommitted transaction rolls back the rows
    /// already inserted in this call.
    /// </summary>
    public async Task AddChangesAsync(
        long syncRunId,
        IReadOnlyList<SyncChangeRecord> changes)
    {
        // An empty list returns before the database is touched, so it does not even run
        // InitializeAsync.
        if (changes.Count == 0)
        {
            return;
        }

        await InitializeAsync();

        await using var connection =
            CreateConnection();
        await connection.OpenAsync();

        using var transaction =
            connection.BeginTransaction();

        foreach (var change in changes)
        {
            // A new command is created for each change, and each one must be enlisted in the
            // transaction. Microsoft.Data.Sqlite rejects a command on a connection that has an
            // open transaction when its Transaction property is not set.
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                                  INSERT INTO SyncChanges
                                  (
                                      SyncRunId,
                                      Email,
                                      DisplayName,
                                      Action,
                                      ChangedFields,
                                      PreviousValues,
                                      NewValues,
                                      Verified,
                                      Error
                                  )
                                  VALUES
                                  (
                                      $syncRunId,
                                      $email,
                                      $displayName,
                                      $action,
                                      $changedFields,
                                      $previousValues,
                                      $newValues,
                                      $verified,
                                      $error
                                  );
                                  """;

            command.Parameters.AddWithValue(
                "$syncRunId",
                syncRunId);
            command.Parameters.AddWithValue(
                "$email",
                change.Email);
            command.Parameters.AddWithValue(
                "$displayName",
                change.DisplayName);
            command.Parameters.AddWithValue(
                "$action",
                change.Action);
            command.Parameters.AddWithValue(
                "$changedFields",
                change.ChangedFields);
            command.Parameters.AddWithValue(
                "$previousValues",
                change.PreviousValues);
            command.Parameters.AddWithValue(
                "$newValues",
                change.NewValues);
            // Booleans are stored as 1 or 0. LoadChangesAsync treats only the value 1 as true.
            command.Parameters.AddWithValue(
                "$verified",
                change.Verified ? 1 : 0);
            command.Parameters.AddWithValue(
                "$error",
                change.Error);

            await command.ExecuteNonQueryAsync();
        }

        await transaction.CommitAsync();
    }

    /// <summary>
    /// Returns the changes of one run in insertion order, by ascending Id. An unknown run Id yields
    /// an empty list, not an error.
    /// </summary>
    public async Task<IReadOnlyList<SyncChangeRecord>>
        LoadChangesAsync(long syncRunId)
    {
        await InitializeAsync();

        await using var connection =
            CreateConnection();
        await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        command.CommandText = """
                              SELECT
                                  Id,
                                  SyncRunId,
                                  Email,
                                  DisplayName,
                                  Action,
                                  ChangedFields,
                                  PreviousValues,
                                  NewValues,
                                  Verified,
                                  Error
                              FROM SyncChanges
                              WHERE SyncRunId = $syncRunId
                              ORDER BY Id;
                              """;
        command.Parameters.AddWithValue(
            "$syncRunId",
            syncRunId);

        var changes = new List<SyncChangeRecord>();
        await using var reader =
            await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            changes.Add(new SyncChangeRecord
            {
                Id = reader.GetInt64(0),
                SyncRunId = reader.GetInt64(1),
                Email = reader.GetString(2),
                DisplayName = reader.GetString(3),
                Action = reader.GetString(4),
                ChangedFields = reader.GetString(5),
                PreviousValues = reader.GetString(6),
                NewValues = reader.GetString(7),
                Verified = reader.GetInt32(8) == 1,
                Error = reader.GetString(9)
            });
        }

        return changes;
    }


    /// <summary>
    /// Upserts the state row for the source organization, email and destination organization. It
    /// then appends an audit row through AddCalendarActionAsync on the same connection. The two
    /// writes are not in one transaction, so a failure in the second leaves the state saved without
    /// its action row.
    /// </summary>
    public async Task SaveCalendarStateAsync(
        CalendarSyncState state)
    {
        await InitializeAsync();
        await using var connection = CreateConnection();
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // On conflict every column except the three key columns is overwritten. CreatedAt is the
        // exception: COALESCE keeps the existing value once it is set, so a later save with a
        // different or null CreatedAt does not change it. A row saved first with a null CreatedAt
        // takes the value from the first later save that supplies one.
        command.CommandText = """
            INSERT INTO CalendarSyncStates
            (SourceOrganizationId, SourceOrganizationName, SourceUserEmail,
             DestinationOrganizationId, DestinationOrganizationName,
             DestinationDomain, CalendarId, AclRuleId, Role,
             ManagedByWorkspaceAdminTools, Status, CreatedAt, LastVerifiedAt,
             LastError, LastResult)
            VALUES
            ($sourceId, $sourceName, $email, $destinationId,
             $destinationName, $domain, $calendarId, $ruleId, $role,
             $managed, $status, $createdAt, $verifiedAt, $error, $result)
            ON CONFLICT(SourceOrganizationId, SourceUserEmail, DestinationOrganizationId)
            DO UPDATE SET
                SourceOrganizationName = excluded.SourceOrganizationName,
                DestinationOrganizationName = excluded.DestinationOrganizationName,
                DestinationDomain = excluded.DestinationDomain,
                CalendarId = excluded.CalendarId,
                AclRuleId = excluded.AclRuleId,
                Role = excluded.Role,
                ManagedByWorkspaceAdminTools = excluded.ManagedByWorkspaceAdminTools,
                Status = excluded.Status,
                CreatedAt = COALESCE(CalendarSyncStates.CreatedAt, excluded.CreatedAt),
                LastVerifiedAt = excluded.LastVerifiedAt,
                LastError = excluded.LastError,
                LastResult = excluded.LastResult;
            """;
        // The same parameter names serve the INSERT values and, through excluded, the update
        // branch. AddCalendarParameters must therefore cover every $ name in the statement.
        AddCalendarParameters(command, state);
        await command.ExecuteNonQueryAsync();
        await AddCalendarActionAsync(connection, state);
        // The logged result goes through SensitiveDataSanitizer.Redact, the same call used when
        // LastResult is stored.
        ApplicationLog.Information(
            "Calendar audit: " +
            $"{state.SourceUserEmail}; " +
            $"destination={state.DestinationDomain}; " +
            $"result={SensitiveDataSanitizer.Redact(state.LastResult)}.");
    }

    /// <summary>
    /// Looks up one state row by its three-part key. It returns null when nothing matches, and
    /// otherwise returns the first row the reader yields.
    /// </summary>
    public async Task<CalendarSyncState?>
        GetCalendarStateAsync(
            Guid sourceOrganizationId,
            string sourceUserEmail,
            Guid destinationOrganizationId)
    {
        await InitializeAsync();
        await using var connection = CreateConnection();
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT Id, SourceOrganizationId, SourceOrganizationName,
                   SourceUserEmail, DestinationOrganizationId,
                   DestinationOrganizationName, DestinationDomain,
                   CalendarId, AclRuleId, Role, ManagedByWorkspaceAdminTools,
                   Status, CreatedAt, LastVerifiedAt, LastError, LastResult
            FROM CalendarSyncStates
            WHERE SourceOrganizationId = $sourceId
              AND SourceUserEmail = $email COLLATE NOCASE
              AND DestinationOrganizationId = $destinationId;
            """;
        // Guids are written in "D" form, 36 characters with hyphens. This must match the form
        // AddCalendarParameters stores, because the comparison is on text.
        command.Parameters.AddWithValue(
            "$sourceId",
            sourceOrganizationId.ToString("D"));
        // The email is trimmed, and the SQL compares it with COLLATE NOCASE, so a lookup ignores
        // surrounding spaces and letter case. The save path stores the email exactly as given.
        command.Parameters.AddWithValue(
            "$email",
            sourceUserEmail.Trim());
        command.Parameters.AddWithValue(
            "$destinationId",
            destinationOrganizationId.ToString("D"));
        await using var reader = await command.ExecuteReaderAsync();

        return await reader.ReadAsync() ? ReadCalendarState(reader) : null;
    }

    /// <summary>
    /// Returns every state whose stored Status text is exactly Failed, most recently verified
    /// first, with the timestamps compared as text.
    /// </summary>
    public async Task<IReadOnlyList<CalendarSyncState>>
        LoadFailedCalendarStatesAsync()
    {
        await InitializeAsync();
        await using var connection = CreateConnection();
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT Id, SourceOrganizationId, SourceOrganizationName,
                   SourceUserEmail, DestinationOrganizationId,
                   DestinationOrganizationName, DestinationDomain,
                   CalendarId, AclRuleId, Role, ManagedByWorkspaceAdminTools,
                   Status, CreatedAt, LastVerifiedAt, LastError, LastResult
            FROM CalendarSyncStates WHERE Status = 'Failed'
            ORDER BY LastVerifiedAt DESC;
            """;
        var states = new List<CalendarSyncState>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            states.Add(ReadCalendarState(reader));
        }

        return states;
    }

    /// <summary>
    /// Finds states for one destination organization and source email across all source
    /// organizations. The email matching follows the same trim and case-insensitive rules as
    /// GetCalendarStateAsync.
    /// </summary>
    public async Task<IReadOnlyList<CalendarSyncState>>
        FindCalendarStatesForDestinationContactAsync(
            Guid destinationOrganizationId,
            string sourceUserEmail)
    {
        await InitializeAsync();
        await using var connection = CreateConnection();
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT Id, SourceOrganizationId, SourceOrganizationName,
                   SourceUserEmail, DestinationOrganizationId,
                   DestinationOrganizationName, DestinationDomain,
                   CalendarId, AclRuleId, Role, ManagedByWorkspaceAdminTools,
                   Status, CreatedAt, LastVerifiedAt, LastError, LastResult
            FROM CalendarSyncStates
            WHERE DestinationOrganizationId = $destinationId
              AND SourceUserEmail = $email COLLATE NOCASE;
            """;
        command.Parameters.AddWithValue(
            "$destinationId",
            destinationOrganizationId.ToString("D"));
        command.Parameters.AddWithValue(
            "$email",
            sourceUserEmail.Trim());
        var states = new List<CalendarSyncState>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            states.Add(ReadCalendarState(reader));
        }

        return states;
    }

    /// <summary>
    /// Binds the state's fields for the upsert. The status enum is stored by name through ToString,
    /// and a missing CreatedAt becomes SQL NULL, the only nullable column. LastError and LastResult
    /// pass through SensitiveDataSanitizer.Redact before storage.
    /// </summary>
    private static void AddCalendarParameters(
        SqliteCommand command,
        CalendarSyncState state)
    {
        command.Parameters.AddWithValue(
            "$sourceId",
            state.SourceOrganizationId.ToString("D"));
        command.Parameters.AddWithValue(
            "$sourceName",
            state.SourceOrganizationName);
        command.Parameters.AddWithValue("$email", state.SourceUserEmail);
        command.Parameters.AddWithValue(
            "$destinationId",
            state.DestinationOrganizationId.ToString("D"));
        command.Parameters.AddWithValue(
            "$destinationName",
            state.DestinationOrganizationName);
        command.Parameters.AddWithValue("$domain", state.DestinationDomain);
        command.Parameters.AddWithValue("$calendarId", state.CalendarId);
        command.Parameters.AddWithValue("$ruleId", state.AclRuleId);
        command.Parameters.AddWithValue("$role", state.Role);
        command.Parameters.AddWithValue(
            "$managed",
            state.ManagedByWorkspaceAdminTools ? 1 : 0);
        command.Parameters.AddWithValue("$status", state.Status.ToString());
        // The cast to object? lets the null-coalescing operator choose between a string and
        // DBNull.Value. A plain null parameter value is not accepted as SQL NULL.
        command.Parameters.AddWithValue(
            "$createdAt",
            (object?)state.CreatedAt?.ToString("O") ?? DBNull.Value);
        command.Parameters.AddWithValue(
            "$verifiedAt",
            state.LastVerifiedAt.ToString("O"));
        command.Parameters.AddWithValue(
            "$error",
            SensitiveDataSanitizer.Redact(state.LastError));
        command.Parameters.AddWithValue(
            "$result",
            SensitiveDataSanitizer.Redact(state.LastResult));
    }

    /// <summary>
    /// Appends one audit row that mirrors the just-saved state. The row is timestamped with the
    /// state's LastVerifiedAt rather than the current clock, so LoadCalendarActionsAsync orders
    /// actions by that value.
    /// </summary>
    private static async Task AddCalendarActionAsync(
        SqliteConnection connection,
        CalendarSyncState state)
    {
        // The command uses the caller's open connection and is not enlisted in any transaction.
        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO CalendarSyncActions
            (SourceOrganizationId, SourceOrganizationName, SourceUserEmail,
             DestinationOrganizationId, DestinationOrganizationName,
             DestinationDomain, CalendarId, AclRuleId, Result, Error, Timestamp)
            VALUES ($sourceId, $sourceName, $email, $destinationId,
                    $destinationName, $domain, $calendarId, $ruleId,
                    $result, $error, $timestamp);
            """;
        command.Parameters.AddWithValue(
            "$sourceId",
            state.SourceOrganizationId.ToString("D"));
        command.Parameters.AddWithValue(
            "$sourceName",
            state.SourceOrganizationName);
        command.Parameters.AddWithValue("$email", state.SourceUserEmail);
        command.Parameters.AddWithValue(
            "$destinationId",
            state.DestinationOrganizationId.ToString("D"));
        command.Parameters.AddWithValue(
            "$destinationName",
            state.DestinationOrganizationName);
        command.Parameters.AddWithValue("$domain", state.DestinationDomain);
        command.Parameters.AddWithValue("$calendarId", state.CalendarId);
        command.Parameters.AddWithValue("$ruleId", state.AclRuleId);
        command.Parameters.AddWithValue(
            "$result",
            SensitiveDataSanitizer.Redact(state.LastResult));
        command.Parameters.AddWithValue(
            "$error",
            SensitiveDataSanitizer.Redact(state.LastError));
        command.Parameters.AddWithValue(
            "$timestamp",
            state.LastVerifiedAt.ToString("O"));
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Maps one row into a state object. It relies on the column order that the three SELECT
    /// statements share, so a column added to one query must be added to all three and to this
    /// method.
    /// </summary>
    private static CalendarSyncState ReadCalendarState(
        SqliteDataReader reader)
    {
        // Guid.Parse and DateTimeOffset.Parse throw on malformed stored text. A status name that
        // no longer parses does not throw; it falls back to the enum's default value.
        return new CalendarSyncState
        {
            Id = reader.GetInt64(0),
            SourceOrganizationId = Guid.Parse(reader.GetString(1)),
            SourceOrganizationName = reader.GetString(2),
            SourceUserEmail = reader.GetString(3),
            DestinationOrganizationId = Guid.Parse(reader.GetString(4)),
            DestinationOrganizationName = reader.GetString(5),
            DestinationDomain = reader.GetString(6),
            CalendarId = reader.GetString(7),
            AclRuleId = reader.GetString(8),
            Role = reader.GetString(9),
            ManagedByWorkspaceAdminTools = reader.GetInt32(10) == 1,
            Status = Enum.TryParse<
                Core.Models.CalendarFreeBusyStatus>(
                    reader.GetString(11),
                    out var status)
                ? status
                : default,
            CreatedAt = reader.IsDBNull(12)
                ? (DateTimeOffset?)null
                : DateTimeOffset.Parse(reader.GetString(12)),
            LastVerifiedAt = DateTimeOffset.Parse(reader.GetString(13)),
            LastError = reader.GetString(14),
            LastResult = reader.GetString(15)
        };
    }

    /// <summary>
    /// Returns a new, unopened connection on each call, and callers are responsible for opening and
    /// disposing it. The connection string builder takes care of quoting the file path.
    /// </summary>
    private SqliteConnection CreateConnection()
    {
        // Only DataSource is set, so the provider's default mode applies and creates the file on
        // first open if it does not exist.
        return new SqliteConnection(
            new SqliteConnectionStringBuilder
            {
                DataSource = DatabasePath
            }.ToString());
    }

    /// <summary>
    /// On any non-Windows system the directory is set to read, write and execute for the owner
    /// only, the Unix mode 0700. On Windows the directory is left unchanged.
    /// </summary>
    private static void RestrictDirectoryPermissions(
        string directory)
    {
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(
                directory,
                UnixFileMode.UserRead |
                UnixFileMode.UserWrite |
                UnixFileMode.UserExecute);
        }
    }

    /// <summary>
    /// Sets the Unix mode 0600, read and write for the owner only. It skips Windows and also skips
    /// a file that does not exist yet, since SetUnixFileMode needs an existing path.
    /// </summary>
    private static void RestrictFilePermissions(
        string file)
    {
        if (!OperatingSystem.IsWindows() &&
            File.Exists(file))
        {
            File.SetUnixFileMode(
                file,
                UnixFileMode.UserRead |
                UnixFileMode.UserWrite);
        }
    }
}
