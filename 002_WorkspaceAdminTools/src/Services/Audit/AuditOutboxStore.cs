/*
 * Keeps audit events in a local SQLite outbox until they are sent to the cloud, with identifying
 * and free-text columns passed through LocalDataProtector and Action, Category, Result,
 * timestamps, status and receipt stored as plain text. Every public operation opens its own
 * connection through OpenAsync, which creates the table, tightens file permissions and rewrites
 * any legacy plain-text rows before the caller's SQL runs. A sync loop can call GetDueAsync and
 * then one of the Mark methods per item, while ReactivateBlockedAsync puts one actor's blocked
 * rows back into the Pending queue.
 */
using Microsoft.Data.Sqlite;
using WorkspaceAdminTools.Models.Audit;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Audit;

public sealed class AuditOutboxStore
{
    /// <summary>
    /// Used for every encrypt and decrypt; each call gets a purpose from Purpose, so a value can
    /// only be read back with the same event id and field name.
    /// </summary>
    private readonly LocalDataProtector _protector;
    public string DatabasePath { get; }

    public AuditOutboxStore(string? databasePath = null, LocalDataProtector? protector = null)
    {
        // With no path given, the database goes in the application data directory under a fixed
        // file name.
        DatabasePath = databasePath ?? Path.Combine(LocalStoragePermissions.ApplicationDataDirectory, "audit-outbox.db");
        _protector = protector ?? new LocalDataProtector(null, "audit-outbox-aes-key-v1");
    }

    public async Task EnqueueAsync(AuditOutboxItem item)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        // INSERT OR IGNORE means a second enqueue with an existing EventId does nothing and keeps
        // the stored row, including its status and retry count.
        command.CommandText = """
INSERT OR IGNORE INTO AuditOutbox(EventId,OrganizationLocalReference,OrganizationDomain,CloudOrganizationId,ActorGoogleSubject,Action,Category,Target,Details,Result,OccurredUtc,CreatedUtc,SyncStatus,RetryCount,LastAttemptUtc,NextAttemptUtc,LastErrorSummary,CloudReceivedUtc,CloudReceiptId)
VALUES($id,$local,$domain,$cloud,$actor,$action,$category,$target,$details,$result,$occurred,$created,$status,$retry,NULL,NULL,'',NULL,'');
""";
        Add(command, "$id", item.EventId);
        // Protected fields each use their own purpose, so ReadAsync and the migration must pass
        // the same field names ("organization-local", "actor", "details" and so on) to decrypt
        // them.
        Add(command, "$local", await _protector.ProtectAsync(Purpose(item.EventId, "organization-local"), item.OrganizationLocalReference));
        Add(command, "$domain", await _protector.ProtectAsync(Purpose(item.EventId, "organization-domain"), item.OrganizationDomain));
        Add(command, "$cloud", await _protector.ProtectAsync(Purpose(item.EventId, "organization-cloud"), item.CloudOrganizationId));
        Add(command, "$actor", await _protector.ProtectAsync(Purpose(item.EventId, "actor"), item.ActorGoogleSubject));
        Add(command, "$action", item.Action);
        Add(command, "$category", item.Category);
        Add(command, "$target", await _protector.ProtectAsync(Purpose(item.EventId, "target"), item.Target));
        Add(command, "$details", await _protector.ProtectAsync(Purpose(item.EventId, "details"), item.Details));
        Add(command, "$result", item.Result);
        Add(command, "$occurred", item.OccurredUtc.ToString("O"));
        Add(command, "$created", item.CreatedUtc.ToString("O"));
        // The enum name is stored as text; the SQL filters compare against the literal names
        // 'Pending' and 'Blocked', so renaming those enum members would break them.
        Add(command, "$status", item.SyncStatus.ToString());
        Add(command, "$retry", item.RetryCount);
        await command.ExecuteNonQueryAsync();
    }

    public async Task<IReadOnlyList<AuditOutboxItem>> GetDueAsync(DateTimeOffset now, int limit = 100)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        // Due rows are Pending rows with no scheduled retry or one at or before now, compared as
        // round-trip ("O") text and returned oldest-created first, at most limit rows.
        command.CommandText = "SELECT EventId,OrganizationLocalReference,OrganizationDomain,CloudOrganizationId,ActorGoogleSubject,Action,Category,Target,Details,Result,OccurredUtc,CreatedUtc,SyncStatus,RetryCount,LastAttemptUtc,NextAttemptUtc,LastErrorSummary,CloudReceivedUtc,CloudReceiptId FROM AuditOutbox WHERE SyncStatus='Pending' AND (NextAttemptUtc IS NULL OR NextAttemptUtc<=$now) ORDER BY CreatedUtc LIMIT $limit";
        Add(command, "$now", now.ToString("O")); Add(command, "$limit", limit);
        var items = new List<AuditOutboxItem>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) items.Add(await ReadAsync(reader));
        return items;
    }

    /// <summary>
    /// Returns every row in every status, oldest first, each decrypted through ReadAsync.
    /// </summary>
    public async Task<IReadOnlyList<AuditOutboxItem>> LoadAllAsync()
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT EventId,OrganizationLocalReference,OrganizationDomain,CloudOrganizationId,ActorGoogleSubject,Action,Category,Target,Details,Result,OccurredUtc,CreatedUtc,SyncStatus,RetryCount,LastAttemptUtc,NextAttemptUtc,LastErrorSummary,CloudReceivedUtc,CloudReceiptId FROM AuditOutbox ORDER BY CreatedUtc";
        var items = new List<AuditOutboxItem>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) items.Add(await ReadAsync(reader));
        return items;
    }

    /// <summary>
    /// The Mark methods pass 0 for retry, so UpdateAsync keeps the stored RetryCount; only
    /// MarkPendingAsync passes a count and a next-attempt time.
    /// </summary>
    public Task MarkSyncedAsync(string id, string cloudId, string receipt, DateTimeOffset received) => UpdateAsync(id, "Synced", cloudId, 0, null, "", received, receipt);
    public Task MarkPendingAsync(string id, int retry, DateTimeOffset next, string error) => UpdateAsync(id, "Pending", "", retry, next, error, null, "");
    public Task MarkBlockedAsync(string id, string error) => UpdateAsync(id, "Blocked", "", 0, null, error, null, "");
    public Task MarkPermanentAsync(string id, string error) => UpdateAsync(id, "FailedPermanent", "", 0, null, error, null, "");

    /// <summary>
    /// Clears the wait and sets Pending on blocked rows whose decrypted actor equals the given
    /// value exactly (ordinal, case-sensitive).
    /// </summary>
    public async Task ReactivateBlockedAsync(string actor)
    {
        await using var connection = await OpenAsync();
        var ids = new List<string>();
        await using (var command = connection.CreateCommand())
        {
            // The actor column holds protected text, so matching cannot be done in SQL; each
            // blocked row is decrypted and compared in memory.
            command.CommandText = "SELECT EventId,ActorGoogleSubject FROM AuditOutbox WHERE SyncStatus='Blocked'";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync()) { var id = reader.GetString(0); var decrypted = await _protector.UnprotectAsync(Purpose(id, "actor"), reader.GetString(1)); if (string.Equals(decrypted, actor, StringComparison.Ordinal)) ids.Add(id); }
        }
        // Updates run only after the reader's using block has closed it, so the same connection is
        // free for the UPDATE commands.
        foreach (var id in ids)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "UPDATE AuditOutbox SET SyncStatus='Pending',NextAttemptUtc=NULL WHERE EventId=$id";
            Add(command, "$id", id);
            await command.ExecuteNonQueryAsync();
        }
    }

    private async Task UpdateAsync(string id, string status, string cloudId, int retry, DateTimeOffset? next, string error, DateTimeOffset? received, string receipt)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        // The CASE expressions keep the stored CloudOrganizationId when the bound value is an
        // empty string and keep RetryCount when the bound retry is 0; LastAttemptUtc is always set
        // to the current UTC time.
        command.CommandText = "UPDATE AuditOutbox SET SyncStatus=$status,CloudOrganizationId=CASE WHEN $cloud='' THEN CloudOrganizationId ELSE $cloud END,RetryCount=CASE WHEN $retry=0 THEN RetryCount ELSE $retry END,LastAttemptUtc=$attempt,NextAttemptUtc=$next,LastErrorSummary=$error,CloudReceivedUtc=$received,CloudReceiptId=$receipt WHERE EventId=$id";
        Add(command, "$status", status); Add(command, "$cloud", await _protector.ProtectAsync(Purpose(id, "organization-cloud"), cloudId)); Add(command, "$retry", retry); Add(command, "$attempt", DateTimeOffset.UtcNow.ToString("O"));
        // A null next time or receipt time is bound as DBNull so the column becomes SQL NULL
        // rather than an empty string.
        Add(command, "$next", (object?)next?.ToString("O") ?? DBNull.Value);
        Add(command, "$error", await _protector.ProtectAsync(Purpose(id, "error"), error));
        Add(command, "$received", (object?)received?.ToString("O") ?? DBNull.Value);
        Add(command, "$receipt", receipt); Add(command, "$id", id);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs on every store operation: restrict the directory, open (creating the file if absent),
    /// ensure the table exists, restrict the file, then migrate legacy rows.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync()
    {
        LocalStoragePermissions.RestrictDirectory(Path.GetDirectoryName(DatabasePath));
        var connection = new SqliteConnection($"Data Source={DatabasePath}");
        await connection.OpenAsync();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "CREATE TABLE IF NOT EXISTS AuditOutbox(EventId TEXT PRIMARY KEY,OrganizationLocalReference TEXT NOT NULL,OrganizationDomain TEXT NOT NULL,CloudOrganizationId TEXT NOT NULL,ActorGoogleSubject TEXT NOT NULL,Action TEXT NOT NULL,Category TEXT NOT NULL,Target TEXT NOT NULL,Details TEXT NOT NULL,Result TEXT NOT NULL,OccurredUtc TEXT NOT NULL,CreatedUtc TEXT NOT NULL,SyncStatus TEXT NOT NULL,RetryCount INTEGER NOT NULL,LastAttemptUtc TEXT NULL,NextAttemptUtc TEXT NULL,LastErrorSummary TEXT NOT NULL,CloudReceivedUtc TEXT NULL,CloudReceiptId TEXT NOT NULL);";
            await command.ExecuteNonQueryAsync();
        }
        // Runs after the open and CREATE TABLE, so the database file exists when its permissions
        // are set.
        LocalStoragePermissions.RestrictFile(DatabasePath);
        // Runs on every open, so each call scans the whole table; rows that are already protected
        // are skipped.
        await MigrateLegacyPayloadsAsync(connection);
        return connection;
    }

    private static void Add(SqliteCommand q, string n, object v) => q.Parameters.AddWithValue(n, v);
    /// <summary>
    /// Column ordinals are fixed, so the SELECT lists in GetDueAsync and LoadAllAsync must keep
    /// this exact column order.
    /// </summary>
    private async Task<AuditOutboxItem> ReadAsync(SqliteDataReader r)
    {
        var id = r.GetString(0);
        // Date columns are parsed from the round-trip text written on insert; a SyncStatus text
        // that is not an AuditOutboxStatus name makes Enum.Parse throw.
        return new AuditOutboxItem{EventId=id,OrganizationLocalReference=await _protector.UnprotectAsync(Purpose(id, "organization-local"), r.GetString(1)), OrganizationDomain=await _protector.UnprotectAsync(Purpose(id, "organization-domain"), r.GetString(2)),CloudOrganizationId=await _protector.UnprotectAsync(Purpose(id, "organization-cloud"), r.GetString(3)),ActorGoogleSubject=await _protector.UnprotectAsync(Purpose(id, "actor"), r.GetString(4)),Action=r.GetString(5),Category=r.GetString(6),Target=await _protector.UnprotectAsync(Purpose(id, "target"), r.GetString(7)),Details=await _protector.UnprotectAsync(Purpose(id, "details"), r.GetString(8)),
         Result=r.GetString(9),OccurredUtc=DateTimeOffset.Parse(r.GetString(10)),CreatedUtc=DateTimeOffset.Parse(r.GetString(11)),SyncStatus=Enum.Parse<AuditOutboxStatus>(r.GetString(12)),RetryCount=r.GetInt32(13),LastAttemptUtc=r.IsDBNull(14)?null:DateTimeOffset.Parse(r.GetString(14)),NextAttemptUtc=r.IsDBNull(15)?null:DateTimeOffset.Parse(r.GetString(15)),LastErrorSummary=await _protector.UnprotectAsync(Purpose(id, "error"), r.GetString(16)),CloudReceivedUtc=r.IsDBNull(17)?null:DateTimeOffset.Parse(r.GetString(17)),CloudReceiptId=r.GetString(18)};
    }

    /// <summary>
    /// Converts rows written with plain-text payloads: all rows are read into memory first so the
    /// reader is closed before any UPDATE runs.
    /// </summary>
    private async Task MigrateLegacyPayloadsAsync(SqliteConnection connection)
    {
        await using var read = connection.CreateCommand();
        read.CommandText = "SELECT EventId,OrganizationLocalReference,OrganizationDomain,CloudOrganizationId,ActorGoogleSubject,Target,Details,LastErrorSummary FROM AuditOutbox";
        var rows = new List<(string Id,string Local,string Domain,string Cloud,string Actor,string Target,string Details,string Error)>();
        await using (var reader = await read.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync()) rows.Add((reader.GetString(0),reader.GetString(1),reader.GetString(2),reader.GetString(3),reader.GetString(4),reader.GetString(5),reader.GetString(6),reader.GetString(7)));
        }
        foreach (var row in rows)
        {
            // A row is left alone only when all seven protected columns are either empty or
            // already carry the protected prefix.
            if (IsProtectedOrEmpty(row.Local) && IsProtectedOrEmpty(row.Domain) && IsProtectedOrEmpty(row.Cloud) && IsProtectedOrEmpty(row.Actor) && IsProtectedOrEmpty(row.Target) && IsProtectedOrEmpty(row.Details) && IsProtectedOrEmpty(row.Error)) continue;
            await using var update = connection.CreateCommand();
            update.CommandText = "UPDATE AuditOutbox SET OrganizationLocalReference=$local,OrganizationDomain=$domain,CloudOrganizationId=$cloud,ActorGoogleSubject=$actor,Target=$target,Details=$details,LastErrorSummary=$error WHERE EventId=$id";
            // Fields that are already protected or empty pass through unchanged, so a partly
            // migrated row is finished without double encryption.
            Add(update, "$local", await ProtectIfNeeded(row.Id, "organization-local", row.Local));
            Add(update, "$domain", await ProtectIfNeeded(row.Id, "organization-domain", row.Domain));
            Add(update, "$cloud", await ProtectIfNeeded(row.Id, "organization-cloud", row.Cloud));
            Add(update, "$actor", await ProtectIfNeeded(row.Id, "actor", row.Actor));
            Add(update, "$target", await ProtectIfNeeded(row.Id, "target", row.Target));
            Add(update, "$details", await ProtectIfNeeded(row.Id, "details", row.Details));
            Add(update, "$error", await ProtectIfNeeded(row.Id, "error", row.Error));
            Add(update, "$id", row.Id);
            await update.ExecuteNonQueryAsync();
        }
    }

    private Task<string> ProtectIfNeeded(string id, string field, string value) => !IsProtectedOrEmpty(value) ? _protector.ProtectAsync(Purpose(id, field), value) : Task.FromResult(value);
    /// <summary>
    /// Only the fixed "wat-local:v1:" prefix marks a value as protected; empty or null strings are
    /// treated as needing no work.
    /// </summary>
    private static bool IsProtectedOrEmpty(string value) => string.IsNullOrEmpty(value) || value.StartsWith("wat-local:v1:", StringComparison.Ordinal);
    /// <summary>
    /// For example, id "e1" and field "actor" give "audit-outbox:e1:actor".
    /// </summary>
    private static string Purpose(string id, string field) => "audit-outbox:" + id + ":" + field;
}
